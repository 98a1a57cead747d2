using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
#if NETFRAMEWORK
using System.Web;
#endif
using Microsoft.VisualBasic.Logging;
using ValvaVio.Instrumentation.Helpers;
using ValvaVio.Agent;
using System.Security;

namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Central logger for the agent. The static constructor builds one shared TraceSource from
    /// environment variables and the agent's config file, and each instance is a named scope with
    /// its own level and event-ID base.
    /// </summary>
    public class TracingScope
    {
        #region Enums
        /// <summary>
        /// Lower values are more severe. A message is written when its value is at or below the
        /// scope level, so Fatal (0) passes any level and Trace (6) passes only a Trace level. None
        /// is 10, above every other value, and it is handled by separate checks rather than by that
        /// comparison.
        /// </summary>
        public enum LogLevel
        {
            None = 10,
            Fatal = 0,
            Error = 1,
            Warning = 2,
            Info = 3,   // Default
            Debug = 4,
            Trace = 6,
            Exception = Error,
            DEBUG = Debug,
            ERROR = Error,
            WARN = Warning,
            Warn = Warning,
            WARNING = Warning,
            INFO = Info,
            TRACE = Trace
        };
        #endregion

        #region Private Members
        /// <summary>
        /// Global level from the LOG_LEVEL environment variable or the LogLevel setting. Each new
        /// scope starts from this value.
        /// </summary>
        private static LogLevel _tracingLevel = LogLevel.Info;
        /// <summary>
        /// Falls back to the global level when its own setting is absent or not a valid name.
        /// </summary>
        private static LogLevel _tracingLevelInternal = LogLevel.Info;
        /// <summary>
        /// Unlike the internal level, this keeps its current value (Info) when its setting is
        /// absent or invalid. It does not inherit the global level.
        /// </summary>
        private static LogLevel _tracingLevelInternalCollector = LogLevel.Info;
        /// <summary>
        /// Level applied as an EventTypeFilter on the file or console listener. It follows the
        /// global level unless LogListenerLevel is set to a valid name.
        /// </summary>
        private static LogLevel _logListenerLevel = LogLevel.Info;

        /// <summary>
        /// Effective level of this instance. It is either the global level or a
        /// "LogLevel.&lt;scopeName&gt;" override.
        /// </summary>
        private LogLevel _tracingScopeLevel = LogLevel.Info;

        /// <summary>
        /// These defaults apply unless LoadListenerSettings reads a positive value from the config
        /// file.
        /// </summary>
        private static long _logFileMaximumSizeBytes = 10000000L;  // 10 Megabytes
        private static int _logRetentionDays = 45;
        private static long _reserveDiskSpace = 200000000; // 200 MB
        private static LogFileCreationScheduleOption _logCreationSchedule = LogFileCreationScheduleOption.Daily;
        /// <summary>
        /// Only set after the file listener is created, so it stays null for console logging, when
        /// logging is disabled, or when listener setup failed.
        /// </summary>
        private static string _baselogFilePath = null;

        private static LogConstants.LogType _tracingLogType = LogConstants.LogType.File;
        /// <summary>
        /// An empty value means the default location from LogConstants is used.
        /// </summary>
        private static string _tracingLogFileLocation = string.Empty;
        private const string AO_LOG_FILE_PREFIX = "DotNetAgentLog_";
        private const string NH_LOG_FILE_PREFIX = "ValteMexAPM_DotNetAgentLog_";
        public const string AO_LOG_FILE_DIRECTORY = "ValvaVio";
        public const string NH_LOG_FILE_DIRECTORY = "ValteMex";
        private const string TRACE_SOURCE_NAME = "Solsarix.ValvaVio";

        /// <summary>
        /// Only one of these two listeners is created, depending on the log type.
        /// </summary>
        private static FileLogTraceRetentionListener _fileLogTraceListener;
        private static ConsoleTraceListener _consoleTraceListener;

        private string _tracingScope;
        private string _tracingScopeLogMessages;
        private int _scopeTypeId = 0;

        /// <summary>
        /// Assigned in the static constructor. When logging is disabled the constructor returns
        /// before this is set, so it stays null. Every use below is either guarded by
        /// IsLoggingDisabled or wrapped in a catch.
        /// </summary>
        private static readonly TraceSource _source;
        /// <summary>
        /// Holds every app setting from the config file, so per-scope "LogLevel.&lt;scope&gt;" keys
        /// can be looked up when an instance is built. If a key appears more than once, the first
        /// value is kept.
        /// </summary>
        private static readonly Dictionary<string, string> _configurationAppSettings = new Dictionary<string, string>();

        /// <summary>
        /// Computed once, because the process ID cannot change for the life of the process.
        /// </summary>
        private static readonly string _PID = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

        #endregion

        #region Public ID Constants

        /// <summary>
        ///  Event Types
        ///  Ranges must be unique per class
        /// </summary>
        public const int EVENT_ID_TYPE_SCOPE_NOT_SET = 10000;

        // Client Library:
        // ValvaVio.Core
        public const int EVENT_ID_TYPE_EXTERNAL_TRACE = 20000;

        // ValvaVio.Framework
        public const int EVENT_ID_TYPE_IMMUTABLE_WCF_RUNTIME_BASE = 30000;
        /// <summary>
        /// Each scope base is 10000 apart, so a scope can add event IDs up to 9999 without reaching
        /// the next scope. For example, the HTTP module base 80000 plus event 232 gives 80232
        /// before the severity offset.
        /// </summary>
        public const int EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_AFTER_RECEIVE_REPLY_INSTRUMENTER = 40000;
        public const int EVENT_ID_TYPE_IMMUTABLE_CLIENT_RUNTIME_BEFORE_SEND_REQUEST_INSTRUMENTER = 50000;
        public const int EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_AFTER_RECEIVE_REQUEST_CORE_INSTRUMENTER = 60000;
        public const int EVENT_ID_TYPE_IMMUTABLE_DISPATCH_RUNTIME_BEFORE_SEND_REPLY_CORE_INSTRUMENTER = 70000;
        public const int EVENT_ID_TYPE_HTTP_INSTRUMENTATION_MODULE = 80000;
        public const int EVENT_ID_TYPE_RUM = 90000;
        public const int EVENT_ID_TYPE_OBOE_MANAGED = 100000;
        public const int EVENT_ID_TYPE_OBOE_MANAGED_PROXY = 110000;
        public const int EVENT_ID_TYPE_XTRACECONTEXT = 120000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_IMPLEMENTATION_HANDLER = 130000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_BACKTRACE = 140000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_FEATURES = 150000;
        public const int EVENT_ID_TYPE_INSTRUMENTED_ASYNC_METHOD_BASE = 160000;
        public const int EVENT_ID_TYPE_INSTRUMENTED_METHOD_BASE = 170000;
        public const int EVENT_ID_TYPE_INSTRUMENTERS = 180000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_INVOKERS = 190000;
        public const int EVENT_ID_TYPE_TRACE_ATTRIBUTE_INSTRUMENTER = 200000;
        public const int EVENT_ID_TYPE_ACTIVATOR_ACTIVATE_INSTRUMENTER = 210000;
        public const int EVENT_ID_TYPE_SOLSARIX_TRACING_INSTRUMENTER = 220000;
        public const int EVENT_ID_TYPE_TASK_INSTRUMENTER = 230000;
        public const int EVENT_ID_TYPE_SERVICE_HOST_BASE_INSTRUMENTER = 240000;
        public const int EVENT_ID_TYPE_HTTP_APPLICATION_FACTORY_INSTRUMENTER = 250000;
        public const int EVENT_ID_TYPE_OBOE_MANAGED_SPAN = 260000;
        public const int EVENT_ID_TYPE_SERVICE_MAIN_ENTRY_INSTRUMENTER = 270000;
        public const int EVENT_ID_TYPE_MAIN_ENTRY_INSTRUMENTER = 280000;
        public const int EVENT_ID_TYPE_HTTP_CLIENT_HANDLER_INSTRUMENTER = 290000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_HELPERS = 300000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_RABBIT_MQ_SIMPLE_RPC_CALL_INSTRUMENTER = 310000;
        public const int EVENT_ID_TYPE_INSTRUMENTATION_RABBIT_MQ_INSTRUMENTER = 320000;
        public const int EVENT_ID_TYPE_ACTION_INVOKER_INSTRUMENTER = 330000;
        public const int EVENT_ID_TYPE_DISPATCH_OPERATION_RUNTIME_INVOKE_BEGIN_INSTRUMENTER = 340000;
        public const int EVENT_ID_TYPE_ASYNC_END_CALL_INSTRUMENTER_INSTRUMENTER = 350000;
        public const int EVENT_ID_TYPE_ASYNC_BEGIN_CALL_INSTRUMENTER_INSTRUMENTER = 360000;
        public const int EVENT_ID_TYPE_SERILOG_HANDLER_INSTRUMENTER = 370000;
        public const int EVENT_ID_TYPE_LOG4NET_HANDLER_INSTRUMENTER = 380000;
        public const int EVENT_ID_TYPE_REFLECTION_INSTRUMENTER = 390000;
        public const int EVENT_ID_TYPE_HTTP_RUNTIME_INSTRUMENTER = 400000;
        public const int EVENT_ID_TYPE_MYFUNCTION_ENTRY_INSTRUMENTER = 400001;
        public const int EVENT_ID_TYPE_PROFILE_SERVICE = 410000;

        /// <summary>
        ///  Event IDs
        ///  Ranges must be unique per class
        /// </summary>

        /// --------------------------------------------------------
        /// Agent.cs (Agent.IAgent)
        /// --------------------------------------------------------
        public const int EVENT_ID_PROFILING_DISABLED = 10;
        /// <summary>
        /// Event IDs stay small, well under 10000, so that adding them to a scope base keeps the
        /// scope readable in the final ID.
        /// </summary>
        public const int EVENT_ID_METHOD_TRACE = 20;
        public const int EVENT_ID_METHOD_CONTEXT_DEBUG = 21;
        public const int EVENT_ID_EXCEPTION_STACK_TRACE = 22;
        public const int EVENT_ID_NOT_TRACING_REQUEST = 30;
        public const int EVENT_ID_VALID_CONFIG_VALUE = 31;
        public const int EVENT_ID_RESETTING_TRACING_MODE = 32;
        public const int EVENT_ID_RESETTING_SAMPLE_RATE = 33;
        public const int EVENT_ID_SETTING_URL_TRACING_MODE_SAMPLE_RATE = 34;
        public const int EVENT_ID_AUTO_RUM_NON_HTTP_NOT_INJECTED = 35;
        public const int EVENT_ID_AUTO_RUM_DISABLED = 36;
        public const int EVENT_ID_AUTO_RUM_INJECTED = 37;
        public const int EVENT_ID_AUTO_RUM_NOT_INJECTED = 38;
        public const int EVENT_ID_AUTO_RUM_SAVING_PREVIOUS_CHUNK = 39;
        public const int EVENT_ID_AUTO_RUM_ERROR = 40;
        public const int EVENT_ID_AUTO_RUM_SETTING_CHANGED = 41;

        /// --------------------------------------------------------
        /// OboeManaged.cs (AbstractOboeManaged)
        /// --------------------------------------------------------
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_INIT = 101;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_INIT_ERROR = 102;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_ENTER = 103;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_ENTER_ERROR = 104;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_LEAVE_ERROR = 105;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_START_TRACE_ERROR = 106;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE = 107;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_END_TRACE_ERROR = 108;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT_ERROR = 109;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT = 110;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_DESTROY_CONTEXT_ERROR = 111;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR = 112;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_CONTEXT_ERROR = 113;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_INFO_ERROR = 114;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_REPORT_ERROR_ERROR = 115;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_CONTEXT = 116;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE = 117;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRACING_MODE_ERROR = 118;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE = 119;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_SAMPLE_RATE_ERROR = 120;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_RABBITMQ_INIT = 121;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_IS_AUTO_RUM_ENABLED = 122;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_IS_AUTO_RUM_ENABLED_ERROR = 123;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_PROFILE_ENTER_ERROR = 124;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_PROFILE_LEAVE_ERROR = 125;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE = 126;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_UPDATE_LOG_FILE_ERROR = 127;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT_ERROR = 128;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_METRIC_REPORT = 129;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE = 130;
        public const int EVENT_ID_OBOEMANAGED_INSTANCE_SET_TRIGGER_TRACE_MODE_ERROR = 131;

        /// --------------------------------------------------------
        /// Backtrace.cs (Backtrace)
        /// --------------------------------------------------------
        public const int EVENT_ID_BACKTRACE_REGISTERMETHOD = 160;
        public const int EVENT_ID_BACKTRACE_HIDE_INTERNALS = 161;
        public const int EVENT_ID_PROPERTY_VALUE_REFLECTION_ERROR = 162;
        public const int EVENT_ID_SPAN_TRACE_ARGUMENTS_ERROR = 163;
        public const int EVENT_ID_PREREQUEST_HTTP_CONTEXT_ERROR = 164;
        public const int EVENT_ID_RESTORE_CONTEXT_ERROR = 165;
        public const int EVENT_ID_PERSIST_CONTEXT_ERROR = 166;
        public const int EVENT_ID_INVOKE_ACTION_CONTEXT_ERROR = 167;
        public const int EVENT_ID_CREATE_EVENT_ERROR = 168;
        public const int EVENT_ID_CREATE_EXIT_EVENT_ERROR = 169;
        public const int EVENT_ID_INVOKE_ERROR = 170;
        public const int EVENT_ID_CUSTOM_API_LOG = 171;

        /// --------------------------------------------------------
        /// InstrumenterBase.cs InstrumenterInvoker.cs (Instrumenter, IInstrumenter)
        /// --------------------------------------------------------
        public const int EVENT_ID_IS_TARGET_METHOD = 201;
        public const int EVENT_ID_FILTERING_SCOPE = 202;
        public const int EVENT_ID_INSTRUMENTER_CREATE_INSTANCE = 210;
        public const int EVENT_ID_INSTRUMENTER_CREATE_INSTANCE_ERROR = 211;
        public const int EVENT_ID_INSTRUMENTER_GET_PROPERTY_ERROR = 212;
        public const int EVENT_ID_PROLOGUE = 230;
        public const int EVENT_ID_PROLOGUE_ERROR = 231;
        public const int EVENT_ID_PROLOGUE_NEW_REQUEST = 232;
        public const int EVENT_ID_BEFORE_PROLOGUE_ERROR = 233;
        public const int EVENT_ID_BEGIN_PROLOGUE = 234;
        public const int EVENT_ID_END_PROLOGUE = 235;
        public const int EVENT_ID_BEGIN_PROLOGUE_ERROR = 236;
        public const int EVENT_ID_CREATE_TRACE_DATA_ERROR = 237;
        public const int EVENT_ID_EPILOGUE = 250;
        public const int EVENT_ID_EPILOGUE_ERROR = 251;
        public const int EVENT_ID_AFTER_EPILOGUE_ERROR = 252;
        public const int EVENT_ID_END_EPILOGUE = 253;
        public const int EVENT_ID_BEGIN_EPILOGUE = 254;

        /// --------------------------------------------------------
        /// Activator.cs (Activator)
        /// --------------------------------------------------------
        public const int EVENT_ID_ASSEMBLY_LOAD_ERROR = 301;
        public const int EVENT_ID_LAYER_NAME_REQUIRED = 302;
        public const int EVENT_ID_COR_PROFILING_ENABLED_REGISTRY_ERROR = 303;
        public const int EVENT_ID_COR_PROFILER_ERROR = 304;

        /// --------------------------------------------------------
        /// XTraceContext.cs (XtraceContext)
        /// --------------------------------------------------------
        public const int EVENT_ID_APPEND_HEADERS_ERROR = 305;
        public const int EVENT_ID_CLIENT_ID_INVALID = 306;
        public const int EVENT_ID_TRACE_ID_REQUIRED = 307;
        public const int EVENT_ID_EDGE_ID_REQUIRED = 308;
        public const int EVENT_ID_CONNECTION_STRING_INVALID = 309;
        public const int EVENT_ID_XTRACECONTEXT_BUILD_UP = 310;
        public const int EVENT_ID_EXTRACT_CONTEXT_ID_ERROR = 311;
        public const int EVENT_ID_EXCEPTION_REQUIRED = 312;
        public const int EVENT_ID_CREATE_SANITIZER_ERROR = 313;
        public const int EVENT_ID_SOLSARIX_HOME_REQUIRED = 314;
        public const int EVENT_ID_ACCESS_KEY_REQUIRED = 315;
        public const int EVENT_ID_XTRACECONTEXT_UNEXPECTED_ERROR = 316;
        public const int EVENT_ID_METRIC_NAME_REQUIRED = 317;

        /// --------------------------------------------------------
        /// ConfigUtil.cs
        /// --------------------------------------------------------
        public const int EVENT_ID_CONFIG_FILE_NOT_FOUND = 350;
        public const int EVENT_ID_CONFIG_FILE_ERROR = 351;
        public const int EVENT_ID_TRACE_MODE_INVALID = 352;
        public const int EVENT_ID_TRACE_MODE_NOT_SET = 353;
        public const int EVENT_ID_SAMPLE_RATE_INVALID = 354;
        public const int EVENT_ID_SQL_SANITIZATION_MODE_INVALID = 355;
        public const int EVENT_ID_SAMPLE_URL_RATE_INVALID = 356;
        public const int EVENT_ID_TPL_TRACING_ENABLED_INVALID = 357;
        public const int EVENT_ID_NOT_INSRUMENTING_MVC_VERSION_4 = 358;
        public const int EVENT_ID_INSERT_LOG_TRACEID_INTO_LOGS_INVALID = 359;
        public const int EVENT_ID_ADD_ATTRIBUTE_LOG_TRACEID_INVALID = 360;
        public const int EVENT_ID_LOGGED_TRACE_ID_INVALID = 361;


        // --------------------------------------------------------
        // Metric.cs
        // ---------------------------------------------------------
        public const int EVENT_ID_METRIC_TIMING_ERROR = 370;
        #endregion


        #region DLL Imports

        /// <summary>
        /// Returns the native Windows thread ID rather than the managed thread ID, so log lines can
        /// be matched with native tools and with native agent logs.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        public static extern int GetCurrentWin32ThreadId();
        #endregion


        /// <summary>
        /// Today's date in UTC as year-month-day with zero padding. It ignores the server's local
        /// time zone.
        /// </summary>
        public static string GetDateTime()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd");
        }

        public static string FileLocation
        {
            get { return _tracingLogFileLocation; }
        }

        public LogConstants.LogType Type
        {
            get { return _tracingLogType; }
        }

        public string BaseLogFilePath
        {
            get { return _baselogFilePath; }
        }

        /// <summary>
        /// The setter casts an int to LogLevel without validation. Any integer is accepted,
        /// including values that have no named level.
        /// </summary>
        public static int TracingLevel
        {
            get { return (int)_tracingLevel; }
            set { _tracingLevel = (LogLevel)value; }
        }

        public static int TracingLevelInternal
        {
            get { return (int)_tracingLevelInternal; }
            set { _tracingLevelInternal = (LogLevel)value; }
        }

        public static int TracingLevelInternalCollector
        {
            get { return (int)_tracingLevelInternalCollector; }
            set { _tracingLevelInternalCollector = (LogLevel)value; }
        }

        /// <summary>
        /// True only for Debug or Trace. Every other level, None included, reports false.
        /// </summary>
        public static bool TracingLevelInternalCollectorEnabled
        {
            get { return _tracingLevelInternalCollector == LogLevel.Debug || _tracingLevelInternalCollector == LogLevel.Trace; }
        }

        /// <summary>
        /// When this is true, every Trace call returns at once. The static constructor also stops
        /// before any listener or TraceSource is created.
        /// </summary>
        public static bool IsLoggingDisabled
        {
            get
            {
                if (_tracingLevel == LogLevel.None || _tracingLogType == LogConstants.LogType.Disabled)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Order matters here. The log type is resolved first, then the file location, the listener
        /// level, the file limits, the log level and the internal levels. Listeners are attached
        /// last. For each of type, location and level, an environment variable wins over the config
        /// file.
        /// </summary>
        [SecuritySafeCritical]
        static TracingScope()
        {
            // Computed before parsing so the catch block below can still choose file or console
            // output if parsing fails early.
            bool fileLoggingEnabled = LogConstants.LogType.File == _tracingLogType;
            bool consoleLoggingEnabled = LogConstants.LogType.StdOut == _tracingLogType || _tracingLogType == LogConstants.LogType.StdErr;

            string listenerErrorMessage = string.Empty;
            try
            {
                // With the global lock off, TraceSource calls a thread-safe listener without a
                // lock and locks a non-thread-safe listener on its own. Concurrent requests then
                // do not all wait on one process-wide lock.
                System.Diagnostics.Trace.UseGlobalLock = false;

                // The config file is read from the directory named by the agent's home environment
                // variable. If that variable is missing, Path.Combine throws, and the catch falls
                // back to defaults.
                string appSettingsFilePath = System.IO.Path.Combine(Environment.GetEnvironmentVariable(InstallerConstants.HOME_ENVIRONMENT_VARIABLE), InstallerConstants.APP_CONFIG_FILENAME);
                var configFile = new ExeConfigurationFileMap { ExeConfigFilename = appSettingsFilePath };

                System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

                // load all config values into _configurationAppSettings so that per-scope settings can be looked up later
                foreach (string appSetting in configuration.AppSettings.Settings.AllKeys)
                {
                    var setting = configuration.AppSettings.Settings[appSetting];

                    if (setting != null)
                    {
                        if (!_configurationAppSettings.ContainsKey(appSetting))
                        {
                            _configurationAppSettings.Add(appSetting, setting.Value);
                        }
                    }

                }

                // type needs to be parsed before logging subsystem initialization begins
                string logTypeString = OboeInit.LoadEnvironmentVariable(Constants.LOG_TYPE);

                // An empty environment variable counts as unset, so the config file value is used.
                if (string.IsNullOrEmpty(logTypeString))
                {
                    KeyValueConfigurationElement logTypeKey = configuration.AppSettings.Settings["LogType"];

                    if (logTypeKey != null)
                    {
                        logTypeString = logTypeKey.Value;
                    }
                }

                if (!string.IsNullOrEmpty(logTypeString))
                {
                    // Parsing ignores case, but an unknown name throws. The catch then falls back
                    // to default output with the previous log type.
                    _tracingLogType = (LogConstants.LogType)Enum.Parse(typeof(LogConstants.LogType), logTypeString, true);
                }

                // This return leaves the static constructor entirely. _source is never created and
                // no listener is set up.
                if (IsLoggingDisabled)
                {
                    return;
                }

                // Recomputed because the log type may have changed since the first evaluation
                // above.
                fileLoggingEnabled = LogConstants.LogType.File == _tracingLogType;
                consoleLoggingEnabled = LogConstants.LogType.StdOut == _tracingLogType || _tracingLogType == LogConstants.LogType.StdErr;

                if (fileLoggingEnabled)
                {
                    string logFileLocationString = OboeInit.LoadEnvironmentVariable(Constants.LOG_FILE_LOCATION);

                    if (string.IsNullOrEmpty(logFileLocationString))
                    {
                        KeyValueConfigurationElement logFileLocationKey = configuration.AppSettings.Settings["LogFileLocation"];

                        if (logFileLocationKey != null)
                        {
                            logFileLocationString = logFileLocationKey.Value;
                        }
                    }

                    if (!string.IsNullOrEmpty(logFileLocationString))
                    {
                        _tracingLogFileLocation = logFileLocationString;
                    }
                }

                KeyValueConfigurationElement logListenerLevel = configuration.AppSettings.Settings["LogListenerLevel"];
                bool customLogListenerLevelSet = false;

                if (logListenerLevel != null)
                {
                    var customLogListenerLevel = logListenerLevel.Value;

                    // Enum.IsDefined with a string is case-sensitive and only accepts member
                    // names. A value such as "debug" or "4" is ignored even though Enum.Parse
                    // would accept it.
                    if (Enum.IsDefined(typeof(LogLevel), customLogListenerLevel))
                    {
                        _logListenerLevel = (LogLevel)Enum.Parse(typeof(LogLevel), customLogListenerLevel, true);
                        customLogListenerLevelSet = true;
                    }
                }

                // If there is log file specific configuration in the configuration file, load that configuration
                if (fileLoggingEnabled && !IsLoggingDisabled)
                {
                    // The file listener does not exist yet, so this only updates the static
                    // limits. They are copied onto the listener when it is created further down.
                    LoadListenerSettings(configuration);
                }

                string logLevelString = OboeInit.LoadEnvironmentVariable(Constants.LOG_LEVEL);

                if (string.IsNullOrEmpty(logLevelString))
                {
                    KeyValueConfigurationElement logLevelKey = configuration.AppSettings.Settings["LogLevel"];

                    if (logLevelKey != null)
                    {
                        logLevelString = logLevelKey.Value;
                    }
                }

                // Both fallback paths keep the default level; the TraceSource they create is the
                // one the agent keeps, and the listeners are attached to it further down.
                if (string.IsNullOrEmpty(logLevelString))
                {
                    SetValvaVioInternalLogLevel(configuration);
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("TracingScope: LogLevel is not in configuration file. Defaulting to: {0}.", _tracingLevel.ToString()), consoleLoggingEnabled);
                }
                else if (!Enum.IsDefined(typeof(LogLevel), logLevelString))
                {
                    SetValvaVioInternalLogLevel(configuration);
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("TracingScope: Unable to parse LogLevel in configuration file: {0}. Defaulting to {1}.", logLevelString, _tracingLevel.ToString()), consoleLoggingEnabled);
                }
                else
                {
                // Reached only when the name matches a member exactly, as checked by IsDefined, so
                // ignoreCase has no effect here.
                _tracingLevel = (LogLevel)Enum.Parse(typeof(LogLevel), logLevelString, true);

                // Must come after _tracingLevel is final, because the internal level defaults to
                // it.
                SetValvaVioInternalLogLevel(configuration);

                // If custom log listener level has not been set, match it with the trace level
                if (!customLogListenerLevelSet)
                {
                    _logListenerLevel = _tracingLevel;
                }

                // The source itself passes every event type. Filtering happens per scope in Trace
                // and per listener through the EventTypeFilter.
                _source = new TraceSource(TRACE_SOURCE_NAME, GetSourceLevel(LogLevel.Trace));
                }
            }
            catch (Exception e)
            {
                try
                {
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("Error parsing Solsarix's .NET Agent configuration file. {0}.  Defaulting to {1}.", e.Message, _tracingLevel.ToString()), consoleLoggingEnabled);
                    // The stack trace is logged at Trace, so it passes only a listener with no
                    // filter or an All filter.
                    _source.TraceEvent(GetEventType(LogLevel.Trace), 1, string.Format("TracingScope: {0}", e.StackTrace));
                }
                catch (Exception) { }
            }

            // remove all default log listeners so that only the configured listeners are used
            _source.Listeners.Clear();

            // Listener creation and attachment are kept in separate try blocks. A failure to
            // create the listener is recorded in listenerErrorMessage and then written through the
            // source in the next block, rather than being lost.
            if (fileLoggingEnabled)
            {
                try
                {
                    string logFileName = GetLogFileName();

                    _fileLogTraceListener = new FileLogTraceRetentionListener("DotNetAgent");
                    _fileLogTraceListener.Location = LogFileLocation.Custom;
                    // CreateDir is applied to a configured location, and the default location
                    // comes from LogConstants.
                    _fileLogTraceListener.CustomLocation = string.IsNullOrEmpty(_tracingLogFileLocation) ? LogConstants.GetDefaultLogFileLocation() : LogConstants.CreateDir(_tracingLogFileLocation);
                    // The process or web app name is appended to a product-specific prefix. For
                    // example, a process named "w3wp" under ValvaVio gives "DotNetAgent_" …
                    // actually "DotNetAgentLog_w3wp".
                    _fileLogTraceListener.BaseFileName = (InstallerConstants.OpenTelemetry ? NH_LOG_FILE_PREFIX : AO_LOG_FILE_PREFIX) + logFileName;
                    _baselogFilePath = Path.Combine(_fileLogTraceListener.CustomLocation, _fileLogTraceListener.BaseFileName);


                    _fileLogTraceListener.MaxFileSize = _logFileMaximumSizeBytes;
                    // When free space drops below ReserveDiskSpace, new messages are dropped and
                    // the application is not interrupted.
                    _fileLogTraceListener.DiskSpaceExhaustedBehavior = DiskSpaceExhaustedOption.DiscardMessages;
                    _fileLogTraceListener.LogFileCreationSchedule = _logCreationSchedule;
                    // Appending lets several restarts on the same day keep writing to the same
                    // dated file instead of overwriting it.
                    _fileLogTraceListener.Append = true;

                    // Enabling Date Time
                    _fileLogTraceListener.TraceOutputOptions |= TraceOptions.DateTime;

                    // Enabling Auto Flush. This ensures that there is no data loss from the log buffer if the application terminates abruptly.
                    _fileLogTraceListener.AutoFlush = true;
                    // Retention and reserve space are properties of the retention listener,
                    // applied on top of the standard FileLogTraceListener limits.
                    _fileLogTraceListener.DaysKeepFiles = _logRetentionDays;
                    _fileLogTraceListener.ReserveDiskSpace = _reserveDiskSpace;
                    _fileLogTraceListener.Delimiter = ",";
                }
                catch (Exception e)
                {
                    listenerErrorMessage = string.Format("There was an error creating the FileLogTraceListener: {0}", e.Message);
                }
            }

            if (fileLoggingEnabled)
            {
                try
                {
                    if (_fileLogTraceListener != null && _logListenerLevel != LogLevel.None)
                    {
                        // A filter is only needed when the listener level differs from the global
                        // level. Otherwise the scope level check in Trace already limits what
                        // arrives.
                        if (_tracingLevel != _logListenerLevel)
                        {
                            // A listener level of Debug maps to Verbose. That filter drops Trace
                            // messages, because they are sent as TraceEventType.Start, which
                            // Verbose does not include.
                            var eventTypeFilter = new EventTypeFilter(GetSourceLevel(_logListenerLevel));
                            _fileLogTraceListener.Filter = eventTypeFilter;
                        }
                        _source.Listeners.Add(_fileLogTraceListener);
                    }

                    if (!string.IsNullOrEmpty(listenerErrorMessage))
                    {
                        _source.TraceEvent(GetEventType(LogLevel.Error), 1, listenerErrorMessage);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("Error parsing Solsarix's .NET Agent configuration file. {0}.  Defaulting to {1}.", e.Message, _tracingLevel.ToString()), consoleLoggingEnabled);
                        _source.TraceEvent(GetEventType(LogLevel.Trace), 1, string.Format("TracingScope: {0}", e.StackTrace));
                    }
                    catch (Exception) { }

                }
            }

            if (consoleLoggingEnabled)
            {
                try
                {
                    // True selects standard error, and false selects standard output.
                    _consoleTraceListener = new ConsoleTraceListener(_tracingLogType == LogConstants.LogType.StdErr);
                }
                catch (Exception e)
                {
                    listenerErrorMessage = string.Format("There was an error creating the ConsoleTraceListener: {0}", e.Message);
                }
            }

            if (consoleLoggingEnabled)
            {
                try
                {
                    if (_consoleTraceListener != null && _logListenerLevel != LogLevel.None)
                    {
                        if (_tracingLevel != _logListenerLevel)
                        {
                            var eventTypeFilter = new EventTypeFilter(GetSourceLevel(_logListenerLevel));
                            _consoleTraceListener.Filter = eventTypeFilter;
                        }
                        _source.Listeners.Add(_consoleTraceListener);
                    }

                    if (!string.IsNullOrEmpty(listenerErrorMessage))
                    {
                        _source.TraceEvent(GetEventType(LogLevel.Error), 1, listenerErrorMessage);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("Error parsing Solsarix's .NET Agent configuration file. {0}.  Defaulting to {1}.", e.Message, _tracingLevel.ToString()), consoleLoggingEnabled);
                        _source.TraceEvent(GetEventType(LogLevel.Trace), 1, string.Format("TracingScope: {0}", e.StackTrace));
                    }
                    catch (Exception) { }
                }
            }
        }

        private static void SetValvaVioInternalLogLevel(System.Configuration.Configuration configuration)
        {
            // Config key names differ by product mode. The internal level defaults to the global
            // level.
            _tracingLevelInternal = SetLogLevel(configuration, _tracingLevel, InstallerConstants.OpenTelemetry ? "LogLevel.Internal" : "LogLevel.ValvaVio.Internal");
            // The collector level defaults to its own current value, Info, not to the global
            // level.
            _tracingLevelInternalCollector = SetLogLevel(configuration, _tracingLevelInternalCollector, InstallerConstants.OpenTelemetry ? "LogLevel.Internal.Collector" : "LogLevel.ValvaVio.Internal.Collector");
        }


        /// <summary>
        /// Returns defaultLevel when the key is missing or the value is not an exact,
        /// case-sensitive member name.
        /// </summary>
        private static LogLevel SetLogLevel(System.Configuration.Configuration configuration, LogLevel defaultLevel, string configurationName)
        {
            KeyValueConfigurationElement logLevelKeyInternal = configuration.AppSettings.Settings[configurationName];

            if (logLevelKeyInternal == null)
            {
                return defaultLevel;
            }

            var logLevelStringInternal = logLevelKeyInternal.Value;

            if (!Enum.IsDefined(typeof(LogLevel), logLevelStringInternal))
            {
                return defaultLevel;
            }

            return (LogLevel)Enum.Parse(typeof(LogLevel), logLevelStringInternal, true);
        }

        /// <summary>
        /// A web app uses its AppDomain app ID and any other process uses its process name. All
        /// characters that are invalid in file names or paths are then removed. For example,
        /// "/LM/W3SVC/1/ROOT" becomes "LMW3SVC1ROOT".
        /// </summary>
        private static string GetLogFileName()
        {
            // NOTE: HttpRuntime.AppDomainAppId will return NULL if invoked outside of a Web App
            string logFileName = String.Empty;
#if NETFRAMEWORK
            if (HttpRuntime.AppDomainAppId != null)
            {
                logFileName = HttpRuntime.AppDomainAppId.ToString();
            }
            else
#endif
            {
                logFileName = Process.GetCurrentProcess().ProcessName;
            }

            var invalidCharacters = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            for (int i = 0; i < invalidCharacters.Length; i++)
            {
                var character = invalidCharacters[i];
                logFileName = logFileName.Replace(character.ToString(), "");
            }

            return logFileName;
        }

        /// <summary>
        /// Reads the file size, reserve space, retention and creation schedule settings. Values
        /// that do not parse, or that are zero or negative, are ignored and the current defaults
        /// stay. Each value is written to the static field, and also to the listener if one already
        /// exists.
        /// </summary>
        private static void LoadListenerSettings(System.Configuration.Configuration configuration)
        {
            KeyValueConfigurationElement logFileMaxSizeKey = configuration.AppSettings.Settings["LogFileMaxSize"];

            if (logFileMaxSizeKey != null)
            {
                long logFileMaxSize;
                if (long.TryParse(logFileMaxSizeKey.Value, out logFileMaxSize))
                {
                    if (logFileMaxSize > 0)
                    {
                        if (_fileLogTraceListener != null)
                        {
                            _fileLogTraceListener.MaxFileSize = logFileMaxSize;
                        }
                        _logFileMaximumSizeBytes = logFileMaxSize;
                    }
                }
            }

            KeyValueConfigurationElement reserveDiskSpaceKey = configuration.AppSettings.Settings["ReserveDiskSpace"];

            if (reserveDiskSpaceKey != null)
            {
                long reserveSpace;
                if (long.TryParse(reserveDiskSpaceKey.Value, out reserveSpace))
                {
                    if (reserveSpace > 0)
                    {
                        if (_fileLogTraceListener != null)
                        {
                            _fileLogTraceListener.ReserveDiskSpace = reserveSpace;
                        }
                        _reserveDiskSpace = reserveSpace;
                    }
                }
            }

            KeyValueConfigurationElement logRetentionDaysKey = configuration.AppSettings.Settings["LogRetentionDays"];

            if (logRetentionDaysKey != null)
            {
                int logRetention;
                if (int.TryParse(logRetentionDaysKey.Value, out logRetention))
                {
                    if (logRetention > 0)
                    {
                        if (_fileLogTraceListener != null)
                        {
                            _fileLogTraceListener.DaysKeepFiles = logRetention;
                        }
                        _logRetentionDays = logRetention;
                    }
                }
            }

            KeyValueConfigurationElement logCreationSchedule = configuration.AppSettings.Settings["LogCreationSchedule"];

            if (logCreationSchedule != null)
            {
                var creationSchedule = logCreationSchedule.Value;

                // Schedule names must match exactly, including case, because IsDefined is
                // case-sensitive.
                if (Enum.IsDefined(typeof(LogFileCreationScheduleOption), creationSchedule))
                {
                    _logCreationSchedule = (LogFileCreationScheduleOption)Enum.Parse(typeof(LogFileCreationScheduleOption), creationSchedule, true);
                    if (_fileLogTraceListener != null)
                    {
                        _fileLogTraceListener.LogFileCreationSchedule = _logCreationSchedule;
                    }
                }
            }
        }

        /// <summary>
        /// If there was an error parsing the LogLevel within the config file
        /// ignore the error and default to the default error level. Allow the provider
        /// to start and log traces that it created the TraceSource with the default
        /// LogLevel.
        /// </summary>
        /// <param name="useConsole"></param>
        /// <returns></returns>
        private static TraceSource CreateTraceSourceDefaultErrorLevel(string listenerErrorMessage, string warningMessage, bool useConsole)
        {
            // The file listener is used unless console output was selected.
            if (!useConsole)
            {
                return CreateLogFileTraceSourceDefaultErrorLevel(listenerErrorMessage, warningMessage);
            }

            return CreateConsoleTraceSourceDefaultErrorLevel(listenerErrorMessage, warningMessage);
        }

        /// <summary>
        /// Builds a replacement source that passes all event types. It attaches the file listener
        /// only if the listener already exists and its level is not None. It then writes the
        /// fallback warning and any pending listener error.
        /// </summary>
        private static TraceSource CreateLogFileTraceSourceDefaultErrorLevel(string listenerErrorMessage, string warningMessage)
        {
            var sourceDefaultErrorLevel = new TraceSource(TRACE_SOURCE_NAME, GetSourceLevel(LogLevel.Trace));
            if (_fileLogTraceListener != null && _logListenerLevel != LogLevel.None)
            {
                if (_logListenerLevel != _tracingLevel)
                {
                    var eventTypeFilter = new EventTypeFilter(GetSourceLevel(_logListenerLevel));
                    _fileLogTraceListener.Filter = eventTypeFilter;
                }
                // Clearing removes the default listener that every new TraceSource gets, so output
                // goes only to the agent's file.
                sourceDefaultErrorLevel.Listeners.Clear();
                sourceDefaultErrorLevel.Listeners.Add(_fileLogTraceListener);
            }

            sourceDefaultErrorLevel.TraceEvent(GetEventType(LogLevel.Warning), 1, warningMessage);

            if (!string.IsNullOrEmpty(listenerErrorMessage))
            {
                sourceDefaultErrorLevel.TraceEvent(GetEventType(LogLevel.Error), 1, listenerErrorMessage);
            }

            return sourceDefaultErrorLevel;
        }

        /// <summary>
        /// If there was an error parsing the LogLevel within the config file
        /// ignore the error and default to the default error level. Allow the provider
        /// to start and log traces that it created the TraceSource with the default
        /// LogLevel.
        /// </summary>
        /// <returns></returns>
        private static TraceSource CreateConsoleTraceSourceDefaultErrorLevel(string listenerErrorMessage, string warningMessage)
        {
            // Same as the file variant, but attaches the console listener.
            var source = new TraceSource(TRACE_SOURCE_NAME, GetSourceLevel(LogLevel.Trace));
            if (_consoleTraceListener != null && _logListenerLevel != LogLevel.None)
            {
                if (_logListenerLevel != _tracingLevel)
                {
                    var eventTypeFilter = new EventTypeFilter(GetSourceLevel(_logListenerLevel));
                    _consoleTraceListener.Filter = eventTypeFilter;
                }
                source.Listeners.Clear();
                source.Listeners.Add(_consoleTraceListener);
            }

            source.TraceEvent(GetEventType(LogLevel.Warning), 1, warningMessage);

            if (!string.IsNullOrEmpty(listenerErrorMessage))
            {
                source.TraceEvent(GetEventType(LogLevel.Error), 1, listenerErrorMessage);
            }

            return source;
        }

        /// <summary>
        /// Builds a named scope. scopeId is the scope's event-ID base, added to every event ID it
        /// logs. A valid "LogLevel.&lt;scopeName&gt;" setting that differs from the global level
        /// replaces the level for this scope only. The whole body is wrapped in a catch, so
        /// building a scope never throws, even when _source is null.
        /// </summary>
        [SecuritySafeCritical]
        public TracingScope(string scopeName, int scopeId)
        {
            try
            {
                _tracingScope = scopeName;
                // Drops the namespace prefix so log lines show a shorter scope name.
                _tracingScopeLogMessages = _tracingScope.Replace("ValvaVio.Instrumentation.", string.Empty);
                _scopeTypeId = scopeId;

                _tracingScopeLevel = _tracingLevel;

                if (_configurationAppSettings != null && _configurationAppSettings.ContainsKey("LogLevel." + scopeName))
                {
                    string customLogLevelString = _configurationAppSettings["LogLevel." + scopeName];

                    // The override must be an exact, case-sensitive level name. Other values keep
                    // the global level.
                    if (!string.IsNullOrEmpty(customLogLevelString) && Enum.IsDefined(typeof(LogLevel), customLogLevelString))
                    {
                        LogLevel customLogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), customLogLevelString, true);

                        // Parse the custom log level setting for this component
                        if (customLogLevel != _tracingScopeLevel)
                        {
                            // Log that we are using custom logging levels per component
                            _source.TraceEvent(GetEventType(LogLevel.Info), 1, string.Format(" PID={0} Level={1} Scope={2} Message=Initialization", _PID, _tracingScopeLevel.ToString().ToUpper(), _tracingScope));

                            _tracingScopeLevel = customLogLevel;
                            // Returning here skips the Debug initialization message below.
                            return;
                        }
                    }
                }

                // Inform the logger that tracing has been configured
                if (_tracingScopeLevel >= LogLevel.Debug)
                {
                    _source.TraceEvent(GetEventType(LogLevel.Debug), 1, string.Format(" PID={0} Level={1} Scope={2} Message=Initialization", _PID, _tracingScopeLevel.ToString().ToUpper(), _tracingScope));
                }
            }
            catch (Exception) { } // If there is bad LogLevel configuration, there's not much we can do
        }

        /// <summary>
        /// Master "Trace" method that writes a message with its context to the trace source
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="eventId"></param>
        /// <param name="message"></param>
        /// <param name="scope"></param>
        /// <param name="scopeId"></param>
        [SecuritySafeCritical]
        public void Trace(LogLevel severity, int eventId, string message, string scope, int scopeId)
        {
            // Checked before anything else because _source is null when logging is disabled.
            if (IsLoggingDisabled)
            {
                return;
            }

            // None (10) is above every severity, so a scope set to None is silenced by its own check.
            if (severity <= _tracingScopeLevel && _tracingScopeLevel != LogLevel.None)
            {
                try
                {
                    // The severity offset is added here. For example, an Error at scope base 80000
                    // with event 231 gives 7080231.
                    int EVENT_ID = FormatEventId(severity, scopeId, eventId);
                    // The scope passed in names the line; this instance's own scope in its short form.
                    string scopeName = scope == _tracingScope ? _tracingScopeLogMessages : scope;
                    string traceEdgeId = string.Empty;
                    string nonTraceId = string.Empty;

                    try
                    {
                        // Trace context is read only once the native agent is initialized. A
                        // failure is written into the TraceID field instead of being thrown.
                        if (AbstractOboeManaged.OboeInitialized)
                        {
                            traceEdgeId = ((OboeManaged)AbstractOboeManaged.Instance).TraceEdgeIdManaged;
                            nonTraceId = ((OboeManaged)AbstractOboeManaged.Instance).NonTraceId;
                        }
                    }
                    catch (Exception ee)
                    {
                        traceEdgeId = string.Format("exception when getting xtraceid: {0}", ee.Message);
                    }

                    // Fatal, Error, Warning and Info lines stay short: PID, level, message and
                    // scope. Only Debug and Trace include the thread, trace and HTTP context.
                    if (severity < LogLevel.Debug)
                    {
                        _source.TraceEvent(GetEventType(severity), EVENT_ID, string.Format(" PID={0} Level={1}{2}{3} (Scope={4})", _PID, severity.ToString().ToUpper(), string.IsNullOrEmpty(message) ? string.Empty : " Message=", message, scopeName));
                    }
                    else
                    {
                        string httpContextKey = string.Empty;
                        string requestId = string.Empty;
                        string aoTraceId = string.Empty;
                        string aoContextKey = string.Empty;

#if NETFRAMEWORK
                        // Add HTTP context info
                        if (HttpContext.Current != null)
                        {
                            requestId = HttpContext.Current.GetRequestID();
                            // The hash code of the HttpContext object is used as a key that groups
                            // lines from the same request object.
                            httpContextKey = HttpContext.Current.GetHashCode().ToString();
                        }

                        if (HttpContext.Current != null)
                        {
                            // The cast to Guid? throws if a non-Guid value is stored under this
                            // key. The outer catch then drops the whole line.
                            Guid? aoTraceContext = (Guid?)HttpContext.Current.Items["AO_TRACE_ID"];
                            if (aoTraceContext != null)
                            {
                                aoContextKey = aoTraceContext.Value.ToString();
                            }
                        }
#endif

                        if (((OboeManaged)AbstractOboeManaged.Instance).AoTraceId != null)
                        {
                            aoTraceId = ((OboeManaged)AbstractOboeManaged.Instance).AoTraceId.Value.ToString();
                        }

                        // Each label is written only when its value is non-empty. For example,
                        // with no HTTP context and no trace IDs, the context is just "TID=1234
                        // Scope=...".
                        var context = string.Format("TID={0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}",
                            GetCurrentWin32ThreadId().ToString(),
                            (string.IsNullOrEmpty(traceEdgeId) && string.IsNullOrEmpty(nonTraceId)) ? string.Empty : " TraceID=",
                            string.Format("{0}{1}", traceEdgeId, nonTraceId),
                            string.IsNullOrEmpty(aoTraceId) ? string.Empty : " AoTraceID=",
                            aoTraceId,
                            string.IsNullOrEmpty(aoContextKey) ? string.Empty : " AoContext=",
                            aoContextKey,
                            string.IsNullOrEmpty(httpContextKey) ? string.Empty : " HttpContext=",
                            httpContextKey,
                            string.IsNullOrEmpty(requestId) ? string.Empty : " RequestID=",
                            requestId,
                            string.IsNullOrEmpty(scope) ? string.Empty : " Scope=",
                            scopeName);

                        _source.TraceEvent(GetEventType(severity), EVENT_ID, string.Format(" PID={0} Level={1} {2}{3}{4}", _PID, severity.ToString().ToUpper(), context, string.IsNullOrEmpty(message) ? string.Empty : " Message=", message));
                    }
                }
                catch (Exception e) { string m = e.Message; }
            }
        }

        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, object arg0)
        {
            // The level is checked before String.Format so that filtered messages cost nothing to
            // format.
            if (severity <= _tracingScopeLevel)
            {
                Trace(severity, eventId, String.Format(messageFormat, arg0), _tracingScope, _scopeTypeId);
            }
        }

        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, object arg0, object arg1)
        {
            if (severity <= _tracingScopeLevel)
            {
                Trace(severity, eventId, String.Format(messageFormat, arg0, arg1), _tracingScope, _scopeTypeId);
            }
        }

        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, object arg0, object arg1, object arg2)
        {
            if (severity <= _tracingScopeLevel)
            {
                Trace(severity, eventId, String.Format(messageFormat, arg0, arg1, arg2), _tracingScope, _scopeTypeId);
            }
        }

        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, string messageFormat, params object[] args)
        {
            if (severity <= _tracingScopeLevel)
            {
                Trace(severity, eventId, String.Format(messageFormat, args), _tracingScope, _scopeTypeId);
            }
        }

        [SecuritySafeCritical]
        public void Trace(LogLevel severity, int eventId, string message)
        {
            Trace(severity, eventId, message, _tracingScope, _scopeTypeId);
        }
        /// <summary>
        /// Formats the event ID to make sure it is unique and does not conflict with an existing event ID.
        /// We manually assign the event IDs when we make calls to S.DI.Trace functions. Then when events are
        /// logged by trace listeners we modify the events ids to sure they are unique.
        /// </summary>
        /// <param name="severtiy">severity of the trace event such as Fatal, Error, Warning, Info, Debug or Trace</param>
        /// <param name="scopeTypeId">The event type ID of the scope calling Trace</param>
        /// <param name="eventId">The hard-coded event ID of the one calling Trace</param>
        /// <returns></returns>
        private static int FormatEventId(LogLevel severtiy, int scopeTypeId, int eventId)
        {
            // In all cases it adds a fixed offset per severity to the event ID and scope, so the severity and the class of the trace event can be read from the ID.
            // Fatal =    9xxxxxx (EVENT_ID + SCOPE + 9,000,000)
            // Error =    7xxxxxx (EVENT_ID + SCOPE + 7,000,000)
            // Warning =  5xxxxxx (EVENT_ID + SCOPE + 5,000,000)
            // Info =     4xxxxxx (EVENT_ID + SCOPE + 4,000,000)
            // Debug =    3xxxxxx (EVENT_ID + SCOPE + 3,000,000)
            // Trace =    2xxxxxx (EVENT_ID + SCOPE + 2,000,000)
            try
            {
                switch (severtiy)
                {
                    case LogLevel.Fatal:
                        return (eventId + scopeTypeId + 9000000);
                    case LogLevel.Error:
                        return (eventId + scopeTypeId + 7000000);
                    case LogLevel.Warning:
                        return (eventId + scopeTypeId + 5000000);
                    case LogLevel.Info:
                        return (eventId + scopeTypeId + 4000000);
                    case LogLevel.Debug:
                        return (eventId + scopeTypeId + 3000000);
                    case LogLevel.Trace:
                        return (eventId + scopeTypeId + 2000000);
                    default:
                        return (eventId + scopeTypeId);
                }
            }
            catch (Exception)
            {
                _source.TraceEvent(TraceEventType.Error, 2, string.Format("Event ID is invalid: {0}", eventId.ToString()));
                return eventId;
            }
        }

        private static SourceLevels GetSourceLevel(LogLevel errorLevel)
        {
            switch (errorLevel)
            {
                case LogLevel.Fatal:
                    return SourceLevels.Critical;
                case LogLevel.Error:
                    return SourceLevels.Error;
                case LogLevel.Warning:
                    return SourceLevels.Warning;
                case LogLevel.Info:
                    return SourceLevels.Information;
                case LogLevel.Debug:
                    return SourceLevels.Verbose;
                case LogLevel.Trace:
                    // All includes activity tracing, which is needed for Trace messages, because
                    // they are sent as TraceEventType.Start.
                    return SourceLevels.All;
                case LogLevel.None:
                    return SourceLevels.Off;
                default:
                    // Any value without a named level is treated as Verbose.
                    return SourceLevels.Verbose;
            }
        }

        private static TraceEventType GetEventType(LogLevel errorLevel)
        {
            switch (errorLevel)
            {
                case LogLevel.Fatal:
                    return TraceEventType.Critical;
                case LogLevel.Error:
                    return TraceEventType.Error;
                case LogLevel.Warning:
                    return TraceEventType.Warning;
                case LogLevel.Info:
                    return TraceEventType.Information;
                case LogLevel.Debug:
                    return TraceEventType.Verbose;
                case LogLevel.Trace:
                    // Trace has no TraceEventType of its own, so Start stands in for it. It passes
                    // only sources and filters that include activity tracing.
                    return TraceEventType.Start;
                default:
                    return TraceEventType.Verbose;
            }
        }
    }
}
