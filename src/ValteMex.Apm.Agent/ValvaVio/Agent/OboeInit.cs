using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using ValteMex.Agent;
using ValvaVio.Instrumentation;
using ValvaVio.Utils;

namespace ValvaVio.Agent
{
    /// <summary>
    /// Starts the agent, and holds its settings: the appSettings of valtemex_apm.config in the
    /// folder named by the home environment variable, the environment, and the file's
    /// transactionSettings and urlSampleRates sections.
    /// </summary>
    public static class OboeInit
    {
        /// <summary>
        /// The layer of the init event when the program starts the agent itself.
        /// </summary>
        public const string DEFAULT_LAYER = "dotnet-clr";

        /// <summary>
        /// How long profiling waits for the collector's answer after the agent starts (ms).
        /// </summary>
        private const int PROFILING_READY_TIMEOUT = 30000;

        private static readonly object _lock = new object();
        private static bool _initSent;
        /// <summary>
        /// Kept for as long as the reporting library holds its log delegate.
        /// </summary>
        private static TracingScopeExternal _externalTrace;
        private static string _serviceKey = string.Empty;
        private static string _apmCollector = string.Empty;
        private static string _hostnameAlias = string.Empty;
        private static string _proxyUrl = string.Empty;
        private static TriggerTraceModes _triggerTraceMode = TriggerTraceModes.NotSet;
        private static List<TransactionConfig> _transactionConfigs = new List<TransactionConfig>();
        private static List<KeyValuePair<Regex, SampleRateConfig>> _urlSampleRates = new List<KeyValuePair<Regex, SampleRateConfig>>();

        #region Settings

        /// <summary>
        /// W3C trace context mode (traceparent/tracestate and sw-keys).
        /// </summary>
        public static bool OpenTelemetry
        {
            get { return InstallerConstants.OpenTelemetry; }
        }

        /// <summary>
        /// NoOperationMode: the agent starts no reporting and traces nothing.
        /// </summary>
        public static bool NoOperationMode { get; private set; }

        /// <summary>
        /// TracingMode (Enabled or Disabled); NotSet when the file has none.
        /// </summary>
        public static TracingModes ConfigTracingMode { get; private set; } = TracingModes.NotSet;

        /// <summary>
        /// SampleRate, of 1,000,000; -1 when the file has none, and the collector's rate applies.
        /// </summary>
        public static int ConfigSampleRate { get; private set; } = -1;

        /// <summary>
        /// MetricTimingConfig: NoMetrics turns request metrics off by default.
        /// </summary>
        public static MetricTimingConfig MetricTimingConfig { get; private set; } = MetricTimingConfig.Duration;

        /// <summary>
        /// TPLTracingEnabled: Task creation and runs are reported as TPL spans.
        /// </summary>
        public static bool TPLTracing { get; private set; }

        /// <summary>
        /// IncludeQueryString: URLs in events keep their query string.
        /// </summary>
        public static bool IncludeQueryString { get; private set; }

        /// <summary>
        /// PrependDomain: transaction names begin with the request's host.
        /// </summary>
        public static bool PrependDomain { get; private set; }

        /// <summary>
        /// ErrorMetricsIncludeApplicationErrorHandled: errors the application handled count in
        /// the error metrics.
        /// </summary>
        public static bool ErrorMetricsIncludeApplicationErrorHandled { get; private set; }

        #endregion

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

            _serviceKey = ReadSetting(settings, "ServiceKey", useEnvironment ? Constants.SERVICE_KEY_ENVIRONMENT_VARIABLE : null);
            _apmCollector = ReadSetting(settings, "ApmCollector", useEnvironment ? Constants.VALVAVIO_COLLECTOR : null);
            _hostnameAlias = ReadSetting(settings, "HostnameAlias", useEnvironment ? InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_HOSTNAME_ALIAS" : null);
            _proxyUrl = ReadSetting(settings, "ProxyUrl", useEnvironment ? InstallerConstants.ENVIRONMENT_VARIABLE_PREFIX + "_PROXYURL" : null);

            NoOperationMode = ReadValue(scope, settings, "NoOperationMode", false, TracingScope.EVENT_ID_CONFIG_FILE_ERROR);
            ConfigTracingMode = ReadValue(scope, settings, "TracingMode", TracingModes.NotSet, TracingScope.EVENT_ID_TRACE_MODE_INVALID);
            ConfigSampleRate = ReadValue(scope, settings, "SampleRate", -1, TracingScope.EVENT_ID_SAMPLE_RATE_INVALID);
            if (ConfigSampleRate > oboe.Reporter.MAX_SAMPLE_RATE)
            {
                scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_SAMPLE_RATE_INVALID, "OboeInit: SampleRate {0} is above {1} and is ignored.", ConfigSampleRate, oboe.Reporter.MAX_SAMPLE_RATE);
                ConfigSampleRate = -1;
            }
            MetricTimingConfig = ReadValue(scope, settings, "MetricTimingConfig", MetricTimingConfig.Duration, TracingScope.EVENT_ID_METRIC_TIMING_ERROR);
            TPLTracing = ReadValue(scope, settings, "TPLTracingEnabled", false, TracingScope.EVENT_ID_TPL_TRACING_ENABLED_INVALID);
            IncludeQueryString = ReadValue(scope, settings, "IncludeQueryString", false, TracingScope.EVENT_ID_CONFIG_FILE_ERROR);
            PrependDomain = ReadValue(scope, settings, "PrependDomain", false, TracingScope.EVENT_ID_CONFIG_FILE_ERROR);
            ErrorMetricsIncludeApplicationErrorHandled = ReadValue(scope, settings, "ErrorMetricsIncludeApplicationErrorHandled", false, TracingScope.EVENT_ID_CONFIG_FILE_ERROR);
            _triggerTraceMode = ReadValue(scope, settings, "TriggerTraceMode", TriggerTraceModes.NotSet, TracingScope.EVENT_ID_TRACE_MODE_INVALID);
            LoadTransactionSettings(scope, settings == null ? string.Empty : appSettingsFilePath);
            return settings != null;
        }

        #region Start

        /// <summary>
        /// Starts the agent when a program loads it (the .NET Core loader, or the program itself).
        /// </summary>
        public static void Initialize()
        {
            Init(new TracingScope("ValvaVio.Agent.OboeInit", TracingScope.EVENT_ID_TYPE_OBOE_MANAGED_PROXY), DEFAULT_LAYER);
        }

        /// <summary>
        /// True once the reporting library is started and the init event sent.
        /// </summary>
        public static bool InitSent()
        {
            return _initSent;
        }

        /// <summary>
        /// Reads the settings and starts the reporting library, once: it sends the init event of
        /// layer and its own messages go to the agent log. Nothing starts in NoOperationMode or
        /// without a service key.
        /// </summary>
        public static bool Init(TracingScope scope, string layer)
        {
            lock (_lock)
            {
                if (_initSent)
                {
                    return true;
                }
                ResetSettings(scope, string.Empty, true);
                if (NoOperationMode)
                {
                    scope.Trace(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_PROFILING_DISABLED, "OboeInit.Init(): NoOperationMode is set, nothing is traced.");
                    return false;
                }
                if (string.IsNullOrEmpty(_serviceKey))
                {
                    scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_ACCESS_KEY_REQUIRED, "OboeInit.Init(): no service key is set (ServiceKey in {0} or {1}), nothing is traced.", InstallerConstants.APP_CONFIG_FILENAME, Constants.SERVICE_KEY_ENVIRONMENT_VARIABLE);
                    return false;
                }

                OboeManaged oboe = AbstractOboeManaged.Instance;
                _externalTrace = new TracingScopeExternal();
                oboe.ExternalLog = _externalTrace.GetTraceDelegate();
                oboe.SetTracingMode(ConfigTracingMode == TracingModes.NotSet ? TracingModes.Enabled : ConfigTracingMode);
                if (ConfigSampleRate >= 0)
                {
                    oboe.SetSampleRate(ConfigSampleRate);
                }
                oboe.SetTriggerTraceMode(_triggerTraceMode == TriggerTraceModes.NotSet ? TriggerTraceModes.Enabled : _triggerTraceMode);

                var eventData = new List<string>
                {
                    new KeyValue("DotNet.Version", Environment.Version.ToString()).ToString(),
                    new KeyValue("DotNet.Agent.Version", AgentVersion.VERSION_DOT_LONG).ToString()
                };
                bool alreadyInitialized;
                string serviceKeyUsed;
                _initSent = oboe.Init(_serviceKey, _apmCollector, _hostnameAlias, scope.BaseLogFilePath, 0, layer, eventData, _proxyUrl, scope.Type, out alreadyInitialized, out serviceKeyUsed);
                scope.TraceFormat(_initSent ? TracingScope.LogLevel.Info : TracingScope.LogLevel.Error, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "OboeInit.Init(): agent {0} for {1} with collector {2}, layer {3}.", _initSent ? "started" : "failed to start", serviceKeyUsed.MaskServiceKey(), _apmCollector, layer);
                if (_initSent)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(StartProfiling, scope);
                }
                return _initSent;
            }
        }

        #endregion

        /// <summary>
        /// Once the collector has answered, thread profiling starts with the interval it gives;
        /// without one, requests are not profiled.
        /// </summary>
        private static void StartProfiling(object scope)
        {
            string warning = string.Empty;
            int interval;
            if (AbstractOboeManaged.Instance.IsReady(PROFILING_READY_TIMEOUT, ref warning) == CollectorServerResponse.OK && AbstractOboeManaged.Instance.ProfilingInterval(out interval))
            {
                ((TracingScope)scope).TraceFormat(TracingScope.LogLevel.Info, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_INIT, "OboeInit: the collector gives a profiling interval of {0} ms.", interval);
                ProfilerService.StartProfilerService(interval, 0);
            }
        }

        #region Transaction settings

        /// <summary>
        /// The first transactionSettings entry of type TransactionName whose match fits the name
        /// gives the tracing mode, metrics flag and sample rate; without one, the defaults.
        /// </summary>
        public static bool CheckTransactionSettingTransactionNameConfigs(TracingScope scope, string transactionName, out bool customConfigFound, out TracingModes tracingMode, out bool metricsEnabled, out int sampleRate)
        {
            TransactionConfig config = _transactionConfigs.FirstOrDefault(c => c.TransactionSettingType == TransactionSettingType.TransactionName
                && c.RegexPatternMatch != null && c.RegexPatternMatch.IsMatch(transactionName ?? string.Empty));
            return Apply(scope, config, transactionName, out customConfigFound, out tracingMode, out metricsEnabled, out sampleRate);
        }

        /// <summary>
        /// As for transaction names, with entries of type Url: their match fits the URL, or the
        /// file's extension is in their extensions list.
        /// </summary>
        public static bool CheckTransactionSettingUrlConfigs(TracingScope scope, string url, string filePath, out bool customConfigFound, out TracingModes tracingMode, out bool metricsEnabled, out int sampleRate)
        {
            string extension = string.Empty;
            try
            {
                extension = Path.GetExtension(string.IsNullOrEmpty(filePath) ? (url ?? string.Empty).Split('?')[0] : filePath).ToLowerInvariant();
            }
            catch (ArgumentException)
            {
            }
            TransactionConfig config = _transactionConfigs.FirstOrDefault(c => c.TransactionSettingType == TransactionSettingType.Url
                && ((c.RegexPatternMatch != null && c.RegexPatternMatch.IsMatch(url ?? string.Empty)) || (extension.Length > 0 && c.ExtensionList.Contains(extension))));
            return Apply(scope, config, url, out customConfigFound, out tracingMode, out metricsEnabled, out sampleRate);
        }

        /// <summary>
        /// The first urlSampleRates entry whose url pattern fits gives the tracing mode and sample
        /// rate; without one, the defaults.
        /// </summary>
        public static bool CheckUrlSampleRate(TracingScope scope, string url, out bool customConfigFound, out TracingModes tracingMode, out int sampleRate)
        {
            foreach (KeyValuePair<Regex, SampleRateConfig> rate in _urlSampleRates)
            {
                if (rate.Key.IsMatch(url ?? string.Empty))
                {
                    customConfigFound = rate.Value.SampleRate >= 0;
                    tracingMode = rate.Value.TracingMode;
                    sampleRate = customConfigFound ? rate.Value.SampleRate : ConfigSampleRate;
                    scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_SETTING_URL_TRACING_MODE_SAMPLE_RATE, "OboeInit: URL {0} has tracing {1} and sample rate {2}.", url, tracingMode, sampleRate);
                    return true;
                }
            }
            customConfigFound = false;
            tracingMode = ConfigTracingMode;
            sampleRate = ConfigSampleRate;
            return false;
        }

        private static bool Apply(TracingScope scope, TransactionConfig config, string subject, out bool customConfigFound, out TracingModes tracingMode, out bool metricsEnabled, out int sampleRate)
        {
            if (config == null)
            {
                customConfigFound = false;
                tracingMode = ConfigTracingMode;
                metricsEnabled = MetricTimingConfig != MetricTimingConfig.NoMetrics;
                sampleRate = ConfigSampleRate;
                return false;
            }
            customConfigFound = config.SampleRate >= 0;
            tracingMode = config.Tracing ? TracingModes.Enabled : TracingModes.Disabled;
            metricsEnabled = config.MetricsEnabled;
            sampleRate = customConfigFound ? config.SampleRate : ConfigSampleRate;
            scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_SETTING_URL_TRACING_MODE_SAMPLE_RATE, "OboeInit: {0} has tracing {1}, metrics {2} and sample rate {3}.", subject, tracingMode, metricsEnabled, sampleRate);
            return true;
        }

        /// <summary>
        /// Reads &lt;transactionSettings&gt; entries (type, match, extensions, tracing, metrics,
        /// sampleRate) and &lt;urlSampleRates&gt; entries (url, tracing, sampleRate); an entry
        /// that does not parse is logged and left out.
        /// </summary>
        private static void LoadTransactionSettings(TracingScope scope, string appSettingsFilePath)
        {
            var transactions = new List<Dictionary<string, string>>();
            var urlRates = new List<Dictionary<string, string>>();
            try
            {
                if (!string.IsNullOrEmpty(appSettingsFilePath))
                {
                    using (XmlReader reader = XmlReader.Create(appSettingsFilePath))
                    {
                        while (reader.Read())
                        {
                            ConfigFileSection.LoadSettingsElement(reader, "transactionSettings", "add", transactions);
                            ConfigFileSection.LoadSettingsElement(reader, "urlSampleRates", "add", urlRates);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CONFIG_FILE_ERROR, "OboeInit: unable to read the transaction settings: {0}", e.Message);
            }

            var configs = new List<TransactionConfig>();
            foreach (Dictionary<string, string> values in transactions)
            {
                try
                {
                    var config = new TransactionConfig();
                    config.TransactionSettingType = (TransactionSettingType)Enum.Parse(typeof(TransactionSettingType), Value(values, "type"), true);
                    string match = Value(values, "match");
                    if (!string.IsNullOrEmpty(match))
                        config.RegexPatternMatch = new Regex(match, RegexOptions.IgnoreCase);
                    config.ExtensionList = Value(values, "extensions").Split(',').Select(e => e.Trim().ToLowerInvariant()).Where(e => e.Length > 0)
                        .Select(e => e.StartsWith(".") ? e : "." + e).ToList();
                    config.Tracing = ParseTracingMode(Value(values, "tracing")) != TracingModes.Disabled;
                    config.MetricsEnabled = string.IsNullOrEmpty(Value(values, "metrics")) || bool.Parse(Value(values, "metrics"));
                    config.SampleRate = ParseSampleRate(Value(values, "sampleRate"));
                    configs.Add(config);
                }
                catch (Exception e)
                {
                    scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_SAMPLE_URL_RATE_INVALID, "OboeInit: transaction setting {0} is left out: {1}", string.Join(" ", values.Select(v => v.Key + "=" + v.Value).ToArray()), e.Message);
                }
            }

            var rates = new List<KeyValuePair<Regex, SampleRateConfig>>();
            foreach (Dictionary<string, string> values in urlRates)
            {
                try
                {
                    var rate = new SampleRateConfig { TracingMode = ParseTracingMode(Value(values, "tracing")), SampleRate = ParseSampleRate(Value(values, "sampleRate")) };
                    rates.Add(new KeyValuePair<Regex, SampleRateConfig>(new Regex(Value(values, "url"), RegexOptions.IgnoreCase), rate));
                }
                catch (Exception e)
                {
                    scope.TraceFormat(TracingScope.LogLevel.Warning, TracingScope.EVENT_ID_SAMPLE_URL_RATE_INVALID, "OboeInit: URL sample rate {0} is left out: {1}", Value(values, "url"), e.Message);
                }
            }
            _transactionConfigs = configs;
            _urlSampleRates = rates;
        }

        private static string Value(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) && value != null ? value.Trim() : string.Empty;
        }

        private static TracingModes ParseTracingMode(string text)
        {
            return string.IsNullOrEmpty(text) ? TracingModes.Enabled : (TracingModes)Enum.Parse(typeof(TracingModes), text, true);
        }

        /// <summary>
        /// -1 when empty; otherwise it must lie between 0 and 1,000,000.
        /// </summary>
        private static int ParseSampleRate(string text)
        {
            if (string.IsNullOrEmpty(text))
                return -1;
            int rate = int.Parse(text);
            if (rate < 0 || rate > oboe.Reporter.MAX_SAMPLE_RATE)
                throw new ArgumentOutOfRangeException("sampleRate", rate, "the sample rate is out of range");
            return rate;
        }

        #endregion

        /// <summary>
        /// The appSetting parsed as T (enum names ignore case), or the default when it is absent
        /// or does not parse, which is logged.
        /// </summary>
        private static T ReadValue<T>(TracingScope scope, KeyValueConfigurationCollection settings, string key, T defaultValue, int invalidEventId)
        {
            string text = ReadSetting(settings, key, null);
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }
            try
            {
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                scope.TraceFormat(TracingScope.LogLevel.Warning, invalidEventId, "OboeInit: {0}={1} is not valid, {2} is used.", key, text, defaultValue);
                return defaultValue;
            }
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
