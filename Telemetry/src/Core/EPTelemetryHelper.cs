/*
 * Builds the telemetry requests this client sends. Shared machine and install fields are computed
 * once, on first use, from the registry, the environment and the network adapters. They are cached
 * in a static template, and each request starts from a clone of it before the per-event values
 * from a TelemetryData are copied in. Most registry-backed properties cache their value in a
 * static field after the first successful read, so later registry changes go unseen. The machine
 * and logon user names are sent either as they are or as MD5 hashes, depending on
 * ShouldDisclosePrivateInformation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web;
using ValteTra.Core;
using Telemetry.Core.Tasks;
using ValteTra.Helper;
using ValteTra.Helper.Log;
namespace Telemetry.Core
{
    internal class EPTelemetryHelper
    {
        internal static readonly ILog _logger = CallbackLogManager.Instance;
        internal static readonly Type _source = typeof(EPTelemetryHelper);

        private const string EPSecurityRegistryPath = @"WeldeVel\Endpoint Security";
        private const string TPCommonRegistryPath = @"WeldeVel\Endpoint Security\TPCommon";
        private const string DeploymentStatusRegistryPath = @"WeldeVel\Endpoint Security\Device Agent\Deployment Status";
        private const string TelemetryRegistryPath = @"WeldeVel\Endpoint Security\Telemetry";
        private const string TelemetryRegistryPathRW = @"WeldeVelRW\Endpoint Security\Telemetry";
        private const string EFRRegistryPath = @"WeldeVel\EFR";

        /// <summary>
        /// Placeholder stored when no logon user name is found. CommonDetails checks for it in both
        /// plain and hashed form to know when to retry.
        /// </summary>
        private static readonly String logonUserNameNotFoundStr = "__user_not_found";
        private static readonly String weldeVelDomainName = "ad.weldevel.com";

        /// <summary>
        /// Null means not yet computed. Once set, it holds for the life of the process.
        /// </summary>
        private static bool? _shouldDisclosePrivateInformation = null;

        private static bool? _inPOCMode = null;
        /// <summary>
        /// Zero doubles as "not read yet", so InstallMask cannot cache a real mask of 0.
        /// </summary>
        private static int _installMask = 0;

        private static string _installMode = null;
        private static string _verboseMode = null;
        private static string _epsVersion = null;

        private static TelemetryRequest _commonDetails;
        /// <summary>
        /// Prefixes matched with StartsWith against PhysicalAddress.ToString(), which is uppercase
        /// hex with no separators. An adapter whose address starts with any of these is never
        /// chosen for the legacy machine id.
        /// </summary>
        private static readonly string[] bannedMacs = {
            "00059A3C78",
            "000569",
            "000C29",
            "005056",
            "444553544200",
            "000044455354",
            "0000C5",
            "000000000001",
            "00FFFF000000",
            "0060A1000000",
            "0020E073BF",
            "08002B",
            "00C045",
            "020000000100",
            "444553547777",
            "545543445200"
        };

        /// <summary>
        /// Read on every request rather than cached. Returns null when the value is not a string.
        /// </summary>
        internal static string GetCK()
        {
            object value;
            if (RegistryHelper.TryGetValueSoftwareX86(TPCommonRegistryPath, "CK", out value))
            {
                return value as string;
            }

            return null;
        }

        /// <summary>
        /// Starts from a clone of CommonDetails, which builds the shared fields the first time it
        /// is read. Then sets the fields that change per request: ck, time, type, the non-legacy
        /// machine id, and the values carried in data.
        /// </summary>
        public static TelemetryRequest BuildTelemetryRequest(TelemetryData data)
        {
            TelemetryRequest result = CommonDetails.Clone();

            // Fill data.
            result.ck = GetCK();

            // Current UTC time converted by ToUnixTime and cast to int.
            result.int_field1 = (int)DateTime.UtcNow.ToUnixTime(true);

            // Convert.ToInt32 yields the numeric value of the telemetry type.
            result.type = Convert.ToInt32(data.type);

            // Computed per request with the non-legacy algorithm, unlike unique_client in the
            // cached template, which uses the MAC-based legacy id.
            result.str_field5 = GetUniqueMachineId(false);

            result.int_field2 = data.intField2;
            result.int_field3 = data.intField3;
            result.int_field4 = data.intField4;
            result.int_field5 = data.intField5;
            result.int_field6 = data.intField6;
            result.int_field7 = data.intField7;
            result.int_field8 = data.intField8;
            result.int_field9 = data.intField9;
            result.int_field10 = data.intField10;

            result.str_field6 = data.strField6;
            result.str_field7 = data.strField7;
            result.str_field8 = data.strField8;
            result.str_field9 = data.strField9;
            result.str_field10 = data.strField10;

            result.meta_data1 = data.metaData1;
            result.meta_data2 = data.metaData2;

            return result;
        }

        /// <summary>
        /// Built once and then reused, so the map values, including LocalEventTime, reflect the
        /// moment of the first build. On later reads, only the user name is refreshed, and only
        /// while it still equals the not-found placeholder. This picks up a user who logs on after
        /// the first build.
        /// </summary>
        private static TelemetryRequest CommonDetails
        {
            get
            {
                if (_commonDetails == null)
                {
                    _commonDetails = new TelemetryRequest();

                    _commonDetails.organizational_identifier = DomainHelper.GetOrganizationDomain();
                    _commonDetails.unique_client = GetUniqueMachineId(true);

                    // Signs the string "organization_machineId" with HMAC-MD5. It is computed from
                    // the same cached values it accompanies, so the pair stays consistent across
                    // requests.
                    _commonDetails.hmac = CryptoHelper.CalculateHMACMD5("<hmac-key-placeholder>", (_commonDetails.organizational_identifier + "_" + _commonDetails.unique_client));

                    // Fill additional data.
                    var extraInfoMap = new Dictionary<string, object>()
                                            {
                                                 { "BladeBitmask", InstallMask },
						                         { "LocalEventTime", string.Format("{0:s}", DateTime.Now) },
                                                 { "InstallMode", InstallMode },
                                                 { "VerboseMode", VerboseMode },
                                                 { "MachineType", ComputerInfoHelper.GetMachineType().ToString() }
                                            };
                    
                    // if we are in VALBEZA environment
                    // add new field to the extraInfoMap
                    // NOTE that we don't add any other data in order to keep the original privacy
                    if(VALBEZAHelper.IsVALBEZAEnvironment())
                    {
                        extraInfoMap.Add("ValbezaEnvironment", 0);
                    }

                    string serializeMapResult;

                    // The extra-info map travels as JSON in list_of_files. If serialization fails,
                    // a fixed marker text is sent instead, so the request is still built.
                    _commonDetails.list_of_files = JsonHelper.TrySerialize(extraInfoMap, out serializeMapResult) ? serializeMapResult : "extraInfo serialization failure";
                    _commonDetails.protocol_version = "2.0";
                    // POC mode reports client version 0.4, otherwise 1.4.
                    _commonDetails.client_version = IsInPocMode ? "0.4": "1.4";

                    // Legacy columns
                    string monthlyUpdate = GetMonthlyUpdateVersion();
                    // A monthly update is appended in upper case. For example, version 1.2 with
                    // monthly update ab gives "1.2_MO_AB". With no monthly update, the plain
                    // version is used.
                    string newEPVersion = string.IsNullOrEmpty(monthlyUpdate) ? EPVersion : (EPVersion + "_MO_" + monthlyUpdate.ToUpper());
                    _commonDetails.str_field1 = newEPVersion;
                    _commonDetails.str_field2 = GetMachineName();
                    _commonDetails.str_field3 = GetLogonUserName();
                    _commonDetails.str_field4 = ProcessHelper.GetVersion(Process.GetCurrentProcess());
                }
                else if (_commonDetails.str_field3 == logonUserNameNotFoundStr || _commonDetails.str_field3 == ValteTra.Helper.StringHelper.StringToMD5(logonUserNameNotFoundStr, true))
                {
                    // The placeholder may already be stored hashed, because GetLogonUserName
                    // hashes it when disclosure is off. That is why both forms are compared above.
                    _commonDetails.str_field3 = GetLogonUserName();
                }

                return _commonDetails;
            }
        }

        /// <summary>
        /// Returns the MonthlyUpdate value as a string, or null when it is not a string.
        /// </summary>
        private static string GetMonthlyUpdateVersion()
        {
            object value;
            RegistryHelper.TryGetValueSoftwareX86(TPCommonRegistryPath, "MonthlyUpdate", out value);
            return value as string;
        }

        /// <summary>
        /// Re-reads the registry on every access until a nonzero int is found. A missing value, a
        /// non-int value or 0 therefore leads to a new lookup each time.
        /// </summary>
        private static int InstallMask
        {
            get
            {
                object value;
                if (_installMask == 0 && RegistryHelper.TryGetValueSoftwareX86(DeploymentStatusRegistryPath, "InstallMask", out value) && value is int)
                {
                    _installMask = (int)value;
                }

                return _installMask;
            }
        }

        /// <summary>
        /// ZA install modes (ZAAR, ZAMM, ZANG, compared in upper case) read ZAVersion, and all
        /// others read Version. A non-string value is cached as the missing marker. When the lookup
        /// itself fails, the marker is returned without caching, so the next call tries again.
        /// </summary>
        private static string EPVersion
        {
            get
            {
                string epsInstallerNumberIsMissingValue = "EPSInstallerNumberIsMissing";

                if (_epsVersion == null)
                {
                    bool isZA = (InstallMode.ToUpper() == "ZAAR" || InstallMode.ToUpper() == "ZAMM" || InstallMode.ToUpper() == "ZANG");

                    object value;
                    if (!isZA && RegistryHelper.TryGetValueSoftwareX86(EPSecurityRegistryPath, "Version", out value))
                    {
                        _epsVersion = value as string ?? epsInstallerNumberIsMissingValue;
                    }
                    else if (isZA && RegistryHelper.TryGetValueSoftwareX86(EPSecurityRegistryPath, "ZAVersion", out value))
                    {
                        _epsVersion = value as string ?? epsInstallerNumberIsMissingValue;
                    }
                    else return epsInstallerNumberIsMissingValue;
                }

                return _epsVersion;
            }
        }

        /// <summary>
        /// Defaults to SBA when EFRInstallMode is absent or not a string. After the first call it
        /// is never null, which EPVersion relies on when it calls ToUpper.
        /// </summary>
        private static string InstallMode
        {
            get
            {
                if (_installMode == null)
                {
                    _installMode = "SBA"; // by default the install mode should be SBA

                    object value;
                    if (RegistryHelper.TryGetValueSoftwareX86(EFRRegistryPath, "EFRInstallMode", out value))
                    {
                        _installMode = value as string ?? "SBA";
                    }
                }
                return _installMode;
            }
        }

        /// <summary>
        /// Recomputed on every access, so the stored field only mirrors the last result.
        /// </summary>
        private static string VerboseMode
        {
            get
            {
                // using the VerbseModeHelper to get the verbose mode
                _verboseMode = VerboseModeHelper.VerboseModeEnabled() ? "yes" : "No";
                return _verboseMode;
            }
        }
        /// <summary>
        /// The plain machine name is sent only when disclosure is allowed. Otherwise it is replaced
        /// by its MD5 via StringToMD5.
        /// </summary>
        private static string GetMachineName()
        {
            if (ShouldDisclosePrivateInformation())
            {
                return Environment.MachineName;
            }

            return Environment.MachineName.StringToMD5(true);
        }

        private static string GetLogonUserName()
        {
            string userName = EnvironmentHelper.GetLogonUserName();

            // Empty or whitespace names become the placeholder before any hashing. This lets
            // CommonDetails recognise the not-found case later.
            if (userName.IsNullOrWhiteSpace())
            {
                userName = logonUserNameNotFoundStr;
            }

            if (ShouldDisclosePrivateInformation())
            {
                return userName;
            }

            return ValteTra.Helper.StringHelper.StringToMD5(userName, true);
        }

        /// <summary>
        /// With legacyAlgorithm true, it returns the formatted MAC from GetTelemetryMacAddress, or
        /// the literal "unkown" when none qualifies. Otherwise it delegates to
        /// ComputerInfoHelper.ComputeUniqueMachineId(false).
        /// </summary>
        internal static string GetUniqueMachineId(bool legacyAlgorithm)
        {
            if (legacyAlgorithm)
            {
                string telemetryMacAddress = GetTelemetryMacAddress();
                if (!string.IsNullOrEmpty(telemetryMacAddress))
                {
                    return telemetryMacAddress;
                }
                else
                {
                    return "unkown";
                }
            }
            else
            {
                return ValteTra.Helper.ComputerInfoHelper.ComputeUniqueMachineId(false);
            }
        }

        private static string GetTelemetryMacAddress()
        {
            string macAddress = string.Empty;
            // Only Ethernet and Gigabit Ethernet adapters are considered. Sorting the address
            // strings keeps the pick stable across calls, whatever order the adapters are listed
            // in.
            IOrderedEnumerable<string> allMacAddresses = (from x in NetworkInterface.GetAllNetworkInterfaces()
                                        where x.NetworkInterfaceType == NetworkInterfaceType.Ethernet || x.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                                        select x.GetPhysicalAddress().ToString() into x
                                        orderby x
                                        select x);

            // Returns empty when there are no such adapters. The check below covers the case where
            // adapters exist but all are filtered out.
            if (allMacAddresses.Count() == 0) { return macAddress; }

            var allowedMacs = allMacAddresses.Where(x =>
            {
                foreach (var item in bannedMacs)
                {
                    if (x.StartsWith(item))
                    {
                        return false;
                    }
                }

                return true;
            });

            // The lowest remaining address in string order is passed through StringInsertString
            // with "-", 5 and 2.
            return allowedMacs.Count() == 0 ? string.Empty : ValteTra.Helper.StringHelper.StringInsertString(allowedMacs.First(), "-", 5, 2);
        }


        /// <summary>
        /// Only the string "1" in the POC value means POC mode. While the registry lookup fails,
        /// nothing is cached, so each access retries and reports false meanwhile.
        /// </summary>
        private static bool IsInPocMode
        {
            get
            {
                object value;
                if ( _inPOCMode == null && RegistryHelper.TryGetValueSoftwareX86(TelemetryRegistryPath, "POC", out value))
                {
                    _inPOCMode = (value as string == "1");
                }

                return _inPOCMode??false;
            }
        }

        private static bool ShouldDisclosePrivateInformation()
        {
            string orgDomain = DomainHelper.GetOrganizationDomain();
            if(orgDomain == weldeVelDomainName)
            {
                return true;
            }

            if(_shouldDisclosePrivateInformation == null)
            {
                string forceTelemetryPid = Environment.GetEnvironmentVariable("FORCE_TELEMETRY_PID");

                object value;
                RegistryHelper.TryGetValueSoftwareX86(TelemetryRegistryPathRW, "SuppressObfuscation", out value);

                _shouldDisclosePrivateInformation = forceTelemetryPid == "1" || (value as string == "1");
            }

            return _shouldDisclosePrivateInformation.Value;
        }
    }
}
