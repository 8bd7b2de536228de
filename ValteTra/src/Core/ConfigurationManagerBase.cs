/*
 * Base for configuration managers. Each subclass gets a ConfigurationManagerHelper built from the
 * file that ConfigurationManagerHelper.GetConfigurationFile resolves for the given assembly path.
 */
using ValteTra.Helper;

namespace ValteTra.Core
{
    public abstract class ConfigurationManagerBase
    {
        protected ConfigurationManagerHelper _confManager;

        protected ConfigurationManagerBase(string assemblyPath)
        {
            _confManager = new ConfigurationManagerHelper(ConfigurationManagerHelper.GetConfigurationFile(assemblyPath));
        }
    }
}
