using System;

namespace dd
{
    /// <summary>
    /// Each kind has the same name as the message that the window shows for it.
    /// </summary>
    public enum DdError
    {
        Unknown,
        CannotOpenDrive,
        DriveNotFound,
        DriveMayBeBroken,
        FileNotFound,
        IOError,
        NotPermitted,
        NotSupported,
        PathTooLong,
        InvalidArgument,
    }

    public class DdOperationException : Exception
    {
        public DdError Error { get; }

        public DdOperationException(DdError error, Exception innerException = null) : base(error.ToString(), innerException)
        {
            Error = error;
        }
    }
}
