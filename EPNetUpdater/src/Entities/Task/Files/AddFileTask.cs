using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace EPNetUpdater.Entities.Task.Files
{
    /// <summary>
    /// Adds a file from its source as an update does; rollback deletes it, or restores the backup
    /// when a file was there before.
    /// </summary>
    public class AddFileTask : UpdateFileTask
    {
        private readonly Type _source = typeof(AddFileTask);
        FileTaskXML _file;

        public AddFileTask(FileTaskXML fileTask) : base(fileTask)
        {
            _file = fileTask;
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
