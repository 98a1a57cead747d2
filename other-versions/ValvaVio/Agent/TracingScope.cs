/*
 * Sets up one shared TraceSource per AppDomain. It writes comma-delimited agent log lines to a
 * rolling file under the machine temp directory, using levels and file limits read from
 * agent.config in the VALVAVIO_HOME directory. The static constructor builds the file listener
 * first and then reads the config. Each exit path tries to assign _source, either directly or
 * through CreateTraceSourceDefaultErrorLevel, so listener setup errors are logged only once a
 * source exists. Instances hold only a scope name and a numeric scope base. Their Trace calls drop
 * messages above the configured level, combine severity, scope and offset into one event ID, and
 * prefix the OS thread ID and an optional X-Trace value.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using ValvaVio.Instrumentation.Helpers.SQL;
using System.Web;
using Microsoft.VisualBasic.Logging;
using System.Security;

namespace ValvaVio.Agent
{
    /// <summary>
    /// Per-scope logger; all instances share the static listener, levels and _source, and differ
    /// only in the scope name and scope ID base given to the constructor.
    /// </summary>
    public class TracingScope
    {
        /// <summary>
        /// Lower numbers are more severe, and a message is kept when its value is at most the
        /// configured level: Fatal (0) passes at every level, Trace (6) only at Trace. None is 10,
        /// so as a configured level it passes the numeric check for every severity, and output is
        /// stopped instead by GetSourceLevel mapping None to SourceLevels.Off.
        /// </summary>
        public enum LogLevel
        {
            None = 10,
            Fatal = 0,
            Error = 1,
            Warning = 2,
            Info = 3,
            Debug = 4,
            Trace = 6
        }

        /// <summary>
        /// Default used when agent.config is missing, unreadable or has no valid LogLevel; it is
        /// also the level named in the fallback warning messages.
        /// </summary>
        private static LogLevel _tracingLevel = LogLevel.Info;
        /// <summary>
        /// Static initializers run in textual order, so this starts as Info; it is replaced by a
        /// valid LogListenerLevel setting, or else follows the parsed LogLevel.
        /// </summary>
        private static LogLevel _logListenerLevel = _tracingLevel;
        /// <summary>
        /// Defaults for the file listener are 10,000,000 bytes per file, 45 days of retention and
        /// 200,000,000 bytes of disk kept free; LoadListenerSettings replaces each one only with a
        /// positive parsed value.
        /// </summary>
        private static long _logFileMaximumSizeBytes = 10000000;
        private static int _logRetentionDays = 45;
        private static long _reserveDiskSpace = 200000000;
        private static LogFileCreationScheduleOption _logCreationSchedule = LogFileCreationScheduleOption.Daily;
        /// <summary>
        /// Directory plus base file name; it is set only after both are assigned on the listener,
        /// so it stays null if listener setup throws earlier.
        /// </summary>
        private static string _baselogFilePath;
        private const string LOG_FILE_PREFIX = "DotNetAgentLog_";
        private const string LOG_FILE_DIRECTORY = "ValvaVio";
        private const string TRACE_SOURCE_NAME = "Solsarix.ValvaVio";
        /// <summary>
        /// Null when its construction throws; every later use in the static constructor and in
        /// CreateTraceSourceDefaultErrorLevel checks for null before wiring it to a source.
        /// </summary>
        private static FileLogTraceRetentionListener _fileLogTraceListener;
        /// <summary>
        /// While true, each Trace call reads the logical call context "X-Trace" value and writes it
        /// as a field; only the exact setting value "Disabled" turns it off.
        /// </summary>
        private static bool _logicalDataContext = true;
        /// <summary>
        /// Assigned only in the static constructor. It stays null if even the fallback in the last
        /// catch throws, and instance calls then fail inside their own catch blocks.
        /// </summary>
        private static readonly TraceSource _source;
        /// <summary>
        /// Scope name and scope ID base from the constructor, used by the overloads that take no
        /// explicit scope.
        /// </summary>
        private string _tracingScope;
        private int _scopeTypeId;

        // Partitioned Event ID Ranges
        public const int EVENT_ID_TYPE_SCOPE_NOT_SET = 10000;
        /// <summary>
        /// Scope bases are multiples of 10,000 and the class offsets below are all under 10,000, so
        /// a base plus an offset identifies both; for example, 80000 plus 164 is 80164.
        /// </summary>
        public const int EVENT_ID_TYPE_EXTERNAL_TRACE = 20000;
        public const int EVENT_ID_TYPE_IMMUTABLE_WCF_RUNTIME_BASE = 30000;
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

        // Class specific Event ID offsets
        public const int EVENT_ID_PROFILING_DISABLED = 10;
        /// <summary>
        /// FormatEventId adds these offsets to a scope base; any new offset must stay below 10,000
        /// to remain inside its scope's range.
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

        public const int EVENT_ID_ASSEMBLY_LOAD_ERROR = 301;
        public const int EVENT_ID_LAYER_NAME_REQUIRED = 302;
        public const int EVENT_ID_COR_PROFILING_ENABLED_REGISTRY_ERROR = 303;
        public const int EVENT_ID_COR_PROFILER_ERROR = 304;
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
        
        public const int EVENT_ID_CONFIG_FILE_NOT_FOUND = 350;
        public const int EVENT_ID_CONFIG_FILE_ERROR = 351;
        public const int EVENT_ID_TRACE_MODE_INVALID = 352;
        public const int EVENT_ID_TRACE_MODE_NOT_SET = 353;
        public const int EVENT_ID_SAMPLE_RATE_INVALID = 354;
        public const int EVENT_ID_SQL_SANITIZATION_MODE_INVALID = 355;
        public const int EVENT_ID_SAMPLE_URL_RATE_INVALID = 356;
        public const int EVENT_ID_TPL_TRACING_ENABLED_INVALID = 357;
        public const int EVENT_ID_NOT_INSRUMENTING_MVC_VERSION_4 = 358;
        public const int EVENT_ID_METRIC_TIMING_ERROR = 370;
        /// <summary>
        /// Returns the Win32 ID of the calling OS thread, not the managed thread ID; Trace writes
        /// it as the second comma-separated field.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        public static extern int GetCurrentWin32ThreadId();

        /// <summary>
        /// The same static path for every instance: the directory plus base name chosen during type
        /// initialization.
        /// </summary>
        public string BaseLogFilePath
        {
            get { return _baselogFilePath; }
        }

        /// <summary>
        /// Numeric value of the shared level, for example 3 for Info or 10 for None.
        /// </summary>
        public int TracingLevel
        {
            get { return (int) _tracingLevel; }
        }

        /// <summary>
        /// Runs once before the first use of the type, in two independent try blocks. The first
        /// configures the file listener and only records a message on failure, because no
        /// TraceSource exists yet to log it. The second reads agent.config, sets the levels and
        /// creates _source. It returns early through CreateTraceSourceDefaultErrorLevel when the
        /// config is missing or LogLevel is absent or invalid.
        /// </summary>
        [SecuritySafeCritical]
        static TracingScope()
        {
            var listenerErrorMessage = string.Empty;

            try
            {
                // Uses the ASP.NET application ID or the process name, stripped of characters not
                // allowed in file names.
                var logFilename = GetLogFileName();
                _fileLogTraceListener= new FileLogTraceRetentionListener("DotNetAgent");
                // Custom makes the listener use the CustomLocation set below as its directory.
                _fileLogTraceListener.Location = LogFileLocation.Custom;

                //read environment variables from the machine
                var tempDirectory = System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                // GetTempPath already ends with a separator, so the backslash is appended only to
                // the machine TEMP value. For example, "C:\Windows\Temp" gives
                // "C:\Windows\Temp\ValvaVio".
                if (string.IsNullOrEmpty(tempDirectory))
                {
                    tempDirectory = Path.GetTempPath();
                }
                else
                {
                    tempDirectory += @"\";
                }
                _fileLogTraceListener.CustomLocation = tempDirectory + LOG_FILE_DIRECTORY;
                // For a process named w3wp outside ASP.NET hosting this gives DotNetAgentLog_w3wp.
                _fileLogTraceListener.BaseFileName = LOG_FILE_PREFIX + logFilename;
                _baselogFilePath = Path.Combine(_fileLogTraceListener.CustomLocation, _fileLogTraceListener.BaseFileName);
                _fileLogTraceListener.MaxFileSize = _logFileMaximumSizeBytes;
                // When the maximum file size or the reserved disk space would be exceeded,
                // messages are dropped rather than thrown as exceptions into the instrumented
                // code.
                _fileLogTraceListener.DiskSpaceExhaustedBehavior = DiskSpaceExhaustedOption.DiscardMessages;
                _fileLogTraceListener.LogFileCreationSchedule = _logCreationSchedule;
                // Append keeps earlier content when the same file is reopened; AutoFlush writes
                // each entry through without an explicit Flush.
                _fileLogTraceListener.Append = true;
                _fileLogTraceListener.TraceOutputOptions |= TraceOptions.DateTime;
                _fileLogTraceListener.AutoFlush = true;
                _fileLogTraceListener.DaysKeepFiles = _logRetentionDays;
                _fileLogTraceListener.ReserveDiskSpace = _reserveDiskSpace;
                // Separates the fields the listener writes for one event with commas, matching the
                // comma-joined message that Trace builds.
                _fileLogTraceListener.Delimiter = ",";
            }
            catch (Exception ex)
            {
                // Only the text is kept; it is logged at Error once a TraceSource exists. The
                // listener stays null only if its constructor threw, and any later property
                // failures leave it partly configured.
                listenerErrorMessage = string.Format("There was an error creating the FileLogTraceListener: {0}", ex.Message);
            }

            try
            {
                //turn off the global lock
                System.Diagnostics.Trace.UseGlobalLock = false;

                Configuration agentConfiguration = null;

                // If VALVAVIO_HOME is unset, Path.Combine gets null and throws. The catch below
                // then falls back to the Info default.
                var configFilepath = Path.Combine(System.Environment.GetEnvironmentVariable("VALVAVIO_HOME"), "agent.config");
                // Mapping an explicit path lets agent.config be read like an application config
                // file, so the settings below come from its appSettings section.
                var configFileMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = configFilepath
                };

                agentConfiguration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
                if (agentConfiguration == null)
                {
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, String.Format("TracingScope: Cannot find agent.config file: {0}. Defaulting to {1}.", configFilepath, _tracingLevel));
                    return;
                }

                // Allow override the log level if an explicit setting is set for the log listener.
                var logListenerLevelSet = false;
                // An explicit LogListenerLevel lets the file receive fewer levels than the source
                // passes; logListenerLevelSet stops the LogLevel value from overwriting it later.
                if (agentConfiguration.AppSettings.Settings["LogListenerLevel"] != null)
                {
                    var logListenerLevelValue = agentConfiguration.AppSettings.Settings["LogListenerLevel"].Value;
                    // Enum.IsDefined with a string matches member names exactly and
                    // case-sensitively. "Warning" is accepted, while "warning" or "2" is ignored,
                    // even though the Parse below is case-insensitive.
                    if (Enum.IsDefined(typeof(LogLevel), logListenerLevelValue))
                    {
                        _logListenerLevel = (LogLevel)Enum.Parse(typeof(LogLevel), logListenerLevelValue, true);
                        logListenerLevelSet = true;
                    }
                }

                // Size, retention, reserve and schedule settings are read only when a listener
                // exists and will be attached; with LogListenerLevel set to None the defaults
                // stay.
                if (_logListenerLevel != LogLevel.None && _fileLogTraceListener != null)
                {
                    LoadListenerSettings(agentConfiguration);
                }

                // Enable or disable LogicalDataContext feature.
                if (agentConfiguration.AppSettings.Settings["LogicalDataContext"] != null)
                {
                    var setting = agentConfiguration.AppSettings.Settings["LogicalDataContext"].Value;
                    // The comparison is case-sensitive, so "disabled" leaves the feature on.
                    if (!String.IsNullOrEmpty(setting) && setting.Equals("Disabled"))
                    {
                        _logicalDataContext = false;
                    }
                }

                // Read after the listener settings, so a missing or invalid LogLevel still returns
                // a source whose file listener has the configured limits.
                var configValue = agentConfiguration.AppSettings.Settings["LogLevel"];
                if (configValue == null)
                {
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("TracingScope: LogLevel is not in agent.config. Defaulting to: {0}.", _tracingLevel));
                    return;
                }

                var logLevel = configValue.Value;

                // Uses the same exact-name rule as LogListenerLevel: "Debug" parses, while "debug"
                // or "4" falls back to Info.
                if (!Enum.IsDefined(typeof (LogLevel), logLevel))
                {
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, string.Format("TracingScope: Unable to parsed LogLevel in agent.config: {0}. Defaulting to {1}.", logLevel, _tracingLevel));
                    return;
                }

                _tracingLevel = (LogLevel) Enum.Parse(typeof (LogLevel), logLevel, true);

                // Without an explicit LogListenerLevel the file follows LogLevel, so no extra
                // filter is installed below.
                if (!logListenerLevelSet)
                {
                    _logListenerLevel = _tracingLevel;
                }

                // The source level is the first gate, and the listener filter can only narrow it.
                // With LogLevel=Debug and LogListenerLevel=Warning, Debug and Info events pass the
                // source, but only Warning, Error and Fatal reach the file.
                _source = new TraceSource(TRACE_SOURCE_NAME, GetSourceLevel(_tracingLevel));

                if (_fileLogTraceListener != null && _logListenerLevel != LogLevel.None)
                { 
                    // When LogListenerLevel is more verbose than LogLevel, the source has already
                    // dropped the extra events, so the file gets only the events LogLevel admits.
                    if (_tracingLevel != _logListenerLevel)
                    {
                        var logListenerFilter = new EventTypeFilter(GetSourceLevel(_logListenerLevel));
                        _fileLogTraceListener.Filter = logListenerFilter;
                    }
                    // Clearing removes the listeners the TraceSource was created with, so output
                    // goes only to the file; when the listener is null or its level is None, those
                    // listeners stay in place.
                    _source.Listeners.Clear();
                    _source.Listeners.Add(_fileLogTraceListener);
                }

                // Logged only after the file listener is attached, so the setup error lands in the
                // log file, under event ID 1.
                if (!string.IsNullOrEmpty(listenerErrorMessage))
                {
                    _source.TraceEvent(GetEventType(LogLevel.Error), 1, listenerErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // Reached when VALVAVIO_HOME is unset, the config cannot be parsed, or any setup
                // step throws. The nested try keeps type initialization from failing, because an
                // exception escaping a static constructor makes every later use of the type throw
                // TypeInitializationException.
                try
                {
                    _source = CreateTraceSourceDefaultErrorLevel(listenerErrorMessage, String.Format("Error parsing Solsarix's .NET Agent configuration file. {0}.  Defaulting to {1}.", ex.Message, _tracingLevel));
                    // Emitted as TraceEventType.Start, so it passes only a source at
                    // SourceLevels.All, which happens only if _tracingLevel had already been
                    // parsed as Trace before the failure.
                    _source.TraceEvent(GetEventType(LogLevel.Trace), 1, String.Format("TracingScope: {0}", ex.StackTrace));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Under ASP.NET hosting, HttpRuntime.AppDomainAppId is non-null and gives one log file per
        /// application; otherwise the process name is used, such as MyService for MyService.exe.
        /// </summary>
        private static string GetLogFileName()
        {
            var logFilename = string.Empty;

            if (HttpRuntime.AppDomainAppId != null)
            {
                logFilename = HttpRuntime.AppDomainAppId.ToString();
            }
            else
            {
                logFilename = Process.GetCurrentProcess().ProcessName;
            }

            //Remove invalid characters from the filename
            var invalidChars = (new string(Path.GetInvalidFileNameChars())) + (new string(Path.GetInvalidPathChars()));
            // Each invalid file-name or path character is removed, not replaced; for example,
            // "/LM/W3SVC/1/ROOT" becomes "LMW3SVC1ROOT". Characters found in both sets are simply
            // removed twice.
            for (int i = 0; i < invalidChars.Length; i++)
            {
                char toReplace = invalidChars[i];
                logFilename = logFilename.Replace(toReplace.ToString(), "");
            }

            return logFilename;
        }

        /// <summary>
        /// Each setting overrides both the listener property and its static field only when
        /// present, parseable and positive; any other value, such as "0" or "-5", keeps the
        /// default.
        /// </summary>
        private static void LoadListenerSettings(Configuration configuration)
        {
            long logFileMaximumSizeBytes;
            if (configuration.AppSettings.Settings["LogFileMaxSize"] != null &&
                long.TryParse(configuration.AppSettings.Settings["LogFileMaxSize"].Value, out logFileMaximumSizeBytes) &&
                logFileMaximumSizeBytes > 0)
            {
                _fileLogTraceListener.MaxFileSize = logFileMaximumSizeBytes;
                _logFileMaximumSizeBytes = logFileMaximumSizeBytes;
            }

            long reserveDiskSpace;
            if (configuration.AppSettings.Settings["ReserveDiskSpace"] != null &&
                long.TryParse(configuration.AppSettings.Settings["ReserveDiskSpace"].Value, out reserveDiskSpace) &&
                reserveDiskSpace > 0)
            {
                _fileLogTraceListener.ReserveDiskSpace = reserveDiskSpace;
                _reserveDiskSpace = reserveDiskSpace;
            }

            int logRetentionDays;
            if (configuration.AppSettings.Settings["LogRetentionDays"] != null &&
                int.TryParse(configuration.AppSettings.Settings["LogRetentionDays"].Value, out logRetentionDays) &&
                logRetentionDays > 0)
            {
                _fileLogTraceListener.DaysKeepFiles = logRetentionDays;
                _logRetentionDays = logRetentionDays;
            }

            if (configuration.AppSettings.Settings["LogCreationSchedule"] != null)
            {
                var logCreationScheduleValue = configuration.AppSettings.Settings["LogCreationSchedule"].Value;
                // Uses the same exact-name check, so only a correctly cased member name such as
                // "Daily" or "Weekly" changes the schedule.
                if (Enum.IsDefined(typeof(LogFileCreationScheduleOption), logCreationScheduleValue))
                {
                    _logCreationSchedule = (LogFileCreationScheduleOption)Enum.Parse(typeof(LogFileCreationScheduleOption), logCreationScheduleValue, true);
                    _fileLogTraceListener.LogFileCreationSchedule = _logCreationSchedule;
                }
            }
        }

        /// <summary>
        /// Builds the fallback source at the current _tracingLevel. That is still Info unless
        /// LogLevel was parsed before a later failure. It then wires the file listener as the
        /// normal path does and logs the reason as a warning.
        /// </summary>
        private static TraceSource CreateTraceSourceDefaultErrorLevel(string listenerErrorMessage, string warningMessage)
        {
            var traceSource = new TraceSource(TRACE_SOURCE_NAME, GetSourceLevel(_tracingLevel));

            // A LogListenerLevel read before the fallback still applies. For example, with
            // LogListenerLevel=Error and no LogLevel, the source runs at Info but the file keeps
            // only Error and Fatal.
            if (_fileLogTraceListener != null && _logListenerLevel != LogLevel.None)
            {
                if (_logListenerLevel != _tracingLevel)
                {
                    var logListenerFilter = new EventTypeFilter(GetSourceLevel(_logListenerLevel));
                    _fileLogTraceListener.Filter = logListenerFilter;
                }
                traceSource.Listeners.Clear();
                traceSource.Listeners.Add(_fileLogTraceListener);
            }

            // Setup messages use event ID 1, outside the FormatEventId scheme; this warning is
            // dropped when the listener filter is Error or Fatal.
            traceSource.TraceEvent(GetEventType(LogLevel.Warning), 1, warningMessage);

            // Log listener errors only after warning message is logged to the listener.
            if (!string.IsNullOrEmpty(listenerErrorMessage))
            {
                traceSource.TraceEvent(GetEventType(LogLevel.Error), 1, listenerErrorMessage);
            }

            return traceSource;
        }

        /// <summary>
        /// Exceptions are swallowed, so a logging failure, including a null _source, cannot break
        /// construction of whatever object creates this scope.
        /// </summary>
        [SecuritySafeCritical]
        public TracingScope(string scopeName, int scopeId)
        {
            try
            {
                _tracingScope = scopeName;
                _scopeTypeId = scopeId;
                // Unformatted event ID 1, written only when the source level admits Verbose, that
                // is at Debug or Trace.
                _source.TraceEvent(GetEventType(LogLevel.Debug), 1, String.Format("{0} TracingScope (Initialization): LogLevel={1}", _tracingScope, _tracingLevel));
            } catch (Exception) {
                // silently ignore logging failures on object creation to not crash the object - factory chain
            }
        }
        /// <summary>
        /// Passes a full event ID and a comma-joined line to the shared source. The early return
        /// compares enum values numerically, so Debug (4) is dropped at level Info (3) before any
        /// formatting.
        /// </summary>
        [SecuritySafeCritical]
        public void Trace(LogLevel severity, int eventId, string message, string scope, int scopeId)
        {
            if (severity > _tracingLevel) return;

            try
            {
                // LogicalDataContext disabled. Remove X-Trace info for storage optimization.
                int formattedEventId = FormatEventId(severity, scopeId, eventId);
                // With the context on, the field is the logical call context value plus a comma,
                // left empty when no value is set, so lines keep the same field count; with it
                // off, both the field and its comma are absent.
                var xtraceMsg = String.Empty;
                if (_logicalDataContext) {
                    xtraceMsg = String.Format("{0},", CallContext.LogicalGetData("X-Trace")); 
                }

                // For severity Error, thread 4321, the context on and scope "HttpModule", the
                // message is "Error,4321,<X-Trace value>,HttpModule,<message>".
                _source.TraceEvent(GetEventType(severity),
                                    formattedEventId,
                                    String.Format("{0},{1},{2}{3},{4}", 
                                               severity.ToString(), 
                                               TracingScope.GetCurrentWin32ThreadId().ToString(),
                                               xtraceMsg,
                                               scope, 
                                               message));
            }
            catch (Exception e)
            {
                // silently ignore logging failures on trace emits to not crash the instrumented app
                String ignored = e.Message;
            }
        }

        /// <summary>
        /// The level check runs before string.Format, so filtered messages cost no formatting, and
        /// Trace repeats it. A malformed format string throws FormatException here, outside Trace's
        /// catch.
        /// </summary>
        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, String messageFormat, Object arg0)
        {
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, arg0), _tracingScope, _scopeTypeId);
            }
        }

        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, String messageFormat, Object arg0, Object arg1)
        {
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, arg0, arg1), _tracingScope, _scopeTypeId);
            }
        }

        [SecuritySafeCritical]
        public void TraceFormat(LogLevel severity, int eventId, String messageFormat, Object arg0, Object arg1, Object arg2)
        {
            if (severity <= _tracingLevel)
            {
                Trace(severity, eventId, string.Format(messageFormat, arg0, arg1, arg2), _tracingScope, _scopeTypeId);
            }
        }

        /// <summary>
        /// Uses this instance's scope name and scope ID base.
        /// </summary>
        [SecuritySafeCritical]
        public void Trace(LogLevel severity, int eventId, string message)
        {
            Trace(severity, eventId, message, _tracingScope, _scopeTypeId);
        }

        /// <summary>
        /// Adds a severity base in the millions to the scope base plus the offset. For example,
        /// Error, scope 80000 and offset 164 give 164 + 80000 + 7000000 = 7080164. Every defined
        /// scope and offset sum is below 1,000,000, so the leading digit shows the severity.
        /// </summary>
        private static int FormatEventId(LogLevel severtiy, int scopeTypeId, int eventId)
        {
            try
            {
                switch (severtiy)
                {
                    case LogLevel.Fatal:
                        return eventId + scopeTypeId + 9000000;
                    case LogLevel.Error:
                        return eventId + scopeTypeId + 7000000;
                    case LogLevel.Warning:
                        return eventId + scopeTypeId + 5000000;
                    case LogLevel.Info:
                        return eventId + scopeTypeId + 4000000;
                    case LogLevel.Debug:
                        return eventId + scopeTypeId + 3000000;
                    case LogLevel.Trace:
                        return eventId + scopeTypeId + 2000000;
                    // None and any undefined value get no severity base, giving for example 80164.
                    default:
                        return eventId + scopeTypeId;
                }
            }
            catch (Exception)
            {
                _source.TraceEvent(TraceEventType.Error, 2, String.Format("Event ID is invalid: {0}", eventId.ToString()));
                return eventId;
            }
        }

        /// <summary>
        /// Maps a level to a TraceSource or filter threshold; each SourceLevels value admits all
        /// more severe types, so Info admits Critical, Error, Warning and Information.
        /// </summary>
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
                // All is needed because Trace-level messages go out as TraceEventType.Start, an
                // activity type that Verbose does not include.
                case LogLevel.Trace:
                    return SourceLevels.All;
                // Off silences the source even though Trace's numeric check passes every severity
                // when the configured level is None.
                case LogLevel.None:
                    return SourceLevels.Off;
                default:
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
                // Because Start is an activity-tracing type, Trace-level messages are written only
                // where the source and any filter are at SourceLevels.All.
                case LogLevel.Trace:
                    return TraceEventType.Start;
                default:
                    return TraceEventType.Verbose;
            }
        }
    }
}
