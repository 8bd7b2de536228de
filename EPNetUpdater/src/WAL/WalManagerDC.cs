/*
 * Fetches update files over HTTP from the endpoint in ConfigurationManager.Instance.DCUri and
 * stores them in the WAL directory. Init posts a SOAP getMetaData request, deserializes the reply
 * into _fileMetadata and picks the newest UpdateDefinition_ entry into _fileInfo.
 * DownloadUpdateDefinition then fetches and validates that file. DownloadUpdateContent maps each
 * archive of the parsed update to a metadata entry by SHA1 and fetches them in turn. The later
 * methods read fields the earlier ones fill, so Init must succeed before either download runs, and
 * every step reports through the _returnStatus inherited from WalManagerBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using EPNetUpdater.Config;
using EPNetUpdater.Entities;
using EPNetUpdater.Helper;
using EPNetUpdater.Misc;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ManagedFDT;
using System.IO;
using ValteTra.Core;
using Telemetry;
using ProxyHelper = EPNetUpdater.Helper.ProxyHelper;

namespace EPNetUpdater.WAL
{
    public class WalManagerDC : WalManagerBase
    {
        private static readonly WalManagerDC _instance = new WalManagerDC();

        private Uri _dcUri;
        /// <summary>
        /// Parsed reply from the metadata request; both Fill methods read its
        /// body.getMetaData.MetaData list, so they need Init to have set it and found getMetaData
        /// non-null.
        /// </summary>
        private FileMetadata.SOAPEnvelope _fileMetadata;
        /// <summary>
        /// Archives to fetch for the current update, rebuilt from scratch by each
        /// FillUpdateContentMetadata call in the order of update.Archives.
        /// </summary>
        private List<FileInfo> _fileInfos;
        /// <summary>
        /// Default user proxy, reused for the metadata POST, every file GET and
        /// GetProxyDisplayString.
        /// </summary>
        private IWebProxy _proxy;
        /// <summary>
        /// Entry of the chosen update definition file; it stays null until
        /// FillUpdateDefinitionMetadata finds one, and the definition download and path methods
        /// dereference it.
        /// </summary>
        private FileInfo _fileInfo;

        public WalManagerDC()
            : base("DC")
        {

        }

        /// <summary>
        /// Runs base initialization, then asks the server which files exist for the product,
        /// version and certificate key. It returns NothingToDownload when the reply has no
        /// getMetaData element, Failure on any exception, or otherwise the status left by
        /// FillUpdateDefinitionMetadata.
        /// </summary>
        public override WalReturn Init(string product, string certificateKey, string policyVersion)
        {
            // Set before base.Init so any use of _source during it already refers to this type.
            _source = typeof(WalManagerDC);
            WalReturn wr = base.Init(product, certificateKey, policyVersion);
            if (wr.Status != WalReturnStatus.Success)
            {
                return wr;
            }

            CallbackLogManager.Instance.Debug(_source, "Wal manager DC Init");

            _dcUri = new Uri(ConfigurationManager.Instance.DCUri);

            // userID stays empty and userPassword is an HMAC-MD5 of the certificate key; product,
            // policyVersion and certificateKey are inserted verbatim by string.Format.
            string soap = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?><soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""><soapenv:Body><ns1:getMetaData userID=""{0}"" userPassword=""{1}"" client=""{2}"" stn=""0"" xmlns:ns1=""urn:downloadcenter""><ns1:MetaData><ns1:Product>{3}</ns1:Product><ns1:Version>{4}</ns1:Version><ns1:OS>Windows</ns1:OS><ns1:FileType></ns1:FileType><ns1:CertificateKey>{5}</ns1:CertificateKey></ns1:MetaData></ns1:getMetaData></soapenv:Body></soapenv:Envelope>", "", CryptoHelper.CalculateHMACMD5("YOUR_HMAC_KEY", certificateKey), "YOUR_CLIENT_ID", product, policyVersion, certificateKey);

            _proxy = ValteTra.Helper.ProxyHelper.GetDefaultUserProxy();

            // Passed to PostSync as its last argument alongside _proxy; PostSync reports through
            // its out parameter whether it bypassed, and that value ends up in _bypassedProxy.
            string bypassUpdaterProxy = ProxyHelper.GetUpdaterProxy();

            List<KeyValuePair<string, string>> optionalHeader = new List<KeyValuePair<string, string>>();
            optionalHeader.Add(new KeyValuePair<string, string>("UserAgent", "FDT_LIBCURL"));

            // Initialized so the finally block has a value to store even when PostSync throws
            // before setting its out parameter.
            bool bypassed = false;

            try
            {
                // Blocks until the POST completes and the body has been read as a string.
                string response = HTTPHelperV40.ReadAsStringSync(HTTPHelperV40.PostSync(_dcUri, soap, out bypassed, null, _proxy, optionalHeader, null, bypassUpdaterProxy).Content);

                _fileMetadata = ValteTra.Helper.XMLHelper.XMLDeserializeObject<FileMetadata.SOAPEnvelope>(response);

                // A reply without getMetaData means no files were listed, so the status becomes
                // NothingToDownload and FillUpdateDefinitionMetadata is skipped.
                if (_fileMetadata.body.getMetaData == null)
                {
                    _returnStatus.Status = WalReturnStatus.NothingToDownload;
                    CallbackLogManager.Instance.Info(_source, "Nothing to download.");

                    return _returnStatus;
                }

                // Sets _fileInfo and the final status from the returned list.
                FillUpdateDefinitionMetadata();
            }
            catch (HttpException ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "PostSync failure code {0}. Message: {1}", ex.GetHttpCode(), ex);
                // HttpException is caught before Exception so its HTTP code gets into the log;
                // both paths replace _returnStatus with a Failure carrying the full exception
                // text.
                _returnStatus = new WalReturn(WalReturnStatus.Failure, ex.ToString());
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "PostSync threw exception", ex, TelemetryStability.Exception);
                _returnStatus = new WalReturn(WalReturnStatus.Failure, ex.ToString());
            }
            finally
            {
                // Records the proxy outcome whether the request succeeded or threw.
                _bypassedProxy = bypassed;
            }

            return _returnStatus;
        }

        protected override string GetMetadataFileName()
        {
            return _fileInfo.FileName;
        }

        /// <summary>
        /// Builds _fileInfos by matching each archive of the update to a metadata entry through its
        /// SHA1, lower-cased on both sides. Entries sharing a hash collapse to the first one. On
        /// the first archive with no match the status becomes Failure and the method returns,
        /// leaving _fileInfos with only the archives matched before it; for example, with archives
        /// A, B and C where B is missing, _fileInfos holds just A.
        /// </summary>
        protected override void FillUpdateContentMetadata(UpdateXml update)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Filling update content metadata");

            var downloadLinks = _fileMetadata.body.getMetaData.MetaData
                .GroupBy(i => i.SHA1.ToLower())
                .ToDictionary(i => i.Key, i => new FileInfo(i.First().SHA1, i.First().FileName, i.First().DownloadURL));

            _fileInfos = new List<FileInfo>();

            foreach (var containerArchive in update.Archives)
            {
                string sha1 = containerArchive.SHA1.ToLower();
                if (!downloadLinks.ContainsKey(sha1))
                {
                    // Failed to find a file to download
                    _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("Failed to build update definition - archive {0} not found in the cloud",
                        containerArchive.Name));
                    return;
                }

                // Add the metadata for download
                _fileInfos.Add(downloadLinks[sha1]);
                CallbackLogManager.Instance.DebugFormat(_source, "Adding archive: {0} with SHA1 {1} to _fileInfos", downloadLinks[sha1].FileName, sha1);
            }

            // Reached only when every archive matched.
            _returnStatus.Status = WalReturnStatus.Success;
        }

        /// <summary>
        /// Keeps entries whose FileName begins with UpdateDefinition_ in any letter case, sorts
        /// them by the DefinitionNumber of the name and takes the last one. OrderBy is stable, so
        /// among equal numbers the entry listed last in the reply wins. When there is no such entry
        /// the status becomes NothingToDownload and _fileInfo is left unchanged.
        /// </summary>
        protected override void FillUpdateDefinitionMetadata()
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Filling update definition metadata");

            var definitionFileMetadata = _fileMetadata.body.getMetaData.MetaData.Where(i => i.FileName.StartsWith("UpdateDefinition_", StringComparison.OrdinalIgnoreCase)).OrderBy(i => DefinitionNumber(i.FileName)).ToList().LastOrDefault();

            if (definitionFileMetadata == null)
            {
                _returnStatus.Status = WalReturnStatus.NothingToDownload;
                return;
            }
            _fileInfo = new FileInfo(definitionFileMetadata.SHA1, definitionFileMetadata.FileName, definitionFileMetadata.DownloadURL);

            _returnStatus.Status = WalReturnStatus.Success;
        }

        /// <summary>
        /// Downloads the chosen definition into the WAL directory and checks it with
        /// ValidateUpdateDefinition against the metadata SHA1, but only if the download succeeded;
        /// it needs _fileInfo set by Init.
        /// </summary>
        public override WalReturn DownloadUpdateDefinition()
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Starts to download update definition file: {0}", _fileInfo.FileName);
            // Same path that DownloadContent writes to and GetDefinitionMetadataDownloadPath
            // returns.
            _fileInfo.DownloadedFilePath = Path.Combine(_walDirectory, _fileInfo.FileName);
            DownloadContent(_fileInfo);

            // Verify XML's validity and SHA1
            if (_returnStatus.Status == WalReturnStatus.Success)
            {
                ValidateUpdateDefinition(_fileInfo.DownloadedFilePath, _fileInfo.SHA1);
            }

            return _returnStatus;
        }

        /// <summary>
        /// Stops at the first file whose download fails and returns that status without validating;
        /// ValidateUpdateContent runs only after every file has been fetched.
        /// </summary>
        public override WalReturn DownloadUpdateContent(UpdateXml update)
        {
            FillUpdateContentMetadata(update);

            if (_returnStatus.Status != WalReturnStatus.Success)
            {
                return _returnStatus;
            }

            foreach (var fileInfo in _fileInfos)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "Starts to download update content file: {0}", fileInfo.FileName);
                DownloadContent(fileInfo);

                if (_returnStatus.Status != WalReturnStatus.Success)
                {
                    return _returnStatus;
                }
            }

            // Verify XML's validity and SHA1
            ValidateUpdateContent(update);

            return _returnStatus;
        }

        /// <summary>
        /// Writes the file at fileInfo.URL into the WAL directory under fileInfo.FileName and sets
        /// _returnStatus to Success or to a Failure describing the error. Errors from the request
        /// and the write are caught, but the delete before them is outside the try.
        /// </summary>
        private void DownloadContent(FileInfo fileInfo)
        {
            var localPath = Path.Combine(_walDirectory, fileInfo.FileName);
            // Removed first because FileMode.CreateNew below throws if the file already exists.
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }

            bool bypassed = false;

            try
            {
                // Blocks on .Result until the response stream is available.
                System.IO.Stream stream = HTTPHelperV40.GetSync(new Uri(fileInfo.URL), null, _proxy, out bypassed).Content.ReadAsStreamAsync().Result;
                using (Stream file = new FileStream(Path.Combine(_walDirectory, fileInfo.FileName), FileMode.CreateNew))
                {
                    // Rewinds to the start before copying the whole body into the file.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(file);
                }

                _returnStatus.Status = WalReturnStatus.Success;
            }
            catch (HttpException ex)
            {
                // Prefers the inner exception's message and falls back to the HTML error message
                // when there is none.
                var inner = ex.InnerException != null ? ex.InnerException.Message : ex.GetHtmlErrorMessage();
                _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("GetSync failure code {0}. Message: {1}", ex.GetHttpCode(), inner));
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "DownloadContent threw exception", ex, TelemetryStability.Exception);
                _returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("PostSync throw exception of type {0}. Message: {1}", ex.GetType().ToSafeString(), ExceptionErrorMessage.GetExceptionError(ex)));
            }
            finally
            {
                // Each download overwrites _bypassedProxy, so after DownloadUpdateContent it
                // reflects the last file attempted.
                _bypassedProxy = bypassed;
            }
        }

        /// <summary>
        /// Requires _fileInfo, so it is only valid after Init found a definition.
        /// </summary>
        public override string GetDefinitionMetadataDownloadPath()
        {
            return Path.Combine(_walDirectory, _fileInfo.FileName);
        }

        /// <summary>
        /// Returns ProxyNone when there is no proxy, otherwise the proxy URI that _proxy gives for
        /// the metadata endpoint.
        /// </summary>
        public override string GetProxyDisplayString()
        {
            if (_proxy == null)
            {
                return "ProxyNone";
            }

            var uri = _proxy.GetProxy(_dcUri);

            return uri.ToString();
        }
    }
}
