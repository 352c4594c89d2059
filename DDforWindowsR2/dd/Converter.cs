using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace dd
{
    /// <summary>
    /// Turns a raw disk image into a dynamic VHDX file, following Microsoft's VHDX format
    /// specification: the file identifier, two headers, two region tables, an empty log, the
    /// metadata, the block allocation table (BAT), then the payload blocks that hold data. Blocks
    /// of zeros are marked as zero in the BAT and take no room in the file.
    /// </summary>
    public class Converter
    {
        private const int MiB = 1024 * 1024;
        private const int BlockSize = MiB;
        private const int SectorSize = 512;
        private const long LogOffset = MiB;
        private const int LogLength = MiB;
        private const long MetadataOffset = 2 * MiB;
        private const int MetadataLength = MiB;
        private const long BatOffset = 3 * MiB;
        private const int MetadataItemsOffset = 64 * 1024;

        private const ulong PayloadBlockZero = 2;
        private const ulong PayloadBlockFullyPresent = 6;

        private static readonly Guid BatRegion = new Guid("2DC27766-F623-4200-9D64-115E9BFD4A08");
        private static readonly Guid MetadataRegion = new Guid("8B7CA206-4790-4B9A-B8FE-575F050F886E");
        private static readonly Guid FileParameters = new Guid("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
        private static readonly Guid VirtualDiskSize = new Guid("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
        private static readonly Guid VirtualDiskId = new Guid("BECA12AB-B2E6-4523-93EF-C309E000C746");
        private static readonly Guid LogicalSectorSize = new Guid("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
        private static readonly Guid PhysicalSectorSize = new Guid("CDA348C7-445D-4471-9CC9-E9885251C556");

        public string FilePath { get; }

        public Converter(string file)
        {
            FilePath = file;
        }

        /// <summary>
        /// Runs on a worker thread and returns false when anything fails.
        /// </summary>
        public Task<bool> ConvertToVhdx(string outFile)
        {
            return Task.Run(() =>
            {
                try
                {
                    WriteVhdx(outFile);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return false;
                }
            });
        }

        /// <summary>
        /// A disk size that is not a whole number of sectors is filled up with zeros.
        /// </summary>
        private void WriteVhdx(string outFile)
        {
            using (var input = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
            using (var output = new FileStream(outFile, FileMode.Create, FileAccess.Write))
            {
                long diskSize = (input.Length + SectorSize - 1) / SectorSize * SectorSize;
                long blocks = (diskSize + BlockSize - 1) / BlockSize;
                // A sector bitmap entry follows every chunkRatio payload entries in the BAT.
                long chunkRatio = (1L << 23) * SectorSize / BlockSize;
                long batEntries = blocks + (blocks - 1) / chunkRatio;
                var bat = new byte[(batEntries * 8 + MiB - 1) / MiB * MiB];

                long next = BatOffset + bat.Length;
                var block = new byte[BlockSize];
                for (long i = 0; i < blocks; i++)
                {
                    Array.Clear(block, 0, BlockSize);
                    Dd.ReadFull(input, block, BlockSize);
                    ulong entry = PayloadBlockZero;
                    if (Array.Exists(block, b => b != 0))
                    {
                        output.Position = next;
                        output.Write(block, 0, BlockSize);
                        entry = (ulong)next | PayloadBlockFullyPresent;
                        next += BlockSize;
                    }
                    BitConverter.GetBytes(entry).CopyTo(bat, (i + i / chunkRatio) * 8);
                }
                output.SetLength(next);

                var identifier = new byte[64 * 1024];
                Encoding.ASCII.GetBytes("vhdxfile").CopyTo(identifier, 0);
                Encoding.Unicode.GetBytes("dd").CopyTo(identifier, 8);
                Write(output, 0, identifier);

                Write(output, 64 * 1024, Header(0));
                Write(output, 128 * 1024, Header(1));

                var regions = new byte[64 * 1024];
                Put(regions, 0, Encoding.ASCII.GetBytes("regi"));
                Put(regions, 8, BitConverter.GetBytes(2));
                RegionEntry(regions, 16, BatRegion, BatOffset, bat.Length);
                RegionEntry(regions, 48, MetadataRegion, MetadataOffset, MetadataLength);
                Checksum(regions);
                Write(output, 192 * 1024, regions);
                Write(output, 256 * 1024, regions);

                Write(output, LogOffset, new byte[LogLength]);
                Write(output, MetadataOffset, Metadata(diskSize));
                Write(output, BatOffset, bat);
            }
        }

        private static byte[] Header(ulong sequenceNumber)
        {
            var header = new byte[4 * 1024];
            Put(header, 0, Encoding.ASCII.GetBytes("head"));
            Put(header, 8, BitConverter.GetBytes(sequenceNumber));
            Put(header, 16, Guid.NewGuid().ToByteArray()); // FileWriteGuid
            Put(header, 32, Guid.NewGuid().ToByteArray()); // DataWriteGuid
            // LogGuid (48) stays zero: the log holds nothing to replay.
            Put(header, 64, BitConverter.GetBytes((ushort)0)); // LogVersion
            Put(header, 66, BitConverter.GetBytes((ushort)1)); // Version
            Put(header, 68, BitConverter.GetBytes(LogLength));
            Put(header, 72, BitConverter.GetBytes(LogOffset));
            Checksum(header);
            return header;
        }

        private static void RegionEntry(byte[] table, int offset, Guid guid, long fileOffset, int length)
        {
            Put(table, offset, guid.ToByteArray());
            Put(table, offset + 16, BitConverter.GetBytes(fileOffset));
            Put(table, offset + 24, BitConverter.GetBytes(length));
            Put(table, offset + 28, BitConverter.GetBytes(1)); // Required
        }

        /// <summary>
        /// The metadata table, then its items from 64 KiB into the region. All items are
        /// required; all but the file parameters describe the virtual disk.
        /// </summary>
        private static byte[] Metadata(long diskSize)
        {
            var metadata = new byte[MetadataLength];
            Put(metadata, 0, Encoding.ASCII.GetBytes("metadata"));
            Put(metadata, 10, BitConverter.GetBytes((ushort)5));

            var items = new[]
            {
                Tuple.Create(FileParameters, BitConverter.GetBytes((ulong)BlockSize), 4),
                Tuple.Create(VirtualDiskSize, BitConverter.GetBytes(diskSize), 6),
                Tuple.Create(VirtualDiskId, Guid.NewGuid().ToByteArray(), 6),
                Tuple.Create(LogicalSectorSize, BitConverter.GetBytes(SectorSize), 6),
                Tuple.Create(PhysicalSectorSize, BitConverter.GetBytes(SectorSize), 6),
            };
            var itemOffset = MetadataItemsOffset;
            for (var i = 0; i < items.Length; i++)
            {
                var entry = 32 + i * 32;
                Put(metadata, entry, items[i].Item1.ToByteArray());
                Put(metadata, entry + 16, BitConverter.GetBytes(itemOffset));
                Put(metadata, entry + 20, BitConverter.GetBytes(items[i].Item2.Length));
                Put(metadata, entry + 24, BitConverter.GetBytes(items[i].Item3));
                Put(metadata, itemOffset, items[i].Item2);
                itemOffset += items[i].Item2.Length;
            }
            return metadata;
        }

        private static void Put(byte[] target, long offset, byte[] value)
        {
            value.CopyTo(target, offset);
        }

        private static void Write(Stream stream, long offset, byte[] data)
        {
            stream.Position = offset;
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Stores the CRC-32C (Castagnoli) of the whole structure, taken with its checksum field
        /// (bytes 4 to 7) at zero, in that field.
        /// </summary>
        private static void Checksum(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc >> 1) ^ (0x82F63B78 & (0 - (crc & 1)));
                }
            }
            Put(data, 4, BitConverter.GetBytes(~crc));
        }
    }
}
