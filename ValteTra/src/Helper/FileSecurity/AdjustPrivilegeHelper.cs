/*
 * Enables a set of token privileges for the current process or thread for the lifetime of one
 * object, and turns them back when it is disposed. The constructor opens the token, creates one
 * TokenResult per privilege and, unless told not to, calls AdjustPrivileges at once.
 * PrivilegeHelper writes the saved prior state and a Win32 error code into those TokenResult
 * entries, and UpdatePrivilegeResults turns the codes into the public PrivilegeAttributes map.
 * Dispose restores through the same entries, then closes the token and handle. ReparsePointHelper
 * wraps its native calls in a using block of this type.
 */
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using System;
using System.Collections.Generic;

namespace ValteTra.Helper.FileSecurity
{
    public class AdjustPrivilegeHelper : IDisposable
    {
        private static Type _source = typeof(AdjustPrivilegeHelper);
        /// <summary>
        /// Access mask requested when the token is opened, for both the process and the thread
        /// source.
        /// </summary>
        internal static uint _desiredAccess = 40;

        private List<Privilege> _privileges;
        public Dictionary<Privilege, PrivilegeAttribute> PrivilegeAttributes { get; private set; }
        /// <summary>
        /// Keyed by privilege. Each entry holds the state returned by the enable call, which the
        /// restore call hands back to the token, and the last error code. It is passed by reference
        /// to PrivilegeHelper, which updates the entries in place.
        /// </summary>
        private Dictionary<Privilege, TokenResult> _tokensInfo;

        internal IntPtr _token;
        internal IntPtr _handle;
        private bool _disposed = false;

        ~AdjustPrivilegeHelper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Privileges are restored before the handles close, because the restore needs the open
        /// token. The finalizer runs the same steps with disposing false, and the flag makes a
        /// second call do nothing.
        /// </summary>
        internal virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            UndoAdjustPrivileges();

            PrivilegeAttributes.Clear();

            HandleHelper.CloseHandle(_token);
            HandleHelper.CloseHandle(_handle);

            _disposed = true; // Don't dispose more than once
        }

        private AdjustPrivilegeHelper()
        {
            PrivilegeAttributes = new Dictionary<Privilege, PrivilegeAttribute>();
        }

        /// <summary>
        /// A TokenSource other than the two handled leaves _token at IntPtr.Zero, so
        /// PrivilegeHelper reports -1 for every privilege and no attribute is recorded. A duplicate
        /// privilege in the list makes Dictionary.Add throw.
        /// </summary>
        internal AdjustPrivilegeHelper(TokenSource src, List<Privilege> privileges, bool adjustPrivileges)
            : this()
        {
            if (src == TokenSource.CurrentProcess)
            {
                _token = TokenHelper.GetProcessToken(_desiredAccess, out _handle);
            }
            else if (src == TokenSource.CurrentThread)
            {
                _token = TokenHelper.GetThreadToken(_desiredAccess, out _handle);
            }
            _tokensInfo = new Dictionary<Privilege, TokenResult>();
            foreach (Privilege privilege in privileges)
            {
                _tokensInfo.Add(privilege, new TokenResult());
            }
            _privileges = privileges;
            // With adjustPrivileges false, the token is left unchanged until AdjustPrivileges is
            // called.
            if (adjustPrivileges)
            {
                AdjustPrivileges();
            }
        }

        internal AdjustPrivilegeHelper(TokenSource src, Privilege privilege, bool adjustPrivileges)
            : this(src, new List<Privilege> { privilege }, adjustPrivileges) { }

        public AdjustPrivilegeHelper(TokenSource src, List<Privilege> privileges)
            : this(src, privileges, true) { }

        public AdjustPrivilegeHelper(TokenSource src, Privilege privilege)
            : this(src, new List<Privilege> { privilege }) { }

        /// <summary>
        /// Exceptions from the enable step are logged, not thrown, so callers learn of a partial
        /// failure only through PrivilegeAttributes.
        /// </summary>
        internal void AdjustPrivileges()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Unable to ajustPrivileges cause the handle has been disposed");
            }
            try
            {
                // Set up privilege
                PrivilegeHelper.EnableTokenPrivileges(_token, _privileges, ref _tokensInfo);
                // ok
                UpdatePrivilegeResults(true);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to AjustTokenPrivilege - ex=" + ex.ToString());
            }
        }

        /// <summary>
        /// Called from Dispose. Exceptions are logged and swallowed, so disposal still goes on to
        /// close the handles.
        /// </summary>
        internal bool UndoAdjustPrivileges()
        {
            bool hasBeenDone = false;
            try
            {
                PrivilegeHelper.RestoreTokenPrivileges(_token, _privileges, ref _tokensInfo);
                UpdatePrivilegeResults(false);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to UndoAjustTokenPrivilege - ex=" + ex.ToString());
                return false;
            }
            return hasBeenDone;
        }

        /// <summary>
        /// Maps each entry's error code to an attribute. A code of 0 becomes Enabled after enabling
        /// or Removed after restoring, and E_NOT_ALL_ASSIGNED becomes NotAssigned. Any other code,
        /// such as the -1 returned when the lookup or the token fails, leaves the existing map
        /// entry as it was, or absent.
        /// </summary>
        private void UpdatePrivilegeResults(bool enablePrivilege)
        {
            foreach (var item in _tokensInfo)
            {
                if (item.Value.ErrorCode == Winerror.E_NO_ERROR)
                {
                    // ok
                    PrivilegeAttributes[item.Key] = enablePrivilege ? PrivilegeAttribute.Enabled : PrivilegeAttribute.Removed;
                }
                else if (item.Value.ErrorCode == Winerror.E_NOT_ALL_ASSIGNED)
                {
                    PrivilegeAttributes[item.Key] = PrivilegeAttribute.NotAssigned;
                }
            }
        }
    }
    /// <summary>
    /// Per-privilege slot shared between AdjustPrivilegeHelper and PrivilegeHelper: Token holds the
    /// state saved by the enable call, and ErrorCode holds the latest result.
    /// </summary>
    internal class TokenResult
    {
        internal TOKEN_PRIVILEGE Token { get; set; }
        internal int ErrorCode { get; set; }
    }
}
