/*
 * Parses command-line arguments into EngineSettings with the CommandLine library's help writer
 * turned off. The result is true only when parsing succeeded and no argument is exactly "?", which
 * prints usage instead; a failed parse yields default EngineSettings, and an empty ProductVersion
 * is always filled from the registry default.
 */
#region Imports

using System.Linq;
using CommandLine;
using EPNetUpdater.Helper;

#endregion

namespace EPNetUpdater.Parser
{
    public class ParserHelper
    {
        internal static bool ParseCmdArgs(string[] args, out EngineSettings options)
        {
            var parsed = new CommandLine.Parser(settings => settings.HelpWriter = null).ParseArguments<EngineSettings>(args);
            options = (parsed as Parsed<EngineSettings>)?.Value ?? new EngineSettings();
            bool result = parsed.Tag == ParserResultType.Parsed && !args.Contains("?");
            if (args.Contains("?"))
            {
                System.Console.WriteLine(options.GetUsage(parsed));
            }
            if (string.IsNullOrEmpty(options.ProductVersion))
            {
               options.ProductVersion = RegistryHelper.GetDefaultProductVersion();
            }
            return result;
        }
    }   
}
