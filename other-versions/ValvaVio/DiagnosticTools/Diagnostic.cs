/*
 * Runs a connectivity check. Connect gathers the service key from three sources: the command-line
 * value in OboeInitParams, the VALVAVIO_SERVICE_KEY process variable and the settings reloaded
 * through OboeInit.ResetSettings. It logs each through StringUtils.MaskServiceKey, picks one, then
 * calls AbstractOboeManaged.Instance.Diagnostic followed by IsReady. All progress goes through
 * Log, which writes to the console and appends to the log file, and does nothing when no log file
 * is configured. Instances are built through the nested DiagnosticFactory, since the constructor
 * is protected. All instances share one static TracingScope, whose base log path is handed to the
 * Diagnostic call. Dispose calls Shutdown on the same managed instance, so it belongs after
 * Connect and any GetServerWarning calls.
 */
using System;
using System.IO;
using ValvaVio.Instrumentation;
using ValvaVio.Utils;
using ValvaVio.Instrumentation.Internal;
namespace ValvaVio.DiagnosticTools
{
    /// <summary>
    /// Diagnostic tool that picks a service key from the command line, the VALVAVIO_SERVICE_KEY
    /// variable or agent.config, logs each source masked, then opens a test connection.
    /// </summary>
    public class Diagnostic : IDiagnostic
    {
        #region Public Members

        /// <summary>
        /// If anything throws before IsReady finishes, the exception message is printed to the
        /// console rather than rethrown, and default(ValvaVioServerResponse) is returned. warning
        /// is passed through to IsReady unchanged.
        /// </summary>
        public ValvaVioServerResponse Connect(int timeout, ref string warning)
        {
            ValvaVioServerResponse ret = default(ValvaVioServerResponse);

            try
            {

                // The command-line key has top priority; an empty value here is treated as no key
                // given.
                string serviceKey = _init.ServiceKey;
                if (string.IsNullOrEmpty(serviceKey))
                {
                    Log("[command]: No service key provided.");
                }
                else
                {
                    Log("[command]: Service key " + StringUtils.MaskServiceKey(serviceKey) + " specified in command line.");
                }

                // Only the process-level variable is read, so a value that an earlier Connect call
                // wrote for this process is seen here too.
                string serviceKeyEnv = System.Environment.GetEnvironmentVariable("VALVAVIO_SERVICE_KEY", EnvironmentVariableTarget.Process);
                if (string.IsNullOrEmpty(serviceKeyEnv))
                {
                    Log("[environment]: VALVAVIO_SERVICE_KEY is not set.");
                }
                else
                {
                    Log("[environment]: VALVAVIO_SERVICE_KEY = " + StringUtils.MaskServiceKey(serviceKeyEnv) + ".");
                }

                // read the agent.config file and env variables again 
                OboeInit.ResetSettings(Scope, string.Empty);

                if (string.IsNullOrEmpty(OboeInit.ServiceKey))
                {
                    Log("[agent.config]: No service key found.");
                }
                else
                {
                    Log("[agent.config]: Found service key " + StringUtils.MaskServiceKey(OboeInit.ServiceKey) + ".");
                }

                // The mismatch is reported only when the environment variable is set; an empty
                // environment value is never compared with the agent.config key.
                if (!string.IsNullOrEmpty(serviceKeyEnv) && !serviceKeyEnv.Equals(OboeInit.ServiceKey))
                {
                    Log("Service key " + StringUtils.MaskServiceKey(serviceKeyEnv) + " specified by VALVAVIO_SERVICE_KEY is different than service key " + StringUtils.MaskServiceKey(OboeInit.ServiceKey) + " in agent.config configuration file.");
                }

                // Key choice without a command-line key works like this: environment "A" with
                // config "B" picks A. Environment "A" with config "A", or an empty environment
                // value, falls back to the config key, which may itself be empty and is still
                // passed on.
                if (string.IsNullOrEmpty(serviceKey))
                {
                    if (!string.IsNullOrEmpty(serviceKeyEnv) && !serviceKeyEnv.Equals(OboeInit.ServiceKey))
                    {
                        Log("No service key provided. Use service key " + StringUtils.MaskServiceKey(serviceKeyEnv) + " specified by VALVAVIO_SERVICE_KEY environment variable.");
                        serviceKey = serviceKeyEnv;
                    }
                    else
                    {
                        Log("No service key provided. Use service key " + StringUtils.MaskServiceKey(OboeInit.ServiceKey) + " specified in the agent.config configuration file.");
                        serviceKey = OboeInit.ServiceKey;
                    }
                }
                else
                {
                    Log("Use service key " + StringUtils.MaskServiceKey(serviceKey) + " specified in command line.");
                    if (!string.IsNullOrEmpty(serviceKey))
                    {
                        try
                        {
                            Log("Temporarily set VALVAVIO_SERVICE_KEY environment variable to " + StringUtils.MaskServiceKey(serviceKey) + " for the current process.");
                            // Sets the variable for this process only, so code that reads
                            // VALVAVIO_SERVICE_KEY sees the command-line key. The read-back
                            // afterwards confirms the write took effect.
                            System.Environment.SetEnvironmentVariable("VALVAVIO_SERVICE_KEY", serviceKey, EnvironmentVariableTarget.Process);
                            if (!serviceKey.Equals(System.Environment.GetEnvironmentVariable("VALVAVIO_SERVICE_KEY", EnvironmentVariableTarget.Process)))
                            {
                                Log("Unable to set VALVAVIO_SERVICE_KEY environment variable for the current process.");
                            }
                        }
                        catch(Exception e)
                        {
                            Log("Caught exception " + e.Message + ". Unable to set VALVAVIO_SERVICE_KEY environment variable to " + StringUtils.MaskServiceKey(serviceKey) + " at process level.");
                        }
                    }
                }

                // Nothing is filtered: an empty array is passed to Diagnostic.
                string[] filteredNames = new string[0];
                Log("oboe.managed.Oboe.Diagnostic invoked with (service-key=" + StringUtils.MaskServiceKey(serviceKey) + ") and (layer=" + _init.Layer + ")");
                int level = TracingScope.TracingLevel; // resue the debug level specified in oboeTest.config file or VALVAVIO_DEBUG_LEVEL environment variable.
                if ( _init.Verbose ) // if console logging is turned on, increase the debug level.
                {
                    level = 6; // set it to 6, gRPC code is in the verbose area.
                    // These gRPC variables are written before the Diagnostic call below, so they
                    // are already in the process environment when it runs; they stay set
                    // afterwards.
                    System.Environment.SetEnvironmentVariable("GRPC_VERBOSITY", "DEBUG", EnvironmentVariableTarget.Process);
                    System.Environment.SetEnvironmentVariable("GRPC_TRACE", "all", EnvironmentVariableTarget.Process);
                }

                // The chosen key, the hostname alias from the reloaded settings, the level and the
                // shared scope's log path all feed this call. Its bool result is only logged, so
                // IsReady still runs when it returns false.
                bool status = AbstractOboeManaged.Instance.Diagnostic(serviceKey, OboeInit.HostnameAlias,
                    level, Scope.BaseLogFilePath, _init.Layer, filteredNames);
                Log("oboe.managed.Oboe.Diagnostic returned " + status + ".");

                Log("oboe.managed.Oboe.IsReady invoked with (timeout=" + timeout + ")");
                // The caller's timeout goes through unchanged, and the response returned here is
                // what Connect returns.
                ret = AbstractOboeManaged.Instance.IsReady(timeout, ref warning);
                Log("oboe.managed.Oboe.IsReady returned " + ret + ".");
            }
            catch(Exception e)
            {
                Console.WriteLine("Caught exception: {0}.", e.Message);
            }

            return ret;
        }

        /// <summary>
        /// message is cleared first, so it is empty if the call throws; a warning is logged only
        /// when the call returns true.
        /// </summary>
        public bool GetServerWarning(ref string message)
        {
            message = string.Empty;
            bool ret = false;

            try
            {
                ret = AbstractOboeManaged.Instance.GetServerWarning(ref message);
                if (ret)
                {
                    Log("oboe.managed.Oboe.GetServerWarning returned warning: " + message + ".");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception: {0}.", e.Message);
            }
            return ret;
        }

        #endregion

        #region Implement IDiagnostic interface
        // since we are the only user of the static tracing scope, we didn't need to worry about multithreading.
        public TracingScope Scope
        {
            get
            {
                // If the static field is null, the scope is rebuilt with the same name and 10000
                // argument. The result is shared by every instance because _scope is static.
                if (_scope == null)
                {
                    _scope = new TracingScope("ValvaVio.Agent.Diagnostic", 10000);
                }
                return _scope;
            }
        }
        #endregion

        #region Dispose pattern in C#.

        /// <summary>
        /// Shutdown goes to AbstractOboeManaged.Instance, the same object Connect used, and its
        /// result is only logged. Log still works afterwards because it writes to the console and
        /// file directly.
        /// </summary>
        public void Dispose()
        {
            // ask OBOE to close file handle
            bool status = AbstractOboeManaged.Instance.Shutdown();
            Log("oboe.managed.Oboe.Shutdown status: " + status);
        }

        #endregion

        #region Static helper functions
        protected static string GetDateTime()
        {
            // Local time to the millisecond, used as the prefix of each line in the log file.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
        #endregion
        #region Private helpers

        /// <summary>
        /// Nothing is printed at all, not even to the console, when LogFile is null or empty.
        /// Connect's progress is therefore visible only when a log file is set.
        /// </summary>
        protected void Log(string message)
        {
            if (string.IsNullOrEmpty(_init.LogFile))
            {
                return;
            }

            try
            {
                // tee to file and screen
                Console.WriteLine(message);
                // The file is opened in append mode and closed for each message, so lines from
                // earlier runs are kept and each line is flushed before the next. A failure here
                // is printed after the console copy has already been written.
                using (StreamWriter writer = new StreamWriter(_init.LogFile, true))
                {
                    writer.WriteLine(GetDateTime() + ": " + MODULE_NAME + ": " + message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Caught exception: {0}.", e.Message);
            }
        }

        #endregion

        #region Diagnostic Factory
        /// <summary>
        /// Code outside Diagnostic and its subclasses can only create instances through this
        /// factory, because the constructor is protected.
        /// </summary>
        public class DiagnosticFactory
        {
            public static IDiagnostic CreateDiagnostic(OboeInitParams init)
            {
                return new Diagnostic(init);
            }
        }
        #endregion

        #region Private members
        protected Diagnostic(OboeInitParams init)
        {
            // init is kept by reference, so changes made to it after construction are seen by
            // later Connect and Log calls.
            _init = init;
        }

        private const string MODULE_NAME = "diagnostic";

        // by default static, not threadsafe
        private static TracingScope _scope = new TracingScope("ValvaVio.Agent.Diagnostic", 10000);

        private OboeInitParams _init = null;
        #endregion

    }
}
