/*
 * Fetches update files through the FDTNativeWrapper download tool and stores them in the WAL
 * directory. Init creates the wrapper with credentials derived from the certificate key, queries
 * metadata for the product, version and certificate key into _filesMetadata, and selects the
 * newest UpdateDefinition_ entry as UpdaterDefinitionMetadata. DownloadUpdateDefinition fetches
 * and validates that file. DownloadUpdateContent maps each archive of the parsed update to a
 * metadata entry by SHA1, fetches them and validates the set. The URL property of each metadata
 * entry serves as the local file name, and every step reports through the _returnStatus inherited
 * from WalManagerBase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPNetUpdater.Config;
using EPNetUpdater.Entities;
using EPNetUpdater.Helper;
using EPNetUpdater.Misc;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ManagedFDT;
using ProxyHelper = EPNetUpdater.Helper.ProxyHelper;

namespace EPNetUpdater.WAL
{
    public class WalManagerFDT : WalManagerBase
    {
        private static readonly WalManagerFDT _instance = new WalManagerFDT();
        /// <summary>
        /// Created in Init; it is null before that or if its construction threw, which
        /// GetProxyDisplayString checks.
        /// </summary>
        public FDTNativeWrapper Fdt { get; private set; }

        /// <summary>
        /// WAL directory as a Uri, the target folder passed to every downloadFile call.
        /// </summary>
        private Uri _downloadDirUri;
        private FileDownloadTool.DCFileFilter _filter;

        /// <summary>
        /// All entries returned by the metadata query; both Fill methods search it.
        /// </summary>
        private List<FileDownloadTool.DCFileMetadata> _filesMetadata;

        /// <summary>
        /// Entries to fetch for the update, in archive order. Init creates it empty and each
        /// FillUpdateContentMetadata call appends to it, so it only starts empty again after
        /// another Init.
        /// </summary>
        public List<FileDownloadTool.DCFileMetadata> UpdaterContentMetadata { get; private set; }
        public FileDownloadTool.DCFileMetadata UpdaterDefinitionMetadata { get; private set; }

        public WalManagerFDT() : base("FDT") { }

        /// <summary>
        /// Returns NothingToDownload when the tool reports FDT_QUERY_NO_RESULTS or no definition
        /// entry is found, and Failure on any other exception. Otherwise it returns the status set
        /// by FillUpdateDefinitionMetadata.
        /// </summary>
        public override WalReturn Init(string product, string certificateKey, string policyVersion)
        {
            _source = typeof(WalManagerFDT);
            WalReturn wr = base.Init(product, certificateKey, policyVersion);
            if (wr.Status != WalReturnStatus.Success)
            {
                return wr;
            }


            CallbackLogManager.Instance.Debug(_source, "Wal manager FDT Init");

            UpdaterContentMetadata = new List<FileDownloadTool.DCFileMetadata>();
            _downloadDirUri = new Uri(_walDirectory);

            try
            {
                // ClientID, a password that is an HMAC-MD5 of the certificate key and an empty
                // user name become the wrapper's connection parameters, the latter two as
                // SecureString.
                Fdt = new FDTNativeWrapper
                {
                    ConnParams =
                    {
                        ClientID = "YOUR_CLIENT_ID",
                        Password = CryptoHelper.CalculateHMACMD5("YOUR_HMAC_KEY", certificateKey).ToSecureString(),
                        Username = "".ToSecureString(),
                    }
                };

                // Subscribed only to log each finished file.
                Fdt.FileDownloadComplete += CompleteDownloadedCallback;

                // A null proxy URL is logged as ProxyNone below and is reported the same way by
                // GetProxyDisplayString.
                Fdt.proxyURL = ProxyHelper.GetUpdaterProxy();
                CallbackLogManager.Instance.DebugFormat(_source, "Setting proxy => {0}", Fdt.proxyURL == null ? "ProxyNone" : Fdt.proxyURL);
                CallbackLogManager.Instance.DebugFormat(_source, "Product version: {0}", policyVersion);

                // The version is lower-cased before filtering while product is passed as given;
                // the certificate key is added as an extra filter field.
                _filter = Fdt.CreateFilter(product, policyVersion.ToLower(), "Windows");
                _filter["CertificateKey"] = certificateKey;

                _filesMetadata = Fdt.downloadMetadata(_filter);

                FillUpdateDefinitionMetadata();
            }
            catch (UnmanagedFDTException e)
            {
                // Only this exact message counts as an empty result; any other tool error is a
                // Failure.
                if ("FDT_QUERY_NO_RESULTS" == e.Message)
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "Nothing to download. {0}", e.ToString());
                    _returnStatus = new WalReturn(WalReturnStatus.NothingToDownload, e.Message);
                }
                else
                {
                    _returnStatus = new WalReturn(WalReturnStatus.Failure, "FDT UnmanagedFDTException: " + e.Message);
                }
            }
            catch (Exception e)
            {
                _returnStatus = new WalReturn(WalReturnStatus.Failure, "FDT download threw an exception: " + e.ToString());
            }


            return _returnStatus;
        }

        /// <summary>
        /// Downloads the chosen definition and validates it against the metadata SHA1; it needs
        /// UpdaterDefinitionMetadata from Init. After a clean download the status comes from
        /// ValidateUpdateDefinition, while any exception replaces it with a Failure.
        /// </summary>
        public override WalReturn DownloadUpdateDefinition()
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Starts to download update definition file: {0}", UpdaterDefinitionMetadata[FileDownloadTool.DCFileProperties.URL]);

            try
            {
                Fdt.downloadFile(UpdaterDefinitionMetadata, _downloadDirUri);

                // Built from the URL property, the same name GetDefinitionMetadataDownloadPath
                // uses.
                var localPath = Path.Combine(_walDirectory, UpdaterDefinitionMetadata[FileDownloadTool.DCFileProperties.URL]);
                var sha1 = UpdaterDefinitionMetadata[FileDownloadTool.DCFileProperties.SHA1];

                ValidateUpdateDefinition(localPath, sha1);
            }
            catch (UnmanagedFDTException e)
            {
                _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("FDT UnmanagedFDTException: {0}", e.Message));
            }
            catch (Exception e)
            {
                _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("FDT downloadMetadata threw an exception of type {0}: {1}", e.GetType().ToSafeString(), ExceptionErrorMessage.GetExceptionError(e)));
                // Only general exceptions clear the stored proxy; tool exceptions keep it.
                ProxyHelper.ClearProxy();
            }

            // Runs on every path, including right after ClearProxy above.
            ProxyHelper.SaveProxy();

            return _returnStatus;
        }

        /// <summary>
        /// Files are fetched one after another. The first exception stops the loop, skips
        /// validation and replaces the status with a Failure carrying its message.
        /// </summary>
        public override WalReturn DownloadUpdateContent(UpdateXml update)
        {
            FillUpdateContentMetadata(update);

            if (_returnStatus.Status != WalReturnStatus.Success)
            {
                return _returnStatus;
            }

            try
            {
                foreach (var fdtMetaData in UpdaterContentMetadata)
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "Starts to download update content file: {0}", fdtMetaData[FileDownloadTool.DCFileProperties.URL]);
                    Fdt.downloadFile(fdtMetaData, _downloadDirUri);
                }

                // Verify XML's validity and SHA1
                ValidateUpdateContent(update);
            }
            catch (UnmanagedFDTException e)
            {
                _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("FDT UnmanagedFDTException: {0}", e.Message));
            }
            catch (Exception e)
            {
                _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("FDT downloadFile threw an exception of type {0}: {1}", e.GetType().ToSafeString(), ExceptionErrorMessage.GetExceptionError(e)));
            }

            return _returnStatus;
        }

        protected override void FillUpdateDefinitionMetadata()
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Filling update definition metadata");


            // Entries whose URL begins with UpdateDefinition_ in any letter case are ordered by
            // the DefinitionNumber of that name and the last is kept; OrderBy is stable, so ties
            // go to the entry listed last.
            UpdaterDefinitionMetadata = _filesMetadata.Where(metadata => metadata[FileDownloadTool.DCFileProperties.URL].StartsWith(@"UpdateDefinition_", StringComparison.OrdinalIgnoreCase)).OrderBy(metadata => DefinitionNumber(metadata[FileDownloadTool.DCFileProperties.URL])).ToList().LastOrDefault();

            if (UpdaterDefinitionMetadata == null)
            {
                // The property is left null here, and the download and path methods dereference
                // it.
                _returnStatus.Status = WalReturnStatus.NothingToDownload;
                return;
            }

            _returnStatus.Status = WalReturnStatus.Success;
        }

        protected override string GetMetadataFileName()
        {
            return UpdaterDefinitionMetadata[FileDownloadTool.DCFileProperties.URL];
        }

        /// <summary>
        /// Builds a map from lower-cased SHA1 to the first metadata entry carrying it, then appends
        /// the entry for each archive of the update. Matching ignores letter case, so an archive
        /// hash in capitals still finds its lower-case entry. An archive whose SHA1 has no entry
        /// sets Failure and returns, leaving the list with the archives matched before it.
        /// </summary>
        protected override void FillUpdateContentMetadata(UpdateXml update)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Filling update content metadata");

            // Build SHA1 => FDT metadata dictionary
            var downloadLinks = new Dictionary<string, FileDownloadTool.DCFileMetadata>();
            foreach (var metaData in _filesMetadata)
            {
                string packageName = metaData[FileDownloadTool.DCFileProperties.SHA1];
                // Later entries with the same hash are ignored.
                if (!downloadLinks.ContainsKey(packageName.ToLower()))
                {
                    downloadLinks.Add(packageName.ToLower(), metaData);
                }
            }

            // Iterate over all archives in the update definition
            foreach (var containerArchive in update.Archives)
            {
                string sha1 = containerArchive.SHA1.ToLower();
                if (!downloadLinks.ContainsKey(sha1))
                {
                    // Failed to find a file to download
                    _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("Failed to build update definition - archive {0} not found in the cloud", containerArchive.Name));
                    return;
                }

                // Add the metadata for download
                var fdtMetadata = downloadLinks[sha1];
                UpdaterContentMetadata.Add(fdtMetadata);
                CallbackLogManager.Instance.DebugFormat(_source, "Adding archive: {0} with SHA1 {1} to UpdaterContentMetadata", fdtMetadata[FileDownloadTool.DCFileProperties.URL], sha1);
            }

            _returnStatus.Status = WalReturnStatus.Success;
        }

        /// <summary>
        /// Logs the full local path of each completed file and leaves _returnStatus untouched.
        /// </summary>
        private void CompleteDownloadedCallback(FileDownloadTool sender, FileDownloadTool.FDTEventArgs eventArgs)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Complete Download File {0}", Path.Combine(eventArgs.filePath.LocalPath, eventArgs.fileName));
        }

        /// <summary>
        /// Needs UpdaterDefinitionMetadata set by Init.
        /// </summary>
        public override string GetDefinitionMetadataDownloadPath()
        {
            return Path.Combine(_walDirectory, UpdaterDefinitionMetadata[FileDownloadTool.DCFileProperties.URL]);
        }

        /// <summary>
        /// Returns an empty string before the wrapper exists, ProxyNone when it has no proxy URL,
        /// and otherwise that URL.
        /// </summary>
        public override string GetProxyDisplayString()
        {
            if (Fdt == null)
            {
                return string.Empty;
            }
            return Fdt.proxyURL ?? "ProxyNone";
        }
    }
}
