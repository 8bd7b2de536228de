/*
 * Turns NT device and UNC-style paths into local file paths on this machine. A static constructor
 * caches the local drive letters, host names and IPv4 addresses once. NormalizeNtPathToLocalPath
 * then strips a known prefix through NormalizeNtPath and checks the first segment against those
 * caches with IsIP or IsLocalUser. When that segment names this machine and the second is an admin
 * share such as C$, the path maps onto that drive. Otherwise it is placed under the NetworkRestore
 * folder on the default drive.
 */
using ValteTra.Helper.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ValteTra.Helper
{
    /// <summary>
    /// 替换nt路径为UNC路径
    /// </summary>
    public class UNCHelper
    {
        /// <summary>
        /// Drive used for any path that cannot be mapped onto a local drive.
        /// </summary>
        private static readonly string defaultLtr = "C:";
        /// <summary>
        /// Drive letters without the colon, so C: is stored as C; filled once by the static
        /// constructor.
        /// </summary>
        private static List<string> driversList = new List<string>();
        private static List<string> ipList = new List<string>();           // 本机或作为agent端的IP地址集合
        private static List<string> hostNames = new List<string>();        // 本机或作为agent端的机器名集合

        /// <summary>
        /// Needs a dotted IPv4 quad with each part from 0 to 255 and nothing else.
        /// </summary>
        private static string ipPattern = @"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$";
        /// <summary>
        /// Folder name under the default drive that holds paths not resolved to this machine.
        /// </summary>
        private static string networkDirName = @"NetworkRestore";
        private static string[] pathPrefixesToEscape = new string[] { @"\device\mup\", @"\device\LanmanRedirector\", @"\device\rdpdr\", @"\??\device\lanmanredirector\", @"\??\device\rdpdr\",
                                                                      @"\\?\globalroot\", @"\\?\unc\", @"unc\", @"\\?\" };

        static UNCHelper()
        {
            DriverInfoHelper.drivers().ForEach(item => { driversList.Add(item.Ltr.Replace(":", string.Empty)); });

            var hostName = Dns.GetHostName();

            hostNames.Add(hostName);
            var ipHostEntry = Dns.GetHostEntry(hostName);
            // The DNS host name can differ from the short machine name, so both are kept for the
            // prefix test in IsLocalUser.
            if (ipHostEntry != null) hostNames.Add(ipHostEntry.HostName);
            hostNames.Add("localhost");

            IPAddress[] ipAddresses = Dns.GetHostAddresses(hostName);
            foreach (var ipaddr in ipAddresses)
            {
                // Only IPv4 addresses are kept, since IsIP accepts just dotted quads.
                if (ipaddr.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipList.Add(ipaddr.ToString());
                }
            }
            ipList.Add("127.0.0.1");
        }

        /// <summary>
        /// \\?\\globalroot\\91.250\\1
        /// 转换为 
        /// 91.250\1
        /// 返回值：${ltr}:\${networkDirname}\${rawPath}
        /// 中间需要进行替换的地方是${ltr}:，如果ltr没有找到，则使用默认的驱动器盘符进行替代
        /// 如果直接转义成功了则直接找到了本机的文件即可返回
        /// </summary>
        public static string NormalizeNtPathToLocalPath(string path)
        {
            string localPath = string.Empty;
            try
            {
                // Null, empty or unprefixed input returns an empty string, meaning no mapping.
                if (string.IsNullOrEmpty(path) || pathPrefixesToEscape.None(prefix => path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
                    return localPath;

                path = NormalizeNtPath(path).TrimStart(Path.DirectorySeparatorChar);
                string[] items = path.Split(Path.DirectorySeparatorChar);
                string ltr;
                if (IsIP(items[0]) || IsLocalUser(items[0]))
                {
                    // A single-segment path makes items[1] throw; the catch logs it, and an empty
                    // string is returned.
                    if (!TryGetDriveLtr(items[1], out ltr))
                    {
                        localPath = $"{defaultLtr}{Path.DirectorySeparatorChar}{networkDirName}{Path.DirectorySeparatorChar}{path}";
                        return localPath;
                    }

                    // Drops the host, the share and both separators: 9 + 2 + 2 = 13 characters in
                    // the example, leaving dir\f.txt, which combined with C:\ gives C:\dir\f.txt.
                    path = path.Remove(0, items[0].Length + items[1].Length + 2);
                    var pathTail = $"{ltr}:{Path.DirectorySeparatorChar}";
                    var pathHead = $"{ltr}${Path.DirectorySeparatorChar}";
                    localPath = Path.Combine(pathTail, path);
                }
                else
                {
                    // A path whose first segment is not this machine keeps its whole form under
                    // the fallback folder, so server\share\f becomes
                    // C:\NetworkRestore\server\share\f.
                    localPath = $"{defaultLtr}{Path.DirectorySeparatorChar}{networkDirName}{Path.DirectorySeparatorChar}{path}";
                }
            }
            catch (Exception ex)
            {
                Loghelper.Instance.Info(typeof(UNCHelper), "NormalizeNtPathToLocalPath '" + path + "' failed. Error is " + ex.Message);
            }
            return localPath;
        }

        /// <summary>
        /// 判断指定的path是否是以UNC开头的路径
        /// </summary>
        public static bool IsNtPathToEscape(string path)
        {
            return pathPrefixesToEscape.Any(p => path.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// 将nt path格式的路径转成Unc路径
        /// </summary>
        public static string NormalizeNtPath(string path)
        {
            foreach (var prefix in pathPrefixesToEscape)
            {
                if (path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Each match is stripped and replaced by a leading double separator, and the
                    // loop keeps going, so later prefixes are tested against the rewritten string.
                    path = path.Remove(0, prefix.Length);
                    path = string.Format("{0}{0}{1}", Path.DirectorySeparatorChar, path);
                }
            }

            return path;
        }

        /// <summary>
        /// 校验是否是本机IP开头的路径
        /// </summary>
        private static bool IsIP(string ip)
        {
            // Requires both a well-formed IPv4 string and membership in the cached local
            // addresses, so a valid remote IP is rejected.
            return Regex.IsMatch(ip, ipPattern) && ipList.Contains(ip);
        }

        /// <summary>
        /// 替换nt path格式的路径的前标识(比如ip/文件名 或者 文件名)中的盘符符号
        /// </summary>
        private static bool TryGetDriveLtr(string driverInput, out string ltr)
        {
            ltr = string.Empty;

            foreach (var item in driversList)
            {
                var head = item + "$";
                var tail = item + ":";
                // Only the admin-share form such as C$ is matched, case-insensitively, and the
                // first cached letter that fits wins.
                if (driverInput.StartsWith(head, StringComparison.CurrentCultureIgnoreCase))
                {
                    ltr = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 校验是否是本机路径
        /// </summary>
        private static bool IsLocalUser(string user)
        {
            foreach(var tempHostName in hostNames)
            {
                // This is a prefix test, so a segment that starts with a cached host name and has
                // more characters also counts as local.
                if (user.StartsWith(tempHostName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            
            var userNames = ComputerInfoHelper.GetUserNames();

            foreach(var item in userNames)
            {
                // User names must match exactly and case-sensitively, unlike the host name test
                // above.
                if(user == item)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
