using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using ValteTra.Helper.Log;

namespace ValteTra.Helper.FileSecurity
{
    /// <summary>
    /// Owner and access control lists of files and folders. Unix has no Windows ACLs: there the
    /// owner is left as it is, a file's descriptor is read as owned by Administrators, and none is
    /// written.
    /// </summary>
    public static class FileSecurityHelper
    {
        private static readonly Type _source = typeof(FileSecurityHelper);

        /// <summary>
        /// Makes the Administrators group the owner of the file or folder; false when that fails.
        /// </summary>
        public static bool TakeOwnership(string path)
        {
            if (EnvironmentHelper.IsUnix)
            {
                return true;
            }
            try
            {
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                if (Directory.Exists(path))
                {
                    DirectorySecurity security = Directory.GetAccessControl(path, AccessControlSections.Owner);
                    security.SetOwner(administrators);
                    Directory.SetAccessControl(path, security);
                }
                else
                {
                    System.Security.AccessControl.FileSecurity security = File.GetAccessControl(path, AccessControlSections.Owner);
                    security.SetOwner(administrators);
                    File.SetAccessControl(path, security);
                }
                return true;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to take ownership of '{0}': {1}", path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The file's owner, group and access rules.
        /// </summary>
        public static System.Security.AccessControl.FileSecurity GetFileSecurity(string path)
        {
            if (EnvironmentHelper.IsUnix)
            {
                return FileSecurityConverter.MakeFileSecurity("O:BA");
            }
            return File.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access);
        }

        /// <summary>
        /// Applies the security to the file; a failure is logged, not thrown.
        /// </summary>
        public static void TrySetAccessControl(string path, System.Security.AccessControl.FileSecurity security)
        {
            if (EnvironmentHelper.IsUnix)
            {
                return;
            }
            try
            {
                File.SetAccessControl(path, security);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to set the access control of '{0}': {1}", path, ex.Message);
            }
        }
    }
}
