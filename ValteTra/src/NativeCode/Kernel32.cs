/*
 * P/Invoke bindings for kernel32: library loading, handles, process and thread identity, file
 * deletion and hard links, file identity queries, device control and WOW64 redirection. The nested
 * structs mirror their Win32 counterparts byte for byte, and the access, share, disposition and
 * attribute enums used by CreateFile live in NativeTypes. Calls that take a SafeFileHandle leave
 * its release to that handle, while calls returning IntPtr leave closing to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValteTra.NativeCode
{
    /// <summary>P/Invoke declarations of the Windows functions that ValteTra's helpers call.</summary>
    public static class Kernel32
    {
        /// <summary>
        /// U1 marshals the bool as one byte to match the Win32 BOOLEAN. The default four-byte BOOL
        /// would give the struct the wrong size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FILE_DISPOSITION_INFO { [MarshalAs(UnmanagedType.U1)] public bool DeleteFile; }
        /// <summary>
        /// Explicit layout at offset 0 acts as a union, so SetFileInformationByHandle needs only
        /// one ref type. bufferSize must still be the size of the member actually in use.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FileInformation { [FieldOffset(0)] public FILE_DISPOSITION_INFO FILE_DISPOSITION_INFO; }
        /// <summary>
        /// File size is FileSizeHigh &lt;&lt; 32 | FileSizeLow. The volume serial number together
        /// with FileIndexHigh and FileIndexLow identifies a file, so two paths with equal values
        /// are hard links to the same data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BY_HANDLE_FILE_INFORMATION { public uint FileAttributes; public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime; public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow; }
        [Flags]
        public enum MoveFileFlags : uint
        {
            /// <summary>
            /// With this flag, MoveFileEx records the move for the next boot. A null newFileName
            /// schedules deletion instead.
            /// </summary>
            MOVEFILE_DELAY_UNTIL_REBOOT = 4,
        }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string libFileName);
        /// <summary>
        /// Ansi because export names are stored as narrow strings; GetProcAddress has no wide
        /// variant.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentProcessId();
        /// <summary>
        /// Returns a pseudo-handle for the current process, which needs no CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint exitCode);
        /// <summary>
        /// size is in characters: it goes in as the StringBuilder capacity and comes back as the
        /// length written, without the terminator.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        public static extern bool QueryFullProcessImageName(IntPtr hProcess, uint flags, StringBuilder exeName, ref uint size);
        /// <summary>
        /// Returns the number of characters copied, or 0 on failure, for example on 32-bit Windows
        /// where there is no such directory.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetSystemWow64Directory([Out] char[] buffer, uint size);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT nameType, StringBuilder buffer, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFileInformationByHandle(SafeFileHandle hFile, FileInformationClass fileInformationClass, ref FileInformation fileInformation, int bufferSize);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DeleteFile(string fileName);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string fileName, EFileAccess desiredAccess, EFileShare shareMode, IntPtr securityAttributes, ECreationDisposition creationDisposition, EFileAttributes flagsAndAttributes, IntPtr templateFile);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION fileInformation);
        /// <summary>
        /// Starts enumerating the hard-link names of a file; each name comes back without the drive
        /// letter. If stringLength is too small, the call fails and stringLength holds the size
        /// needed. The handle is closed with FindClose, and INVALID_HANDLE_VALUE (-1) signals
        /// failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstFileNameW(string fileName, uint flags, ref uint stringLength, StringBuilder linkName);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool FindNextFileNameW(IntPtr hFindStream, ref uint stringLength, StringBuilder linkName);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FindClose(IntPtr hFindFile);
        /// <summary>
        /// The order is the new link name first, then the existing file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint ioControlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
        /// <summary>
        /// oldValue receives an opaque value that must be handed back to
        /// Wow64RevertWow64FsRedirection. Redirection is switched per thread, so both calls must
        /// run on the same thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);
    }
}
