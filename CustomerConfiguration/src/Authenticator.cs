/*
 * Checks a content pack's identity file. Its first line is a customer name and its second line is
 * a hash that starts with a version. The pack is authorized when hashing the name under that
 * version reproduces the second line exactly.
 */
using System;
using System.IO;

namespace CustomerConfiguration
{

    public class Authenticator
    {
        public bool IsAuthorized { get; }
        public string CustomerName { get; }

        public Authenticator(ContentPack pack)
        {
            // Any exception leaves IsAuthorized false and can leave CustomerName null. Examples
            // are a missing file, a missing second line, or a version that is not valid hex.
            try
            {
                using (var fs = new StreamReader(new BufferedStream(
                    new FileStream($@"{pack.ExtractedPath}\{pack.Configuration.IdentityFileName}", FileMode.Open))))
                {
                    var name = fs.ReadLine();
                    var ident = fs.ReadLine();
                    IsAuthorized = Hash.ComputeHash(name, Hash.GetVersion(ident)) == ident;
                    CustomerName = name;
                }
            }
            catch (Exception)
            {
                IsAuthorized = false;
            }
        }
    }

    public class AuthenticateException : Exception
    {
        public AuthenticateException() : base()
        {
        }
    }
}
