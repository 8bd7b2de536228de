/*
 * Holds the updater's command-line options. The parser fills each attributed property from the
 * arguments, and ParserHelper then reads the filled instance. GetUsage builds the help text from
 * fixed example lines followed by an option table generated from the attributes. ToString gives a
 * one-line summary of the parsed values. A property whose option is absent keeps its default, so
 * switches read false and the interval reads 2.
 */
#region Imports

using CommandLine;
using CommandLine.Text;
using EPNetUpdater.Helper;

#endregion

namespace EPNetUpdater.Parser
{
    public sealed class EngineSettings
    {
        [Option('t', "telemetry", Required = false, HelpText = "Send telemetry.")]
        public bool SendTelemetry { get; set; }

        /// <summary>
        /// The option has only the short name -k and is not required, so a run without a key still
        /// parses successfully and leaves the key null.
        /// </summary>
        [Option('k', Required = false, MetaValue = "STRING", HelpText = "Weldevel certificate Key.")]
        public string CertificateKey { get; set; }

        /// <summary>
        /// Empty by default; ParseCmdArgs then replaces it with the registry default version.
        /// </summary>
        [Option('v', "product version", MetaValue = "STRING", Required = false, Default = "",
            HelpText = "Specific version to run.")]
        public string ProductVersion { get; set; }
		
        /// <summary>
        /// The initializer supplies 2 hours when -i is absent. A value that is not an integer makes
        /// the whole parse fail.
        /// </summary>
        [Option('i', "Interval", Required = false,
            HelpText = "Update intervals in hours.")]
        public int UpdateIntervalInHours { get; set; } = 2;

        [Option('r', "reset", Required = false, HelpText = "Run reset factory.")]
        public bool Reset { get; set; }

        [Option('o', "replaceUpdaterOutputCode", Required = false, MetaValue = "STRING")]
        public string ReplaceUpdaterOutputCode { get; set; }
        
        /// <summary>
        /// A comma-separated list; this class does not split or check it.
        /// </summary>
        [Option('x', "IgnoreList", Required = false, MetaValue = "STRING", HelpText = "A list of products to ignore, separated by comma. Possible products are: SBA, IE, ATPS, CST, STA")]
        public string IgnoreList { get; set; }

        [Option('u', "update image", Required = false, HelpText = "Prepare image")]
        public bool ImageUpdate { get; set; }

        [Option('e', "E2", Required = false, HelpText = "E2 Mode")]
        public bool IsE2 { get; set; }

        /// <summary>
        /// Printed by ParserHelper when "?" is given.
        /// </summary>
        public string GetUsage(ParserResult<EngineSettings> result)
        {

            var help = new HelpText
            {
                Copyright = new CopyrightInfo("Weldevel", 2016)
            };
            // Pre-options lines print above the option table in the order they are added, so these
            // usage examples appear first.
            help.AddPreOptionsLine(Program.headingInfo);
            help.AddPreOptionsLine("Usage:");
            help.AddPreOptionsLine("EPNetUpdater.exe -k [CertificateKey]                            - Run EPNetUpdater with the specified certificate key, default product version and don't send telemetry");
            help.AddPreOptionsLine("EPNetUpdater.exe -k [CertificateKey] -t                         - Run EPNetUpdater with the specified certificate key, default product version and send telemetry");
            help.AddPreOptionsLine("EPNetUpdater.exe -k [CertificateKey] -t -v [ProductVersion]     - Run EPNetUpdater with the specified certificate key and specified product version and send telemetry");
            help.AddPreOptionsLine("EPNetUpdater.exe -k [CertificateKey] -i [UpdateInterval]        - Run EPNetUpdater with the specified certificate key and the number of hours between updates");
            help.AddPreOptionsLine("EPNetUpdater.exe -k [CertificateKey] -x [\"STA,IE\"]            - Run EPNetUpdater but ignore Static Analysis updated and IE Extension updates)");
            help.AddPreOptionsLine(
                "EPNetUpdater.exe -r                                             - Run EPNetUpdater reset factory (rollback all updates executed by EPNetUpdater)");
            help.AddPreOptionsLine("EPNetUpdater.exe ?                                              - EPNetUpdater help");
            help.AddOptions(result);
            return help;
        }

        /// <summary>
        /// UpdateIntervalInHours and ImageUpdate are left out of this summary, so a log of it does
        /// not show them.
        /// </summary>
        public override string ToString()
        {
            // Includes the certificate key as plain text, so anything that logs this string
            // records the key.
            return $"SendTelemetry={SendTelemetry}, CertificateKey={CertificateKey}, ProductVersion={ProductVersion}, Reset={Reset}, replaceUpdaterOutputCode={ReplaceUpdaterOutputCode} IgnoreList={IgnoreList} isE2={IsE2}";
        }
    }
}
