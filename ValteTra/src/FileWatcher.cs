/*
 * Wraps a FileSystemWatcher that callers configure through the public Instance field; Start turns
 * event raising on, and Stop turns it off and disposes the watcher through the standard dispose
 * pattern.
 */
namespace ValteTra
{
    using System;
    using System.IO;
    using Helper.Log;

    public class FileWatcher
    {
        public FileSystemWatcher Instance = new FileSystemWatcher();

        private static Type _source = typeof (FileWatcher);

        private Boolean _alreadyDisposed;

        public void Start()
        {
            Instance.EnableRaisingEvents = true;

            CallbackLogManager.Instance.DebugFormat(_source, "FileWatcher started");
        }

        public void Stop()
        {
            // Instance is a public field, so callers may have set it to null.
            if (Instance == null)
            {
                CallbackLogManager.Instance.Debug(_source, "FileWatcher object null");
                return;
            }

            Instance.EnableRaisingEvents = false;
            Dispose();
            CallbackLogManager.Instance.DebugFormat(_source, "FileWatcher stoped");
        }

        private void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Makes repeated Stop calls harmless.
            if (_alreadyDisposed)
            {
                return;
            }

            // From the finalizer, disposing is false and the watcher is left alone, since it may
            // already have been finalized.
            if (disposing)
            {
                Instance.Dispose();
            }

            _alreadyDisposed = true;
        }

        ~FileWatcher()
        {
            Dispose(false);
        }
    }
}
