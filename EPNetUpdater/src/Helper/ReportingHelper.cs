/*
 * Defines the data contracts for an updater run report. UpdaterOperationResult holds machine-level
 * fields and one ProductInfo per product. Each ProductInfo holds per-action results and
 * per-WalManager results keyed by name. Only members marked DataMember are serialized, and the
 * constructors create empty dictionaries so callers can add entries directly.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using EPNetUpdater.Config;
using EPNetUpdater.Engine;
using Constants = EPNetUpdater.Config.Constants;
namespace EPNetUpdater.Helper
{
    #region ReportingObj
    [DataContract]
    public class WalManagerOperationResult
    {
        [DataMember]
        public string WalManagerName { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string Proxy { get; set; }

        [DataMember]
        public bool BypassedProxy { get; set; }
    }

    [DataContract]
    public class ProductOperationInfo
    {
        [DataMember]
        public string UpdaterEngineStatus { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }

    [DataContract]
    public class ProductInfo
    {
        [DataMember]
        public string ProductDisplayName { get; set; }

        [DataMember]
        public string ProductVersion { get; set; }

        [DataMember]
        public string CurrentUpdateVersion { get; set; }
        
        [DataMember]
        public string NewUpdateVersion { get; set; }

        [DataMember]
        public string FinalDownloadResult { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is dropped when the report is serialized; it starts
        /// false.
        /// </summary>
        public bool WasThereException { get; set; }

        /// <summary>
        /// One result per engine action for this product.
        /// </summary>
        [DataMember]
        public Dictionary<EngineAction, ProductOperationInfo> ProductOpResults { get; set; }

        [DataMember]
        public Dictionary<string, WalManagerOperationResult> WalManager { get; set; }

        /// <summary>
        /// DataContractSerializer does not run this constructor when deserializing, so dictionaries
        /// missing from the payload stay null.
        /// </summary>
        public ProductInfo()
        {
            WalManager = new Dictionary<string, WalManagerOperationResult>();
            ProductOpResults = new Dictionary<EngineAction, ProductOperationInfo>();
            WasThereException = false;
        }
    }
    
    [DataContract]
    public class UpdaterOperationResult
    {
        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string CertificateKey { get; set; }

        [DataMember]
        public string UpdaterTag { get; set; }

        [DataMember]
        public string GeneralErrorMessage { get; set; }

        [DataMember]
        public bool IsReset { get; set; }

        [DataMember]
        public bool IsTelemetryOn { get; set; }

        [DataMember]
        public int ReplaceUpdaterReturnCode { get; set; }

        /// <summary>
        /// One entry per product, keyed by the same enum that RegistryHelper.SetProduct takes.
        /// </summary>
        [DataMember]
        public Dictionary<Constants.Product, ProductInfo> products { get; set; }

        public UpdaterOperationResult()
        {
            products = new Dictionary<Constants.Product, ProductInfo>();
        }
    }
    #endregion ReportingObj
}
