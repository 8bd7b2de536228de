/*
 * Releases native SIDs, local memory and handles, skipping zero values and logging, rather than
 * throwing, when the Win32 call reports failure.
 */
namespace ValteTra
{
    using System;
    using Helper.Log;
    using NativeCode;

    public class HandleHelper
    {
        private static Type _source = typeof (HandleHelper);

        public static void FreeSid(IntPtr pSid)
        {
            // Win32 FreeSid returns NULL on success, so a non-zero result counts as failure.
            if ((pSid != IntPtr.Zero) && (Advapi32.FreeSid(pSid) != IntPtr.Zero))
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "FreeSid failed");
            }
        }

        public static void LocalFree(IntPtr hMem)
        {
            // LocalFree likewise returns NULL on success and the original handle on failure.
            if ((hMem != IntPtr.Zero) && (Kernel32.LocalFree(hMem) != IntPtr.Zero))
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "LocalFree failed - Error={0}",
                                                        System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }

        public static void CloseHandle(IntPtr hObject)
        {
            // CloseHandle reports failure through false, and that failure is only logged as a
            // warning.
            if ((hObject != IntPtr.Zero) && (!Kernel32.CloseHandle(hObject)))
            {
                CallbackLogManager.Instance.WarnFormat(_source, "CloseHandle failed - Error={0}",
                                                       System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }
    }
}
