/*
 * Runs a command-line connectivity check for an instrumentation agent and reports the outcome as a
 * process exit code. Main first resolves the home directory and log path and refreshes PATH on
 * Windows. It then parses and validates the optional command-line flags and, on Windows, logs
 * profiler-related environment entries stored in the registry for the W3SVC and WAS services.
 * Finally it builds an IDiagnostic from the parsed values, calls Connect with the timeout, and
 * maps the collector response to a message and an exit code. Every step writes through Log, which
 * appends to the file chosen by LogFilePath, so the home directory must be resolved before the log
 * path is fixed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ValvaVio.Instrumentation;
using ValvaVio.Utils;
using Microsoft.Win32;
using ValteMex.Apm.DiagnosticTools;
using static ValteMex.Apm.DiagnosticTools.Diagnostic;

namespace dotnet_diagnostic_tool
{
    /// <summary>
    /// All members are static and share three fields: the resolved log path, the verbose flag and
    /// the home directory. Main sets them in order, and later helpers read them.
    /// </summary>
    class Program
    {
        // exit codes
        const Int32 ERROR_SUCCESS                   = 0;
        /// <summary>
        /// Main returns 101 for any failure that has no more specific code, including an unexpected
        /// exception and a null diagnostic object.
        /// </summary>
        const Int32 ERROR_FAIL                      = 101;       // Generic Error
        /// <summary>
        /// Returned when the service key splits into a token or service name that breaks the length
        /// or character rules checked in Main.
        /// </summary>
        const Int32 ERROR_INVALID_FORMAT_ARGUMENT   = 102;
        /// <summary>
        /// Returned when a flag is unknown or lacks its value, or when arguments are given but none
        /// of them is a recognized flag.
        /// </summary>
        const Int32 ERROR_INVALID_ARGUMENTS         = 103;
        /// <summary>
        /// Codes 104 to 107 come only from ServerResponse2ExitCode, each matching one failed
        /// collector response.
        /// </summary>
        const Int32 ERROR_INVALID_SERVICE_KEY       = 104;
        const Int32 ERROR_FAIL_TO_CONNECT           = 105;
        const Int32 ERROR_TRY_LATER                 = 106;
        const Int32 ERROR_LIMIT_EXCEEDED            = 107;
        /// <summary>
        /// Returned when /apmcollector is given but IsValidCollectorEndpoint rejects its value.
        /// </summary>
        const Int32 ERROR_INVALID_APM_COLLECTOR     = 108;

        // For reducing string expression
        const string YES                            = "YES";
        /// <summary>
        /// YES and NO serve both as the text put into FMT_CONNECTION and as the keyword that
        /// WriteLineColored picks out and colors.
        /// </summary>
        const string NO                             = "NO";

        // command line arguments
        const string DEFAULT_DIAGNOSTIC_LAYER       = "dotnet-clr-diagnostic";

        /// <summary>
        /// Resolved lazily on first read, so whichever comes first, a Log call or an explicit set,
        /// fixes the file used from then on.
        /// </summary>
        static string LogFilePath
        {
            get
            {
                // An empty backing field means no path has been chosen yet; once it holds a value
                // the getter returns it unchanged.
                if (string.IsNullOrEmpty(_logFilePath))
                {
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                    {
                        // On Linux the log goes to a fixed folder under /var/tmp, and the folder
                        // is created first so that the StreamWriter in Log can open the file.
                        string linuxTempDir = Path.Combine("/", "var", "tmp", Constants.LINUX_LOG_DIR);
                        // CreateDirectory does nothing when the folder already exists, so calling
                        // it on every first resolution is harmless.
                        Directory.CreateDirectory(linuxTempDir);
                        _logFilePath = Path.Combine(linuxTempDir, LOG_FILE_NAME);
                    }
                    else
                    {
                        // On other platforms the default is the folder holding the entry assembly;
                        // Main may later replace this with the home directory on Windows.
                        _logFilePath = Path.Combine(GetExecutingDirectoryName(), LOG_FILE_NAME);
                    }
                }
                return _logFilePath;
            }

            // Main uses this setter to move the log on Windows once the home directory is known;
            // any line logged before that point stays in the default file.
            set { _logFilePath = value; }
        }
        /// <summary>
        /// Starts empty so the getter knows the path has not been resolved yet.
        /// </summary>
        private static string _logFilePath = string.Empty;

        /// <summary>
        /// Set only by the /verbose flag and passed unchanged into the diagnostic init parameters.
        /// </summary>
        static bool _isVerboseEnabled = false;
        /// <summary>
        /// Holds the home directory value found at startup; CheckRegistryEntry compares each IIS
        /// home entry against it.
        /// </summary>
        static string _homeDirectory = string.Empty;

        const string LOG_FILE_NAME = "dotnet_diagnostic_tool.core.log";

        /// <summary>
        /// Connection timeout used when /timeout is absent, passed as is to IDiagnostic.Connect.
        /// </summary>
        const Int32 DEFAULT_CONNECTION_TIMEOUT = 8000;

        /// <summary>
        /// These texts describe each collector response when Connect returns no warning of its own;
        /// GetServerResponseMessage picks among them.
        /// </summary>
        const string MSG_CONNECTION_SUCCEEDED = "succeeded";
        const string MSG_CONNECTION_FAILED_WITH_UNKNOWN = "unknown error";
        const string MSG_CONNECTION_FAILED_WITH_TRY_LATER = "try again later";
        const string MSG_CONNECTION_FAILED_WITH_INVALID_KEY = "invalid key";
        const string MSG_CONNECTION_FAILED_WITH_LIMIT_ERROR = "limit exceeded";
        const string MSG_CONNECTION_FAILED_WITH_CONNECT_ERROR = "connection error";

        // Formats
        const string FMT_CONNECTION = "Has connection succeeded? {0}";
        /// <summary>
        /// Each FMT_ constant is a string.Format template; the {0} and later slots are filled by
        /// Main or by the registry checks.
        /// </summary>
        const string FMT_CONNECTION_FAILED = "Connection has failed because of {0}";
        const string FMT_PROGRAM_EXIT_WITH_ERROR = "Diagnostic tool has exited with error code: {0}";
        const string FMT_PROGRAM_EXIT_WITH_INVALID_CLI = "Invalid arguments. Diagnostic tool has exited with error code: {0}";
        const string FMT_PROGRAM_EXIT_WITH_SUCCESS = "Diagnostic tool has exited with success code: {0}";
        const string FMT_USING_SERVICE_KEY = "Using service key: {0}";
        const string FMT_USING_LAYER = "Using layer: {0}";
        const string FMT_USING_APM_COLLECTOR = "Using apm collector: {0}";
        /// <summary>
        /// Slots are the name of the checked part, its value (the service key is masked first) and
        /// the reason it was rejected.
        /// </summary>
        const string FMT_INVALID_FORMAT_SERVICE_KEY = "Invalid format for {0} with value {1}. Reason: {2}";
        const string FMT_REG_IIS_INVALID_PROFILER_GUID = "IIS registry entry contains invalid profiler guid {0}.";
        /// <summary>
        /// Used when a home path in an IIS service environment differs from the machine value
        /// resolved at startup.
        /// </summary>
        const string FMT_REG_IIS_INVALID_HOME_ENV = "IIS registry entry contains invalid home path {0}.";

        /// <summary>
        /// Returns the process exit code. The outer try turns any unhandled exception into
        /// ERROR_FAIL after logging its message and stack.
        /// </summary>
        static Int32 Main(string[] args)
        {
            try
            {
                // Home directory and log path setup has its own try, so a failure here is logged
                // and startup continues with whatever values were already set.
                try
                {
                    // Reads the machine-level variable first; only when that is empty on Windows
                    // does the code fall back to reading the registry directly.
                    string homeEnv = Environment.GetEnvironmentVariable(InstallerConstants.HOME_ENVIRONMENT_VARIABLE, EnvironmentVariableTarget.Machine);
                    // The machine value can be empty when the variable was written to the registry
                    // after the process environment was built, so the registry is the fallback.
                    if (string.IsNullOrEmpty(homeEnv) && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        try
                        {
                            string subKeyName = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment\";
                            // DoNotExpandEnvironmentNames returns the raw stored text, so any
                            // %NAME% references inside the value are kept as written.
                            homeEnv = (string)Registry.LocalMachine
                                .OpenSubKey(subKeyName)
                                .GetValue(InstallerConstants.HOME_ENVIRONMENT_VARIABLE, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                            // The found value is copied into the process environment so that later
                            // code reading the variable in this process sees it.
                            if (!string.IsNullOrEmpty(homeEnv))
                            {
                                // in-process
                                Environment.SetEnvironmentVariable(InstallerConstants.HOME_ENVIRONMENT_VARIABLE, homeEnv, EnvironmentVariableTarget.Process);
                            }
                        }
                        catch (Exception e)
                        {
                            // Logging here happens before the log path can be moved to the home
                            // directory, so this line goes to the default log file.
                            Log(string.Format("Exception with updating {0} from registry; {1}", InstallerConstants.HOME_ENVIRONMENT_VARIABLE, e.Message));
                        }
                    }

                    // keep HOME directory to be referred
                    _homeDirectory = homeEnv;

                    // Only Windows moves the log into the home directory; on Linux the fixed
                    // /var/tmp location from the getter is kept.
                    if (!string.IsNullOrEmpty(_homeDirectory) && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        // Setting the path here decides where every later Log call writes for the
                        // rest of the run.
                        LogFilePath = Path.Combine(_homeDirectory, LOG_FILE_NAME);
                    }
                } catch (Exception exp)
                {
                    Log(string.Format("Main Exception Thrown; {0}", exp.Message));
                }

                // On Windows the process PATH is extended with the machine PATH stored in the
                // registry, so tools installed after this process's environment was built can be
                // found by name.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    try
                    {
                        // we need to refresh the PATH after we have installed the .Net SDK so that we can run "dotnet" command
                        // equivalent to https://stackoverflow.com/a/52426639
                        string subKeyName = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment\";
                        // As with the home variable, the raw unexpanded registry text is read.
                        string machinePath = (string)Registry.LocalMachine
                            .OpenSubKey(subKeyName)
                            .GetValue("PATH", "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                        // The current process PATH is kept first and the machine PATH follows it,
                        // so entries already present win when a name is found in both.
                        var processPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);

                        // in-process
                        Environment.SetEnvironmentVariable("PATH", processPath + ";" + machinePath + ";", EnvironmentVariableTarget.Process);
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("Exception with updating PATH from registry; {0}", e.Message));
                    }
                }

                // The start banner uses UTC time, while the timestamps that Log writes come from
                // local time through GetDateTime.
                Console.WriteLine("[" + DateTime.UtcNow.ToLongTimeString() + "] Diagnostic started");
                Log("[" + DateTime.UtcNow.ToLongTimeString() + "] Diagnostic started");

                // parsed variables from command line arguments
                string argServiceKey = String.Empty;
                string argApmCollector = String.Empty;
                string argLayer = DEFAULT_DIAGNOSTIC_LAYER;
                Int32 argTimeout = DEFAULT_CONNECTION_TIMEOUT;


                // With no arguments, all parsing and validation is skipped and the defaults go
                // straight to the diagnostic, which then takes the key from its own configuration.
                if (args.Length == 0)
                {
                    Log("No service key was provided. Using the service key from configuration.");
                }
                else
                {
                    // A help flag is recognized only when it is the sole argument; next to other
                    // flags it counts as an unknown token.
                    if (args.Length == 1 )
                    {
                        if (args[0] == "/?" || args[0].ToLower() == "/h" || args[0].ToLower() == "/help")
                        {
                            Usage();
                            return ERROR_SUCCESS;
                        }
                    }

                    // GetCommandLineArgs includes the program path at index 0, so the loop below
                    // starts at 1 and covers the same tokens as args.
                    string[] commandLineArgs = Environment.GetCommandLineArgs();
                    // invalidArgsFound stops parsing at the first bad token; validArgsFound
                    // ensures that at least one flag was recognized.
                    bool invalidArgsFound = false;
                    bool validArgsFound = false;

                    // parse available arguments
                    for (int i = 1; i < commandLineArgs.Length; i++ )
                    {
                        // Flags are matched case-insensitively through ToLower. Each value-taking
                        // flag reads the next token and advances i past it; for example
                        // "/servicekey K /verbose" sets the key from K and then sees /verbose.
                        if (commandLineArgs[i].ToLower() == "/servicekey")
                        {
                            // When the flag is the last token there is no value to read, so
                            // parsing ends as invalid.
                            if (i + 1 < commandLineArgs.Length)
                            {
                                // The next token is taken as the value even if it looks like
                                // another flag; for "/servicekey /verbose" the key becomes
                                // "/verbose" and the key checks below reject it.
                                argServiceKey = commandLineArgs[i+1];
                                validArgsFound = true;
                                // Skips the consumed value so the loop does not try to read it as
                                // a flag.
                                i = i + 1;
                            }
                            else
                            {
                                // "/servicekey" present without parameter
                                invalidArgsFound = true;
                                break;
                            }

                        }
                        else if (commandLineArgs[i].ToLower() == "/apmcollector")
                        {
                            if (i + 1 < commandLineArgs.Length)
                            {
                                // The collector value is only stored here; its host and port are
                                // checked after parsing ends.
                                argApmCollector = commandLineArgs[i + 1];
                                validArgsFound = true;
                                i = i + 1;
                            }
                            else
                            {
                                // "/apmcollector" present without parameter
                                invalidArgsFound = true;
                                break;
                            }
                        }
                        else if (commandLineArgs[i].ToLower() == "/initlayer")
                        {
                            if (i + 1 < commandLineArgs.Length)
                            {
                                // Replaces the default layer name sent to the diagnostic.
                                argLayer = commandLineArgs[i + 1];
                                validArgsFound = true;
                                i = i + 1;
                            }
                            else
                            {
                                // flag present without parameter
                                invalidArgsFound = true;
                                break;
                            }
                        }
                        else if (commandLineArgs[i].ToLower() == "/timeout")
                        {
                            if (i + 1 < commandLineArgs.Length)
                            {
                                // The timeout must parse as Int32 and be above zero: "5000" sets
                                // 5000 ms, while "0", "-1" or "abc" end parsing as invalid.
                                Int32 timeout = DEFAULT_CONNECTION_TIMEOUT;
                                if (!Int32.TryParse(commandLineArgs[i + 1], out timeout) || timeout <= 0)
                                {
                                    // invalid for a number or a number should be positive
                                    invalidArgsFound = true;
                                    break;
                                }
                                else
                                {
                                    argTimeout = timeout;
                                }
                                validArgsFound = true;
                                i = i + 1;
                            }
                            else
                            {
                                // flag present without parameter
                                invalidArgsFound = true;
                                break;
                            }
                        }
                        else if (commandLineArgs[i].ToLower() == "/verbose")
                        {
                            // The only flag that takes no value, so i is not advanced here.
                            _isVerboseEnabled = true;
                            validArgsFound = true;
                        }
                        else
                        {
                            // no matching argument
                            invalidArgsFound = true;
                            // Any token that is not a known flag, such as a stray value, makes the
                            // whole command line invalid.
                            break;
                        }

                    }


                    // Either condition prints usage and returns 103 before any value checks run.
                    if (invalidArgsFound || !validArgsFound)
                    {
                        Usage();
                        Error(string.Format(FMT_PROGRAM_EXIT_WITH_INVALID_CLI, ERROR_INVALID_ARGUMENTS));
                        return ERROR_INVALID_ARGUMENTS;
                    }

                    // valid arguments but values are no expected or missing

                    if (!string.IsNullOrEmpty(argServiceKey))
                    {

                        // service key validation
                        // version:apitoken:servicename(service name only)
                        // API token is 64 hex digits.
                        // Service namespace is up to 255 chars and is restricted to letters, digits, '_', '.', '~', and '-'.
                        // Service name and namespace are separated by a colon.

                        if (!argServiceKey.Contains(":"))
                        {
                            string errorReason = string.Format("Unable to find '{0}' separation character. Service Key should be in the format <API Token>:<Service Name>", ":");
                            Error(string.Format(FMT_INVALID_FORMAT_SERVICE_KEY, "Service Key", StringUtils.MaskServiceKey(argServiceKey), errorReason));
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_FORMAT_ARGUMENT));
                            return ERROR_INVALID_FORMAT_ARGUMENT;
                        }

                        // The API token is everything before the first colon; everything after it
                        // is the service name, which may itself contain more colons.
                        string apiToken = argServiceKey.Substring(0, argServiceKey.IndexOf(':'));

                        // A key starting with ":" gives an empty token and is rejected before the
                        // length check.
                        if (apiToken.Length == 0)
                        {
                            Error("API Token is empty. Service Key should be in format <API Token>:<Service Name>");
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_FORMAT_ARGUMENT));
                            return ERROR_INVALID_FORMAT_ARGUMENT;
                        }

                        // Only tokens of exactly 64 or 71 characters pass; for example a
                        // 64-character token followed by ":my-svc" continues with service name
                        // "my-svc".
                        if (apiToken.Length != 64 && apiToken.Length != 71)
                        {
                            string errorReason = "Service Key should be in format <API Token>:<Service Name> and the API Token should be " + 64 + " or " + 71 + " characters";
                            Error(string.Format(FMT_INVALID_FORMAT_SERVICE_KEY, "API Token", apiToken, errorReason));
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_FORMAT_ARGUMENT));
                            return ERROR_INVALID_FORMAT_ARGUMENT;
                        }

                        // Taking the text after the first colon means "T:a:b" yields service name
                        // "a:b", which the character rule below allows because ':' is permitted.
                        string serviceName = argServiceKey.Substring(argServiceKey.IndexOf(':') + 1);

                        // A key ending in ":" has an empty service name and is rejected.
                        if (serviceName.Length == 0)
                        {
                            Error("Service Name is empty. Service Key should be in format <API Token>:<Service Name>");
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_FORMAT_ARGUMENT));
                            return ERROR_INVALID_FORMAT_ARGUMENT;
                        }

                        // The limit is inclusive: a 255-character name passes and 256 fails.
                        if (serviceName.Length > 255)
                        {
                            Error("Service Name should be less than " + 255 + " characters");
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_FORMAT_ARGUMENT));
                            return ERROR_INVALID_FORMAT_ARGUMENT;
                        }

                        // check for restricted characters in ServiceKey
                        string serviceNameChars = @"[^a-zA-Z0-9\.:\-_]{1}";
                        // The pattern matches any single character outside letters, digits, '.',
                        // ':', '-' and '_'; one such character anywhere rejects the name.
                        if (Regex.IsMatch(serviceName, serviceNameChars))
                        {
                            // Each bad character is listed once: for "my svc!" the text gains "'
                            // ',", then "'!',", and trimming the final comma ends it with "'
                            // ','!'".
                            Regex searchChar = new Regex(serviceNameChars);
                            string invalidChars = "Service Name should only contain alphanumeric characters, '.', ':', '_' and '-', but found characters ";

                            foreach (Match m in searchChar.Matches(serviceName))
                            {
                                // The Contains check on the quoted form skips characters already
                                // listed, so "a b c" reports ' ' only once.
                                if (!invalidChars.Contains("'" + m.Value + "',"))
                                {
                                    invalidChars += "'" + m.Value + "',";
                                }
                            }

                            // remove the last extra comma
                            invalidChars = invalidChars.TrimEnd(',');

                            Error(string.Format(FMT_INVALID_FORMAT_SERVICE_KEY, "Service Name", serviceName, invalidChars));
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_FORMAT_ARGUMENT));
                            return ERROR_INVALID_FORMAT_ARGUMENT;
                        }

                        // The key is masked both on screen and in the log, so the full token is
                        // not written out here.
                        string debugMsgServiceKey = string.Format(FMT_USING_SERVICE_KEY, StringUtils.MaskServiceKey(argServiceKey));

                        // The masked key is passed as the keyword, so it alone is shown in green.
                        WriteLineColored(debugMsgServiceKey, StringUtils.MaskServiceKey(argServiceKey), ConsoleColor.Green);

                        Log(debugMsgServiceKey);
                    }

                    // Because the layer defaults to a non-empty name, this line is printed
                    // whenever arguments were given, unless /initlayer set it to an empty value.
                    if (!string.IsNullOrEmpty(argLayer))
                    {
                        string debugMsgLayer = string.Format(FMT_USING_LAYER, argLayer);
                        Console.WriteLine(debugMsgLayer);

                        Log(debugMsgLayer);
                    }

                    if (!string.IsNullOrEmpty(argApmCollector))
                    {
                        // An invalid endpoint stops the run with its own exit code before any
                        // diagnostic is created.
                        if (!IsValidCollectorEndpoint(argApmCollector))
                        {
                            Error("ApmCollector argument is not valid.");
                            Usage();
                            Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_INVALID_APM_COLLECTOR));
                            return ERROR_INVALID_APM_COLLECTOR;
                        }

                        string debugMsgApmCollector = string.Format(FMT_USING_APM_COLLECTOR, argApmCollector);
                        Console.WriteLine(debugMsgApmCollector);

                        Log(debugMsgApmCollector);
                    }
                }

                // check env variables on Windows
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // The registry checks only log and print errors; they never change the exit
                    // code or the values passed to the diagnostic.
                    CheckRegistryEntries();
                }

                // Diagnostic Object
                using (IDiagnostic iDiag = InitializeDiagnostic(argServiceKey, argApmCollector, argLayer, LogFilePath, _isVerboseEnabled))
                {
                    // The factory may return null; the using statement accepts a null resource and
                    // skips Dispose in that case, so returning here is fine.
                    if (iDiag == null)
                    {
                        Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_FAIL));
                        return ERROR_FAIL;
                    }

                    // Service Connection
                    string warning = string.Empty;
                    // Connect may fill warning with a more specific reason; it is preferred over
                    // the generic text for the response when a failure is reported.
                    CollectorServerResponse response = TestConnectivity(iDiag, ref warning, argTimeout);
                    bool isConnectionSuccessful = (response == CollectorServerResponse.OK);
                    // CheckIfFailed prints and logs the YES or NO line and returns true on
                    // failure.
                    bool connectionFailed = CheckIfFailed(isConnectionSuccessful, FMT_CONNECTION);

                    if (connectionFailed)
                    {
                        if (!string.IsNullOrEmpty(warning))
                        {
                            Error(string.Format(FMT_CONNECTION_FAILED, warning));
                        }
                        else
                        {
                            Error(string.Format(FMT_CONNECTION_FAILED, GetServerResponseMessage(response)));
                        }

                        // The exit code is taken from the response itself, so for example
                        // TRY_AGAIN ends the process with 106.
                        int exitCode = ServerResponse2ExitCode(response);
                        Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, exitCode));
                        return exitCode;
                    }
                    else
                    {
                        // The success path returns 0; the using block disposes the diagnostic on
                        // both this return and the failure return.
                        string exitMsgSuccess = string.Format(FMT_PROGRAM_EXIT_WITH_SUCCESS, ERROR_SUCCESS);
                        Console.WriteLine(exitMsgSuccess);

                        Log(exitMsgSuccess);
                        return ERROR_SUCCESS;
                    }
                }
            }
            catch (Exception mainException)
            {
                // The inner exception message and stack are added to the log only when one exists.
                string innerExceptionMessage = string.Empty;
                if (mainException.InnerException != null)
                {
                    innerExceptionMessage = string.Format("Inner Exception: {0} Stack: {1}", mainException.InnerException.Message, mainException.InnerException.StackTrace);
                }
                Log(string.Format("Main Exception Thrown: {0} Stack: {1} {2}.", mainException.Message, mainException.StackTrace,
                    string.IsNullOrEmpty(innerExceptionMessage) ? string.Empty : innerExceptionMessage));
                Error(string.Format(FMT_PROGRAM_EXIT_WITH_ERROR, ERROR_FAIL));
                // Every exception not caught by an inner handler ends up here and yields the
                // generic failure code.
                return ERROR_FAIL;
            }
        }

        /// <summary>
        /// Prints the usage line followed by an empty line; called on argument and key errors
        /// before the exit message is printed.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("Usage: dotnet_diagnostic_tool [/ServiceKey API-TOKEN:SERVICE] [/Verbose] [/Timeout t] [/ApmCollector collector-endpoint]");
            Console.WriteLine("");
        }

        /// <summary>
        /// Create the IDiagnostic object used for running diagnostics
        /// </summary>
        /// <param name="serviceKey"></param>
        /// <param name="apmCollector"></param>
        /// <param name="layer"></param>
        /// <param name="log"></param>
        /// <param name="verbose"></param>
        static IDiagnostic InitializeDiagnostic(string serviceKey, string apmCollector, string layer, string log, bool verbose)
        {
            // Maps the parsed values one to one onto the init parameters; empty service key and
            // collector are passed through unchanged.
            return DiagnosticFactory.CreateDiagnostic(new OboeInitParams
            {
                ServiceKey = serviceKey,
                ApmCollector = apmCollector,
                Layer = layer,
                LogFile = log,
                Verbose = verbose
            });
        }

        /// <summary>
        /// Checks collector endpoints.
        /// </summary>
        /// <param name="collector"></param>
        /// <returns></returns>
        static bool IsValidCollectorEndpoint(string collector)
        {
            // Without a colon the whole value is treated as the host and no port check runs.
            string host = collector;
            string port = string.Empty;

            // if a port is provided
            if (collector.Contains(":"))
            {
                // Splits at the first colon: a value such as "name:443" gives host "name" and port
                // "443".
                host = collector.Substring(0, collector.IndexOf(':'));
                port = collector.Substring(collector.IndexOf(':') + 1);
            }

            // Check the format and whether or not the host name is recognized as valid.
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                return false;
            }

            // if no port is provided - we dont know the default port of the collector - valid here  
            if (string.IsNullOrEmpty(port))
            {
                return true;
            }

            // check that the port is a number - then the host and port value are valid  
            Int32 portNumber;
            // Non-numeric ports such as "name:abc" are rejected.
            if (!Int32.TryParse(port, out portNumber))
                return false;

            // port should be positive integer within the TCP port range
            return (portNumber > 0 && portNumber <= 65535);
        }

        /// <summary>
        /// Transforms a server response enum to its message
        /// </summary>
        /// <param name="response"></param>
        static string GetServerResponseMessage(CollectorServerResponse response)
        {
            // Any response value not listed falls back to the unknown-error text, the same as
            // UNKNOWN_ERROR.
            switch (response)
            {
                case CollectorServerResponse.OK:
                    return MSG_CONNECTION_SUCCEEDED;
                case CollectorServerResponse.UNKNOWN_ERROR:
                    return MSG_CONNECTION_FAILED_WITH_UNKNOWN;
                case CollectorServerResponse.TRY_AGAIN:
                    return MSG_CONNECTION_FAILED_WITH_TRY_LATER;
                case CollectorServerResponse.LIMIT_EXCEEDED:
                    return MSG_CONNECTION_FAILED_WITH_LIMIT_ERROR;
                case CollectorServerResponse.INVALID_SERVICE_KEY:
                    return MSG_CONNECTION_FAILED_WITH_INVALID_KEY;
                case CollectorServerResponse.CONNECT_ERROR:
                    return MSG_CONNECTION_FAILED_WITH_CONNECT_ERROR;
                default:
                    return MSG_CONNECTION_FAILED_WITH_UNKNOWN;
            }
        }

        /// <summary>
        /// Transforms a server response enum to its exit code
        /// </summary>
        /// <param name="response"></param>
        static int ServerResponse2ExitCode(CollectorServerResponse response)
        {
            // Mirrors GetServerResponseMessage: each failed response gets its own exit code, and
            // unlisted values become ERROR_FAIL.
            switch (response)
            {
                case CollectorServerResponse.OK:
                    return ERROR_SUCCESS;
                case CollectorServerResponse.UNKNOWN_ERROR:
                    return ERROR_FAIL;
                case CollectorServerResponse.TRY_AGAIN:
                    return ERROR_TRY_LATER;
                case CollectorServerResponse.LIMIT_EXCEEDED:
                    return ERROR_LIMIT_EXCEEDED;
                case CollectorServerResponse.INVALID_SERVICE_KEY:
                    return ERROR_INVALID_SERVICE_KEY;
                case CollectorServerResponse.CONNECT_ERROR:
                    return ERROR_FAIL_TO_CONNECT;
                default:
                    return ERROR_FAIL;
            }
        }

        /// <summary>
        /// Check if a connection can be established with the specified diagnostic
        /// </summary>
        /// <param name="iDiag"></param>
        /// <param name="warning"></param>
        static CollectorServerResponse TestConnectivity(IDiagnostic iDiag, ref string warning, Int32 timeout)
        {
            // Clears the caller's warning before the call, so a stale value from earlier cannot be
            // reported.
            warning = string.Empty;
            // The timeout is the value from /timeout or the 8000 default.
            return iDiag.Connect(timeout, ref warning);
        }

        /// <summary>
        /// Inverts the result on purpose: it returns true when the check failed, after showing the
        /// filled message with YES in green or NO in red and logging it.
        /// </summary>
        static bool CheckIfFailed(bool success, string messageFormat)
        {
            string message;
            if (success)
            {
                message = string.Format(messageFormat, YES);
                WriteLineColored(message, YES, ConsoleColor.Green);
            }
            else
            {
                message = string.Format(messageFormat, NO);
                WriteLineColored(message, NO, ConsoleColor.Red);
            }
            Log(message);
            return !success;
        }

        /// <summary>
        /// Splits the message on the keyword and writes each remaining piece followed by the
        /// keyword in the given color; for "Has connection succeeded? YES" the single piece is
        /// followed by a colored "YES".
        /// </summary>
        public static void WriteLineColored(string message, string keyword, ConsoleColor color)
        {
            ConsoleColor originalColor = Console.ForegroundColor;
            // RemoveEmptyEntries drops the empty piece after a trailing keyword, so a keyword at
            // the end of the message is written once.
            string[] messageList = message.Split(new string[] { keyword }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string item in messageList)
            {
                Console.Write(item);
                Console.ForegroundColor = color;
                Console.Write(keyword);
                // The original foreground color is restored after each keyword, so text that
                // follows keeps the console's own color.
                Console.ForegroundColor = originalColor;
            }

            // simulate Console.WriteLine()
            Console.Write(Environment.NewLine);
        }

        /// <summary>
        /// Writes "ERROR: " plus the message to standard error in red, then logs the same prefixed
        /// text.
        /// </summary>
        public static void Error(string message)
        {
            string errorMessage = string.Format("ERROR: {0}", message);

            // The color is saved and restored so that later console output is not left red.
            ConsoleColor originalColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.Write(errorMessage);
            Console.ForegroundColor = originalColor;

            // simulate Console.WriteLine()
            Console.Error.Write(Environment.NewLine);
            Log(errorMessage);
        }

        /// <summary>
        /// Gets the current executable directory
        /// </summary>
        public static string GetExecutingDirectoryName()
        {
            // CodeBase gives the entry assembly location as a file URI; its unescaped path is
            // reduced to the folder that contains it.
            var location = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(location.AbsolutePath));
        }

        protected static string GetDateTime()
        {
            // Local time with milliseconds, used as the prefix of every log line.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>
        /// Opens the log file in append mode on every call and closes it before returning, so each
        /// message is on disk once Log returns and no handle is held between calls.
        /// </summary>
        public static void Log(string message)
        {
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine(string.Format("{0}: {1}", GetDateTime(), message));
            }
        }

        /// <summary>
        /// Logs findings for a single environment entry from one IIS service; the name argument
        /// only labels the messages. Any exception is logged and swallowed.
        /// </summary>
        public static void CheckRegistryEntry(string name, KeyValuePair<string, string> entry)
        {
            try
            {
                // Any value other than the exact text "1" is reported as disabled, including
                // "true" or an empty value.
                if (entry.Key == Constants.COR_ENABLE_PROFILING)
                {
                    Log(string.Format("[registry - {0}]: .NET Framework profiler is {1}.", name, (entry.Value == "1" ? "enabled" : "disabled")));
                }
                if (entry.Key == Constants.COR_PROFILER)
                {
                    // A different GUID is only logged as belonging to another profiler; a matching
                    // one produces no message.
                    var guid = new Guid("{AAAA7777-11FE-4F94-8EDA-312C0EDF4141}");
                    try
                    {
                        // The Guid constructor throws on malformed text, which the inner catch
                        // logs as an invalid GUID.
                        var setGuid = new Guid(entry.Value);
                        if (setGuid != guid)
                        {
                            Log(string.Format("[registry - {0}]: Found guid {1} for a different .NET Framework profiler.", name, entry.Value));
                        }
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("[registry - {0}]: Found invalid guid {1}. Exception: {2}.", name, entry.Value, e.Message));
                    }
                }

                // The same checks are repeated for the .NET Core/5+ variables, using the same
                // expected GUID.
                if (entry.Key == Constants.CORECLR_ENABLE_PROFILING)
                {
                    Log(string.Format("[registry - {0}]: .NET Core/5+ profiler is {1}.", name, (entry.Value == "1" ? "enabled" : "disabled")));
                }
                if (entry.Key == Constants.CORECLR_PROFILER)
                {
                    var guid = new Guid("{AAAA7777-11FE-4F94-8EDA-312C0EDF4141}");
                    try
                    {
                        var setGuid = new Guid(entry.Value);
                        if (setGuid != guid)
                        {
                            Log(string.Format("[registry - {0}]: Found guid {1} for a different .NET core/5+ profiler.", name, entry.Value));
                        }
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("[registry - {0}]: Found invalid guid {1}. Exception: {2}.", name, entry.Value, e.Message));
                    }
                }

                // The comparison is an exact, case-sensitive string match against the home
                // directory found at startup; a mismatch is both logged and printed as an error.
                if (entry.Key == InstallerConstants.HOME_ENVIRONMENT_VARIABLE &&
                    entry.Value != _homeDirectory)
                {
                    Log(string.Format("[registry - {0}]: Found {1} = \"{2}\" different from system environment variable \"{3}\".",
                        name, InstallerConstants.HOME_ENVIRONMENT_VARIABLE, entry.Value, _homeDirectory));
                    Error(string.Format(FMT_REG_IIS_INVALID_HOME_ENV, entry.Value));
                }
            }
            catch (Exception e)
            {
                Log(string.Format("Exception when checking IIS entry from registry; {0}", e.Message));
            }
        }

        /// <summary>
        /// Reads the W3SVC and then the WAS service environments, keeping only names with the
        /// listed prefixes, and logs and checks each entry kept.
        /// </summary>
        public static void CheckRegistryEntries()
        {
            try
            {
                // Matching on these prefixes ignores case, so for example "cor_profiler" is also
                // kept.
                var filterByPrefixes = new List<string>(new[] { "COR_", "CORECLR_", "SW_APM_", "VALVAVIO_" });
                var w3svcEnv = new Dictionary<string, string>();
                // Each service gets its own dictionary, so the same variable found in both
                // services is reported once for each.
                var foundIISEnvEntriesW3Svc = GetRegistryEntriesForIIS("W3SVC", filterByPrefixes, w3svcEnv);
                // A true result means the service has an Environment value; it can still hold no
                // entries that pass the prefix filter.
                if (foundIISEnvEntriesW3Svc)
                {
                    Log("[registry - W3SVC]: Found environment variables set for W3SVC.");
                    foreach (var entry in w3svcEnv)
                    {
                        Log(string.Format("[registry - W3SVC]: {0} = {1}", entry.Key, entry.Value));
                        CheckRegistryEntry("W3SVC", entry);
                    }
                }

                var wasEnv = new Dictionary<string, string>();
                var foundIISEnvEntriesWas = GetRegistryEntriesForIIS("WAS", filterByPrefixes, wasEnv);
                if (foundIISEnvEntriesWas)
                {
                    Log("[registry - WAS]: Found environment variables set for WAS.");
                    foreach (var entry in wasEnv)
                    {
                        Log(string.Format("[registry - WAS]: {0} = {1}", entry.Key, entry.Value));
                        CheckRegistryEntry("WAS", entry);
                    }
                }
            }
            catch (Exception e)
            {
                Log(string.Format("Exception when checking IIS entries from registry; {0}", e.Message));
            }
        }

        /// <summary>
        /// Fills the given dictionary with name and value pairs from a service's Environment
        /// multi-string value in the registry. Returns false when the key, the value names or the
        /// Environment value are missing, and true otherwise.
        /// </summary>
        public static bool GetRegistryEntriesForIIS(string subKey, List<string> filterByPrefixes, Dictionary<string, string> environment)
        {
            // If null is passed, the new dictionary exists only inside this method, so the caller
            // receives no entries.
            if (environment == null)
            {
                environment = new Dictionary<string, string>();
            }
            // https://docs.microsoft.com/en-us/dotnet/api/microsoft.win32.registry.localmachine?view=netcore-3.1
            // Return the requested registry key or null if it does not exist.
            var regKey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\ControlSet001\\Services\\{subKey}\\");
            if (regKey == null)
            {
                return false;
            }

            // The loop below looks for a value named "Environment" before reading it, with an
            // exact, case-sensitive name match.
            var names = regKey.GetValueNames();
            if (names == null)
            {
                return false;
            }

            var found = false;
            foreach (var entry in names)
            {
                if (entry == "Environment")
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return false;
            }

            // The value is expected as a string array; any other value type gives null here, and
            // the method returns false.
            var environmentEntries = regKey.GetValue("Environment") as string[];
            if (environmentEntries == null)
            {
                return false;
            }

            foreach (var item in environmentEntries)
            {
                // Splits only at the first '=', so for "A=B=C" the name is "A" and the value is
                // "B=C"; entries without '=' are skipped.
                var entry = item.Split(new[] { '=' }, 2);
                if (entry.Length == 2)
                {
                    if (filterByPrefixes != null && filterByPrefixes.Count > 0)
                    {
                        foreach (var filter in filterByPrefixes)
                        {
                            // The first matching prefix decides; the break stops further prefixes
                            // from adding the same entry twice.
                            if (entry[0].StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                            {
                                // Check for duplicates
                                if (environment.ContainsKey(entry[0]))
                                {
                                    Log(string.Format("Found a duplicate key {0} with value {1} in IIS({2}) entries from registry.",
                                        entry[0], environment[entry[0]], subKey));
                                    break;
                                }

                                environment.Add(entry[0], entry[1]);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Check for duplicates
                        if (environment.ContainsKey(entry[0]))
                        {
                            Log(string.Format("Found a duplicate key {0} with value {1} in IIS({2}) entries from registry.",
                                entry[0], environment[entry[0]], subKey));
                            continue;
                        }
                        environment.Add(entry[0], entry[1]);
                    }
                }
            }

            // Returns true even when no entry passed the filter, because the Environment value
            // itself was found.
            return true;
        }
    }
}
