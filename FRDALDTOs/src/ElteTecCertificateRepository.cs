/*
 * Loads a signed-certificate list from an XML file named pa_certs.xml in the calling assembly's
 * directory. It indexes the list by signer name and public key hash, and answers FindCertificates
 * lookups against that index. The first lookup deserializes the file lazily. A FileSystemWatcher,
 * started by the static constructor, rebuilds the index whenever the file is rewritten. Each file
 * read runs under a named system mutex with a 10-second wait. The last parsed settings
 * (_zaSettings) and the index reference (_certificatesContainer) are static state shared by
 * lookups and the watcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using FR.Entities.Enum;
using FR.Entities.Telemetry;
using ReputationProvider.Core;
using Telemetry;

namespace FR.DAL.DTOs
{
    /// <summary>
    /// Element names and namespace shared by every serialization attribute below; changing one
    /// changes which XML files deserialize into these classes.
    /// </summary>
    internal class ZAAttributeConstants
    {
        internal const string ZonaAlarmNamespaceString = "http://schema.certvendor.example/certificates/v1";
        internal const string CertificateTagInXml = "certificate";
        internal const string BadRootCertificateTagInXml = "bad_root_certificates";
        internal const string GoodRootCertificateTagInXml = "good_root_certificates";
        internal const string BadCertificateTagInXml = "bad_certificates";
        internal const string GoodCertificateTagInXml = "good_certificates";
    }

    /// <summary>
    /// One certificate entry; the name and publicKeyHash attributes become the two dictionary keys
    /// of the index.
    /// </summary>
    [XmlRootAttribute(ElementName = ZAAttributeConstants.CertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
    public class Certificate
    {
        [XmlAttributeAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttributeAttribute(AttributeName = "publicKeyHash")]
        public string PublicKeyHash { get; set; }
        [XmlAttributeAttribute(AttributeName = "action")]
        public string Action { get; set; }
    }

    [XmlRootAttribute(ElementName = ZAAttributeConstants.BadRootCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
    public class Bad_root_certificates
    {
        /// <summary>
        /// An XmlElement attribute on a List makes XmlSerializer read repeated certificate elements
        /// directly under the section, with no extra wrapper element; a section present but holding
        /// no certificate elements may leave this list null.
        /// </summary>
        [XmlElement(ElementName = ZAAttributeConstants.CertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public List<Certificate> Certificate { get; set; }
    }

    [XmlRootAttribute(ElementName = ZAAttributeConstants.GoodRootCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
    public class Good_root_certificates
    {
        [XmlElement(ElementName = ZAAttributeConstants.CertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public List<Certificate> Certificate { get; set; }
    }

    [XmlRootAttribute(ElementName = ZAAttributeConstants.BadCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
    public class Bad_certificates
    {
        [XmlElement(ElementName = ZAAttributeConstants.CertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public List<Certificate> Certificate { get; set; }
    }

    [XmlRootAttribute(ElementName = ZAAttributeConstants.GoodCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
    public class Good_certificates
    {
        [XmlElement(ElementName = ZAAttributeConstants.CertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public List<Certificate> Certificate { get; set; }
    }

    /// <summary>
    /// Root of the certificate file: four optional sections, one per CertificateCategory the index
    /// assigns, each of which may be absent (null) after deserialization.
    /// </summary>
    [XmlRootAttribute(ElementName = "ElteTecSettings", Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
    public class ElteTecSettings
    {
        [XmlElement(ElementName = ZAAttributeConstants.BadRootCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public Bad_root_certificates Bad_root_certificates { get; set; }
        [XmlElement(ElementName = ZAAttributeConstants.GoodRootCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public Good_root_certificates Good_root_certificates { get; set; }
        [XmlElement(ElementName = ZAAttributeConstants.BadCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public Bad_certificates Bad_certificates { get; set; }
        [XmlElement(ElementName = ZAAttributeConstants.GoodCertificateTagInXml, Namespace = ZAAttributeConstants.ZonaAlarmNamespaceString)]
        public Good_certificates Good_certificates { get; set; }
        [XmlAttributeAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
        [XmlAttributeAttribute(AttributeName = "version")]
        public string Version { get; set; }
    }

    public class ElteTecCertificateRepository
    {
        static readonly Type _source = typeof(ElteTecCertificateRepository);

        /// <summary>
        /// Last settings read successfully; FillCertificateDictionary builds the index from this
        /// field, so it must be set before any rebuild.
        /// </summary>
        private static ElteTecSettings _zaSettings = null;

        /// <summary>
        /// Resolved once when the type initializes, and used for both reading and the watcher's
        /// directory and filter.
        /// </summary>
        private static readonly String _certificatePath = Path.Combine(AssemblyHelper.GetCallingAssemblyDirectoryPath(), @"pa_certs.xml");

        /// <summary>
        /// Guards only the _certificatesContainer reference, not _zaSettings.
        /// </summary>
        internal static Object _lock = new Object();

        /// <summary>
        /// Outer key is the certificate name, inner key the public key hash; e.g. two entries named
        /// S with hashes H1 and H2 give { S: { H1: cat1, H2: cat2 } }.
        /// </summary>
        private static Dictionary<String, Dictionary<String, CertificateCategory>> _certificatesContainer;

        /// <summary>
        /// Returns the cached index if one has been built; otherwise it reads the file, outside the
        /// lock.
        /// </summary>
        private static Dictionary<String, Dictionary<String, CertificateCategory>> _zaCertificatesContainer
        {
            get
            {
                lock (_lock)
                {
                    if (_certificatesContainer != null)
                    {
                        return _certificatesContainer;
                    }
                }
                // Failed loads return a fresh empty dictionary without caching it, so every later
                // lookup tries the file again until one load succeeds.
                return DeserializeCertificateFile();
            }
        }

        /// <summary>
        /// Builds and caches the index from the file. Any failure, whether a missing file, a locked
        /// or empty file or an exception, is logged and answered with an empty dictionary.
        /// </summary>
        private static Dictionary<String, Dictionary<String, CertificateCategory>> DeserializeCertificateFile()
        {
            try
            {
                // A missing file yields an empty index, which makes every lookup report
                // SubjectNameNotFoundLocalData.
                if (!File.Exists(_certificatePath))
                {
                    CallbackLogManager.Instance.Error(_source, "Could not find certificate file");
                    return new Dictionary<string, Dictionary<string, CertificateCategory>>();
                }
                ElteTecSettings zaSettings;
                if (!TrySafeReadingCertificateFileWithMutex(out zaSettings))
                {
                    CallbackLogManager.Instance.Error(_source, "Could not load certificate file");
                    LogHelper.LogError(_source, "Certificate Exception", new Exception("Could not load certificate file"), TelemetryTypes.CertificateError);
                    return new Dictionary<string, Dictionary<string, CertificateCategory>>();
                }
                // The settings must be stored before the swap, since the fill step reads the
                // static field.
                _zaSettings = zaSettings;
                SwapCertificateListWithNewOne();
                return _certificatesContainer;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(_source, String.Format("Could not load certificate file: {0}", e));
                LogHelper.LogError(_source, "Certificate Exception", e, TelemetryTypes.CertificateError);
            }

            return new Dictionary<string, Dictionary<string, CertificateCategory>>();
        }

        /// <summary>
        /// Builds the new index with no lock held, then replaces the reference under the lock, so
        /// readers see either the whole old index or the whole new one.
        /// </summary>
        private static void SwapCertificateListWithNewOne()
        {
            Dictionary<String, Dictionary<String, CertificateCategory>> newContainer;
            FillCertificateDictionary(out newContainer);
            lock (_lock)
            {
                _certificatesContainer = newContainer;
            }
        }

        /// <summary>
        /// Sections are added in a fixed order (bad root, good root, good, bad); AddDictionaryItem
        /// keeps the first category seen for a key pair, so this order decides the result for
        /// duplicates.
        /// </summary>
        private static void FillCertificateDictionary(out Dictionary<String, Dictionary<String, CertificateCategory>> container)
        {
            container = new Dictionary<String, Dictionary<String, CertificateCategory>>();
            if (_zaSettings.Bad_root_certificates != null)
            {
                foreach (Certificate item in _zaSettings.Bad_root_certificates.Certificate)
                {
                    AddDictionaryItem(container, item, CertificateCategory.BadRoot);
                }
            }
            if (_zaSettings.Good_root_certificates != null)
            {
                foreach (Certificate item in _zaSettings.Good_root_certificates.Certificate)
                {
                    AddDictionaryItem(container, item, CertificateCategory.GoodRoot);
                }
            }
            if (_zaSettings.Good_certificates != null)
            {
                foreach (Certificate item in _zaSettings.Good_certificates.Certificate)
                {
                    AddDictionaryItem(container, item, CertificateCategory.Good);
                }
            }
            if (_zaSettings.Bad_certificates != null)
            {
                foreach (Certificate item in _zaSettings.Bad_certificates.Certificate)
                {
                    AddDictionaryItem(container, item, CertificateCategory.Bad);
                }
            }
        }

        /// <summary>
        /// Inserts one certificate under name then key hash. A new name creates its inner
        /// dictionary holding this one entry, so no inner dictionary is ever empty.
        /// </summary>
        private static void AddDictionaryItem(Dictionary<String, Dictionary<String, CertificateCategory>> container, Certificate item, CertificateCategory category)
        {
            Dictionary<String, CertificateCategory> signerThumbprints;
            // Dictionary keys compare ordinally and case-sensitively, so names or hashes that
            // differ only in case become separate entries.
            if (!container.TryGetValue(item.Name, out signerThumbprints))
            {
                signerThumbprints = new Dictionary<string, CertificateCategory>();
                signerThumbprints.Add(item.PublicKeyHash, category);
                container.Add(item.Name, signerThumbprints);
                return;
            }

            CertificateCategory signerThumbprintCategory;
            if (!container[item.Name].TryGetValue(item.PublicKeyHash, out signerThumbprintCategory))
            {
                container[item.Name].Add(item.PublicKeyHash, category);
                return;
            }

            // A duplicate name and key hash keeps the category added first, and a good/bad
            // conflict is only logged. Because FillCertificateDictionary adds bad roots, then good
            // roots, good signers and bad signers, a key listed as both bad root and good signer
            // stays BadRoot. A key listed as both good signer and bad signer stays Good.
            if (((signerThumbprintCategory == CertificateCategory.Bad || signerThumbprintCategory == CertificateCategory.BadRoot) &&
                (category == CertificateCategory.Good || category == CertificateCategory.GoodRoot))
                   ||
                ((category == CertificateCategory.Bad || category == CertificateCategory.BadRoot) &&
                (signerThumbprintCategory == CertificateCategory.Good || signerThumbprintCategory == CertificateCategory.GoodRoot)))
            {
                CallbackLogManager.Instance.Error(_source, String.Format("{0} appears also in Good and also in Bad certificates", item.PublicKeyHash));
            }
        }

        /// <summary>
        /// Looks up a signer and optional thumbprint and returns flags saying how much matched,
        /// plus a category. file is used only in log text.
        /// </summary>
        public static Tuple<CertificateProcessFlags, CertificateCategory> FindCertificates(String signerName, String file = null, String thumbprint = null)
        {
            // The getter is read once into a local, so a swap by the watcher mid-call can't mix
            // the old and new indexes.
            var zaCertificatesContainer = _zaCertificatesContainer;
            Dictionary<String, CertificateCategory> foundSigners;

            String fileText = (String.IsNullOrEmpty(file)) ? "" : String.Format("| file = '{0}' ", file);

            // signerName must be non-null, since a Dictionary lookup with a null key throws
            // ArgumentNullException; an unknown name returns Unknown.
            if (!zaCertificatesContainer.TryGetValue(signerName, out foundSigners))
            {
                CallbackLogManager.Instance.Debug(_source, String.Format("GetCerticateInfo {0}| Unable to find the certificate in the database ", fileText));
                return new Tuple<CertificateProcessFlags, CertificateCategory>(CertificateProcessFlags.SubjectNameNotFoundLocalData, CertificateCategory.Unknown);
            }

            CertificateCategory signerCategory;

            // A known signer with a missing or unmatched thumbprint still returns a category: that
            // of the first entry in the signer's inner dictionary. It is reported as SubjectNameFoundLocalData,
            // without the ThumbprintFoundLocalData flag.
            if (String.IsNullOrEmpty(thumbprint) || !foundSigners.TryGetValue(thumbprint, out signerCategory))
            {
                CallbackLogManager.Instance.Debug(_source, String.Format("GetCerticateInfo {0}| Found {1} certificate(s) where {2}", fileText, zaCertificatesContainer.Count(), CertificateProcessFlags.SubjectNameFoundLocalData.GetEnumDescription()));
                // Because every inner dictionary holds at least one entry, FirstOrDefault here
                // always yields a category stored from the file, never a default value.
                return new Tuple<CertificateProcessFlags, CertificateCategory>(CertificateProcessFlags.SubjectNameFoundLocalData, foundSigners.FirstOrDefault().Value);
            }

            // Only an exact signer name plus key hash match sets SubjectNameFoundLocalData together with
            // ThumbprintFoundLocalData.
            CallbackLogManager.Instance.DebugFormat(_source, String.Format("GetCerticateInfo {0}| Found {1} certificate(s) where {2}", fileText, zaCertificatesContainer.Count(), CertificateProcessFlags.SubjectNameFoundLocalData.GetEnumDescription()));
            return new Tuple<CertificateProcessFlags, CertificateCategory>(CertificateProcessFlags.SubjectNameFoundLocalData | CertificateProcessFlags.ThumbprintFoundLocalData, signerCategory);
        }

        /// <summary>
        /// Kept in a static so the handler can pause and resume events and Dispose can detach it.
        /// </summary>
        private static FileSystemWatcher _watcher;

        /// <summary>
        /// Time of the last change event that was acted on; events within one second of it are
        /// dropped.
        /// </summary>
        static DateTime prevWrite = DateTime.MinValue;

        /// <summary>
        /// Runs on first use of the type, so the watcher is active before the first lookup loads
        /// anything.
        /// </summary>
        static ElteTecCertificateRepository()
        {
            CreateFileWatcher();
        }

        private static void CreateFileWatcher()
        {
            CallbackLogManager.Instance.Info(_source, "Creating Certificate tracker");
            _watcher = new FileSystemWatcher();
            _watcher.Path = Path.GetDirectoryName(_certificatePath);
            _watcher.Filter = Path.GetFileName(_certificatePath);
            // Only last-write changes are watched; a single save often raises several Changed
            // events, which the handler throttles.
            _watcher.NotifyFilter = NotifyFilters.LastWrite;
            _watcher.Changed += OnCertificateFileChanged;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a watcher thread. It throttles bursts, waits, rereads the file under the mutex,
        /// posts telemetry, then swaps in the new index. A failed read keeps the old settings and
        /// index.
        /// </summary>
        private static void OnCertificateFileChanged(object sender, FileSystemEventArgs e)
        {
            var now = DateTime.Now;
            // E.g. with events at 0.0 s and 0.4 s, only the first is handled, and an event at 1.5
            // s is handled again; the wait below also postpones reads while the file may still be
            // changing.
            if ((now - prevWrite).TotalSeconds > 1)
            {
                prevWrite = now;
                // Events are paused during the wait and reload, and every exit path below sets
                // this back to true.
                _watcher.EnableRaisingEvents = false;
                Random random = new Random();
                // Random.Next's upper bound is exclusive, so the delay is 1000 to 4999 ms.
                Thread.Sleep(random.Next(1000, 5000));
                CallbackLogManager.Instance.Info(_source, "Certificate file has been changed");
                ElteTecSettings newSettings;

                // A read that returns true but yields null settings is treated like a failed read.
                if (!TrySafeReadingCertificateFileWithMutex(out newSettings) || newSettings == null)
                {
                    _watcher.EnableRaisingEvents = true;
                    return;
                }
                // Counts only good certificates: e.g. old 40 and new 45 post 45 and a difference
                // of 5. If either list is missing the difference is null and posts as 0.
                int? numOfNewCertificatesReadFromFile = newSettings?.Good_certificates?.Certificate?.Count;
                int? diffBetweenOldAndNewNumberOfCertificates = numOfNewCertificatesReadFromFile - _zaSettings?.Good_certificates?.Certificate?.Count;

                EPTelemetry.Instance.PostTelemetry(TelemetryTypes.UpdatedCertificates, "", "", "Success", "", 
                    "", "", "", 0, 0, 0, 0, 0, numOfNewCertificatesReadFromFile ?? 0, 
                    diffBetweenOldAndNewNumberOfCertificates ?? 0, 0, 0, "");

                // _zaSettings must be replaced before the swap, because FillCertificateDictionary
                // reads the static field, not the local. If the index can't be built from the new
                // settings, the previous settings and index stay in use.
                var previousSettings = _zaSettings;
                _zaSettings = newSettings;
                try
                {
                    SwapCertificateListWithNewOne();
                    CallbackLogManager.Instance.Info(_source, "Updated Certificates");
                }
                catch (Exception exception)
                {
                    _zaSettings = previousSettings;
                    LogHelper.LogError(_source, "Certificate Exception", exception, TelemetryTypes.CertificateError);
                }
                // Re-enabled after both a successful and a failed rebuild.
                _watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Serializes reads across processes through a named mutex. It returns false, with
        /// zaSettings null, on timeout, an empty file or any exception.
        /// </summary>
        private static bool TrySafeReadingCertificateFileWithMutex(out ElteTecSettings zaSettings)
        {
            CallbackLogManager.Instance.Debug(_source, "Deserialize certificate file");
            zaSettings = null;

            try
            {
                // A named mutex is shared by every process on the machine that opens the same
                // name; false means it is created without taking ownership.
                using (Mutex certificateFileMutex = new Mutex(false, @"FileReputationCertificates"))
                {
                    bool haveHandle = false;
                    try
                    {
                        // Waits up to 10 seconds for ownership before giving up.
                        haveHandle = certificateFileMutex.WaitOne(10000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous owner ended without releasing it;
                        // the wait still grants ownership, so reading proceeds.
                        haveHandle = true;
                    }
                    // Returning here skips the inner finally, so ReleaseMutex is only called when
                    // ownership was acquired.
                    if (!haveHandle)
                    {
                        LogHelper.LogError(_source, "Certificate Deserialization Exception", new Exception("Certificate file is locked"), TelemetryTypes.CertificateError);
                        return false;
                    }
                    try
                    {
                        if (DeserializeFile(out zaSettings))
                        {
                            return true;
                        }
                        else
                        {
                            LogHelper.LogError(_source, "Certificate Deserialization Exception", new Exception("Could not deserialize file - read file failed"), TelemetryTypes.CertificateError);
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogError(_source, "Certificate Deserialization Exception", e, TelemetryTypes.CertificateError);
                        return false;
                    }
                    finally
                    {
                        certificateFileMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(_source, "Certificate Deserialization Exception", e, TelemetryTypes.CertificateError);
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file as text and deserializes it. Empty content returns false;
        /// deserialization exceptions propagate to the mutex wrapper, which logs them.
        /// </summary>
        private static bool DeserializeFile(out ElteTecSettings zaSettings)
        {
            zaSettings = null;
            // FileShare.ReadWrite lets the file open even while another handle has it open for
            // writing.
            using (FileStream fileStream = new FileStream(_certificatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    string fileContent = streamReader.ReadToEnd();
                    if (fileContent.Length == 0)
                    {
                        return false;
                    }
                    zaSettings = XMLHelper.XMLDeserializeObject<ElteTecSettings>(fileContent);
                    streamReader.Close();
                }
                fileStream.Close();
            }
            return true;
        }

        /// <summary>
        /// Detaches the change handler so later file writes no longer rebuild the index; the
        /// watcher object and the cached index are left as they are.
        /// </summary>
        public static void Dispose()
        {
            _watcher.Changed -= OnCertificateFileChanged;
        }
    }
}
