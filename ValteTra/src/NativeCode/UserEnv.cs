/*
 * Asks Userenv for the current user's profile type and exposes the flags as a nullable enum.
 */
namespace ValteTra.NativeCode
{
    using System;
    using System.Runtime.InteropServices;

    public class UserEnv
    {
        [Flags]
        public enum Win32ProfileType : uint
        {
            /// <summary>
            /// Zero means no flag bits are set, so HasFlag(Local) is always true.
            /// </summary>
            Local      = 0x0000,
            Temporary  = 0x0001,
            Roaming    = 0x0002,
            Mandatory  = 0x0004
        }

        [DllImport("Userenv.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetProfileType(ref uint pdwflags);

        public static Win32ProfileType? GetProfileType()
        {
            uint flags = 0;
            if (GetProfileType(ref flags))
            {
                return (Win32ProfileType)flags;
            }
            // Null means the native call failed; SetLastError lets Marshal.GetLastWin32Error read
            // the cause.
            return null;
        }
    }
}
