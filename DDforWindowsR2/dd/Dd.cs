/*
 * Each public operation hands Run two things: a function that gives the total size, and a work
 * function that does the copy or compare. Run calls the size function before any task starts, so a
 * missing image file comes back as an already faulted task. The work function runs on the worker
 * thread and opens its streams through OpenDrive or OpenFile, which turn open failures into
 * DdError kinds. It then moves data with ReadFull, which keeps reading until a buffer is full. The
 * size of a drive write or read is rounded up to whole sectors with RoundUp.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace dd
{
    /// <summary>
    /// Copies and compares a drive and an image file. The work runs on a worker thread, in blocks
    /// of whole sectors; progress reaches the ProgressManager on the caller's thread. Every
    /// failure is thrown as a DdOperationException.
    /// </summary>
    public class Dd
    {
        /// <summary>
        /// One MiB is a whole number of both 512-byte and 4096-byte sectors, so every full block is
        /// made of whole sectors.
        /// </summary>
        private const int BlockSize = 1024 * 1024;

        public Drive Drive { get; }

        public string FilePath { get; }

        public Dd(Drive drive, string file)
        {
            Drive = drive;
            FilePath = file;
        }

        public Task CopyFromDrive(ProgressManager progress)
        {
            return Run(progress, () => Drive.Size, report =>
            {
                // The drive is opened before the output file, so a drive that cannot be opened
                // fails before FileMode.Create makes or empties the image file.
                using (var drive = OpenDrive(FileAccess.Read))
                using (var file = OpenFile(FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[BlockSize];
                    for (long done = 0; done < Drive.Size;)
                    {
                        // On each pass n is a full block or whatever is left. For example, with
                        // Drive.Size at 3 MiB + 512, the fourth pass reads 512 bytes.
                        var n = (int)Math.Min(BlockSize, Drive.Size - done);
                        // A short read means the device ended before the size it reported. This is
                        // a drive fault, not an I/O error of the image.
                        if (ReadFull(drive, buffer, n) < n) { throw new DdOperationException(DdError.DriveMayBeBroken); }
                        file.Write(buffer, 0, n);
                        // The report is the running total of bytes, not the size of this block, so
                        // the last report equals Drive.Size.
                        report.Report(done += n);
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// The last block is filled up with zeros to a whole sector.
        /// </summary>
        public Task CopyToDrive(ProgressManager progress)
        {
            return Run(progress, FileLength, report =>
            {
                using (var file = OpenFile(FileMode.Open, FileAccess.Read))
                using (var drive = OpenDrive(FileAccess.Write))
                {
                    // The size check runs only after both streams are open. A file exactly the
                    // drive's size is allowed.
                    if (file.Length > Drive.Size) { throw new DdOperationException(DdError.InvalidArgument); }
                    var buffer = new byte[BlockSize];
                    long done = 0;
                    // ReadFull returns less than BlockSize only at the end of the file, and 0 ends
                    // the loop. So only the last pass can be a partial block.
                    for (int n; (n = ReadFull(file, buffer, BlockSize)) > 0;)
                    {
                        // The buffer still holds the previous block's bytes. For a file of MiB +
                        // 100 bytes, the second pass has n = 100, so whole = 512 and bytes 100 to
                        // 511 are cleared before the write.
                        var whole = RoundUp(n, Drive.SectorSize);
                        Array.Clear(buffer, n, whole - n);
                        drive.Write(buffer, 0, whole);
                        // Progress counts file bytes (n), not the padded length, so it ends at
                        // TotalSize.
                        report.Report(done += n);
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Compares the file's bytes with the start of the drive. With sameSize, a drive larger
        /// than the file does not match either.
        /// </summary>
        public Task<bool> Compare(ProgressManager progress, bool sameSize)
        {
            return Run(progress, FileLength, report =>
            {
                using (var file = OpenFile(FileMode.Open, FileAccess.Read))
                using (var drive = OpenDrive(FileAccess.Read))
                {
                    // A size mismatch is a plain non-match and is returned as false, not thrown.
                    if (file.Length > Drive.Size || (sameSize && file.Length != Drive.Size))
                    {
                        return false;
                    }
                    var fileBuffer = new byte[BlockSize];
                    var driveBuffer = new byte[BlockSize];
                    long done = 0;
                    for (int n; (n = ReadFull(file, fileBuffer, BlockSize)) > 0;)
                    {
                        var whole = RoundUp(n, Drive.SectorSize);
                        // The drive read is rounded up to whole sectors because the device takes
                        // nothing smaller. Only the first n bytes are compared.
                        if (ReadFull(drive, driveBuffer, whole) < whole) { throw new DdOperationException(DdError.DriveMayBeBroken); }
                        for (var i = 0; i < n; i++)
                        {
                            if (fileBuffer[i] != driveBuffer[i])
                            {
                                // The first differing byte ends the comparison, and nothing more
                                // is reported.
                                return false;
                            }
                        }
                        report.Report(done += n);
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Sets up the progress on the caller's thread, where Progress captures its
        /// synchronization context, then does the work on a worker thread.
        /// </summary>
        private static Task<T> Run<T>(ProgressManager progress, Func<long> totalSize, Func<IProgress<long>, T> work)
        {
            try
            {
                // Failures of the size function are mapped as if a file were missing. An
                // IOException here still becomes IOError.
                progress.TotalSize = totalSize();
            }
            catch (Exception e)
            {
                return Task.FromException<T>(Translate(e, DdError.FileNotFound));
            }
            // The counters are reset before Initialize, so a ProgressManager that is used again
            // starts from zero.
            progress.CurrentSize = 0;
            progress.Initialize();
            // Progress<long> posts each report to the context captured here. Reports can therefore
            // still arrive after the returned task has finished.
            IProgress<long> report = new Progress<long>(done =>
            {
                progress.CurrentSize = done;
                progress.Update();
            });
            return Task.Run(() =>
            {
                try
                {
                    return work(report);
                }
                catch (Exception e) when (!(e is DdOperationException))
                {
                    throw Translate(e, DdError.IOError);
                }
            });
        }

        private long FileLength()
        {
            // For a missing file FileInfo.Length throws FileNotFoundException, which Run maps to
            // FileNotFound.
            return new FileInfo(FilePath).Length;
        }

        private FileStream OpenDrive(FileAccess access)
        {
            try
            {
                return Drive.Open(access);
            }
            catch (Exception e)
            {
                // A missing device path becomes DriveNotFound, and any other IOException becomes
                // CannotOpenDrive.
                throw Translate(e, DdError.DriveNotFound, DdError.CannotOpenDrive);
            }
        }

        private FileStream OpenFile(FileMode mode, FileAccess access)
        {
            try
            {
                // FileShare.Read lets other readers open the image while it is in use here.
                return new FileStream(FilePath, mode, access, FileShare.Read);
            }
            catch (Exception e)
            {
                throw Translate(e, DdError.FileNotFound);
            }
        }

        /// <summary>
        /// notFound is the kind for a missing file or folder, and ioError the kind for any other
        /// I/O failure.
        /// </summary>
        private static DdOperationException Translate(Exception e, DdError notFound, DdError ioError = DdError.IOError)
        {
            switch (e)
            {
                // The order of the cases matters. PathTooLongException, FileNotFoundException and
                // DirectoryNotFoundException all derive from IOException, so they must be matched
                // before the IOException case.
                case PathTooLongException _:
                    return new DdOperationException(DdError.PathTooLong, e);
                case FileNotFoundException _:
                case DirectoryNotFoundException _:
                    return new DdOperationException(notFound, e);
                case IOException _:
                    return new DdOperationException(ioError, e);
                case UnauthorizedAccessException _:
                    return new DdOperationException(DdError.NotPermitted, e);
                case NotSupportedException _:
                    return new DdOperationException(DdError.NotSupported, e);
                case ArgumentException _:
                    return new DdOperationException(DdError.InvalidArgument, e);
                default:
                    return new DdOperationException(DdError.Unknown, e);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked. The loop goes on until count bytes are in
        /// or Read returns 0 at the end of the stream. The result is below count only at the end.
        /// </summary>
        internal static int ReadFull(Stream stream, byte[] buffer, int count)
        {
            var total = 0;
            for (int n; total < count && (n = stream.Read(buffer, total, count - total)) > 0;)
            {
                total += n;
            }
            return total;
        }

        private static int RoundUp(int n, int unit)
        {
            // Integer division drops the remainder after the addition. For example, n = 100 and
            // unit = 512 gives (611 / 512) * 512 = 512, and n = 1024 stays 1024.
            return (n + unit - 1) / unit * unit;
        }
    }
}
