using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;

namespace ValteTra.Helper
{
    /// <summary>
    /// Reads the appSettings of an assembly's own configuration file ("&lt;assembly&gt;.config").
    /// </summary>
    public class ConfigurationManagerHelper
    {
        private readonly KeyValueConfigurationCollection _settings;

        public ConfigurationManagerHelper(string configurationFile)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = configurationFile };
            _settings = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
        }

        public static string GetConfigurationFile(string assemblyPath)
        {
            return assemblyPath + ".config";
        }

        /// <summary>
        /// The setting converted to T; the default when it is missing, or an error when it is
        /// missing and required.
        /// </summary>
        public T GetAppSetting<T>(string key, T defaultValue = default(T), bool required = false)
        {
            KeyValueConfigurationElement element = _settings[key];
            if (element == null)
            {
                if (required)
                {
                    throw new ConfigurationErrorsException(string.Format("The setting '{0}' is missing", key));
                }
                return defaultValue;
            }
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.Value);
        }

        public IEnumerable<KeyValuePair<string, string>> GetAppSettings()
        {
            return _settings.AllKeys.Select(key => new KeyValuePair<string, string>(key, _settings[key].Value)).ToList();
        }
    }
}
