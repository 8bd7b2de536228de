/*
 * Extension methods that read a WMI object's "sid" property and turn it into a bare account name;
 * TryGetUserName builds on TryGetSid, and both swallow exceptions and report failure as false.
 */
namespace ValteTra.Helper
{
    using System.Linq;
    using System.Management;
    using System.Security.Principal;

    public static class ManagementObjectExtensions
    {
        /// <summary>
        /// A missing or null sid property is caught and returns false. An empty sid also returns
        /// false.
        /// </summary>
        public static bool TryGetSid(this ManagementObject m, out string sid)
        {
            sid = null;
            try
            {
                sid = m["sid"].ToString();
                return !string.IsNullOrEmpty(sid);
            }
            catch
            {
            }
            return false;
        }

        public static bool TryGetUserName(this ManagementObject m, out string username)
        {
            string sid;
            username = null;
            if (!m.TryGetSid(out sid))
            {
                return false;
            }
            try
            {
                // Translation can throw for a SID with no mapped account; the catch below turns
                // that into false with username still null.
                username = new SecurityIdentifier(sid).Translate(typeof (NTAccount)).ToString();
                if (!string.IsNullOrEmpty(username))
                {
                    username = username.Split(new[] {'\\'}).Last();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
