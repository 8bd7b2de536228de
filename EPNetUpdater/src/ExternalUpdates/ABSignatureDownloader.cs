using System;
using EPNetUpdater.Config;
using EPNetUpdater.Entities;
using EPNetUpdater.Helper;
using EPNetUpdater.WAL;

namespace EPNetUpdater.ExternalUpdates
{
    /// <summary>
    /// The antibot signatures (ABS, image update only): the package is the ABS product's update
    /// definition on the download server, fetched through the DC manager for the engine's current
    /// product, key and version.
    /// </summary>
    public class ABSignatureDownloader
    {
        private readonly WalManagerDC _walManager = new WalManagerDC();
        private WalReturn _metadata;
        private string _definitionPath;

        public string SignatureVersion { get; private set; }

        public void GetRemotePackageMetadata()
        {
            _metadata = Engine.Engine.Instance.GetUpdateDefinition(_walManager, out _definitionPath);
            if (_metadata.Status == WalReturnStatus.Success)
            {
                SignatureVersion = Engine.Engine.Instance.GetUpdateDefinitionVersion(_definitionPath);
            }
        }

        public bool IsUpToDate()
        {
            return _metadata.Status == WalReturnStatus.UpToDate;
        }

        public UpdateXml Download()
        {
            UpdateXml update = _metadata.Status == WalReturnStatus.Success ? XMLHelper.CreateRelUpdateDefinition(_definitionPath) : null;
            WalReturn ret = update == null ? _metadata : _walManager.DownloadUpdateContent(update);
            if (ret.Status != WalReturnStatus.Success)
            {
                throw new Exception("Unable to download the antibot signatures: " + ret.Status + " " + ret.StatusMessage);
            }
            ConfigurationManager.Instance.ChangeDownloadDirectory(_walManager.GetWalDirectory());
            return update;
        }
    }
}
