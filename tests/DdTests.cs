/*
 * These tests run Dd against ordinary files in a temporary folder, with each file given to a Drive
 * as its path. They check the bytes, padding and sizes, and the DdError kind of each failure. The
 * Converter test needs qemu-img on the PATH to check the VHDX file and turn it back into a raw
 * image.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dd;
using Xunit;

namespace Tests
{
    public class DdTests : IDisposable
    {
        private const int MiB = 1024 * 1024;

        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private class Progress : ProgressManager
        {
            /// <summary>
            /// It starts at -1 so a test can tell whether Initialize was ever called.
            /// </summary>
            public long InitializedTotal = -1;

            public override void Initialize()
            {
                InitializedTotal = TotalSize;
            }

            public override void Update()
            {
            }
        }

        private string MakeFile(string name, int length, int seed)
        {
            var bytes = new byte[length];
            // A fixed seed makes the content the same on every run.
            new Random(seed).NextBytes(bytes);
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // The disk is a device; an ordinary file stands in for it.
        private Drive MakeDrive(int length, int seed)
        {
            // The stated size equals the file's length, and the sector size defaults to 512.
            return new Drive(MakeFile("drive", length, seed), length, true);
        }

        [Fact]
        public async Task ReadsTheWholeDriveIntoTheFile()
        {
            // The 512 extra bytes make the last pass a partial block.
            var drive = MakeDrive(3 * MiB + 512, 1);
            var image = Path.Combine(dir, "image.disk");
            var progress = new Progress();

            await new Dd(drive, image).CopyFromDrive(progress);

            Assert.Equal(File.ReadAllBytes(drive.Path), File.ReadAllBytes(image));
            Assert.Equal(drive.Size, progress.InitializedTotal);
            // Progress callbacks are posted asynchronously and can land after the await, so the
            // test waits up to five seconds for the final total.
            Assert.True(SpinWait.SpinUntil(() => progress.CurrentSize == drive.Size, 5000));
        }

        [Fact]
        public async Task WritesTheFileOntoTheDriveFillingTheLastSectorWithZeros()
        {
            var drive = MakeDrive(4 * MiB, 2);
            var before = File.ReadAllBytes(drive.Path);
            // MiB + 100 leaves a 100-byte second block, which is padded up to one 512-byte sector.
            var image = MakeFile("image.disk", MiB + 100, 3);

            await new Dd(drive, image).CopyToDrive(new Progress());

            var after = File.ReadAllBytes(drive.Path);
            Assert.Equal(File.ReadAllBytes(image), after.Take(MiB + 100));
            Assert.All(after.Skip(MiB + 100).Take(412), b => Assert.Equal(0, b));
            // Everything past the padded sector must be as it was before the write.
            Assert.Equal(before.Skip(MiB + 512), after.Skip(MiB + 512));
        }

        [Fact]
        public async Task ComparesTheFileWithTheStartOfTheDrive()
        {
            var drive = MakeDrive(2 * MiB, 4);
            var image = Path.Combine(dir, "image.disk");
            // The image is the first MiB + 1000 bytes of the drive, so the drive is larger than
            // the image.
            File.WriteAllBytes(image, File.ReadAllBytes(drive.Path).Take(MiB + 1000).ToArray());

            Assert.True(await new Dd(drive, image).Compare(new Progress(), false));
            // With sameSize, the length difference alone makes them not match.
            Assert.False(await new Dd(drive, image).Compare(new Progress(), true));

            var changed = File.ReadAllBytes(image);
            // This flips the image's last byte, which lies in the partial block read with
            // rounding.
            changed[MiB + 999] ^= 1;
            File.WriteAllBytes(image, changed);
            Assert.False(await new Dd(drive, image).Compare(new Progress(), false));
        }

        [Fact]
        public async Task ReportsEachFailureAsItsKind()
        {
            var drive = MakeDrive(MiB, 5);
            var missing = Path.Combine(dir, "missing.disk");
            var tooLarge = MakeFile("large.disk", MiB + 512, 6);
            // It claims 2 MiB over a 1 MiB file, so the read falls short.
            var brokenDrive = new Drive(drive.Path, 2 * MiB, true);
            var noDrive = new Drive(Path.Combine(dir, "nodrive"), MiB, true);

            async Task<DdError> Failure(Func<Task> operation) => (await Assert.ThrowsAsync<DdOperationException>(operation)).Error;

            // The missing file fails in Run, before any work starts.
            Assert.Equal(DdError.FileNotFound, await Failure(() => new Dd(drive, missing).CopyToDrive(new Progress())));
            Assert.Equal(DdError.FileNotFound, await Failure(() => new Dd(drive, missing).Compare(new Progress(), false)));
            Assert.Equal(DdError.InvalidArgument, await Failure(() => new Dd(drive, tooLarge).CopyToDrive(new Progress())));
            Assert.Equal(DdError.DriveMayBeBroken, await Failure(() => new Dd(brokenDrive, missing).CopyFromDrive(new Progress())));
            // The drive is opened first, so its missing path is reported before the image file is
            // made.
            Assert.Equal(DdError.DriveNotFound, await Failure(() => new Dd(noDrive, missing).CopyFromDrive(new Progress())));
        }

        [Fact]
        public async Task ConvertsAnImageToVhdxThatReadsBackEqual()
        {
            var imageBytes = new byte[3 * MiB + 1000];
            new Random(7).NextBytes(imageBytes);
            // Clearing the second MiB makes one block all zeros.
            Array.Clear(imageBytes, MiB, MiB);
            var image = Path.Combine(dir, "image.disk");
            File.WriteAllBytes(image, imageBytes);
            var vhdx = Path.Combine(dir, "image.vhdx");
            var raw = Path.Combine(dir, "back.raw");

            Assert.True(await new Converter(image).ConvertToVhdx(vhdx));

            Assert.Equal(0, QemuImg($"check -f vhdx {vhdx}"));
            Assert.Equal(0, QemuImg($"convert -f vhdx -O raw {vhdx} {raw}"));
            var back = File.ReadAllBytes(raw);
            // 3 MiB + 1000 rounded up to whole 512-byte sectors is 3 MiB + 1024.
            Assert.Equal(3 * MiB + 1024, back.Length);
            Assert.Equal(imageBytes, back.Take(imageBytes.Length));
            // Four 1 MiB blocks after the 4 MiB of headers, log, metadata and BAT; the block of zeros takes no room.
            Assert.Equal(7 * MiB, new FileInfo(vhdx).Length);

            // A missing input gives false instead of throwing.
            Assert.False(await new Converter(Path.Combine(dir, "missing.disk")).ConvertToVhdx(vhdx));
        }

        private static int QemuImg(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("qemu-img", arguments) { UseShellExecute = false }))
            {
                // ExitCode can only be read after the process has exited.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
