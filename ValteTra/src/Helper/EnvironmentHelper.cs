/*
 * Queries the process and user environment: the OS platform, the WOW64 system folder, the 32-bit
 * Program Files path, the logged-on user name, the domain, the profile type, and a registry flag
 * for a non-persistent VDI desktop. When the process is not interactive, the user-specific lookups
 * run inside an ImpersonatorHelper scope that is disposed when the lookup ends.
 */
using System;
using System.Management;
using System.Security.Principal;
using ValteTra.NativeCode;

namespace ValteTra.Helper
{
    public class EnvironmentHelper
    {
        /// <summary>
        /// True where the Windows API is missing: the helpers that wrap it then do the Unix equivalent.
        /// </summary>
        public static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix; }
        }

        public static bool TryGetSystem64Folder(out string folder)
        {
            folder = null;

            try {
                const uint length = 256;

                var buffer = new char[length];
                // The call returns 0 on failure, for example on 32-bit Windows. Then folder stays
                // null while the method still returns true, and only an exception, such as a path
                // longer than the 256-character buffer, yields false.
                var finalLength = Kernel32.GetSystemWow64Directory(buffer, length);

                if (finalLength != 0) {
                    folder = new string(buffer, 0, (int)finalLength);
                }

                return true;
            } catch (Exception) {
                return false;
            }
        }

        public static string ProgramFiles_x86
        {
            // On a 64-bit OS, 32-bit programs go under ProgramFiles(x86); on a 32-bit OS,
            // ProgramFiles already holds them.
            get {
                if (WowHelper.Is64BitOperatingSystem) {
                    return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                
                return System.Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        public static string GetLogonUserName()
        {
            // An interactive process already runs as the user. Otherwise the name is read while
            // the impersonation is active, and null is returned if impersonation failed.
            if (System.Environment.UserInteractive == true) {
                return System.Environment.UserName;
            } else {
                using (ImpersonatorHelper imp = ImpersonatorHelper.Impersonate()) {
                    if (imp.IsImpersonated == false) {
                        return null;
                    }

                    return System.Environment.UserName;
                }
            }
        }

        public static string GetDomainName()
        {
            return DomainHelper.GetOrganizationDomain(null);
        }

        public static UserEnv.Win32ProfileType? GetProfileType()
        {
            uint profileType = 0;

            // GetProfileType fills the flags through ref; a false return yields null rather than a
            // profile type.
            if (UserEnv.GetProfileType(ref profileType)) {
                return (UserEnv.Win32ProfileType)profileType;
            }

            return null;
        }

        public static bool IsRoamingProfile()
        {
            bool result = false;

            // Interactive processes always get false here. Only the impersonated, non-interactive
            // path compares against Roaming, and a null profile type also gives false.
            if (System.Environment.UserInteractive == false) {
                using (ImpersonatorHelper imp = ImpersonatorHelper.Impersonate()) {
                    UserEnv.Win32ProfileType? profileType = GetProfileType();
                    UserEnv.Win32ProfileType profileTypeMatch = UserEnv.Win32ProfileType.Roaming;

                    result = (profileType == profileTypeMatch);
                }
            }

            return result;
        }

        //---------------------------------------------------------------------
        //
        //                        Non-Persistent
        //
        // Problem:
        // if a process run in a Non-Persistent desktop, can't impersonate 
        // the current user to read HKEY_CURRENT_USER registry
        //
        // Solution:
        // use the registry to figure out if we're running in Non-Persistent
        // fortunately, there's a registry value that indicates a Non-Persistent
        // desktop
        //
        // HKEY_LOCAL_MACHINE\SOFTWARE\VMware, Inc.\VMware VDM\Node Manager\Dedicated Pool
        // 
        //---------------------------------------------------------------------
        public static bool IsVDINonPersistent()
        {
            object result;

            // True only when the value can be read through the 64-bit registry view and is the
            // string "0"; a missing key or value gives false.
            return RegistryHelper.TryGetValueSoftwareX86(@"VMware, Inc.\VMware VDM\Node Manager", "Dedicated Pool", out result, false, Microsoft.Win32.RegistryView.Registry64) &&
                   (string)result == "0";
        }
    }
}
