using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace dd
{
    /// <summary>
    /// A whole disk (IsPhysical) or one volume, reached through its device path such as
    /// \\.\PhysicalDrive1 or \\.\E:. FileStream opens device paths on .NET Framework, so an
    /// ordinary file's path works the same way.
    /// </summary>
    public class Drive
    {
        public string Path { get; }

        public long Size { get; }

        public bool IsPhysical { get; }

        public bool IsReadOnly { get; }

        /// <summary>
        /// Raw devices take reads and writes of whole sectors only.
        /// </summary>
        public int SectorSize { get; }

        public string SingleLineDisplayName { get; }

        public Drive(string path, long size, bool isPhysical, bool isReadOnly = false, int sectorSize = 512, string name = null)
        {
            Path = path;
            Size = size;
            IsPhysical = isPhysical;
            IsReadOnly = isReadOnly;
            SectorSize = sectorSize;
            SingleLineDisplayName = $"{name ?? path} ({size / 1e9:F1} GB)";
        }

        internal FileStream Open(FileAccess access)
        {
            return new FileStream(Path, FileMode.Open, access, FileShare.ReadWrite);
        }

        /// <summary>
        /// Lists the disks, then the local, removable and optical volumes with a drive letter, as
        /// WMI reports them. An optical volume, a volume that is readable only, and a disk without
        /// the "Supports Writing" capability (4) are read-only.
        /// </summary>
        public static IReadOnlyList<Drive> GetDrives()
        {
            var drives = new List<Drive>();
            using (var disks = new ManagementObjectSearcher("SELECT DeviceID, Model, Size, BytesPerSector, Capabilities FROM Win32_DiskDrive"))
            {
                foreach (var disk in disks.Get())
                {
                    if (disk["Size"] == null) { continue; }
                    var capabilities = (ushort[])disk["Capabilities"] ?? new ushort[0];
                    drives.Add(new Drive((string)disk["DeviceID"], (long)(ulong)disk["Size"], true, !capabilities.Contains((ushort)4),
                        Convert.ToInt32(disk["BytesPerSector"] ?? 512), $"{disk["DeviceID"]} {disk["Model"]}"));
                }
            }

            using (var volumes = new ManagementObjectSearcher("SELECT DeviceID, VolumeName, Size, DriveType, Access FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType = 3 OR DriveType = 5"))
            {
                foreach (var volume in volumes.Get())
                {
                    if (volume["Size"] == null) { continue; }
                    var readOnly = Convert.ToInt32(volume["DriveType"]) == 5 || Convert.ToInt32(volume["Access"] ?? 0) == 1;
                    drives.Add(new Drive(@"\\.\" + volume["DeviceID"], (long)(ulong)volume["Size"], false, readOnly,
                        name: $"{volume["DeviceID"]} {volume["VolumeName"]}"));
                }
            }
            return drives;
        }
    }
}
