/*
 * Task that removes the directory at DestPath of its DirTaskXML and, on rollback, copies
 * BackupPath back into DestPath. Both steps catch any exception, log it with the paths, and report
 * failure by returning false instead of throwing.
 */
using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;


namespace EPNetUpdater.Entities.Task.Dir
{
    public class DeleteDirTask : TaskBase
    {
        private readonly Type _source = typeof(DeleteDirTask);
        DirTaskXML _dir;

        public DeleteDirTask(DirTaskXML dirTask)
        {
            _dir = dirTask;
        }

        protected override bool RunInternal()
        {
            try
            {
                // The whole directory at DestPath is deleted; SrcPath appears only in the log
                // message below.
                DirectoryHelper.ForceDeleteDirectory(_dir.DestPath, true);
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
                // Rollback relies on BackupPath already holding the folder's earlier contents,
                // since nothing in this class creates it.
                DirectoryHelper.CopyAll(_dir.BackupPath, _dir.DestPath, true);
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
