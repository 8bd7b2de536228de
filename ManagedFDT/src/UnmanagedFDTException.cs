/*
 * Defines the exceptions the native wrapper throws, all deriving from the abstract
 * UnmanagedFDTException so one catch covers every failure. Types built from an int status turn the
 * native FDTStatus code into the message; the others carry a caller-written message. Each subclass
 * marks where the failure arose: filter setup, native object creation, native object release,
 * metadata retrieval, file download, null native pointers, metadata of the wrong type, or a
 * destination that is not a file URI.
 */
using System;

namespace ManagedFDT
{
    #region base
    public abstract class UnmanagedFDTException : Exception
    {
        public UnmanagedFDTException() : base() { }

        /// <summary>
        /// The status is used as a position in Enum.GetNames, which lists names ordered by value,
        /// so it must be 0 through 25. FDT_OK and FDT_SUCCESS both have value 0 and fill positions
        /// 0 and 1; for 2 through 24 position and value match, so status 9 gives the message
        /// FDT_HTTP_RETURNED_ERROR.
        /// </summary>
        public UnmanagedFDTException(int status) :
            base(Enum.GetNames(typeof(FDTNativeWrapper.FDTStatus))[status])
        { }

        public UnmanagedFDTException(int status, Exception innerException) :
            base(Enum.GetNames(typeof(FDTNativeWrapper.FDTStatus))[status], innerException)
        { }

        public UnmanagedFDTException(string message) : base(message) { }

        public UnmanagedFDTException(string message, Exception innerException) :
            base(message, innerException) { }
    }
    #endregion

    #region Throwers
    public class UnmanagedFDTFilterException : UnmanagedFDTException 
    {
        public UnmanagedFDTFilterException() : base() { }

        public UnmanagedFDTFilterException(string message) : base(message) { }
    }

    public class UnmanagedFDTInitException : UnmanagedFDTException
    {
        public UnmanagedFDTInitException() : base() { }

        public UnmanagedFDTInitException(int status) : base(status) { }
        public UnmanagedFDTInitException(int status, Exception innerException) : base(status, innerException) { }
    }

    public class UnmanagedFDTFreeException : UnmanagedFDTException
    {
        public UnmanagedFDTFreeException() : base() { }

        public UnmanagedFDTFreeException(int status) : base(status) { }
        public UnmanagedFDTFreeException(int status, Exception innerException) : base(status, innerException) { }
    }

    /// <summary>
    /// Also thrown when the native call returned FDT_OK but the metadata callback delivered
    /// nothing, in which case status 0 names one of the two zero-valued members.
    /// </summary>
    public class UnmanagedFDTgetDataException : UnmanagedFDTException
    {
        public UnmanagedFDTgetDataException() : base() { }

        public UnmanagedFDTgetDataException(int status) : base(status) { }
        public UnmanagedFDTgetDataException(int status, Exception innerException) : base(status, innerException) { }
    }

    public class UnmanagedFDTdownload_files_from_fileObjException : UnmanagedFDTException
    {
        public UnmanagedFDTdownload_files_from_fileObjException() : base() { }

        public UnmanagedFDTdownload_files_from_fileObjException(int status) : base(status) { }
        public UnmanagedFDTdownload_files_from_fileObjException(int status, Exception innerException) : base(status, innerException) { }
    }

    public class UnmanagedFDTnullPointerException : UnmanagedFDTException
    {
        public UnmanagedFDTnullPointerException() : base() { }

        public UnmanagedFDTnullPointerException(string message) : base(message) { }
        public UnmanagedFDTnullPointerException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class UnmanagedFDTbadMetadataException : UnmanagedFDTException
    {
        public UnmanagedFDTbadMetadataException() : base() { }

        public UnmanagedFDTbadMetadataException(string message) : base(message) { }
        public UnmanagedFDTbadMetadataException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class UnmanagedFDTbadPathException : UnmanagedFDTException
    {
        public UnmanagedFDTbadPathException() : base() { }

        public UnmanagedFDTbadPathException(string message) : base(message) { }
        public UnmanagedFDTbadPathException(string message, Exception innerException) : base(message, innerException) { }
    }
    #endregion
}
