/*
 * Runs a connectivity diagnostic for a tracing agent. Connect logs the SW_APM environment
 * variables, resolves the service key and collector from a command-line argument, the process
 * environment and the configuration, probes the collector over HTTPS, then has the agent singleton
 * run its diagnostic and report readiness. Settings arrive as an OboeInitParams given to
 * DiagnosticFactory.CreateDiagnostic. The static TracingScope is built on first access to Scope
 * and shared by every instance. Dispose shuts down the same agent singleton that Connect and
 * GetServerWarning call.
 */
namespace ValteMex.Apm.DiagnosticTools
{
    using System;
    using System.IO;
    using System.Net;
    using System.Collections.Generic;
    using ValvaVio.Agent;
    using ValvaVio.Instrumentation;
    using ValvaVio.Utils;

    public interface IDiagnostic : IDisposable
    {
        /// <summary>
        /// Returns default(CollectorServerResponse) when any step throws; warning is only written
        /// by the agent's IsReady call.
        /// </summary>
        CollectorServerResponse Connect(int timeout, ref string warning);
        bool GetServerWarning(ref string message);
    }

    public class Diagnostic : IDiagnostic
    {
        private const string MODULE_NAME = "diagnostic";
        /// <summary>
        /// Static, so one scope serves every Diagnostic instance, and only the first instance to
        /// read Scope decides the verbose tracing levels.
        /// </summary>
        private static TracingScope _scope;

        private OboeInitParams _init;

        /// <summary>
        /// Protected, so code outside derived classes creates instances through the nested
        /// DiagnosticFactory.
        /// </summary>
        protected Diagnostic(OboeInitParams init)
        {
            _init = init;
        }

        /// <summary>
        /// Shuts down the process-wide agent singleton, not just this object's state, and logs the
        /// returned status.
        /// </summary>
        public void Dispose()
        {
            bool status = AbstractOboeManaged.Instance.Shutdown();
            Log(string.Format("oboe.managed.Oboe.Shutdown status: {0}", status));
        }

        /// <summary>
        /// Exceptions from any step, including the agent calls, are caught and printed to the
        /// console only, so the caller sees a default response rather than an exception.
        /// </summary>
        public CollectorServerResponse Connect(int timeout, ref string warning)
        {
            CollectorServerResponse response = default(CollectorServerResponse);

            try
            {
                // print all SW_APM environment variables.
                foreach (System.Collections.DictionaryEntry envVar in Environment.GetEnvironmentVariables())
                {
                    string key = envVar.Key.ToString();
                    // SW_APM_SERVICE_KEY is skipped entirely, and SW_APM_PROXYURL is reported only
                    // as set, so neither value reaches the console or log file.
                    if (key.StartsWith("SW_APM")
                        && string.Compare(key, "SW_APM_SERVICE_KEY") != 0)
                    {
                        if (string.Compare(key, "SW_APM_PROXYURL") == 0)
                        {
                            Log(string.Format("[environment]: {0} is set.", key));
                        }
                        else
                        {
                            Log(string.Format("[environment]: {0} = {1}", key, envVar.Value.ToString()));
                        }
                    }
                }
                // The reset runs before the OboeInit.ServiceKey and OboeInit.ApmCollector reads
                // below, so those reads see the settings as they are after the reset.
                OboeInit.ResetSettings(Scope, string.Empty, false);

                // The service key is masked in all log output (maskValue true); the collector
                // below is logged in plain text.
                string token = InitializeSetting("ServiceKey", _init.ServiceKey, true, Constants.SERVICE_KEY_ENVIRONMENT_VARIABLE, OboeInit.ServiceKey);
                string collector = InitializeSetting("ApmCollector", _init.ApmCollector, false, Constants.VALVAVIO_COLLECTOR, OboeInit.ApmCollector);

                // The HTTPS probe runs before the agent's diagnostic call, using the collector
                // value just resolved; an empty collector skips it.
                EstablishSecureConnection(collector);

                List<string> warnings = new List<string>();
                Log(string.Format("oboe.managed.Oboe.Diagnostic invoked with (service-key={0}) and (layer={1})", token.MaskServiceKey(), _init.Layer));
                // The diagnostic log path comes from Scope, which creates the shared scope here if
                // no earlier call did.
                bool status = AbstractOboeManaged.Instance.Diagnostic(token, collector, OboeInit.HostnameAlias, Scope.BaseLogFilePath, _init.Layer, warnings);
                Log(string.Format("oboe.managed.Oboe.Diagnostic returned {0}.", status ? "Ok" : "Fail"));

                Log(string.Format("oboe.managed.Oboe.IsReady invoked with (timeout={0})", timeout));
                response = AbstractOboeManaged.Instance.IsReady(timeout, ref warning);
                Log(string.Format("oboe.managed.Oboe.IsReady returned {0}.", response));
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception: {0}.", e.Message);
            }

            return response;

        }

        /// <summary>
        /// Picks a setting with this precedence: a non-empty argument wins, else the environment
        /// variable when it is set and differs from the configuration value, else the configuration
        /// value. For example, with an empty argument, environment "a" and configuration "b" the
        /// result is "a"; with environment "b" and configuration "b" it is "b" from the
        /// configuration. With all three empty it returns the empty configuration value. maskValue
        /// only changes how values appear in log messages.
        /// </summary>
        private string InitializeSetting(string argumentName, string argumentValue, bool maskValue, string environmentVariableName, string configSettingValue)
        {
            string value = argumentValue;
            if (string.IsNullOrEmpty(argumentValue))
            {
                Log(string.Format("[command]: optional {0} argument not set", argumentName));
            }
            else
            {
                Log(string.Format("[command]: {0} {1} specified in command line.", argumentName, maskValue ? argumentValue.MaskServiceKey() : argumentValue));
            }

            string env = Environment.GetEnvironmentVariable(environmentVariableName, EnvironmentVariableTarget.Process);
            if (string.IsNullOrEmpty(env))
            {
                Log(string.Format("[environment]: {0} is not set as an environment variable.", environmentVariableName));
            }
            else
            {
                Log(string.Format("[environment]: {0} = {1}.", environmentVariableName, maskValue ? env.MaskServiceKey() : env));
            }

            if (string.IsNullOrEmpty(configSettingValue))
            {
                Log(string.Format("[valtemex_apm.config]: {0} setting not found in valtemex_apm.config file.", argumentName));
            }
            else
            {
                Log(string.Format("[valtemex_apm.config]: Found {0} {1}.", argumentName, maskValue ? configSettingValue.MaskServiceKey() : configSettingValue));
            }

            // The mismatch is reported even when a command-line argument overrides both values.
            if (!string.IsNullOrEmpty(env) && !env.Equals(configSettingValue))
            {
                Log(string.Format("{0} {1} specified by {2} is different than {0} {3} in configuration file.", argumentName, maskValue ? env.MaskServiceKey() : env, environmentVariableName, maskValue ? configSettingValue.MaskServiceKey() : configSettingValue));
            }

            if (string.IsNullOrEmpty(value))
            {
                if (!string.IsNullOrEmpty(env) && !env.Equals(configSettingValue))
                {
                    Log(string.Format("Optional {0} argument not set. Use {0} {1} specified by {2} environment variable.", argumentName, maskValue ? env.MaskServiceKey() : env, environmentVariableName));
                    value = env;
                }
                else
                {
                    Log(string.Format("Optional {0} argument not set. Use {0} {1} specified in the configuration file.", argumentName, maskValue ? configSettingValue.MaskServiceKey() : configSettingValue));
                    value = configSettingValue;
                }
            }
            else
            {
                Log(string.Format("Use {0} {1} specified in command line.", argumentName, maskValue ? value.MaskServiceKey() : value));
                if (!string.IsNullOrEmpty(value))
                {
                    // set Service Key / Collector for the current process only so that each
                    // tool can use a different Service Key or Collector.
                    try
                    {
                        Log(string.Format("Temporarily set {0} environment variable to {1} for the current process.", environmentVariableName, maskValue ? value.MaskServiceKey() : value));
                        // Writes at process level only, so the agent code running in this process
                        // reads the argument's value through the same variable while other
                        // processes and later sessions are not affected.
                        Environment.SetEnvironmentVariable(environmentVariableName, value, EnvironmentVariableTarget.Process);
                        // Reads the variable back to confirm the write; a mismatch is only logged
                        // and the argument's value is still returned.
                        if (!value.Equals(Environment.GetEnvironmentVariable(environmentVariableName, EnvironmentVariableTarget.Process)))
                        {
                            Log(string.Format("Unable to set {0} environment variable for the current process.", environmentVariableName));
                        }
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("Caught exception {0}. Unable to set {1} environment variable to {2} at process level.", e.Message, environmentVariableName, maskValue ? value.MaskServiceKey() : value));
                    }
                }
            }

            return value;


        }

        /// <summary>
        /// message is cleared first, so the caller gets an empty string when the agent reports no
        /// warning or the call throws.
        /// </summary>
        public bool GetServerWarning(ref string message)
        {
            message = string.Empty;
            bool result = false;

            try
            {
                // The agent fills message through the ref parameter; it is logged only when the
                // call returns true.
                result = AbstractOboeManaged.Instance.GetServerWarning(ref message);

                if(result)
                {
                    Log(string.Format("oboe.managed.Oboe.GetServerWarning returned warning: {0}.", message));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception: {0}.", e.Message);
            }

            return result;
        }

        /// <summary>
        /// Lazily creates the shared scope on first read; because _scope is static, Verbose on
        /// instances created later has no effect once it exists.
        /// </summary>
        public TracingScope Scope
        {
            get
            {
                if (_scope == null)
                {
                    // The static tracing levels are raised to Trace before the scope is
                    // constructed, so the new scope is created under the verbose levels.
                    if(_init.Verbose)
                    {
                        int verbose = (int)TracingScope.LogLevel.Trace;
                        TracingScope.TracingLevel = verbose;
                        TracingScope.TracingLevelInternal = verbose;
                        TracingScope.TracingLevelInternalCollector = verbose;
                    }
                    _scope = new TracingScope("ValteMex.Apm.Agent.Diagnostic", 10000);
                }

                return _scope;
            }
        }

        /// <summary>
        /// Local time with millisecond precision, used as the prefix of each log file line.
        /// </summary>
        protected static string GetDateTime()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>
        /// Console output is gated by LogFile as well, so with an empty LogFile every message is
        /// dropped and only exception messages elsewhere reach the console.
        /// </summary>
        protected void Log(string message)
        {
            if (string.IsNullOrEmpty(_init.LogFile))
            {
                return; // No log file.
            }

            try
            {
                // log message to diagnostic tool's log file.
                Console.WriteLine(message);
                // Opens the file in append mode for each message and closes it at the end of the
                // using block, so earlier lines are already written if a later write fails; a
                // failure here is only printed to the console.
                using (StreamWriter writer = new StreamWriter(_init.LogFile, true))
                {
                    writer.WriteLine(string.Format("{0}: {1}: {2}", GetDateTime(), MODULE_NAME, message));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception: {0}.", e.Message);
            }
        }

        /// <summary>
        /// Returns false for an empty collector without logging. The collector is used as the host
        /// part of an https URL; the request has a 3000 ms timeout.
        /// </summary>
        protected bool EstablishSecureConnection(string collector)
        {
            if(string.IsNullOrEmpty(collector))
            {
                return false;
            }

            Log(string.Format("Establishing secure connection to collector {0}.", collector));
            try
            {
                WebRequest request = WebRequest.Create(string.Format("https://{0}", collector));
                request.Method = "GET";
                request.Timeout = 3000;
                // SecurityProtocol is a static ServicePointManager setting, so enabling TLS 1.2,
                // 1.1 and 1.0 here also applies to later requests in the process; it is set before
                // GetResponse, which is when the connection is opened.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

                // collector does not like this request, but we are able
                // to initiate or influence the establishment of a
                // secure connection.
                using(WebResponse response = request.GetResponse())
                {
                    response.Close();
                }

                return true;
            }
            catch (WebException e)
            {
                // Errors whose message contains 503, or starts with one of the two
                // connection-closed texts below, are treated as a reached collector and return
                // true; any other error is logged and returns false.
                if (e.Message.Contains("503"))
                {
                    Log(string.Format("Connection established to collector {0}.", collector));
                    return true;
                }
                else if (e.Message.StartsWith("The underlying connection was closed") || e.Message.StartsWith("An existing connection was forcibly closed by the remote host"))
                {
                    Log(string.Format("Connection established to collector {0}.", collector));
                    return true;
                }
                else
                {
                    Log(string.Format("Unable to establish secure connection to collector {0}. Exception: {1}", collector, e.Message));
                }
            }
            catch (Exception e)
            {
                Log(string.Format("Unable to establish secure connection to collector {0}. Exception: {1}", collector, e.Message));
            }

            return false;
        }

        /// <summary>
        /// Nested factory that exposes the protected constructor through the IDiagnostic interface.
        /// </summary>
        public class DiagnosticFactory
        {
            public static IDiagnostic CreateDiagnostic(OboeInitParams init)
            {
                return new Diagnostic(init);
            }
        }
    }

    /// <summary>
    /// Holds the tool's inputs. Strings default to empty rather than null, and Verbose defaults to
    /// false, so an unset LogFile turns logging off and unset ServiceKey or ApmCollector fall back
    /// to the environment or the configuration file.
    /// </summary>
    public class OboeInitParams
    {
        public string ServiceKey
        {
            get
            {
                return _serviceKey;
            }
            set
            {
                _serviceKey = value;
            }
        }

        public string ApmCollector
        {
            get
            {
                return _apmCollector;
            }
            set
            {
                _apmCollector = value;
            }
        }

        public string Layer
        {
            get
            {
                return _layer;
            }
            set
            {
                _layer = value;
            }
        }

        public string LogFile
        {
            get
            {
                return _logFile;
            }
            set
            {
                _logFile = value;
            }
        }

        public bool Verbose {
            get {
                return _verbose;
            }
            set {
                _verbose = value;
            }
        }

        private string _serviceKey = string.Empty;
        private string _apmCollector = string.Empty;
        private string _layer = string.Empty;
        private string _logFile = string.Empty;
        private bool _verbose = false;
    }
}
