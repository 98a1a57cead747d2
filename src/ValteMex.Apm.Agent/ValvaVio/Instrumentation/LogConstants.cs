using System;
using System.IO;
using ValvaVio.Agent;

namespace ValvaVio.Instrumentation
{
    public class LogConstants
    {
        public enum LogType
        {
            /// <summary>Constant StdErr.</summary>
            StdErr = 0,
            /// <summary>Constant StdOut.</summary>
            StdOut = 1,
            /// <summary>Constant File.</summary>
            File = 2,
            /// <summary>Constant Null.</summary>
            Null = 3,
            /// <summary>Constant Disabled.</summary>
            Disabled = 4,
        }

        /// <summary>
        /// Returns the default log directory and creates it if needed.
        /// log directory:  %TEMP%\ValvaVio
        /// </summary>
        public static string GetDefaultLogFileLocation()
        {
            // In the Azure default container the log folder is HOME\LogFiles\<product> instead of
            // TEMP\<product>.
            if (Constants.IsRunningAzureDefaultContainer())
                return LogConstants.CreateDir(LogConstants.GetAzureDefaultLogFileLocation());

            // The machine-level TEMP is tried first, then the process TEMP, then
            // Path.GetTempPath(); each null or empty value falls through to the next.
            string sDir = System.Environment.GetEnvironmentVariable( "TEMP",
                                            EnvironmentVariableTarget.Machine  );
            if( string.IsNullOrEmpty(sDir) )
            {
                sDir = System.Environment.GetEnvironmentVariable( "TEMP",
                                                EnvironmentVariableTarget.Process  );
                if( string.IsNullOrEmpty(sDir) )
                {
                    sDir = Path.GetTempPath();
                }
            }
            // For example, a TEMP of C:\Windows\Temp gives C:\Windows\Temp\ValvaVio, or
            // ...\ValteMex when InstallerConstants.OpenTelemetry is set.
            return LogConstants.CreateDir(LogConstants.AddProduct( sDir ));
        }

        /// <summary>
        /// Creates the directory given by path if it does not already exists.
        /// </summary>
        public static string  CreateDir(string path)
        {
            // A null or empty path is handed back unchanged and nothing is created.
            if (string.IsNullOrEmpty(path)) return path;

            if (Directory.Exists(path)) return path;

            // CreateDirectory also creates missing parent folders, and any failure propagates to
            // the caller.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string AddProduct(string path, string product = "")
        {
            // An empty base path falls back to the user temp folder, so the result is never a bare
            // product name.
            if (string.IsNullOrEmpty(path))
                path = Path.GetTempPath();

            // With no product given, the folder name depends on InstallerConstants.OpenTelemetry.
            if (string.IsNullOrEmpty(product))
                product = InstallerConstants.OpenTelemetry ? "ValteMex" : "ValvaVio";

            return Path.Combine(path, product);
        }

        private static string GetAzureDefaultLogFileLocation()
        {
            string sDir = string.Empty;
            sDir = System.Environment.GetEnvironmentVariable("HOME",
                                            EnvironmentVariableTarget.Machine);
            if (string.IsNullOrEmpty(sDir))
            {
                sDir = System.Environment.GetEnvironmentVariable("HOME",
                                                EnvironmentVariableTarget.Process);
                if (string.IsNullOrEmpty(sDir))
                    sDir = "D:\\home\\";
            }
            if (string.IsNullOrEmpty(sDir))
                sDir = Path.GetTempPath();

            // For example, D:\home\ becomes D:\home\LogFiles and then D:\home\LogFiles\ValvaVio
            // after AddProduct.
            sDir = Path.Combine(sDir, "LogFiles");

            return LogConstants.AddProduct(sDir);
        }
    } // class
} // namespace
