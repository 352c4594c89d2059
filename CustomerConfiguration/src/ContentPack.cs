/*
 * Represents a content pack as a directory of extracted files plus the Config read from its
 * config.ini. The plain variant unzips a pack into a fresh temporary folder. The secure variant
 * first decrypts an AES file whose name is the customer name, then unzips it and verifies the
 * result with Authenticator. The encrypted layout is a 16-byte IV, then a 16-byte salt, then CBC
 * ciphertext; Pack writes it and Unpack reads it in that order. Disposing either variant deletes
 * the extracted folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Security.Cryptography;

namespace CustomerConfiguration
{
    public abstract class ContentPack
    {
        public string ExtractedPath { get; }
        /// <summary>
        /// Trimming makes "C:\x\" and "C:\x" both give "C:\x\config.ini".
        /// </summary>
        public string ConfigPath => $"{ExtractedPath.TrimEnd('\\')}\\config.ini";
        public Config Configuration { get; }

        protected ContentPack(string extractedPath)
        {
            ExtractedPath = extractedPath;
            // Config reads the file straight away, so extraction must be complete before this base
            // constructor runs.
            Configuration = new Config(ConfigPath);
        }
    }

    public class NonSecureContentPack : ContentPack, IDisposable
    {
        public static NonSecureContentPack Create(string path)
        {
            Contract.Requires(path != null);
            // A new GUID folder under the temp path keeps concurrent or repeated extractions
            // apart.
            var outDir = $"{Path.GetTempPath().TrimEnd('\\')}\\{Guid.NewGuid()}";
            ZipFile.ExtractToDirectory(path, outDir);
            return new NonSecureContentPack(outDir);
        }

        private NonSecureContentPack(string path) : base(path)
        {
        }

        /// <summary>
        /// Deletes the whole extracted tree recursively, so no path under ExtractedPath is usable
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(ExtractedPath, true);
        }
    }

    public class SecureContentPack : ContentPack, IDisposable
    {
        /// <summary>
        /// This Rfc2898DeriveBytes constructor generates 16 random salt bytes. The name only serves
        /// as the password, so every Pack call gets a different salt.
        /// </summary>
        private static byte[] CreateSalt(string customerName)
        {
            var genSalt = new Rfc2898DeriveBytes(customerName, 16);
            return genSalt.Salt;
        }

        /// <summary>
        /// Derives the AES key with PBKDF2 from the customer name and salt, using the library's
        /// default iteration count. Pack and Unpack get the same key only when both the name and
        /// the salt match.
        /// </summary>
        private static byte[] CreateKey(string customerName, byte[] salt)
        {
            Console.WriteLine("salt: " + BitConverter.ToString(salt));
            var genKey = new Rfc2898DeriveBytes(customerName, salt);
            return genKey.GetBytes(16);
        }
        
        /// <summary>
        /// The customer name comes from the file name, so "Acme.pack" decrypts with the key derived
        /// from "Acme". The name is returned for the authorization check.
        /// </summary>
        public static string Unpack(string inputPath, string outputPath)
        {
            var customerName = Path.GetFileNameWithoutExtension(inputPath);
            
            using (var ifs = new BufferedStream(new FileStream(inputPath, FileMode.Open)))
            {
                var iv = new byte[16];
                ifs.Read(iv, 0, iv.Length);

                var salt = new byte[16];
                ifs.Read(salt, 0, salt.Length);

                var aesm = new AesManaged
                {
                    BlockSize = 128,
                    KeySize = 256,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7,
                    Key = CreateKey(customerName, salt),
                    IV = iv
                };

                var dec = aesm.CreateDecryptor(aesm.Key, aesm.IV);

                Console.WriteLine("iv: " + BitConverter.ToString(aesm.IV));

                using (var ofs = new BufferedStream(new FileStream(outputPath, FileMode.Create)))
                using (var cs = new CryptoStream(ifs, dec, CryptoStreamMode.Read))
                {
                    var buffer = new byte[65536];
                    while (true)
                    {
                        // The loop copies plaintext until CryptoStream reports end of stream.
                        // Padding is removed after the final block.
                        var read = cs.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        ofs.Write(buffer, 0, read);
                    }
                }
            }
            return customerName;
        }

        /// <summary>
        /// Output always goes to outputPath\customerName.pack. The file name is the only place the
        /// name is stored, and Unpack depends on it.
        /// </summary>
        public static void Pack(string customerName, string inputPath, string outputPath)
        {
            var salt = CreateSalt(customerName);

            var aesm = new AesManaged
            {
                BlockSize = 128,
                KeySize = 256,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                Key = CreateKey(customerName, salt)
            };
            // Generates a fresh IV for every pack. It is stored in the clear at the head of the
            // file.
            aesm.GenerateIV();

            Console.WriteLine("iv: " + BitConverter.ToString(aesm.IV));

            var enc = aesm.CreateEncryptor(aesm.Key, aesm.IV);
            
            using (var ofs = new BufferedStream(new FileStream(outputPath + @"\" + customerName + ".pack", FileMode.Create)))
            using (var ifs = new BufferedStream(new FileStream(inputPath, FileMode.Open)))
            using (var cs = new CryptoStream(ofs, enc, CryptoStreamMode.Write))
            {
                // The IV and salt are written to the file stream directly, ahead of any
                // ciphertext. Disposing cs, which happens first, flushes the final padded block.
                ofs.Write(aesm.IV, 0, aesm.IV.Length);
                ofs.Write(salt, 0, salt.Length);

                var buffer = new byte[65536];
                while (true)
                {
                    var read = ifs.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    cs.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Decrypts into a temp file, unzips it into a new folder, deletes the temp file, then
        /// authenticates. It succeeds only if the identity file verifies and names the same
        /// customer as the pack's file name. Otherwise it throws AuthenticateException.
        /// </summary>
        public static SecureContentPack CreateAndCheckAuthorized(string path)
        {
            var tmpFile = Path.GetTempFileName();
            Console.WriteLine("tmp: " + tmpFile);

            var customerName = Unpack(path, tmpFile);

            var outDir = $"{Path.GetTempPath().TrimEnd('\\')}\\{Guid.NewGuid()}";
            ZipFile.ExtractToDirectory(tmpFile, outDir);
            File.Delete(tmpFile);

            var contentPack = new SecureContentPack(outDir, customerName);

            var authenticator = new Authenticator(contentPack);
            if (authenticator.IsAuthorized && authenticator.CustomerName == customerName)
            {
                return contentPack;
            }
            else
            {
                throw new AuthenticateException();
            }
        }

        public string CustomerName { get;  }

        private SecureContentPack(string output, string customerName) : base(output)
        {
            CustomerName = customerName;
        }

        public void Dispose()
        {
            Directory.Delete(ExtractedPath, true);
        }

        /// <summary>
        /// By default, searches the application's base directory. Only top-level *.pack files are
        /// returned, as full paths.
        /// </summary>
        public static IReadOnlyList<string> GetSecureContentPackPaths(string path = null)
        {
            if (path == null)
            {
                path = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            }

            return new DirectoryInfo(path)
                .GetFiles("*.pack", SearchOption.TopDirectoryOnly).Select(delegate (FileInfo fi) {
                    return fi.FullName;
                }).ToList();
        }

        public static string GetSecureContentPackPath(string path = null)
        {
            // First throws InvalidOperationException when no pack exists.
            return GetSecureContentPackPaths(path).First();
        }
    }
}
