using System;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Names of the environment variables and folders the agent and its tools share. Environment
    /// variable names follow InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Folder under /var/tmp that holds the diagnostic tool's log on Linux.
        /// </summary>
        public const string LINUX_LOG_DIR = TracingScope.NH_LOG_FILE_DIRECTORY;

        public const string COR_ENABLE_PROFILING = "COR_ENABLE_PROFILING";
        public const string COR_PROFILER = "COR_PROFILER";
        public const string CORECLR_ENABLE_PROFILING = "CORECLR_ENABLE_PROFILING";
        public const string CORECLR_PROFILER = "CORECLR_PROFILER";

        public static string SERVICE_KEY_EVIRONMENT_VARIABLE
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_SERVICE_KEY"; }
        }

        public static string VALVAVIO_COLLECTOR
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_COLLECTOR"; }
        }

        public static string LOG_TYPE
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_LOG_TYPE"; }
        }

        public static string LOG_FILE_LOCATION
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_LOG_FILE_LOCATION"; }
        }

        public static string LOG_LEVEL
        {
            get { return InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_LOG_LEVEL"; }
        }

        /// <summary>
        /// Azure App Service names the site in WEBSITE_SITE_NAME; its default container keeps
        /// logs under %HOME%\LogFiles.
        /// </summary>
        public static bool IsRunningAzureDefaultContainer()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
        }
    }
}
