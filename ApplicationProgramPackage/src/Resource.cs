/*
 * Reads one entry of the package's file map and copies that entry's bytes out to disk. The
 * constructor expects the stream to sit at a map entry and consumes the name, then an Int64
 * address and an Int64 length. ExtractTo later opens the package file again, seeks to the address
 * plus the map base, and copies Length bytes into a file under the extraction folder. It throws if
 * the name resolves outside that folder or if the data ends early.
 */
using System;
using System.IO;

namespace ApplicationProgramPackage
{
    public class Resource
    {
        public string FileName { get; }
        public long Address { get; }
        public long Length { get; }

        public Resource(Stream stream)
        {
            // Backslashes become forward slashes first, so names written with either separator end
            // up with the platform's separator.
            this.FileName = Binary.ReadString(stream).Replace("\\", "/").Replace('/', Path.DirectorySeparatorChar);
            this.Address = Binary.ReadI64(stream);
            this.Length = Binary.ReadI64(stream);
        }

        /// <summary>
        /// The containment check rejects names that resolve outside the extraction folder, such as
        /// "../x". The trailing separator on the base keeps a sibling folder like "AppX" from
        /// matching "App".
        /// </summary>
        public void ExtractTo(string appPath, string basePath, long baseAddress)
        {
            string baseFullPath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string outputPath = Path.GetFullPath((basePath + "/" + FileName).Replace('/', Path.DirectorySeparatorChar));
            if (!outputPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Resource path is outside of the extraction directory: " + FileName);
            }
            // Parent folders are created only for nested names, since top-level files go straight
            // into basePath.
            if (FileName.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            }
            // FileMode.Create truncates any existing file of the same name, so a repeated
            // extraction overwrites it.
            using (Stream outputFile = new BufferedStream(new FileStream(outputPath, FileMode.Create)))
            {
                using (Stream applicationFile = new BufferedStream(new FileStream(appPath, FileMode.Open)))
                {
                    // The stored address is relative to the map start, so an address of 100 with a
                    // base of 4792 reads from offset 4892.
                    applicationFile.Seek(this.Address + baseAddress, SeekOrigin.Begin);
                    byte[] buf = new byte[1024 * 1024 * 16];
                    for (long remain = this.Length; remain > 0;)
                    {
                        // The cast cannot overflow because the minimum never exceeds the 16 MiB
                        // buffer length.
                        int readSize = applicationFile.Read(buf, 0, (int)Math.Min(buf.Length, remain));
                        if (readSize == 0)
                        {
                            throw new EndOfStreamException("Resource data is cut short: " + FileName);
                        }
                        outputFile.Write(buf, 0, readSize);
                        remain -= readSize;
                    }
                }
            }
        }
    }
}
