/*
 * Produces a versioned, salted SHA-512 digest. The input is interleaved with the version's salt,
 * encoded as UTF-32, hashed, converted to lowercase hex, and prefixed with the version in four hex
 * digits. GetVersion reads that prefix back, so a stored value can be rechecked with
 * ComputeHash(data, GetVersion(stored)). Results are 132 characters long.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CustomerConfiguration
{
    public class Hash
    {
        private static readonly string[] Salts = new[]
        {
            "SALT_PLACEHOLDER"
        };

        private static readonly int[] Versions = { 0 };

        private const int CurrentVersion = 0;

        private static string AddVersion(string computed, int version = CurrentVersion)
        {
            // For version 0 the prefix is "0000".
            return $"{version:x4}{computed}";
        }

        private static byte[] ComputeByteHash(byte[] input, int version = CurrentVersion)
        {
            using (var sha = SHA512.Create())
            {
                return sha.ComputeHash(input);
            }
        }

        private static string ToHexDigest(byte[] input)
        {
            // Each byte becomes two lowercase hex digits, so 64 SHA-512 bytes give 128 characters.
            return input.Select(b => b.ToString("x2")).Aggregate((a, b) => a + b);
        }

        private static string AddSalt(string input, int version = CurrentVersion)
        {
            // For input x and salt S, the result is S x S x x x S x S S. The version selects which
            // salt entry is used.
            var src = new[] {Salts[version], input, Salts[version], input, input, input, Salts[version], input, Salts[version], Salts[version]};
            return src.Aggregate((a, b) => a + b);
        }

        private static string ComputeHashImpl(string data, int version = CurrentVersion)
        {
            // UTF-32 gives four bytes per character, so the same text always hashes the same
            // regardless of culture.
            var hexDigest = ToHexDigest(ComputeByteHash(Encoding.UTF32.GetBytes(data), version));
            return AddVersion(hexDigest, version);
        }

        public static string ComputeHash(string data, int version = CurrentVersion)
        {
            var saltedData = AddSalt(data, version);
            return ComputeHashImpl(saltedData, version);
        }

        public static int GetVersion(string data)
        {
            // Input shorter than four characters throws ArgumentOutOfRangeException. A version
            // with no Salts entry fails later, when ComputeHash indexes Salts.
            return int.Parse(data.Substring(0, 4), NumberStyles.HexNumber);
        }
    }

}
