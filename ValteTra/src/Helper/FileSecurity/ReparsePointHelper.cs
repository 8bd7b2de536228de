/*
 * Answers whether a path, or optionally one of its parent directories, is a symbolic link or
 * junction, and returns the link's target. On Unix it uses Mono.Unix symlink info. On Windows each
 * check enables the backup privilege on the current thread for the duration of the call, opens the
 * path through ReparsePoint and reads its target; a non-null target means the path is a link.
 * Parent searches walk DirectoryHelper.GetParentDirectories and stop at the first link found.
 */
using ValteTra.Helper.Log;
using ValteTra.NativeCode;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;

namespace ValteTra.Helper.FileSecurity
{
    public class ReparsePointHelper
    {
        private static Type _source = typeof(ReparsePointHelper);

        /// <summary>
        /// The path itself is checked first, and the parents only when checkParentDir is set. The
        /// debug line is logged only for a hit on the path itself.
        /// </summary>
        public static bool Exists(string path, bool checkParentDir = false)
        {
            if (InternalExists(path))
            {
                CallbackLogManager.Instance.DebugFormat(_source, "path '{0}' is a reparse point", path);
                return true;
            }
            if (checkParentDir && ExistsInParentsDirectories(path))
            {
                return true;
            }
            return false;
        }

        public static bool ExistsOrExistsInParentDirectories(string path)
        {
            return Exists(path, true);
        }

        public static bool ExistsInParentsDirectories(string path)
        {
            foreach (string parentDir in DirectoryHelper.GetParentDirectories(path))
            {
                if (InternalExists(parentDir))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool InternalExists(string path)
        {
            // A missing path returns false before any native call, so the native open is only
            // tried on existing entries.
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                return false;
            }
            // Unix: the reparse points there are symbolic links.
            if (EnvironmentHelper.IsUnix)
            {
                return new Mono.Unix.UnixSymbolicLinkInfo(path).IsSymbolicLink;
            }
            // The inner using ends first, so the handle is closed before the privilege is
            // restored.
            using (new AdjustPrivilegeHelper(TokenSource.CurrentThread, Privilege.SE_BACKUP_NAME))
            {
                using (SafeFileHandle fileHandle = ReparsePoint.OpenReparsePoint(path, EFileAccess.GenericRead))
                {
                    // Reparse points with tags other than junction or symlink give a null target
                    // and so count as not a link. Errors opening or reading the path are thrown,
                    // not turned into false.
                    string target = ReparsePoint.InternalGetTarget(fileHandle);
                    if (target != null)
                    {
                        CallbackLogManager.Instance.DebugFormat(_source, "path '{0}' is a reparse point", path);
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Passes true whatever checkParentDir holds, so the parents are always searched.
        /// </summary>
        public static string GetTargetOrGetTargetInParentDirectories(string path, bool checkParentDir = false)
        {
            return GetTarget(path, true);
        }

        /// <summary>
        /// Without checkParentDir only the path itself is checked. With it, the parent
        /// directories are checked when the path itself is no link. Both routes throw when
        /// nothing is found.
        /// </summary>
        public static string GetTarget(string path, bool checkParentDir = false)
        {
            // With throwEx false, a path that is no link gives null instead of an exception, and
            // the null result decides what happens next.
            string target = InternalGetTarget(path, false);
            if (!checkParentDir)
            {
                if (target == null)
                {
                    throw new ArgumentException("path '{0}' specified is not a symbolic link.", path);
                }
                return target;
            }
            // Parent directories are searched only when the path itself gave no target.
            target = target ?? TargetsInParentsDirectories(path);
            if (target == null)
            {
                throw new ArgumentException("path '{0}' specified is not a symbolic link.", path);
            }
            return target;
        }

        internal static string TargetsInParentsDirectories(string path)
        {
            string target = null;
            foreach (string parentDir in DirectoryHelper.GetParentDirectories(path))
            {
                target = InternalGetTarget(parentDir, false);
                if (target != null)
                {
                    return target;
                }
            }
            return null;
        }

        /// <summary>
        /// Each call first runs InternalExists, so on Windows the path is opened twice: once to
        /// test it and once to read the target. On Unix it returns the link's ContentsPath.
        /// </summary>
        public static string InternalGetTarget(string path, bool throwEx = true)
        {
            if (!InternalExists(path))
            {
                if (throwEx)
                {
                    throw new ArgumentException("path '{0}' specified is not a symbolic link.", path);
                }
                return null;
            }
            if (EnvironmentHelper.IsUnix)
            {
                return new Mono.Unix.UnixSymbolicLinkInfo(path).ContentsPath;
            }
            using (new AdjustPrivilegeHelper(TokenSource.CurrentThread, Privilege.SE_BACKUP_NAME))
            {
                using (SafeFileHandle fileHandle = ReparsePoint.OpenReparsePoint(path, EFileAccess.GenericRead))
                {
                    string target = ReparsePoint.InternalGetTarget(fileHandle);
                    CallbackLogManager.Instance.DebugFormat(_source, "path '{0}' targets '{1}'", path, target);
                    return target;
                }
            }
        }
    }
}
