/*
 * Tracks files marked for deletion at the next reboot in a process-wide list guarded by one lock,
 * so marking and recording happen together. The marks can later be undone for paths whose parent
 * folders have become reparse points.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValteTra.Helper;
using ValteTra.Helper.FileSecurity;

namespace RemediationCommon.Helper
{
    public static class DeleteOnRebootHelper
    {
        private static List<string> _deletesPendingReboot = new List<string>();
        private static object _lock = new object();

        public static void AddFile(string filePath)
        {
            lock (_lock)
            {
                FileHelper.MarkToDeleteAfterReboot(filePath);
                // The path is recorded only after marking, so if marking throws no entry is kept.
                // The same path can be added more than once.
                _deletesPendingReboot.Add(filePath);
            }
        }

        public static bool DeletePendingForFile(string filePath)
        {
            lock (_lock)
            {
                return _deletesPendingReboot.Contains(filePath);
            }
        }

        public static void CancelIfChanged()
        {
            lock (_lock)
            {
                var pathsWithLink = _deletesPendingReboot.Where(file => ReparsePointHelper.ExistsInParentsDirectories(file));

                if (pathsWithLink.Count() > 0)
                {
                    FileHelper.UnMarkToDeleteAfterReboot(pathsWithLink.ToArray());
                    // Except also drops duplicate entries from the remaining list, not just the
                    // unmarked paths.
                    _deletesPendingReboot = _deletesPendingReboot.Except(pathsWithLink).ToList();
                }
            }
        }
    }
}
