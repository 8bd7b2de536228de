/*
 * Maps hive names to RegistryHive, opens the 32-bit SOFTWARE key, and reads, writes or deletes
 * values under a path relative to an open key. The Try* methods turn any exception into false.
 * GetUserValue reads a string value from one user's hive under HKEY_USERS, chosen by SID.
 */
using ValteTra.Helper.Log;
using Microsoft.Win32;
using System;
using System.Security.Principal;

namespace ValteTra.Helper
{
    public static class RegistryHelper
    {
        public static RegistryHive ParseRegistryHive(string name)
        {
            // Matching is exact and case-sensitive: "hklm" throws ArgumentException, and only
            // HKCR, HKCU and HKLM have short forms.
            switch (name)
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    return RegistryHive.ClassesRoot;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return RegistryHive.CurrentUser;
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return RegistryHive.LocalMachine;
                case "HKEY_USERS":
                    return RegistryHive.Users;
                case "HKEY_CURRENT_CONFIG":
                    return RegistryHive.CurrentConfig;
#pragma warning disable 618
                case "HKEY_PERFORMANCE_DATA":
                    return RegistryHive.PerformanceData;
                case "HKEY_DYN_DATA":
                    return RegistryHive.DynData;
#pragma warning restore 618
                default:
                    throw new ArgumentException($"The registry hive '{name}' is not supported", nameof(name));
            }
        }

        public static RegistryKey OpenKey_Software_x86(bool writable = false, RegistryView view = RegistryView.Default)
        {
            RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            // A 64-bit process reaches 32-bit software settings under Wow6432Node, while a 32-bit
            // process opens SOFTWARE directly. OpenSubKey returns null when the key is missing.
            if (WowHelper.Is64BitProcess)
            {
                return localMachine.OpenSubKey(@"SOFTWARE\Wow6432Node", writable);
            }
            else
            {
                return localMachine.OpenSubKey(@"SOFTWARE", writable);
            }
        }

        public static RegistryKey OpenKeyCurrentUser(bool writable = false)
        {
            // An empty subkey name opens HKCU itself, giving the caller its own handle with the
            // requested access.
            return Registry.CurrentUser.OpenSubKey("", writable);
        }


        public static object GetValueByPath(this RegistryKey key, string path, string valueName)
        {
            // The subkey is opened read-only and disposed after the read. A missing subkey or
            // value yields null.
            using (RegistryKey regKey = key.OpenSubKey(path))
            {
                return regKey?.GetValue(valueName);
            }
        }

        public static bool TryGetValueSoftwareX86(string path, string valueName, out object value,  bool writable = false, RegistryView view = RegistryView.Default)
        {
            value = null;
            try
            {
                // A missing value returns false. So does any exception, including one from a null
                // SOFTWARE key.
                value = OpenKey_Software_x86(writable, view).GetValueByPath(path, valueName);
                return value != null;
            }
            catch
            {
                return false;
            }
        }


        public static RegistryValueKind GetValueKindByPath(this RegistryKey key, string path, string valueName)
        {
            using (RegistryKey regKey = key.OpenSubKey(path))
            {
                // GetValueKind throws IOException when the subkey exists but the value does not.
                return regKey == null ? RegistryValueKind.Unknown : regKey.GetValueKind(valueName);
            }
        }
        public static void SetValueByPath(this RegistryKey key, string path, string valueName, object value)
        {
            // Writes through Registry.SetValue using the key's full name, such as
            // "HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node" plus "\" plus path. Missing subkeys are
            // created, and the key object supplies only its name.
            Registry.SetValue(key.ToString() + "\\"+path, valueName, value);
        }
        public static bool TrySetValueSoftwareX86(string path, string valueName, object value)
        {
            try
            {
                // Because only the key's name is used, opening it read-only does not stop the
                // write.
                OpenKey_Software_x86(false).SetValueByPath(path, valueName, value);
                return true;
            }
            catch
            {
                return false;
            }

        }
        public static void DeleteValueByPath(this RegistryKey key, string path, string valueName)
        {
            using (RegistryKey regKey = key.OpenSubKey(path, true))
            {
                // A missing subkey or value is a no-op, because throwOnMissingValue is false.
                regKey?.DeleteValue(valueName, false);
            }
        }

        public static string GetUserValue(string sid, string key, string name)
        {
            try
            {
                object objval = null;
                using (RegistryKey logonUserRootKey = Registry.Users.OpenSubKey(sid))
                {
                    if (logonUserRootKey != null)
                    {
                        using (RegistryKey rk = logonUserRootKey.OpenSubKey(key))
                        {
                            if (rk != null)
                            {
                                // DoNotExpandEnvironmentNames returns REG_EXPAND_SZ data with its
                                // %VARIABLE% references unexpanded.
                                objval = rk.GetValue(name, null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                            }
                        }
                    }
                }

                // Only string data is returned; DWORD, binary or multi-string values give null.
                if (objval != null && objval is string)
                {
                    return objval.ToString();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and end in null, the same result as a missing hive, key or
                // value.
                Loghelper.Instance.Error(typeof(RegistryHelper), "GetUserValue", e);
            }

            return null;
        }
    }
}
