/*
 * Task that overwrites a file by calling FileTaskXML.Copy, and on rollback restores the backup
 * unless DestPath already has the same SHA-1 hash as BackupPath. An exception in either step is
 * logged with the paths and returned as false.
 */
using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;


namespace EPNetUpdater.Entities.Task.Files
{
    public class UpdateFileTask : TaskBase
    {
        private readonly Type _source = typeof(UpdateFileTask);
        FileTaskXML _file;
        public UpdateFileTask(FileTaskXML fileTask)
        {
            _file = fileTask;
        }

        protected override bool RunInternal()
        {
            try
            {
                // Unlike ReplaceDirTask, no delete comes before the copy.
                _file.Copy();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during task execution, SrcPath:{0} DestPath:{1}, {2}", _file.SrcPath, _file.DestPath, e.ToString());
                return false;
            }
            return true;
        }

        protected override bool RollBackInternal()
        {
            try
            {
                // When the hashes match there is nothing to undo, so RestoreBackup is skipped with
                // only a debug message; a mismatch restores the backup.
                if (HashHelper.SameFileBySHA1(_file.DestPath, _file.BackupPath))
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "skipping rollback for {0}", _file.DestPath);
                }
                else
                {
                    _file.RestoreBackup();
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during task rollback, DestPath:{0}, {1}", _file.DestPath, e.ToString());
                return false;
            }
            return true;
        }
    }
}
