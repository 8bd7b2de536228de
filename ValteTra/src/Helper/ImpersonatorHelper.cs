/*
 * Impersonates a logged-on Windows user and reverts on Dispose. A constructor stores which actions
 * to run and calls Execute. Execute first loads the terminal-server session list if asked, then
 * impersonates either the first active session's user or the session with a given id.
 * ShouldImpersonate is the shared gate for both paths. IsImpersonated records the outcome, and
 * UndoImpersonation reads it to decide whether RevertToSelf is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ValteTra;
using ValteTra.Core;
using ValteTra.NativeCode;
using ValteTra.Helper.Log;

namespace ValteTra.Helper
{
    public class ImpersonatorHelper : IDisposable
    {
        private static readonly ILog logger = CallbackLogManager.Instance;
        private static readonly Type source = typeof(ImpersonatorHelper);

        public bool IsImpersonated { get; private set; }

        /// <summary>
        /// Builds a separate helper through Impersonate() and copies only its flag. This instance
        /// keeps no session list or actions, so its Dispose reverts through RevertToSelf whenever
        /// that flag is true.
        /// </summary>
        public ImpersonatorHelper()
        {
            IsImpersonated = Impersonate().IsImpersonated;
        }

        /// <summary>
        /// Sessions is set before Execute because the impersonate methods search it. If the actions
        /// lack LoadSessions and sessions is null, FirstOrDefault on the null list throws.
        /// </summary>
        public ImpersonatorHelper(ImpersonationAction impersonationActions, uint sessionId = 0, IEnumerable<SessionInfo> sessions = null)
        {
            _impersonationActions = impersonationActions;
            _sessionId = sessionId;
            Sessions = sessions;

            Execute();
        }

        public static ImpersonatorHelper Impersonate()
        {
            var impersonationActions = ImpersonationAction.ImpersonateCurrentUser | ImpersonationAction.LoadSessions;
            return new ImpersonatorHelper(impersonationActions);
        }

        public static ImpersonatorHelper Impersonate(uint sessionId, IEnumerable<SessionInfo> sessions = null)
        {
            // Passed-in sessions are used as given; LoadSessions is added only when none are
            // passed, so the list is then fetched.
            var impersonationActions = sessions == null
                ? ImpersonationAction.ImpersonateUser | ImpersonationAction.LoadSessions
                : ImpersonationAction.ImpersonateUser;

            return new ImpersonatorHelper(impersonationActions, sessionId, sessions);
        }

        private void Execute()
        {
            // Sessions load first since both impersonate paths below read them.
            // ImpersonateCurrentUser wins and returns, so ImpersonateUser is ignored when both
            // flags are set.
            if (_impersonationActions.HasFlag(ImpersonationAction.LoadSessions))
                this.Sessions = WinTerminalServerHelper.GetSessionsInfo();

            if (_impersonationActions.HasFlag(ImpersonationAction.ImpersonateCurrentUser))
            {
                ImpersonateCurrentLoggedOnUser();
                return;
            }

            if (_impersonationActions.HasFlag(ImpersonationAction.ImpersonateUser))
            {
                ImpersonateLoggedOnUser(_sessionId);
            }
        }

        public void Dispose()
        {
            UndoImpersonation();
        }


        #region Common Methods

        private bool ShouldImpersonate(SessionInfo session)
        {
            if (session == null)
            {
                logger.WarnFormat(source, "Unable to impersonate cause the session is not active");
                return false;
            }

            if (session.UserDomainName == WindowsIdentity.GetCurrent().Name)
            {
                logger.InfoFormat(source, "No need to impersonate - the user '{0}' is already logged-in", WindowsIdentity.GetCurrent().Name);
                return false;
            }

            if (!session.Active)
            {
                logger.WarnFormat(source, "Unable to impersonate cause the session is not active");
                return false;
            }
            return true;
        }
        #endregion

        // Private Variable
        private IEnumerable<SessionInfo> Sessions { get; set; }
        private ImpersonationAction _impersonationActions;
        private uint _sessionId;

        #region LogonUser Methods

        public void ImpersonateLoggedOnUser(uint sessionId)
        {
            // A second call on an impersonated helper does nothing, so the session id cannot be
            // switched without undoing first.
            if (IsImpersonated)
            {
                logger.Debug(source, "already impersonated... nothing to do");
                return;
            }

            var selectedSession = Sessions.FirstOrDefault(s => s.SessionId == sessionId);

            // Check if we should impersonate
            if (!ShouldImpersonate(selectedSession))
                return;

            logger.DebugFormat(source, String.Format("Try to impersonate sessionId '{0}' (user'{1}')", selectedSession.SessionId, selectedSession.UserDomainName));
            // On failure IsImpersonated stays false, so Dispose will not revert.
            IsImpersonated = WinTerminalServerHelper.ImpersonateLoggedOnUser(sessionId);
            if (!IsImpersonated)
                logger.ErrorFormat(source, String.Format("Unable to impersonate user with sessionId '{0}' (user'{1}')", sessionId, selectedSession.UserDomainName));
        }

        public void ImpersonateCurrentLoggedOnUser()
        {
            // The first active session in list order is chosen, so with several active users the
            // choice depends on the order the list came in.
            var selectedSession = Sessions.FirstOrDefault(s => s.Active);

            // Check if we should impersonate
            if (!ShouldImpersonate(selectedSession))
                return;

            // Protection ;)
            if (Sessions.Count(s => s.Active) > 1)
            {
                logger.WarnFormat(source, "Be careful several users are logged-in => Impersonate the first logged-in user '" + selectedSession.UserDomainName + "'");
            }

            logger.DebugFormat(source, String.Format("Try to impersonate current user '" + selectedSession.UserDomainName + "'"));
            IsImpersonated = WinTerminalServerHelper.ImpersonateLoggedOnUser(selectedSession.SessionId);
            if (!IsImpersonated)
                logger.ErrorFormat(source, "Unable to impersonate current logged-in user '" + selectedSession.UserDomainName + "'");
        }

        //This method reverts the impersonation
        internal void UndoImpersonation()
        {
            if (!IsImpersonated)
            {
                logger.Debug(source, "Already not impersonated...no need to undo impersonation");
                return;
            }

            // RevertToSelf returns true on success, so the negation clears the flag; on failure
            // the flag stays true and a later Dispose tries again.
            IsImpersonated = !Advapi32.RevertToSelf();
            if (!IsImpersonated)
                logger.Debug(source, "Undo Impersonation succeeded");
            else
                logger.ErrorFormat(source, String.Format("Unable to UndoImpersonation - errorCode={0}", Marshal.GetLastWin32Error()));
        }

        #endregion
    }
}
