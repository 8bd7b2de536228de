/*
 * Reads the target of a Windows junction or symbolic link from the reparse data stored on the file
 * or directory. OpenReparsePoint opens the link object itself. InternalGetTarget asks the file
 * system for the raw reparse buffer through DeviceIoControl, copies it into REPARSE_DATA_BUFFER
 * and decodes the UTF-16 name held in PathBuffer. Callers open the handle first, pass it in and
 * dispose it themselves. Errors other than "not a reparse point" surface as Win32Exception.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ValteTra.Helper.FileSecurity
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364571(v=vs.85).aspx
    /// </summary>
    public class ReparsePoint
    {
        private const int ERROR_NOT_A_REPARSE_POINT = 4390;
        private const int FSCTL_GET_REPARSE_POINT = 0x000900A8;
        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        /// <summary>
        /// Prefix of the non-parsed NT path form stored in junction substitute names; it is removed
        /// so that a plain path is returned.
        /// </summary>
        private const string NonInterpretedPathPrefix = "\\??\\";
        private const string TerminatingCharacter = "\0";
        private const string ObjectManagerSymLinkPrefix = @"\";

        /// <summary>
        /// BackupSemantics lets CreateFile open directories, and OpenReparsePoint opens the link
        /// itself rather than what it points to. All share modes are granted so other users of the
        /// path are not blocked. The SafeFileHandle owns the native handle and must be disposed by
        /// the caller.
        /// </summary>
        internal static SafeFileHandle OpenReparsePoint(string reparsePoint, NativeCode.EFileAccess accessMode)
        {
            SafeFileHandle reparsePointHandle = new SafeFileHandle(Kernel32.CreateFile(reparsePoint, accessMode,
                EFileShare.Read | EFileShare.Write | EFileShare.Delete,
                IntPtr.Zero, ECreationDisposition.OpenExisting,
                NativeCode.EFileAttributes.BackupSemantics | NativeCode.EFileAttributes.OpenReparsePoint, IntPtr.Zero), true);

            // Any non-zero last error after CreateFile is treated as a failure and thrown through
            // ThrowLastWin32Error.
            int result = Marshal.GetLastWin32Error();

            if (result != Winerror.E_NO_ERROR)
            {
                ThrowLastWin32Error(
                    string.Format("Unable to open reparse point. error={0}", result));
            }

            return reparsePointHandle;
        }

        /// <summary>
        /// Returns the link target, or null when the handle is not a reparse point or carries a tag
        /// other than junction or symlink. The buffer has MAXIMUM_REPARSE_DATA_BUFFER_SIZE (16 KB),
        /// so any reparse data fits in it.
        /// </summary>
        internal static string InternalGetTarget(SafeFileHandle handle)
        {
            int outBufferSize = Marshal.SizeOf(typeof(REPARSE_DATA_BUFFER));
            // The unmanaged buffer is freed in the finally block on every path, including the
            // early null returns and the throws.
            IntPtr outBuffer = Marshal.AllocHGlobal(outBufferSize);

            try
            {
                int bytesReturned;
                // FSCTL_GET_REPARSE_POINT takes no input buffer. bytesReturned is not consulted;
                // the offsets and lengths inside the data are used instead.
                bool success = Kernel32.DeviceIoControl(handle.DangerousGetHandle(), FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, outBuffer, outBufferSize,
                out bytesReturned, IntPtr.Zero);

                if (!success)
                {
                    int result = Marshal.GetLastWin32Error();
                    // A plain file or directory fails with ERROR_NOT_A_REPARSE_POINT. That case
                    // becomes null, so callers can use the result as a test for a link.
                    if (result == ERROR_NOT_A_REPARSE_POINT)
                    {
                        return null;
                    }

                    ThrowLastWin32Error(
                        string.Format("Unable to get information about junction point. error={0}", result));
                }
                // Copies the unmanaged bytes into the managed struct, including the whole
                // PathBuffer array.
                var reparseDataBuffer = (REPARSE_DATA_BUFFER)Marshal.PtrToStructure(outBuffer, typeof(REPARSE_DATA_BUFFER));

                if (reparseDataBuffer.ReparseTag != IO_REPARSE_TAG_MOUNT_POINT
                    && reparseDataBuffer.ReparseTag != IO_REPARSE_TAG_SYMLINK)
                {
                    return null;
                }

                string target = null;

                if (reparseDataBuffer.ReparseTag == IO_REPARSE_TAG_SYMLINK)
                {
                    // Offsets and lengths are byte counts into the symlink's path buffer, which
                    // follows a 4-byte Flags field, so it starts 4 bytes into PathBuffer here.
                    target = Encoding.Unicode.GetString(reparseDataBuffer.PathBuffer, reparseDataBuffer.PrintNameOffset + 4,
                    reparseDataBuffer.PrintNameLength);
                }
                else if (reparseDataBuffer.ReparseTag == IO_REPARSE_TAG_MOUNT_POINT)
                {
                    // Junctions use the substitute name, which holds the target in NT form.
                    // Example: a substitute name of \??\C:\Data becomes C:\Data once the prefix is
                    // removed.
                    target = Encoding.Unicode.GetString(reparseDataBuffer.PathBuffer,
                    reparseDataBuffer.SubstituteNameOffset, reparseDataBuffer.SubstituteNameLength);
                    if (target.StartsWith(NonInterpretedPathPrefix))
                    {
                        target = target.Substring(NonInterpretedPathPrefix.Length);
                    }
                    // A NUL inside the decoded range cuts the name at that point.
                    if (target.Contains(TerminatingCharacter))
                    {
                        target = target.Substring(0, target.IndexOf(TerminatingCharacter, StringComparison.Ordinal));
                    }
                    // After the earlier steps, a name that still starts with a backslash loses
                    // that one character.
                    if (target.StartsWith(ObjectManagerSymLinkPrefix))
                    {
                        target = target.Substring(ObjectManagerSymLinkPrefix.Length);
                    }
                }
                return target;
            }
            finally
            {
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        private static void ThrowLastWin32Error(string message)
        {
            // Uses the exception built from the thread's last Win32 error as the inner exception,
            // under the given message.
            throw new Win32Exception(message, Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }
        /// <summary>
        /// Mirrors the mount-point form of the native reparse buffer: tag, data length, reserved,
        /// then name offsets and lengths in bytes relative to PathBuffer. The symlink form's extra
        /// Flags field is handled by the +4 above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct REPARSE_DATA_BUFFER
        {
            /// <summary>
            /// MAXIMUM_REPARSE_DATA_BUFFER_SIZE (16 KB) less the 16 bytes of the fields above.
            /// </summary>
            private const Int32 maxUnicodePathLength = 16 * 1024 - 16;
            public UInt32 ReparseTag;
            public UInt16 ReparseDataLength;
            public UInt16 Reserved;
            public UInt16 SubstituteNameOffset;
            public UInt16 SubstituteNameLength;
            public UInt16 PrintNameOffset;
            public UInt16 PrintNameLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = maxUnicodePathLength)]
            public byte[] PathBuffer;
        }
    }
}
