/*
 * Loads a native library, resolves an export into a managed delegate, and frees unmanaged memory,
 * logging failures. LoadLibrary fills a handle that LoadFunction then takes, so a zero handle must
 * be checked between the two calls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ValteTra.Helper.Log;

namespace ValteTra.Helper
{
    public class MarshalHelper
    {
        private static Type _source = typeof(MarshalHelper);

        public static void LoadLibrary(ref IntPtr library, string dllFullPath)
        {
            // An existing nonzero handle is kept, so repeated calls load the library once. On
            // failure the handle stays zero and only a log entry reports it.
            if (library == IntPtr.Zero)
                library = NativeCode.Kernel32.LoadLibrary(dllFullPath);

            if (library == IntPtr.Zero)
            {
                var ex = new Win32Exception(Marshal.GetLastWin32Error());
                CallbackLogManager.Instance.ErrorFormat(_source, "LoadLibrary '{0}'failed - exception={1}", dllFullPath, ex.ToString());
                return;
            }
        }

        public static Delegate LoadFunction<T>(IntPtr library, string functionName)
        {
            var functionPointer = NativeCode.Kernel32.GetProcAddress(library, functionName);

            if (functionPointer == IntPtr.Zero)
            {
                throw new Exception("Could not find function : " + functionName);
            }

            try
            {
                // T must be a delegate type matching the export's signature. The result is typed
                // Delegate, and callers cast it to T.
                var res = Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(T));
                CallbackLogManager.Instance.DebugFormat(_source, "Function found :{0} pointer:{1}", functionName, functionPointer);
                return res;
            }
            catch (MarshalDirectiveException e)
            {
                throw new Exception("Could not marshal function : " + functionName + e.ToString());
            }
        }

        public static void FreeHGlobal(IntPtr pointer)
        {
            // Zero pointers are skipped, and errors from the free are logged rather than thrown.
            if (pointer != IntPtr.Zero)
            {
                try
                {
                    Marshal.FreeHGlobal(pointer);
                }
                catch (Exception ex)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "FreeHGlobal(pointer='{0})'failed - exception={1}", pointer, ex.ToString());
                }
            }
        }
    }
}
