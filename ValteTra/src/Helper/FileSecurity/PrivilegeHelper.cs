/*
 * Wraps the advapi32 privilege calls for one token: it checks whether a privilege is enabled,
 * enables privileges, and later restores the state saved while enabling them. Each Privilege value
 * is turned into its Windows name by EnumHelper.GetEnumStringAttribute and then into a LUID by
 * LookupPrivilegeValue. The list methods walk the caller's privileges and store each result in the
 * matching TokenResult, so the restore step must be given the same dictionary the enable step
 * filled. A saved state whose PrivilegeCount is 0 marks a privilege to leave alone, and restore
 * skips it.
 */
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ValteTra.Helper.FileSecurity
{
    /// <summary>
    /// http://support.microsoft.com/kb/947301/
    /// http://support.microsoft.com/kb/948958/
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/bb530716%28v=vs.85%29.aspx
    /// </summary>
    public class PrivilegeHelper
    {
        private static Type _source = typeof(PrivilegeHelper);

        /// <summary>
        /// Returns true only when the name resolves, PrivilegeCheck succeeds and its result flag is
        /// set. An unknown name yields false without an error.
        /// </summary>
        internal static bool CheckPrivilegeEnabled(IntPtr tokenHandle, Privilege privilege)
        {
            bool isEnabled = false;
            CallbackLogManager.Instance.DebugFormat(_source, "CheckPrivilege - privilege={0}", privilege);
            bool pfResult = false;
            TOKEN_PRIVILEGE privilegeTokenWithNewState = new TOKEN_PRIVILEGE();
            string privilegeName = EnumHelper.GetEnumStringAttribute(privilege);
            // Only the LUID field of the TOKEN_PRIVILEGE is used here, as the place that receives
            // the lookup result.
            if (Advapi32.LookupPrivilegeValue(null, privilegeName, ref privilegeTokenWithNewState.Privilege.Luid))
            {
                PRIVILEGE_SET privilegeSet = new PRIVILEGE_SET();
                privilegeSet.Privilege.Luid = privilegeTokenWithNewState.Privilege.Luid;
                privilegeSet.PrivilegeCount = 1;
                isEnabled = Advapi32.PrivilegeCheck(tokenHandle, ref privilegeSet, out pfResult) && pfResult;
            }
            CallbackLogManager.Instance.DebugFormat(_source, "CheckPrivilege - privilege={0}, success={1}", privilege, isEnabled);

            return isEnabled;
        }

        internal static void EnableTokenPrivileges(IntPtr tokenHandle, List<Privilege> privileges,
            ref Dictionary<Privilege, TokenResult> oldPrivilegeStates)
        {
            foreach (Privilege privilege in privileges)
            {
                // The dictionary must hold an entry for every privilege in the list, or the
                // indexer throws KeyNotFoundException. The state returned by the enable call is
                // written back into the entry afterwards.
                TOKEN_PRIVILEGE oldState = oldPrivilegeStates[privilege].Token;
                int errorCode = EnableTokenPrivilege(tokenHandle, privilege, ref oldState);
                // update values
                oldPrivilegeStates[privilege].ErrorCode = errorCode;
                oldPrivilegeStates[privilege].Token = oldState;
            }
        }

        /// <summary>
        /// Returns 0 when the privilege was already enabled, leaving oldPrivilegeState as it was
        /// passed in. After a successful AdjustTokenPrivileges it returns the last Win32 error,
        /// which is 0 or E_NOT_ALL_ASSIGNED. It returns -1 when the name does not resolve, the
        /// token is IntPtr.Zero, or AdjustTokenPrivileges returns false.
        /// </summary>
        internal static int EnableTokenPrivilege(IntPtr tokenHandle, Privilege privilege, ref TOKEN_PRIVILEGE oldPrivilegeState)
        {
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("EnableTokenPrivilege '{0}' begins", privilege));
            int errorCode = -1;
            TOKEN_PRIVILEGE privilegeTokenWithNewState = new TOKEN_PRIVILEGE();
            string privilegeName = EnumHelper.GetEnumStringAttribute(privilege);
            if (Advapi32.LookupPrivilegeValue(null, privilegeName, ref privilegeTokenWithNewState.Privilege.Luid)
                    && tokenHandle != IntPtr.Zero)
            {
                PRIVILEGE_SET privilegeSet = new PRIVILEGE_SET();
                privilegeSet.Privilege.Luid = privilegeTokenWithNewState.Privilege.Luid;
                privilegeSet.PrivilegeCount = 1;
                privilegeSet.Control = 1;
                bool pfResult = false;
                bool enabled;
                // If the token already has the privilege enabled, nothing is adjusted and no prior
                // state is recorded for it.
                enabled = Advapi32.PrivilegeCheck(tokenHandle, ref privilegeSet, out pfResult) && pfResult;

                // is already enabled?
                if (enabled)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, string.Format("EnableTokenPrivilege '{0}' finished (the privilege was already enabled)", privilege));
                    return 0;
                }

                // privilege attributes
                privilegeTokenWithNewState.PrivilegeCount = 1;
                privilegeTokenWithNewState.Privilege.Attributes = 2; // SE_PRIVILEGE_ENABLED

                // do the change
                int sizeOfTokPriv = Marshal.SizeOf(typeof(TOKEN_PRIVILEGE));
                int retSize = 0;
                // DisableAllPrivileges is false, so only this one privilege changes. The token's
                // earlier state for it is returned in oldPrivilegeState, which restore later
                // applies back.
                if (Advapi32.AdjustTokenPrivileges(tokenHandle, false, ref privilegeTokenWithNewState,
                        sizeOfTokPriv, out oldPrivilegeState, ref retSize))
                {
                    // AdjustTokenPrivileges can return true without assigning the privilege, so
                    // the last error is read even on success to tell a full change (0) from
                    // E_NOT_ALL_ASSIGNED.
                    errorCode = Marshal.GetLastWin32Error();

                    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa375202(v=vs.85).aspx
                    if (errorCode == Winerror.E_NOT_ALL_ASSIGNED)
                    {
                        // Setting PrivilegeCount to 0 below makes RestoreTokenPrivilege treat this
                        // privilege as unchanged.
                        CallbackLogManager.Instance.WarnFormat(_source, string.Format("Unable to enable the privilege '{0}' cause it's not assigned to the user '{1}'", privilege, Environment.UserName));
                        // ajust version 
                        oldPrivilegeState.PrivilegeCount = 0;
                    }
                }
            }
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("EnableTokenPrivilege '{0}' finished with errorCode={1}", privilege, errorCode));
            return errorCode;
        }

        /// <summary>
        /// Only ErrorCode is written back here; the Token entry keeps the state saved by the enable
        /// step.
        /// </summary>
        internal static void RestoreTokenPrivileges(IntPtr tokenHandle, List<Privilege> privileges,
            ref Dictionary<Privilege, TokenResult> oldPrivilegeStates)
        {
            foreach (Privilege privilege in privileges)
            {
                TOKEN_PRIVILEGE previousState = oldPrivilegeStates[privilege].Token;
                int errorCode = RestoreTokenPrivilege(tokenHandle, privilege, ref previousState);
                // update values
                oldPrivilegeStates[privilege].ErrorCode = errorCode;
            }
        }

        /// <summary>
        /// Returns 0 on every path. A failed restore only shows up in the debug log, so after
        /// RestoreTokenPrivileges every entry has ErrorCode 0.
        /// </summary>
        internal static int RestoreTokenPrivilege(IntPtr tokenHandle, Privilege privilege, ref TOKEN_PRIVILEGE previousPrivilegeState)
        {
            int result = 0;
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("RestoreTokenPrivilege '{0}' begins", privilege));

            // A count of 0 is the marker EnableTokenPrivilege sets for a privilege it could not
            // assign, and it applies to any saved state that lists no privilege.
            if (previousPrivilegeState.PrivilegeCount == 0)
            {
                CallbackLogManager.Instance.DebugFormat(_source, string.Format("RestoreTokenPrivilege '{0}' finished (the privilege was not changed)", privilege));
                return result;
            }
            string privilegeName = EnumHelper.GetEnumStringAttribute(privilege);
            TOKEN_PRIVILEGE privilegeTokenWithNewState = new TOKEN_PRIVILEGE();
            // do the change
            if (Advapi32.LookupPrivilegeValue(null, privilegeName, ref privilegeTokenWithNewState.Privilege.Luid)
                    && privilegeTokenWithNewState.Privilege.Luid.HighPart == previousPrivilegeState.Privilege.Luid.HighPart
                    && privilegeTokenWithNewState.Privilege.Luid.LowPart == previousPrivilegeState.Privilege.Luid.LowPart
                    && tokenHandle != IntPtr.Zero)
            {
                int sizeOfTokPriv = Marshal.SizeOf(typeof(TOKEN_PRIVILEGE));
                int retSize = 0;
                // The saved state is passed as the new state, which puts the privilege's attribute
                // back to what it was before enabling. The replaced state is received into
                // privilegeTokenWithNewState and not used.
                if (Advapi32.AdjustTokenPrivileges(tokenHandle, false,
                        ref previousPrivilegeState, sizeOfTokPriv, out privilegeTokenWithNewState, ref retSize))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    if (errorCode == Winerror.E_NO_ERROR)
                    {
                        previousPrivilegeState.PrivilegeCount = 0;

                        result = 0;
                    }
                    else
                    {
                        CallbackLogManager.Instance.DebugFormat(_source, string.Format("AdjustTokenPrivileges '{0}' failed with errorCode={1}", privilege, errorCode));
                    }
                }
                else
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    CallbackLogManager.Instance.DebugFormat(_source, string.Format("AdjustTokenPrivileges '{0}' failed with errorCode={1}", privilege, errorCode));
                }
            }
            CallbackLogManager.Instance.DebugFormat(_source, string.Format("RestoreTokenPrivilege '{0}' finished with errorCode={1}", privilege, result));
            return result;
        }
    }
}
