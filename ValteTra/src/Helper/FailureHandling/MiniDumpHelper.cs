/*
 * Writes a Windows minidump of the current process to a file by calling MiniDumpWriteDump from a
 * dbgcore.dll found under the common directory reported by EPNetAssemblyResolver.Paths. The
 * library handle and both function delegates are static and cached, so the library is loaded, and
 * each delegate is bound, once per process. Each call checks whether an exception is being handled
 * on the calling thread. If one is, the dump carries that exception's context; otherwise the dump
 * has no exception information. A failed native call is logged and turned into a thrown
 * Win32Exception, so callers see the failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ValteTra.Helper.Log;
using Microsoft.Win32.SafeHandles;
using ValteTra.NativeCode;

namespace ValteTra.Helper.FailureHandling
{
    public class MiniDumpHelper
    {
        /// <summary>
        /// Module handle shared by every call; passed by ref to MarshalHelper.LoadLibrary and then
        /// compared with IntPtr.Zero to decide whether the export can be bound.
        /// </summary>
        private static IntPtr _dbgcoreLibrary;
        /// <summary>
        /// Relative to the common directory, so the library is loaded from a dbgcore subfolder
        /// there rather than from the system search path.
        /// </summary>
        private const string DbgcoreDllName = @"dbgcore\dbgcore.dll";
        private const string MiniDumpWriteDumpFunctionName = "MiniDumpWriteDump";

        /// <summary>
        /// A null or whitespace path returns without writing anything. dumpType goes unchanged to
        /// the native call. A library that does not load throws DllNotFoundException carrying the
        /// full library path, and a failed dump throws Win32Exception.
        /// </summary>
        public static void WriteDump(string path, MINIDUMP_TYPE dumpType = MINIDUMP_TYPE.Normal)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var tpCommonPath = EPNetAssemblyResolver.Paths.TPCommonDirectory;
            var libraryPath = Path.Combine(tpCommonPath, DbgcoreDllName);

            Exception ex = null;

            // The dump always targets the calling process, so the handle and id come from
            // Process.GetCurrentProcess.
            var current = Process.GetCurrentProcess();
            var currentPid = (uint)current.Id;
            var currentHandle = current.Handle;

            // init current thread id
            var exp = new MiniDumpExceptionInformation
            {
                ThreadId = ValteTra.NativeCode.Kernel32.GetCurrentThreadId(),
                ClientPointers = false,
                ExceptionPointers = Marshal.GetExceptionPointers()
            };

            /*loading fuction from dbgcore*/
            MarshalHelper.LoadLibrary(ref _dbgcoreLibrary, libraryPath);

            // Marshal.GetExceptionPointers is non-zero only while an exception is being handled,
            // and that decides which delegate shape gets bound. Each shape is bound once and kept
            // in its static field for later calls.
            if (_dbgcoreLibrary != IntPtr.Zero)
            {
                if (exp.ExceptionPointers == IntPtr.Zero && _miniDumpWriteDumpDelegate == null)
                {
                    _miniDumpWriteDumpDelegate = (MiniDumpWriteDumpDelegate)MarshalHelper.LoadFunction<MiniDumpWriteDumpDelegate>(_dbgcoreLibrary, MiniDumpWriteDumpFunctionName);
                }
                else if (exp.ExceptionPointers != IntPtr.Zero && _miniDumpWriteDumpExceptionDelegate == null)
                {
                    _miniDumpWriteDumpExceptionDelegate = (MiniDumpWriteDumpExceptionDelegate)MarshalHelper.LoadFunction<MiniDumpWriteDumpExceptionDelegate>(_dbgcoreLibrary, MiniDumpWriteDumpFunctionName);
                }
            }
            else
            {
                throw new DllNotFoundException(libraryPath);
            }

            var success = false;

            // FileMode.Create truncates a file already at path. The stream is closed when the
            // native call returns, before the result is examined.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Params: currentProcessHandle={0}, currentProcessId={1}, SafeFileHandle={2}, dumpType={3}", currentHandle, currentPid, fileStream.SafeFileHandle, dumpType);

                // Without exception pointers, the exception parameter is passed as IntPtr.Zero.
                // Otherwise the struct holding the current thread id and the pointers is passed by
                // ref.
                if (exp.ExceptionPointers == IntPtr.Zero)
                {
                    success = _miniDumpWriteDumpDelegate(currentHandle, currentPid, fileStream.SafeFileHandle, dumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
                else
                {
                    success = _miniDumpWriteDumpExceptionDelegate(currentHandle, currentPid, fileStream.SafeFileHandle, dumpType, ref exp, IntPtr.Zero, IntPtr.Zero);
                }
            }

            if (!success)
            {
                // The native error code is wrapped in a Win32Exception here, but it is thrown only
                // after the matching failure message is logged below.
                ex = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // Success only logs. Both failure branches log the error and rethrow, so a failed dump
            // never returns normally.
            if (success && exp.ExceptionPointers == IntPtr.Zero)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "MiniDumpNativeMethods.MiniDumpWriteDump without MiniDumpExceptionInformation succeeded");
            }
            else if (success && exp.ExceptionPointers != IntPtr.Zero)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "MiniDumpNativeMethods.MiniDumpWriteDump with MiniDumpExceptionInformation succeeded");
            }
            else if (!success && exp.ExceptionPointers == IntPtr.Zero)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "MiniDumpNativeMethods.MiniDumpWriteDump without MiniDumpExceptionInformation failed", ex);
                throw ex;
            }
            else if (!success && exp.ExceptionPointers != IntPtr.Zero)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "MiniDumpNativeMethods.MiniDumpWriteDump with MiniDumpExceptionInformation failed", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Information required to write an exception dump (if applicable)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct MiniDumpExceptionInformation
        {
            /// <summary>
            /// Filled from GetCurrentThreadId, so the dump points at the thread that was handling
            /// the exception.
            /// </summary>
            public UInt32 ThreadId;
            public IntPtr ExceptionPointers; // If null during writing minidump must provide MiniDumpWithFullMemory flag or will always be null in the resulting file
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers; // When low trust code can't read from this process pass TRUE in this member, so that MiniDumpWriteDump treats the exception pointer as an RVA
        }

        private static Type _source = typeof(MiniDumpHelper);
        private static MiniDumpWriteDumpDelegate _miniDumpWriteDumpDelegate = null;
        private static MiniDumpWriteDumpExceptionDelegate _miniDumpWriteDumpExceptionDelegate = null;
        /// <summary>
        /// Both delegate types bind the same export and differ only in the fifth parameter: a raw
        /// IntPtr, always passed as zero, or a ref to MiniDumpExceptionInformation.
        /// </summary>
        private delegate bool MiniDumpWriteDumpDelegate(IntPtr hProcess, uint processId, SafeHandle hFile, MINIDUMP_TYPE dumpType, IntPtr expParam, IntPtr userStreamParam, IntPtr callbackParam);
        private delegate bool MiniDumpWriteDumpExceptionDelegate(IntPtr hProcess, uint processId, SafeHandle hFile, MINIDUMP_TYPE dumpType, ref MiniDumpExceptionInformation expParam, IntPtr userStreamParam, IntPtr callbackParam);
    }
}
