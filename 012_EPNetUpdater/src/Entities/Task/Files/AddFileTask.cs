using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace EPNetUpdater.Entities.Task.Files
{
    /// <summary>
    /// Adds a file from its source; rollback deletes it, or restores the backup when a file was there before.
    /// </summary>
    public class AddFileTask : TaskBase
    {
        private readonly Type _source = typeof(AddFileTask);
        FileTaskXML _file;

        public AddFileTask(FileTaskXML fileTask)
        {
            _file = fileTask;
        }

        protected override bool RunInternal()
        {
            try
            {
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
                if (string.IsNullOrEmpty(_file.BackupPath))
                {
                    FileHelper.DeleteFile(_file.DestPath);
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
