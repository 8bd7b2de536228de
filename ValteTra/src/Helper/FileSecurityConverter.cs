/*
 * Converts between Windows file security descriptors (FileSecurity), SDDL strings and a compact
 * text form held in FileSecurityInfo, where each rule is written as "account#rights#type;". The
 * reading path starts in ToFileSecurityInfo. It takes the owner, turns the explicit access and
 * audit rules into text through DACLToString/SACLToString and ComposeEntry, and records whether
 * any inherited rules exist. The writing path starts in MakeFileSecurity. It splits each text list
 * into triples with SplitEntries, resolves each account with GetIdentity, then sets the owner, the
 * rules and the inheritance protection. Rules whose account no longer resolves to a SID are
 * dropped in both directions. SDDL input always passes through SetSddl first.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using System;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ValteTra.Helper
{
    public static class FileSecurityConverter
    {
        /// <summary>
        /// Type tag passed to the logger when MakeFileSecurity(string) fails to parse an SDDL
        /// string.
        /// </summary>
        static System.Type _source = typeof(FileSecurityConverter);
        /// <summary>
        /// Ends each rule in the text form, as in "BUILTIN\Users#ReadAndExecute#Allow;".
        /// </summary>
        const char ruleSeparator_ = ';';
        /// <summary>
        /// Separates the account, rights and type or flags inside one rule. SplitEntries splits on
        /// both separators at once, so neither character may occur inside an account name.
        /// </summary>
        const char ruleEntrySeparator_ = '#';

        // Stringify the file security descriptor.
        public static FileSecurityInfo ToFileSecurityInfo(this System.Security.AccessControl.FileSecurity fileSecurity)
        {
            // A null descriptor gives a null result rather than an empty FileSecurityInfo.
            if (fileSecurity == null)
            {
                return null;
            }

            string owner = null;

            IdentityReference ownerSid = null;
            try
            {
                // The owner is read as a SID and then translated to an account name. If
                // translation throws IdentityNotMappedException, the SID's string form is kept
                // instead. With no owner set, owner stays null.
                ownerSid = fileSecurity.GetOwner(typeof(SecurityIdentifier));
                NTAccount ntaccountOwner = ownerSid?.Translate(typeof(NTAccount)) as NTAccount;
                owner = ntaccountOwner?.Value;
            }
            catch (IdentityNotMappedException)
            {
                // The identity could not be mapped to a string.
                if (ownerSid != null)
                {
                    owner = ownerSid.ToString();
                }
            }

            // The inherit flag is only derived from whether inherited rules are present
            // (includeExplicit false, includeInherited true): zero inherited rules gives false.
            // The DACL text built on the next lines holds explicit rules only.
            AuthorizationRuleCollection accessRules = fileSecurity.GetAccessRules(false, true, typeof(NTAccount));
            bool inheritDACL = accessRules.Count != 0;
            AuthorizationRuleCollection accessRulesOnly = fileSecurity.GetAccessRules(true, false, typeof(NTAccount));
            string dacl = DACLToString(accessRulesOnly);

            AuthorizationRuleCollection auditRules = fileSecurity.GetAuditRules(false, true, typeof(NTAccount));
            bool inheritSACL = auditRules.Count != 0;
            AuthorizationRuleCollection auditRulesOnly = fileSecurity.GetAuditRules(true, false, typeof(NTAccount));
            string sacl = SACLToString(auditRulesOnly);

            return new FileSecurityInfo(owner, dacl, sacl, inheritDACL, inheritSACL);
        }

        // Stringify the file security descriptor.
        public static FileSecurityInfo ToFileSecurityInfo(string sddl)
        {
            // Unlike MakeFileSecurity(string), a malformed SDDL string here throws to the caller
            // instead of yielding null.
            System.Security.AccessControl.FileSecurity fs = new System.Security.AccessControl.FileSecurity();
            SetSddl(fs, sddl);
            return fs.ToFileSecurityInfo();
        }

        /// <summary>
        /// Mono reads no SDDL with an empty DACL ("D:"). Unix applies no descriptor anyway, so
        /// there the empty DACL is left out.
        /// </summary>
        private static void SetSddl(System.Security.AccessControl.FileSecurity fs, string sddl)
        {
            // Only a trailing "D:" is cut: "O:BAD:" becomes "O:BA" on Unix, while a "D:" elsewhere
            // in the string is left alone.
            if (EnvironmentHelper.IsUnix && sddl.EndsWith("D:"))
            {
                sddl = sddl.Substring(0, sddl.Length - 2);
            }
            fs.SetSecurityDescriptorSddlForm(sddl);
        }

        /// <summary>
        /// Sets owner BA with an empty "D:" DACL, which SetSddl strips when running on Unix.
        /// </summary>
        public const string AdminFullAccessSDDL = "O:BAD:";

        // Dumb method to make a Windows file security structure (FileSecurity) owned by the built-in Administrators group.
        public static System.Security.AccessControl.FileSecurity MakeAdministratorFileSecurity()
        {
            // O:BA --> Owner is built-in Administrator group
            return MakeFileSecurity(AdminFullAccessSDDL);
        }

        // Make a file security structure from its different components.
        public static System.Security.AccessControl.FileSecurity MakeFileSecurity(string dacl, bool inheritsAccess, string sacl, bool inheritsAudit, string owner)
        {
            // If the owner name does not resolve through GetIdentity, this object is returned with
            // no owner, rules or protection set.
            System.Security.AccessControl.FileSecurity fileSecurity = new System.Security.AccessControl.FileSecurity();
            IdentityReference ownerRef = GetIdentity(owner);

            if (ownerRef != null)
            {

                // Set the owner
                fileSecurity.SetOwner(ownerRef);

                // Set the DACLs
                string[] daclEntries = SplitEntries(dacl);
                // dacl and sacl must be non-null, since SplitEntries calls Split on them. A count
                // of fields that is not a multiple of three throws out of this method.
                SetDACL(daclEntries, fileSecurity);

                // Set DACLs protection
                fileSecurity.SetAccessRuleProtection(!inheritsAccess, false);

                // Set the SACLs
                string[] saclEntries = SplitEntries(sacl);
                SetSACL(saclEntries, fileSecurity);

                // Set SACLs protection
                fileSecurity.SetAuditRuleProtection(!inheritsAudit, false);
            }

            return fileSecurity;
        }

        // Make a file security structure from its different components.
        public static System.Security.AccessControl.FileSecurity MakeFileSecurity(FileSecurityInfo fsi)
        {
            // fsi must be non-null; its fields go through the same owner check and triple parsing
            // as the string overload.
            return MakeFileSecurity(fsi.DACL, fsi.InheritDACL, fsi.SACL, fsi.InheritSACL, fsi.Owner);
        }

        // Make a "Win32 security descriptor definition language" (SDDL) file security structure from its different components.
        public static System.Security.AccessControl.FileSecurity MakeFileSecurity(string sddl)
        {
            System.Security.AccessControl.FileSecurity fs = new System.Security.AccessControl.FileSecurity();
            try
            {
                // Any parse failure is logged with the offending SDDL, and null is returned
                // instead of a partly set object.
                SetSddl(fs, sddl);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to convert sddl to FileSecurity . sddl={0} - Exception={1}", sddl, ex.ToString());
                fs = null;
            }
            return fs;
        }

        // Make a "Win32 security descriptor definition language" (SDDL) string from its different components.
        public static string MakeSddl(string dacl, bool inheritsAccess, string sacl, bool inheritsAudit, string owner)
        {
            System.Security.AccessControl.FileSecurity fs = MakeFileSecurity(dacl, inheritsAccess, sacl, inheritsAudit, owner);
            // AccessControlSections.All puts owner, group, DACL and SACL into the returned SDDL.
            return (fs.GetSecurityDescriptorSddlForm(AccessControlSections.All));
        }

        public static string GetOwnerFromSddl(string sddl)
        {
            System.Security.AccessControl.FileSecurity fs = MakeFileSecurity(sddl);
            // Returns the owner's SID string form, not an account name, or null when the
            // descriptor has no owner.
            return fs.GetOwner(typeof(SecurityIdentifier))?.Value;
        }

        #region Private methods

        static void SetDACL(string[] entries, System.Security.AccessControl.FileSecurity fileSecurity)
        {
            // SplitEntries guarantees a multiple of three, so i + 1 and i + 2 stay in range and i
            // reaches Length exactly. Triples whose account does not resolve are skipped.
            for (int i = 0; i != entries.Length; i += 3)
            {
                IdentityReference identity = GetIdentity(entries[i]);
                if (identity != null)
                {
                    FileSystemRights fsr = FileSystemRights.ReadData;
                    AccessControlType act = AccessControlType.Deny;
                    EnumHelper.TryParse(entries[i + 1], out fsr);
                    EnumHelper.TryParse(entries[i + 2], out act);
                    FileSystemAccessRule accessRule = new FileSystemAccessRule(identity, fsr, act);
                    // SetAccessRule removes existing rules for the same account and
                    // AccessControlType before adding. With two "Allow" triples for one account,
                    // the later one wins.
                    fileSecurity.SetAccessRule(accessRule);
                }
            }
        }

        static void SetSACL(string[] entries, System.Security.AccessControl.FileSecurity fileSecurity)
        {

            for (int i = 0; i != entries.Length; i += 3)
            {
                IdentityReference identity = GetIdentity(entries[i]);
                if (identity != null)
                {
                    FileSystemRights fsr = FileSystemRights.ReadData;
                    AuditFlags af = AuditFlags.None;
                    EnumHelper.TryParse(entries[i + 1], out fsr);
                    EnumHelper.TryParse(entries[i + 2], out af);
                    FileSystemAuditRule auditRule = new FileSystemAuditRule(identity, fsr, af);
                    // SetAuditRule replaces any audit rule already held for the same account, so
                    // again only the last triple for an account stays.
                    fileSecurity.SetAuditRule(auditRule);
                }
            }
        }

        static string DACLToString(AuthorizationRuleCollection rules)
        {
            StringBuilder sb = new StringBuilder();
            // The rules were fetched with NTAccount as target type, so each
            // IdentityReference.Value is an account name that ComposeEntry can resolve again.
            foreach (FileSystemAccessRule rule in rules)
            {
                // Enum ToString gives names such as "FullControl", or a comma-separated list for
                // combined flags. These names are what SetDACL parses back.
                ComposeEntry(sb, rule, rule.FileSystemRights.ToString(), rule.AccessControlType.ToString());
            }
            return sb.ToString();
        }

        static string SACLToString(AuthorizationRuleCollection rules)
        {
            StringBuilder sb = new StringBuilder();
            foreach (FileSystemAuditRule rule in rules)
            {
                ComposeEntry(sb, rule, rule.FileSystemRights.ToString(), rule.AuditFlags.ToString());
            }
            return sb.ToString();
        }

        /// <param name="entry1">FileSystemRights</param>
        /// <param name="entry2">AccessControlType or AuditFlags</param>
        static void ComposeEntry(StringBuilder builder, AuthorizationRule rule, string entry1, string entry2)
        {
            // Accounts that no longer resolve produce no text, so the string can hold fewer rules
            // than the collection. Each written rule ends in ';', and a collection with no
            // resolvable rules gives "".
            IdentityReference id = GetIdentity(rule.IdentityReference.Value);
            // Sometimes, a user account was deleted. This method ensures that the user account still exists.
            if (id != null)
            {
                builder.Append(id.Value);
                builder.Append(ruleEntrySeparator_);
                builder.Append(entry1);
                builder.Append(ruleEntrySeparator_);
                builder.Append(entry2);
                builder.Append(ruleSeparator_);
            }
        }

        static IdentityReference GetIdentity(string accountName)
        {
            IdentityReference id = null;
            if (accountName == null)
                return null;

            // Translate's result is discarded and serves only as an existence check. The returned
            // reference still holds the account name, not the SID. Any exception yields null.
            id = new NTAccount(accountName);

            try
            {
                id.Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                // Sometimes, a user account was deleted.
                id = null;
            }
            return id;
        }

        static string[] SplitEntries(string acl)
        {
            var separator = new char[] { ruleSeparator_, ruleEntrySeparator_ };
            // RemoveEmptyEntries drops the empty piece after the final ';'. For example, "a#b#c;"
            // gives three entries, "" gives none (no rules), and "a#b;" gives two, which throws
            // below.
            string[] entries = acl.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            if ((entries.Length % 3) != 0)
            {
                throw new Exception("Invalid ACL");
            }

            return entries;
        }

        #endregion
    }
}
