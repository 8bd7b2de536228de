/*
 * Reads a cached verbose-mode flag from the registry and wraps Windows Terminal Services calls for
 * listing sessions, reading per-session strings and impersonating a session's user.
 * GetSessionsInfo enumerates sessions natively and passes each entry to ToSessionInfo, which calls
 * GetWTSSessionInfo twice (user, domain) and builds a SessionInfo. VerboseModeHelper keeps two
 * static caches, the raw registry object and the parsed flag, so the registry is normally read
 * once per process. Native buffers from WTS calls are freed in finally blocks after their contents
 * have been copied into managed strings or objects.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Schema;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using ValteTra.NativeCode;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.ComponentModel;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.Win32;
using System.Management;
using ValteTra.Helper.Log;
using System.Security.Cryptography;

namespace ValteTra.Helper
{
    /// <summary>
    /// Helper for Verbose mode
    /// </summary>
    public class VerboseModeHelper
    {
        /// <summary>
        /// Registry value name read under the "WeldeVel\\Endpoint Security" path by
        /// GetVerboseFromRegistry.
        /// </summary>
        private const string VerboseModeRegistryName = "ClientVerboseMode";

        /// <summary>
        /// cache of the is_verbose(nullable) to avoided repeated read from the registry
        /// </summary>
        private static bool? isVerbose = null;

        /// <summary>
        /// Only a stored value of exactly 1 turns verbose on; any other integer, such as 0 or 2,
        /// yields false.
        /// </summary>
        private static readonly int verboseEnabledValue = 1;

        /// <summary>
        /// Value read from the registry
        /// </summary>
        internal static object _verboseRegistryValue;

        /// <summary>
        /// Query if verbose mode enabled in registry
        /// </summary>
        /// <returns>true if Verbose, otherwise false</returns>
        public static bool VerboseModeEnabled()
        {
            // The registry is consulted only while the parsed flag is unset; once isVerbose has a
            // value, later calls return it directly.
            if (!isVerbose.HasValue)
            {
                try
                {
                    GetVerboseFromRegistry();
                }
                catch
                {
                    // The exception is logged at Info level and swallowed, so a registry problem
                    // reaches the caller only as a false result.
                    CallbackLogManager.Instance.Info(typeof(VerboseModeHelper), "exception reading verbose registry");
                }
            }

            // Still unset means the value was missing or reading it failed; both cases report
            // false and the next call tries again.
            if (!isVerbose.HasValue)
            {
                return false;
            }

            return isVerbose.Value;
        }

        private static void GetVerboseFromRegistry()
        {
            // The raw object is cached separately, so once read it is not fetched again, even when
            // converting it keeps failing.
            if (_verboseRegistryValue == null)
            {
                _verboseRegistryValue = RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), 
                    "WeldeVel\\Endpoint Security", VerboseModeRegistryName);
            }
            
            if (_verboseRegistryValue != null)
            {
                // The cast unboxes to int, so a stored object of another type throws here;
                // isVerbose then stays null and each later call repeats the cast and logs again.
                isVerbose = (int)_verboseRegistryValue == verboseEnabledValue;
            }
        }
    }

   
    /// <summary>
    /// Represents a Terminal Services user session
    /// </summary>
    public class SessionInfo
    {
        public string UserName;
        public string DomainName;
        public string UserDomainName;
        public uint SessionId;
        public bool Active;
        public SessionInfo(uint sessionId, string userName, string domainName, bool active)
        {
            SessionId = sessionId;
            UserName = userName;
            DomainName = domainName;
            UserDomainName = string.Format("{0}\\{1}", DomainName, UserName);
            Active = active;
        }

        /// <summary>
        /// GetSessionsInfo relies on this text when it joins active sessions with "|" for its debug
        /// log.
        /// </summary>
        public override string ToString()
        {
            return string.Format("SessionInfo: sessionId={0}, userName={1}, domainName={2}, userDomainName={3}, active={4}",
                    SessionId,
                    UserName,
                    DomainName,
                    UserDomainName,
                    Active);
        }
    }

    /// <summary>
    /// Win routines for Windows Terminal Services 
    /// </summary>
    public class WinTerminalServerHelper
    {
        /// <summary>
        /// Source type passed to every log call in this class.
        /// </summary>
        internal static readonly Type _source = typeof(WinTerminalServerHelper);

         #region WTS
        /// <summary>
        /// Implementation of the WTSQuerySessionInformation call
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="wtsInfoClass"></param>
        /// <returns></returns>
        public static string GetWTSSessionInfo(uint sessionId, WTS_INFO_CLASS wtsInfoClass)
        {
            // Get information about the session
            IntPtr buffer = IntPtr.Zero;
            uint bytesReturned = 0;

            // WTSQuerySessionInformation
            if (!Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, wtsInfoClass, out buffer, out bytesReturned))
            {
                // On failure the Win32 error code is logged and null is returned, so ToSessionInfo
                // may build a SessionInfo with null names.
                CallbackLogManager.Instance.ErrorFormat(_source, "WTSQuerySessionInformation(sessionId={0}, wtsInfoClass={1}) failed - error={2}", sessionId, wtsInfoClass.ToString(), System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                return null;
            }
            try
            {
                // The buffer is read as a null-terminated ANSI string; the finally frees the
                // native buffer once the managed copy exists.
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer);
            }
            finally
            {
                Wtsapi32.WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Impersonates the user logged on to the specified session.
        /// </summary>
        /// <param name="sessionId">sessionId of the user to impersonate</param>
        public static bool ImpersonateLoggedOnUser(uint sessionId)
        {
            // Starting at zero gives the finally block a defined handle to close even when
            // WTSQueryUserToken fails.
            IntPtr token = IntPtr.Zero;
            bool success = false;
            // Both failure branches throw into the local catch, which logs them the same way and
            // turns them into a false return instead of an exception.
            try
            {
                // Get user token
                if (Wtsapi32.WTSQueryUserToken(sessionId, out token))
                {
                    // Impersonation applies to the calling thread and stays in effect after the
                    // token is closed in finally; nothing in this method reverts it.
                    if (Advapi32.ImpersonateLoggedOnUser(token))
                    {
                        success = true;
                    }
                    else
                    {
                        throw new Exception("ImpersonateLoggedOnUser failed", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                }
                else
                {
                    // The error code is read immediately after the failed call, before other calls
                    // can replace the last error.
                    int ret = Marshal.GetLastWin32Error();
                    throw new Exception(string.Format("WTSQueryUserToken failed - ErrorCode=0x{0:X}", ret), new Win32Exception(ret));
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(_source, "unable to ImpersonateLoggedOnUser - exception=" + e.ToString());
                success = false;
            }
            finally
            {
                // Close the Token that was previously opened.
                HandleHelper.CloseHandle(token);
            }

            // Used only for the debug log line.
            string result = success ? "success" : "failure";
            CallbackLogManager.Instance.DebugFormat(_source, "ImpersonateLoggedOnUser with " + result);
            return success;
        }

        /// <summary>
        /// Gets information about the state of the user sessions.
        /// </summary>
        /// <returns>List of SessionInfo object</returns>
        public static IEnumerable<SessionInfo> GetSessionsInfo()
        {
            // On Unix an empty list is returned without any native call.
            var retVal = new List<SessionInfo>();
            // Unix has no terminal services sessions to take a user from.
            if (EnvironmentHelper.IsUnix)
            {
                return retVal;
            }
            // Get the list of all terminal services sessions
            IntPtr pSessionInfo = IntPtr.Zero;
            int sessionCount = 0;
            try
            {
                // Enumerate sessions
                if (false == Wtsapi32.WTSEnumerateSessions(
                    IntPtr.Zero,//handler
                    0,  // Reserved; must be zero
                    1,  // version 1
                    ref pSessionInfo,
                    ref sessionCount))
                {
                    // Error code taken right after the failed enumeration call.
                    int ret = Marshal.GetLastWin32Error();
                    throw new ExternalException(string.Format("WTSEnumerateSessions failed - ErrorCode=0x{0:X}", ret), Marshal.GetLastWin32Error());
                }
                // The native result is a contiguous array of WTS_SESSION_INFO; entry i sits at
                // base + i * SizeOf(WTS_SESSION_INFO), and the address is kept as a 64-bit number
                // so pointers are not truncated.
                long dataOffset = pSessionInfo.ToInt64();
                for (int i = 0; i < sessionCount; i++)
                {
                    WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(dataOffset), typeof(WTS_SESSION_INFO));
                    // Each entry triggers two more WTSQuerySessionInformation calls through
                    // ToSessionInfo, so N sessions cost 2N queries.
                    retVal.Add(ToSessionInfo(si));
                    dataOffset += Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                }

                // Only active sessions are counted and listed in the log, but the returned list
                // holds every session.
                CallbackLogManager.Instance.DebugFormat(_source, string.Format("'{0}' active sessions were found - {1}", 
                    retVal.Where(s => s.Active).Count(),
                    string.Join("|", retVal.Where(s => s.Active))));
            }
            catch (Exception e)
            {
                // Unlike ImpersonateLoggedOnUser, failures here are logged and rethrown to the
                // caller.
                CallbackLogManager.Instance.Error(_source, "WTSEnumerateSessions failed.", e);
                throw;
            }
            finally
            {
                // The array can be freed here because each SessionInfo holds only managed copies
                // of the marshalled data.
                Wtsapi32.WTSFreeMemory(pSessionInfo);
            }
            return retVal;
        }

        /// <summary>
        /// Creates an instance of the SessionInfo class from a WTS_SESSION_INFO.
        /// </summary>
        /// <param name="si"></param>
        /// <returns></returns>
        public static SessionInfo ToSessionInfo(WTS_SESSION_INFO si)
        {
            // Get the user name
            string userName = GetWTSSessionInfo(si.SessionID, WTS_INFO_CLASS.WTSUserName);

            // Get the domain name
            string domainName = GetWTSSessionInfo(si.SessionID, WTS_INFO_CLASS.WTSDomainName);

            // Only the WTSActive state counts as active; disconnected or any other state gives
            // false.
            bool active = (si.State == WTS_CONNECTSTATE_CLASS.WTSActive);

            // Either name may be null when its query failed.
            return new SessionInfo(si.SessionID, userName, domainName, active);
        }
        #endregion
    }

}
