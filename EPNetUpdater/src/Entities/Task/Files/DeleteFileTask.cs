/*
 * Task that deletes the file at DestPath and, on rollback, copies BackupPath back to DestPath
 * unless the two files already have the same SHA-1 hash. An exception in either step is logged
 * with the paths and turned into a false result.
 */
using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;


namespace EPNetUpdater.Entities.Task.Files
{
    class DeleteFileTask : TaskBase
    {
        private readonly Type _source = typeof(DeleteFileTask);
        FileTaskXML _file;

        public DeleteFileTask(FileTaskXML fileTask)
        {
            _file = fileTask;
        }

        protected override bool RunInternal()
        {
            try
            {
                // Only DestPath is touched; SrcPath plays no part in a delete.
                FileHelper.DeleteFile(_file.DestPath);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during task execution, DestPath:{0} {1}", _file.DestPath,
                e.ToString());
                return false;
            }
            return true;
        }

        protected override bool RollBackInternal()
        {
            try
            {
                // Equal hashes mean DestPath already matches the backup, so the copy is skipped
                // and the skip is logged; any other outcome restores the file with
                // FileHelper.CopyFile.
                if (HashHelper.SameFileBySHA1(_file.DestPath, _file.BackupPath))
                {
                    CallbackLogManager.Instance.ErrorFormat(_source, "skipping rollback for {0}", _file.DestPath);
                }
                else
                {
                    FileHelper.CopyFile(_file.BackupPath, _file.DestPath);
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during task rollback,  BackupPath: {0} DestPath:{1} {2}", _file.BackupPath,_file.DestPath, e.ToString());
                return false;
            }
            return true;
        }
    }
}
