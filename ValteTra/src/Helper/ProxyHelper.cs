/*
 * Looks up the system proxy for given addresses and reads or edits the WinINet proxy bypass list
 * of the default connection. GetBypassString and SetBypassProxy each marshal a single
 * INTERNET_PER_CONN_PROXY_BYPASS option into native memory, call WinINet and free that memory in
 * finally. GetBypassList, AddOverrideProxy and RemoveOverrideProxy do read-modify-write on top of
 * them: they read the semicolon-separated string, change the list and write the whole string back.
 */
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using static ValteTra.NativeCode.wininet;

namespace ValteTra.Helper
{
    public static class ProxyHelper
    {
        /// <summary>
        /// WinINet bypass token that matches host names without a dot; it can be passed to
        /// AddOverrideProxy like any address.
        /// </summary>
        public static readonly string LocalAddresses = "<local>";

        /// <summary>
        /// Returns the proxy for the first address that does not go direct. It returns null when no
        /// proxy object is obtained, when every address is bypassed, or when no addresses are
        /// given.
        /// </summary>
        public static Uri GetProxyUri(params Uri[] uris)
        {
            Uri proxyUri = null;

            IWebProxy proxy = GetDefaultUserProxy();
            if (proxy == null)
            {
                return null;
            }

            foreach (Uri uri in uris)
            {
                // GetProxy hands back the destination itself when no proxy applies, and Uri
                // equality compares by value, so an unchanged result means "direct".
                proxyUri = proxy.GetProxy(uri);

                if (proxyUri != uri)
                {
                    return proxyUri;
                }
            }

            return null;
        }

        public static IWebProxy GetDefaultUserProxy()
        {
            // A non-interactive process reads the proxy inside the scope from
            // ImpersonatorHelper.Impersonate. The using block disposes that scope as soon as the
            // proxy object is returned.
            if (!Environment.UserInteractive)
            {
                using (ImpersonatorHelper.Impersonate())
                {
                    return WebRequest.GetSystemWebProxy();
                }
            }
            else
            {
                // already unpersonated value in interactive
                return WebRequest.GetSystemWebProxy();
            }
        }

        public static bool SetBypassProxy( string bypassString)
        {
            InternetPerConnOptionList list = new InternetPerConnOptionList();

            // Only one option is sent, but the sizing and copy loops below are written for any
            // number of options.
            InternetPerConnOption[] options = new InternetPerConnOption[1];
            int optionSize = 0;
            IntPtr optionPtr = IntPtr.Zero;
            try
            {
                options[0].dwOption = OptionType.INTERNET_PER_CONN_PROXY_BYPASS;

                // A null or empty bypass string is sent as a null pointer rather than as an empty
                // ANSI string.
                options[0].Value.szValue = string.IsNullOrEmpty(bypassString)
                    ? IntPtr.Zero
                    : Marshal.StringToHGlobalAnsi(bypassString);

                optionSize = Marshal.SizeOf(typeof (InternetPerConnOption));
                // The native block holds optionSize bytes per option, laid out back to back.
                optionPtr = Marshal.AllocCoTaskMem(optionSize*options.Length);

                if (optionPtr == IntPtr.Zero)
                {
                    return false;
                }

                for (int i = 0; i < options.Length; i++)
                {
                    // StructureToPtr copies the szValue pointer, not the string. The ANSI string
                    // must therefore stay allocated until InternetSetOption returns, and it is
                    // freed only in finally.
                    IntPtr opt = new IntPtr(optionPtr.ToInt64() + (i*optionSize));
                    Marshal.StructureToPtr(options[i], opt, false);
                }

                // Fill the list structure.
                list.pszConnection = IntPtr.Zero;
                // WinINet reads dwSize as the size of the list structure, so it must match the
                // marshalled layout.
                list.dwSize = Marshal.SizeOf(typeof (InternetPerConnOptionList));
                list.dwOptionCount = options.Length;
                list.dwOptionError = 0;
                list.pOptions = optionPtr;

                int size = list.dwSize;
                // A null handle applies the option to the default settings. After a successful
                // set, the SETTINGS_CHANGED and REFRESH calls make WinINet reload them, and their
                // own results are ignored.
                if (wininet.InternetSetOption(
                        IntPtr.Zero,
                        InternetOptionActions.INTERNET_OPTION_PER_CONNECTION_OPTION,
                        ref list, size))
                {
                    
                    wininet.InternetSetOption(
                        IntPtr.Zero,
                        InternetOptionActions.INTERNET_OPTION_SETTINGS_CHANGED,
                        IntPtr.Zero,
                        0
                    );
                    wininet.InternetSetOption(
                        IntPtr.Zero,
                        InternetOptionActions.INTERNET_OPTION_REFRESH,
                        IntPtr.Zero,
                        0
                    );
                    CallbackLogManager.Instance.DebugFormat(typeof(ProxyHelper), "Set proxy bypass to '{0}'", bypassString);
                    return true;
                }

                // A failed set is reported only as false; no exception is thrown and nothing is
                // logged.
                return false;
            }
            finally
            {
                // 释放所有的指针使用的内存
                if (optionPtr != IntPtr.Zero)
                {
                    // finally also runs on the early false return, so the option block is released
                    // on every path.
                    Marshal.FreeCoTaskMem(optionPtr);
                }

                // 释放为bypassString所有的指针使用的内存
                for (int i = 0; i < options.Length; i++)
                {
                    // Only a non-zero pointer is freed; null or empty input allocated no string.
                    if (options[i].Value.szValue != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(options[i].Value.szValue);
                    }
                }
            }
        }

        public static bool SetBypassProxy(List<string> exceptions)
        {
            // For example, ["<local>", "intranet"] is written as "<local>;intranet", and an empty
            // list is written as "".
            return SetBypassProxy(string.Join(";", exceptions));
        }

        public static string GetBypassString()
        {
            InternetPerConnOptionList list = new InternetPerConnOptionList();

            InternetPerConnOption[] options = new InternetPerConnOption[1];
            IntPtr optionsPtr = IntPtr.Zero;

            try
            {
                // Only the option id is filled in; WinINet writes the value into the native block
                // during the query.
                options[0].dwOption = OptionType.INTERNET_PER_CONN_PROXY_BYPASS;

                list.dwSize = Marshal.SizeOf(typeof(InternetPerConnOptionList));
                list.pszConnection = IntPtr.Zero;
                list.dwOptionCount = options.Length;
                list.dwOptionError = 0;

                // initialize memory block for array of InternetPerConnOptions structures
                int optionSize = Marshal.SizeOf(options[0]);
                optionsPtr = Marshal.AllocCoTaskMem(optionSize*options.Length);

                if (optionsPtr == IntPtr.Zero)
                {
                    return null;
                }

                for (int i = 0; i < options.Length; i++)
                {
                    IntPtr opt = new IntPtr(optionsPtr.ToInt64() + (i*optionSize));
                    Marshal.StructureToPtr(options[i], opt, false);
                }


                list.pOptions = optionsPtr;

                // Retrieve Bypass/Exceptions...
                int size = list.dwSize;
                // On success the filled option sits in native memory and is copied back into
                // options by the loop below.
                bool optionResult = wininet.InternetQueryOption(
                    IntPtr.Zero,
                    InternetOptionActions.INTERNET_OPTION_PER_CONNECTION_OPTION,
                    ref list,
                    ref size);

                if (!optionResult)
                {
                    // A failed query throws Win32Exception instead of returning null.
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                for (int i = 0; i < options.Length; i++)
                {
                    IntPtr opt = new IntPtr(optionsPtr.ToInt64() + (i*optionSize));
                    options[i] = (InternetPerConnOption) Marshal.PtrToStructure(opt, typeof (InternetPerConnOption));
                }

                // A zero value pointer gives null, which GetBypassList turns into an empty list.
                return Marshal.PtrToStringAnsi(options[0].Value.szValue);
            }
            finally
            {
                if (optionsPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(optionsPtr);
                }
            }
        }

        public static List<string> GetBypassList()
        {
            string bypassString = GetBypassString();
            if (bypassString == null)
            {
                return new List<string>();
            }

            // For example, "<local>;intranet;;" gives ["<local>", "intranet"], because empty
            // pieces are dropped.
            return bypassString.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public static bool AddOverrideProxy(string exceptionAddress)
        {
            List<string> bypassList = GetBypassList();
            // Matching is exact and case-sensitive. An address already present returns true
            // without writing anything.
            if (!bypassList.Contains(exceptionAddress))
            {
                bypassList.Add(exceptionAddress);
                return SetBypassProxy(bypassList);
            }
            return true;
        }

        public static bool RemoveOverrideProxy(string bypassAddress)
        {
            List<string> bypassList = GetBypassList();
            // Removes every exact match and rewrites the list even when nothing matched.
            bypassList.RemoveAll((it) => it == bypassAddress);
            return SetBypassProxy(bypassList);
        }
    }
}
