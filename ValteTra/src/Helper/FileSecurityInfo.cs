/*
 * Holds a file's owner, its access and audit lists as strings, and two inheritance flags. It
 * carries values only and applies none of them, and ToString formats all five on one line.
 */
using System.Security.AccessControl;
using ValteTra.Core;

namespace ValteTra.Helper
{
    public class FileSecurityInfo
    {
        public string Owner { get; set; }
        public string DACL { get; set; }
        public string SACL { get; set; }
        public bool InheritDACL { get; set; }
        public bool InheritSACL { get; set; }

        public FileSecurityInfo(string owner, string dacl, string sacl, bool inheritDACL, bool inheritSACL)
        {
            this.Owner = owner;
            this.DACL = dacl;
            this.SACL = sacl;
            this.InheritDACL = inheritDACL;
            this.InheritSACL = inheritSACL;
        }

        /// <summary>
        /// Leaves the strings null and both flags false until the setters are used.
        /// </summary>
        public FileSecurityInfo()
        {
        }

        public override string ToString()
        {
            return string.Format("Owner={0}, Access={1}, Audit={2}, InheritAccess={3}, InheritAudit={4}", this.Owner, this.DACL, this.SACL, this.InheritDACL, this.InheritSACL);

        }
    }
}
