/*
 * ImpersonationAction values are single bits so they can combine, and AccessControlTypeResult adds
 * Unknown beside Deny and Allow.
 */
using System;
using System.Security.Principal;

namespace ValteTra.Helper
{
    [Flags]
    public enum ImpersonationAction
    {
        ImpersonateCurrentUser = 0x1,
        ImpersonateUser = 0x2,
        LoadSessions = 0x4
    }

    public enum AccessControlTypeResult
    {
        Deny,
        Allow,
        Unknown
    }
}
