/*
 * These tests check that a zipped content pack survives Pack and Unpack unchanged and does not
 * open under another customer name. They also check that an identity hash matches only the name it
 * was made from. Each test works in a new temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CustomerConfiguration;
using Xunit;

namespace Tests
{
    public class CustomerConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PacksAndUnpacksTheContentForACustomer()
        {
            var zip = Path.Combine(dir, "content.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("config.ini").Open()))
            {
                // A small config.ini entry, so the pack holds a real zip archive.
                writer.Write("[Authenticate]\r\nIdentityFile=identity.txt\r\n");
            }

            // Pack names its output after the customer and puts it in the folder given, as the
            // next line expects.
            SecureContentPack.Pack("Contoso", zip, dir);
            var pack = Path.Combine(dir, "Contoso.pack");
            var unpacked = Path.Combine(dir, "unpacked.zip");

            // Unpack returns the customer name and writes the zip to the second path.
            Assert.Equal("Contoso", SecureContentPack.Unpack(pack, unpacked));
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(unpacked));
            // The pack's bytes must differ from the zip, so the content is not stored as it is.
            Assert.NotEqual(File.ReadAllBytes(zip), File.ReadAllBytes(pack));
            // At this point the folder holds a single .pack file.
            Assert.Equal(pack, SecureContentPack.GetSecureContentPackPath(dir));

            // The key comes from the customer's name, so a pack renamed for another customer does not open.
            File.Copy(pack, Path.Combine(dir, "Fabrikam.pack"));
            // Decrypting with the wrong key mostly fails on the padding, and otherwise gives other bytes.
            var opened = Record.Exception(() => SecureContentPack.Unpack(Path.Combine(dir, "Fabrikam.pack"), unpacked)) == null
                && File.ReadAllBytes(unpacked).SequenceEqual(File.ReadAllBytes(zip));
            // The test passes if Unpack threw, or if it gave bytes other than the zip.
            Assert.False(opened);
        }

        [Fact]
        public void IssuesAnIdentityThatOnlyItsNameMatches()
        {
            var identity = Hash.ComputeHash("Contoso");

            Assert.Equal(0, Hash.GetVersion(identity));
            Assert.Equal(4 + 128, identity.Length);
            // The rule by which Authenticator accepts an identity file's second line.
            Assert.True(Hash.ComputeHash("Contoso", Hash.GetVersion(identity)) == identity);
            // The same version with a different name must give a different identity.
            Assert.False(Hash.ComputeHash("Fabrikam", Hash.GetVersion(identity)) == identity);
        }
    }
}
