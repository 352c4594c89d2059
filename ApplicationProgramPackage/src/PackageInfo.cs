using System.Collections.Generic;
using System.IO;

namespace ApplicationProgramPackage
{
    public class PackageInfo
    {
        public const string Signature = "App";

        public IReadOnlyList<Resource> Resources { get; }
        public long MapIndex { get; }
        public Manifest Manifest { get; }
        public string Name { get; }

        /// <summary>
        /// Tells the user that the package is malformed and gives the exception that stops the
        /// launch.
        /// </summary>
        private static System.FormatException BadFormat()
        {
            System.Windows.Forms.MessageBox.Show("Bad APP format", "Application Program Package", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return new System.FormatException("Bad app format");
        }

        /// <summary>
        /// Scanning starts at offset 10240 and reads in 8-byte steps, so the end marker must sit at
        /// an offset that is 10240 plus a multiple of 8. Reaching end of file without finding it
        /// is a bad format.
        /// </summary>
        private long FindBottom(Stream stream)
        {
            stream.Seek(10240, SeekOrigin.Begin);
            long length = stream.Length;
            ulong read;
            do
            {
                read = Binary.ReadU64(stream);
                if (read == 0xDE_AD_FA_CE_BE_EF_CA_FE) { break; }
            } while (stream.Position < length);
            if (read != 0xDE_AD_FA_CE_BE_EF_CA_FE)
            {
                throw BadFormat();
            }
            return stream.Position - 8;
        }

        public PackageInfo(string path)
        {
            using (Stream fs = new BufferedStream(new FileStream(path, FileMode.Open)))
            {
                // The trailer layout is [map][Int64 map length][8-byte marker]. For example, with
                // the marker at 5000 and a length of 200, the map starts at 5000 - 208 = 4792.
                long fileBottom = FindBottom(fs);

                fs.Seek(fileBottom - 8, SeekOrigin.Begin);
                long mapLength = Binary.ReadI64(fs);
                MapIndex = fileBottom - (mapLength + 8);
                fs.Seek(MapIndex, SeekOrigin.Begin);

                if (Signature != Binary.ReadString(fs))
                {
                    throw BadFormat();
                }

                // The format version is read only so the stream advances past it; nothing else
                // checks it.
                uint formatVersion = Binary.ReadU32(fs);
                Name = Binary.ReadString(fs);

                // Resource addresses are relative to MapIndex, which is passed to ExtractTo as the
                // base address.
                int resourceCount = Binary.ReadI32(fs);
                List<Resource> resources = new List<Resource>();
                for (int i = 0; i < resourceCount; i++)
                {
                    resources.Add(new Resource(fs));
                }
                Resources = resources;

                Manifest = new Manifest(fs);
            }
        }
    }
}
