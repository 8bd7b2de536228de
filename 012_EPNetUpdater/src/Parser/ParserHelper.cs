#region Imports

using CommandLine;
using EPNetUpdater.Helper;

#endregion

namespace EPNetUpdater.Parser
{
    public class ParserHelper
    {
        /// <summary>
        /// The version fallback runs even when parsing fails, so options are always filled in and
        /// the caller must check the result.
        /// </summary>
        internal static bool ParseCmdArgs(string[] args, out EngineSettings options)
        {
            options = new EngineSettings();
            var parser = new CommandLine.Parser();
            bool result = parser.ParseArguments(args, options);
            if (string.IsNullOrEmpty(options.ProductVersion))
            {
               options.ProductVersion = RegistryHelper.GetDefaultProductVersion();
            }
            return result;
        }
    }   
}
