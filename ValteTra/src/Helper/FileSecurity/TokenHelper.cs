/*
 * Opens the access token of the current process or the current thread for PrivilegeHelper to work
 * on. Both methods return the token and, through the out parameter, the process or thread handle
 * it came from. When the token cannot be opened they return IntPtr.Zero instead of throwing.
 * AdjustPrivilegeHelper stores both values and closes them on dispose.
 */
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using System;
using System.Runtime.InteropServices;

namespace ValteTra.Helper.FileSecurity
{
    public class TokenHelper
    {
        private static Type _source = typeof(TokenHelper);

        public static IntPtr GetProcessToken(uint desiredAccess, out IntPtr handle)
        {
            // Unix has no access tokens: no token, so privilege changes do nothing.
            if (EnvironmentHelper.IsUnix)
            {
                handle = IntPtr.Zero;
                return IntPtr.Zero;
            }
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("GetProcessToken begins - pid={0}", Kernel32.GetCurrentProcessId()));
            IntPtr token = IntPtr.Zero;
            // GetCurrentProcess returns a pseudo-handle. The handle stays set even when opening
            // the token fails.
            handle = Kernel32.GetCurrentProcess();

            bool result = Advapi32.OpenProcessToken(handle, desiredAccess, out token);
            if (!result)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, string.Format("Unable to GetProcessToken - OpenProcessToken failed - error={0}", Marshal.GetLastWin32Error()));
                return IntPtr.Zero;
            }
            CallbackLogManager.Instance.DebugFormat(_source, "GetProcessToken succeeded");

            return token;
        }

        /// <summary>
        /// A thread that is not impersonating has no token of its own. In that case the thread
        /// first impersonates the process's own security context so that a thread token exists, and
        /// then that token is opened.
        /// </summary>
        public static IntPtr GetThreadToken(uint desiredAccess, out IntPtr handle)
        {
            // Unix has no access tokens: no token, so privilege changes do nothing.
            if (EnvironmentHelper.IsUnix)
            {
                handle = IntPtr.Zero;
                return IntPtr.Zero;
            }
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("GetThreadToken begins - tid={0}", Kernel32.GetCurrentThreadId()));
            IntPtr token = IntPtr.Zero;
            handle = Kernel32.GetCurrentThread();

            // openAsSelf is false, so the access check for opening the token uses the calling
            // thread's context.
            bool result = Advapi32.OpenThreadToken(handle, desiredAccess, false, out token);
            if (result)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "GetThreadToken succeeded (no need impersonation)");
                return token;
            }
            int errorCode = Marshal.GetLastWin32Error();
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("Unable to GetThreadToken - OpenProcessToken failed (before impersonation) - error={0}", errorCode));
            if (errorCode == Winerror.E_NO_TOKEN)
            {
                // The impersonation started here stays in effect on the thread after the method
                // returns, so privilege changes made through this token affect only this thread.
                result = Advapi32.ImpersonateSelf(SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation);
                if (!result)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "Unable to GetThreadToken - ImpersonateSelf failed");
                    return IntPtr.Zero;
                }
                result = Advapi32.OpenThreadToken(handle, desiredAccess, false, out token);
                if (!result)
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "Unable to GetThreadToken - OpenProcessToken failed (after impersonation)");
                    return IntPtr.Zero;
                }
                CallbackLogManager.Instance.DebugFormat(_source, "GetThreadToken succeeded (after impersonation)");
                return token;
            }

            // Any other error from OpenThreadToken gives IntPtr.Zero; the error appears only in
            // the debug log.
            return IntPtr.Zero;
        }
    }
}
