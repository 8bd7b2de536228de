/*
 * Base for managers that each work in their own subfolder of the configured download directory,
 * named by the identifier. Init creates that folder, and subclasses supply the download steps,
 * metadata names and proxy text. One WalReturn object records the latest outcome. The validations
 * and IsUpToDate set its Status in place or replace it on failure, and CleanWal resets it.
 * FillTelemetryData turns it into a telemetry record unless nothing worth reporting happened.
 * Freshness is judged by the number N in UpdateDefinition_N names.
 */
using EPNetUpdater.Config;
using EPNetUpdater.Entities;
using EPNetUpdater.Helper;
using EPNetUpdater.Misc;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EPNetUpdater.WAL
{
    public abstract class WalManagerBase
    {
        /// <summary>
        /// A static field on a non-generic class, so every subclass shares this one value.
        /// </summary>
        protected static Type _source;
        protected string _identifier;
        protected string _walDirectory;
        /// <summary>
        /// Holds the latest outcome. It is either updated in place or swapped for a new object, so
        /// references handed out earlier may go stale.
        /// </summary>
        protected WalReturn _returnStatus;
        protected string _product;
        protected string _certificateKey;
        protected string _policyVersion;
        protected string _currentUpdateVersion;
        protected bool _bypassedProxy;

        #region protected methods

        /// <summary>
        /// Every .zip or .tar.gz file anywhere under _walDirectory must match the SHA1 of some
        /// archive listed in the update, and one unmatched file fails the whole check. If no
        /// archives are found, the status is set to Success.
        /// </summary>
        protected void ValidateUpdateContent(UpdateXml update)
        {
            CallbackLogManager.Instance.Debug(_source, "Validating content definition");

            string[] archiveExtensions = new[] { ".zip", ".tar.gz" };

            var contentFiles = Directory.EnumerateFiles(_walDirectory, "*.*", SearchOption.AllDirectories)
                                .Where(fileName => archiveExtensions.Any(extension => fileName.EndsWith(extension, System.StringComparison.InvariantCultureIgnoreCase)));

            foreach (string filePath in contentFiles)
            {
                string localFileSHA1 = HashHelper.ComputeSHA1(filePath);
                
                // Hashes are compared case-insensitively, so an upper-case SHA1 in the definition
                // still matches.
                if (!update.Archives.Any(xmlArchive => xmlArchive.SHA1.ToLower() == localFileSHA1.ToLower()))
                {
                    this._returnStatus = new WalReturn(WalReturnStatus.ContentNotVerified, string.Format("Failed to verify update Content file: {0}", filePath));
                    return;
                }
                else
                {
                    CallbackLogManager.Instance.DebugFormat(_source, "File {0} verified", filePath);
                }
            }

            // Only Status is set here; the StatusMessage left by an earlier step stays.
            this._returnStatus.Status = WalReturnStatus.Success;
        }

        public virtual WalReturn Init(string product, string certificateKey, string policyVersion)
        {
            try
            {
                // If the folder already exists, CreateDirectory does nothing, so calling Init
                // again is harmless.
                _walDirectory = Path.Combine(ConfigurationManager.Instance.DownloadDirectory, _identifier);

                CallbackLogManager.Instance.InfoFormat(_source, "Create folder {0}", this._walDirectory);

                Directory.CreateDirectory(_walDirectory);
                this._returnStatus.Status = WalReturnStatus.Success;
                this._returnStatus.StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                this._returnStatus = new WalReturn(WalReturnStatus.Failure, string.Format("CreateDirectory({0}) threw an exception: {1}", this._walDirectory, ExceptionErrorMessage.GetExceptionError(ex)));
            }

            // Returns the object this instance keeps, so later in-place status changes show
            // through the caller's reference.
            return this._returnStatus;

        }

        protected void ValidateUpdateDefinition(string filePath, string receivedHash)
        {
            CallbackLogManager.Instance.Debug(_source, "Validating update definition");

            string definitionComputedHash = HashHelper.ComputeSHA1(filePath);

            // The true argument ignores case. On a mismatch the status object is replaced and the
            // method returns before Success is set.
            if (String.Compare(definitionComputedHash, receivedHash, true) != 0)
            {
                this._returnStatus = new WalReturn(WalReturnStatus.DefinitionNotVerified, string.Format("Failed to verify update definition - file hash is different the one specified in metadata - path={0} received={1} calculated={2}.", filePath, receivedHash, definitionComputedHash));
                return;
            }

            this._returnStatus.Status = WalReturnStatus.Success;

            CallbackLogManager.Instance.DebugFormat(_source, "File {0} verified", filePath);
        }
        
        #endregion

        #region public methods
        public WalManagerBase(string identifier)
        {
            _identifier = identifier;
            // Starts at NotRun, which FillTelemetryData treats as nothing to report.
            _returnStatus = new WalReturn();
        }

        public string GetWalIdentifier()
        {
            return _identifier;
        }

        public string GetWalDirectory()
        {
            return this._walDirectory;
        }

        public void CleanWal()
        {
            // Sets NotRun with an empty message, so FillTelemetryData returns null until another
            // step runs.
            this._returnStatus = new WalReturn(WalReturnStatus.NotRun, "");
        }

        public abstract WalReturn DownloadUpdateDefinition();

        public abstract WalReturn DownloadUpdateContent(UpdateXml update);

        public abstract string GetDefinitionMetadataDownloadPath();

        public abstract string GetProxyDisplayString();

        public WalManagerOperationResult FillTelemetryData()
        {
            // These three statuses mean nothing was attempted or needed, so no telemetry record is
            // built.
            if (_returnStatus.Status == WalReturnStatus.NothingToDownload ||
                _returnStatus.Status == WalReturnStatus.UpToDate ||
                _returnStatus.Status == WalReturnStatus.NotRun)
            {
                return null;
            }

            return new WalManagerOperationResult
                {
                    WalManagerName = _identifier,
                    Status = _returnStatus.Status.ToString(),
                    ErrorMessage = _returnStatus.StatusMessage,
                    Proxy = GetProxyDisplayString(),
                    BypassedProxy = _bypassedProxy
                };
        }

        /// <summary>
        /// The method check if current product is up to date (returning information to wal_return
        /// and telemetry objects) or not, based on version and productVersion
        /// </summary>
        public bool IsUpToDate(string version, string productVersion)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Checking if version is up to date");

            if (String.IsNullOrEmpty(version))
            {
                return false;
            }

            string currentProductVersion = EPNetUpdater.Helper.RegistryHelper.GetProductVersion();

            // Compared case-insensitively. A different installed product version always counts as
            // not up to date, and the status is left unchanged.
            if (currentProductVersion.ToLower() != productVersion.ToLower())
            {
                return false;
            }

            // get the previous update version
            string currentVersion = this.GetMetadataFileName();

            // build the new update version
            string newVersion = "UpdateDefinition_" + version + ".cab";

            // Compared by definition number, so 10 comes after 9. An equal or greater number counts
            // as up to date.
            int compResult = DefinitionNumber(newVersion).CompareTo(DefinitionNumber(currentVersion));

            // With version "10" and current "UpdateDefinition_9.cab", the numbers are 10 and 9,
            // compResult is 1, and the result is UpToDate. With version "8" the result is -1, so
            // it returns false. A current name without the pattern gives -1, so any numeric
            // version counts as up to date.
            if (compResult < 0)
            {
                return false;
            }

            // Only this path sets UpToDate, which keeps FillTelemetryData from reporting.
            this._returnStatus.Status = WalReturnStatus.UpToDate;

            return true;
        }
        #endregion

        /// <summary>
        /// The N of an "UpdateDefinition_N" file name, or -1 for another name.
        /// </summary>
        protected static long DefinitionNumber(string fileName)
        {
            Match match = Regex.Match(fileName, @"UpdateDefinition_(\d+)", RegexOptions.IgnoreCase);
            // Only the first match counts, so "UpdateDefinition_12.cab" gives 12. A digit run too
            // long for long makes long.Parse throw OverflowException.
            return match.Success ? long.Parse(match.Groups[1].Value) : -1;
        }

        #region abstract methods

        protected abstract void FillUpdateContentMetadata(UpdateXml update);

        protected abstract void FillUpdateDefinitionMetadata();

        /// <summary>
        /// Name of the previous definition file that IsUpToDate compares against.
        /// </summary>
        protected abstract string GetMetadataFileName();
        #endregion
    }
}
