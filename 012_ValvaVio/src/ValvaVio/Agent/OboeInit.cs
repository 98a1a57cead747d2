using System;
using System.Configuration;
using System.IO;
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    /// <summary>
    /// The agent's settings, read from the appSettings of valtemex_apm.config in the folder named
    /// by the home environment variable, and from the environment.
    /// </summary>
    public static class OboeInit
    {
        private static string _serviceKey = string.Empty;
        private static string _apmCollector = string.Empty;
        private static string _hostnameAlias = string.Empty;

        /// <summary>
        /// The service key, "" when unset.
        /// </summary>
        public static string ServiceKey
        {
            get { return _serviceKey; }
        }

        /// <summary>
        /// The collector endpoint host[:port], "" when unset.
        /// </summary>
        public static string ApmCollector
        {
            get { return _apmCollector; }
        }

        public static string HostnameAlias
        {
            get { return _hostnameAlias; }
        }

        /// <summary>
        /// The process value of the variable, null when unset. It reads nothing else, so
        /// TracingScope's static constructor may call it.
        /// </summary>
        public static string LoadEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
        }

        /// <summary>
        /// Reads the settings again. appSettingsFilePath replaces the default file when it is not
        /// empty. With useEnvironment the SW_APM_ variables win over the file; without it the
        /// properties give the file's values. A missing file counts as empty.
        /// </summary>
        public static bool ResetSettings(TracingScope scope, string appSettingsFilePath, bool useEnvironment)
        {
            KeyValueConfigurationCollection settings = null;
            try
            {
                if (string.IsNullOrEmpty(appSettingsFilePath))
                {
                    string home = LoadEnvironmentVariable(InstallerConstants.HOME_ENVIRONMENT_VARIABLE);
                    appSettingsFilePath = string.IsNullOrEmpty(home) ? string.Empty : Path.Combine(home, InstallerConstants.APP_CONFIG_FILENAME);
                }

                if (File.Exists(appSettingsFilePath))
                {
                    var configFile = new ExeConfigurationFileMap { ExeConfigFilename = appSettingsFilePath };
                    settings = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None).AppSettings.Settings;
                }
                else
                {
                    scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_CONFIG_FILE_NOT_FOUND, "OboeInit.ResetSettings(): no configuration file {0}.", appSettingsFilePath);
                }
            }
            catch (Exception e)
            {
                scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CONFIG_FILE_ERROR, "OboeInit.ResetSettings(): unable to read {0}: {1}", appSettingsFilePath, e.Message);
            }

            _serviceKey = ReadSetting(settings, "ServiceKey", useEnvironment ? Constants.SERVICE_KEY_EVIRONMENT_VARIABLE : null);
            _apmCollector = ReadSetting(settings, "ApmCollector", useEnvironment ? Constants.VALVAVIO_COLLECTOR : null);
            _hostnameAlias = ReadSetting(settings, "HostnameAlias", useEnvironment ? InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_HOSTNAME_ALIAS" : null);
            return settings != null;
        }

        /// <summary>
        /// The environment variable when one is named and set, else the appSetting, else "".
        /// </summary>
        private static string ReadSetting(KeyValueConfigurationCollection settings, string key, string environmentVariable)
        {
            string value = environmentVariable == null ? null : LoadEnvironmentVariable(environmentVariable);
            if (string.IsNullOrEmpty(value) && settings != null && settings[key] != null)
            {
                value = settings[key].Value;
            }
            return value == null ? string.Empty : value.Trim();
        }
    }
}
