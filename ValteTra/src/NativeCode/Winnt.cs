namespace ValteTra.NativeCode
{
    public class Winnt
    {
        /// <summary>
        /// Sub-authority values that are combined with SECURITY_NT_AUTHORITY to build a SID.
        /// </summary>
        internal const int SECURITY_BUILTIN_DOMAIN_RID = 32;    // "32 is the sub authority for built-in groups" - http://support.microsoft.com/?scid=kb%3Ben-us%3B243330&x=9&y=20
        internal const int DOMAIN_ALIAS_RID_ADMINS = 544;       // "Native administrator RID is 544 and SID is S-1-5-32-544. This group cannot be removed." - http://support.microsoft.com/kb/833721
        /// <summary>
        /// Six big-endian bytes; the last byte, 5, is the NT authority.
        /// </summary>
        internal static SID_IDENTIFIER_AUTHORITY SECURITY_NT_AUTHORITY = new SID_IDENTIFIER_AUTHORITY { Value = new byte[] { 0, 0, 0, 0, 0, 5 } };
        internal const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        internal const int TOKEN_QUERY = 0x0008;
        internal const string SE_TAKE_OWNERSHIP_NAME = "SeTakeOwnershipPrivilege";
        /// <summary>
        /// Attribute bit set on a privilege entry to enable it.
        /// </summary>
        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
    }
}
