using System;
using System.IO;
using ValvaVio.Agent;
using ValvaVio.Instrumentation;
using ValvaVio.Utils;

namespace ValvaVio.DiagnosticTools
{
    public interface IDiagnostic : IDisposable
    {
        ValvaVioServerResponse Connect(int timeout, ref string warning);
        bool GetServerWarning(ref string message);
    }

    /// <summary>
    /// A class to gather diagnostic information for ValvaVio.
    /// 
    /// This class provides the following functions:
    /// 
    /// <ul>
    /// <li>To open, initialize and close an ValvaVio Oboe instance.
    /// <li>To test the status of Oboe.
    /// <li>To gather diagnostic information from the ValvaVio agent.
    /// </ul>
    /// </summary>
    public class Diagnostic : IDiagnostic
    {
        public class DiagnosticFactory
        {
            public static IDiagnostic CreateDiagnostic(OboeInitParams init)
            {
                return new Diagnostic(init);
            }
        }
        private const string MODULE_NAME = "diagnostic";

        private OboeInitParams _init;

        /// <summary>
        /// This constructor is protected, so instances are created through
        /// DiagnosticFactory.CreateDiagnostic, and tests can subclass Diagnostic.
        /// </summary>
        protected Diagnostic(OboeInitParams init)
        {
            _init = init;
        }

        public void Dispose()
        {
            // This shuts down the shared AbstractOboeManaged.Instance, not state owned by this
            // object, so disposing one Diagnostic affects every user of that instance.
            bool status = AbstractOboeManaged.Instance.Shutdown();
            Log(string.Format("oboe.managed.Oboe.Shutdown status: {0}", status));
        }


        /// <summary>
        /// The main use case is to invoke diagnostic.connect 
        /// - the diagnostic will open Oboe and the ValvaVio agent.
        /// - after the diagnostic completes, to diagnose after an application
        ///   issue such as:
        /// ** the application has no Oboe event, or 
        /// ** the application has Oboe events, 
        /// but agent can't send message to the ValvaVio Server. 
        /// - the agent's diagnostic did not produce the information about
        ///   connectivity issues.
        /// </summary>
        /// <param name="timeout">connection timeout in seconds</param>
        /// <param name="warning">reason of not ready or warning messages</param>
        /// <returns>server initialization status</returns>
        public ValvaVioServerResponse Connect(int timeout, ref string warning)
        {
            ValvaVioServerResponse status = ValvaVioServerResponse.kOboeServerResponse_Unknown;


            try
            {
                // check input parameters.
                // check service key.
                // use the service key in the command line argument first;
                // if not provided, use the service key in the configuration 
                // file.             
                string commandKey = _init.ServiceKey;
                if (string.IsNullOrEmpty(commandKey))
                {
                    Log("[command]: No service key provided.");
                }
                else
                {
                    // Keys are always passed through MaskServiceKey before logging, so neither the
                    // console nor the log file receives a full key.
                    Log(string.Format("[command]: Service key {0} specified in command line.", StringUtils.MaskServiceKey(commandKey)));
                }
                string environmentKey = Environment.GetEnvironmentVariable("VALVAVIO_SERVICE_KEY", EnvironmentVariableTarget.Process);
                if (string.IsNullOrEmpty(environmentKey))
                {
                    Log("[environment]: VALVAVIO_SERVICE_KEY is not set.");
                }
                else
                {
                    Log(string.Format("[environment]: VALVAVIO_SERVICE_KEY = {0}.", StringUtils.MaskServiceKey(environmentKey)));
                }
                // OboeInit.ServiceKey and HostnameAlias are read only after this call, so the
                // config-file key logged and compared below reflects settings reset against this
                // Scope.
                OboeInit.ResetSettings(Scope, "");
                if (string.IsNullOrEmpty(OboeInit.ServiceKey))
                {
                    Log("[agent.config]: No service key found.");
                }
                else
                {
                    Log(string.Format("[agent.config]: Found service key {0}.", StringUtils.MaskServiceKey(OboeInit.ServiceKey)));
                }
                // This comparison is case-sensitive and ordinal. An environment key that differs
                // from the config key only in case is reported as different and then takes
                // precedence.
                if (!string.IsNullOrEmpty(environmentKey) && !environmentKey.Equals(OboeInit.ServiceKey))
                {
                    Log(string.Format("Service key {0} specified by VALVAVIO_SERVICE_KEY is different than service key {1} in agent.config configuration file.",
                         StringUtils.MaskServiceKey(environmentKey),
                         StringUtils.MaskServiceKey(OboeInit.ServiceKey)));
                }
                // Key precedence is command line, then VALVAVIO_SERVICE_KEY, then agent.config.
                // When the environment key equals the config key, the config branch is taken,
                // which yields the same value. If all three are empty, commandKey ends up as the
                // config value, possibly empty, and Diagnostic is still called with it.
                if (string.IsNullOrEmpty(commandKey))
                {
                    // command key not provided: command line takes the first priority
                    if (!string.IsNullOrEmpty(environmentKey) && !environmentKey.Equals(OboeInit.ServiceKey))
                    {
                        // VALVAVIO_SERVICE_KEY environment variable takes the second priority
                        Log(string.Format("No service key provided. Use service key {0} specified by VALVAVIO_SERVICE_KEY environment variable.",
                              StringUtils.MaskServiceKey(environmentKey)));
                        commandKey = environmentKey;
                    }
                    else
                    {
                        // configuration file has the lowest priority
                        Log(string.Format("No service key provided. Use service key {0} specified in the agent.config configuration file.",
                              StringUtils.MaskServiceKey(OboeInit.ServiceKey)));
                        commandKey = OboeInit.ServiceKey;
                    }
                }
                else
                {
                    // use the service key in the command line with higher priority
                    Log(string.Format("Use service key {0} specified in command line.",
                        StringUtils.MaskServiceKey(commandKey)));

                    // update VALVAVIO_SERVICE_KEY environment to commandKey
                    if (!string.IsNullOrEmpty(commandKey))
                    {
                        try
                        {
                            Log(string.Format("Temporarily set VALVAVIO_SERVICE_KEY environment variable to {0} for the current process.",
                                                StringUtils.MaskServiceKey(commandKey)));
                            // The command-line key is copied into the process-level environment
                            // variable, so anything in this process that reads
                            // VALVAVIO_SERVICE_KEY sees the same key passed to Diagnostic. Process
                            // scope leaves the user and machine variables untouched.
                            Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", commandKey, EnvironmentVariableTarget.Process);
                            // The value is read back because a failed set is only logged here and
                            // does not stop the diagnostic.
                            if (!commandKey.Equals(Environment.GetEnvironmentVariable("VALVAVIO_SERVICE_KEY", EnvironmentVariableTarget.Process)))
                            {
                                Log("Unable to set VALVAVIO_SERVICE_KEY environment variable for the current process.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(string.Format("Caught exception {0}. Unable to set VALVAVIO_SERVICE_KEY environment variable to {1} at process level.",
                                ex.Message,
                                StringUtils.MaskServiceKey(commandKey)));
                        }
                    }
                }

                // work-around - must invoke 
                // oboe.Diagnostic before calling Init or GetReady.
                string[] arrReason = new string[0];

                Log(string.Format("oboe.managed.Oboe.Diagnostic invoked with (service-key={0}) and (layer={1})",
                    StringUtils.MaskServiceKey(commandKey),
                    _init.Layer));
                // Verbose mode forces tracing level 6 and enables full gRPC debug tracing. Both
                // environment variables are set at process scope before Diagnostic is invoked.
                int tracingLevel = TracingScope.TracingLevel;
                if (_init.Verbose) {
                    tracingLevel = 6;
                    Environment.SetEnvironmentVariable("GRPC_VERBOSITY", "DEBUG", EnvironmentVariableTarget.Process);
                    Environment.SetEnvironmentVariable("GRPC_TRACE",     "all",   EnvironmentVariableTarget.Process);
                }
                // arrReason is passed as an empty array, and nothing written to it is read
                // afterwards.
                bool ret = AbstractOboeManaged.Instance.Diagnostic(
                    commandKey,
                    OboeInit.HostnameAlias,
                    tracingLevel,
                    Scope.BaseLogFilePath,
                    _init.Layer,
                    arrReason);
                Log(string.Format("oboe.managed.Oboe.Diagnostic returned {0}.", ret));

                // after diagnostic basic connectivity diagnosis using IsReady
                Log(string.Format("oboe.managed.Oboe.IsReady invoked with (timeout={0})", timeout));
                // status stays kOboeServerResponse_Unknown if any step above throws, because the
                // catch only prints the message.
                status = AbstractOboeManaged.Instance.IsReady(timeout, ref warning);
                Log(string.Format("oboe.managed.Oboe.IsReady returned {0}.", status));
            }
            catch (Exception ex)
            {
                // Exceptions go straight to the console rather than through Log, so they are shown
                // even when no log file is configured.
                Console.WriteLine("Caught exception: {0}.", ex.Message);
            }


            return status;
        }

        /// <summary>
        /// Retrieve the server warning message.
        /// </summary>
        /// <returns>whether the server warning message exists</returns>
        public bool GetServerWarning(ref string message)
        {
            // message is cleared first, so callers get an empty string when no warning exists or
            // when the call throws.
            message = string.Empty;
            bool ret = false;
            try
            {               
                ret = AbstractOboeManaged.Instance.GetServerWarning(ref message);
                if (ret)
                {
                    Log(string.Format("oboe.managed.Oboe.GetServerWarning returned warning: {0}.", message));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Caught exception: {0}.", ex.Message);
            }
            return ret;
        }

        public TracingScope Scope
        {
            get
            {
                // _scope is static and already initialized at its declaration, so every Diagnostic
                // shares one TracingScope. The null check only creates a new one if the field has
                // been cleared.
                if (_scope == null)
                {
                    _scope = new TracingScope("ValvaVio.Agent.Diagnostic", 10000);
                }
                return _scope;
            }
        }
        private static TracingScope _scope = new TracingScope("ValvaVio.Agent.Diagnostic", 10000);

        #region Tracing help functions.
        protected static string GetDateTime()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
        protected void Log(string message)
        {
            // With no LogFile set, Log is silent everywhere, including the console. Only the
            // exception paths in Connect and GetServerWarning still print.
            if (string.IsNullOrEmpty(_init.LogFile))
            {
                return;
            }
            try
            {
                Console.WriteLine(message);
                // The file is opened in append mode and closed for every message. Earlier runs are
                // kept, and each line is on disk before the next agent call.
                using (StreamWriter writer =
                            new StreamWriter(_init.LogFile, true))
                {
                    // Each line has the form "2024-01-31 09:15:02.123: diagnostic: message".
                    writer.WriteLine(string.Format("{0}: {1}: {2}",
                        GetDateTime(), MODULE_NAME, message));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Caught exception: {0}.", ex.Message);
            }

        }
        #endregion
    }

    /// <summary>
    /// Every string defaults to empty rather than null. The checks on ServiceKey and LogFile treat
    /// an unset value and an explicitly empty one the same.
    /// </summary>
    public class OboeInitParams
    {
        private string _serviceKey = string.Empty;
        private string _layer = string.Empty;
        private string _logFile = string.Empty;
        private bool _verbose = false;
        public string ServiceKey
        {
            get { return _serviceKey; }
            set { _serviceKey = value; }
        }
        public string Layer
        {
            get { return _layer; }
            set { _layer = value; }
        }
        public string LogFile
        {
            get { return _logFile; }
            set { _logFile = value; }
        }
        public bool Verbose
        {
            get { return _verbose; }
            set { _verbose = value; }
        }
    } 
}
