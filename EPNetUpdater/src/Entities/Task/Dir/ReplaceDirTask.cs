/*
 * Task that replaces a directory: it deletes DestPath and then lets the DirTaskXML copy the new
 * content in, and rollback deletes DestPath again before restoring the backup. An error in either
 * step is logged with the paths and returned as false.
 */
using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace EPNetUpdater.Entities.Task.Dir
{
    public class ReplaceDirTask : TaskBase
    {
        private readonly Type _source = typeof(ReplaceDirTask);
        DirTaskXML _dir;

        public ReplaceDirTask(DirTaskXML dirTask)
        {
            _dir = dirTask;
        }

        protected override bool RunInternal()
        {
            try
            {
                // Deleting first means no file stays at DestPath unless Copy writes it; if Copy
                // then throws, DestPath stays removed until rollback.
                DirectoryHelper.ForceDeleteDirectory(_dir.DestPath, true);
                _dir.Copy();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during task execution, SrcPath:{0} DestPath:{1}, {2}", _dir.SrcPath, _dir.DestPath, e.ToString());
                return false;
            }
            return true;
        }

        protected override bool RollBackInternal()
        {
            try
            {
                // Uses the same order as RunInternal, so whatever the run step put at DestPath is
                // removed before RestoreBackup writes into it.
                DirectoryHelper.ForceDeleteDirectory(_dir.DestPath, true);
                _dir.RestoreBackup();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during task rollback, DestPath:{0}, {1}", _dir.DestPath, e.ToString());
                return false;
            }
            return true;
        }
    }
}
