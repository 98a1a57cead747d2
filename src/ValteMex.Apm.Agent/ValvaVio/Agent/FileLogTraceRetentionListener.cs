using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Globalization;

using Microsoft.VisualBasic.Logging;

using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public class FileLogTraceRetentionListener : FileLogTraceListener
    {
        private string m_currentFileName = string.Empty;
        private int m_minimumFilesToKeep = 2;
        private int m_daysKeepFiles = 45;
        private static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.FileLogTraceRetentionListener", 0);

        public FileLogTraceRetentionListener(string name) : base(name) { }

        public override void Write(string message)
        {
            base.Write(message);
            CheckMaxFiles(FullLogFileName, CustomLocation, BaseFileName);
        }

        public int DaysKeepFiles
        {
            set { m_daysKeepFiles = value; }
        }        

        public override void WriteLine(string message)
        {
            base.WriteLine(message);
            CheckMaxFiles(FullLogFileName, CustomLocation, BaseFileName);
        }

        /// <summary>
        /// Cleanup runs only when FullLogFileName differs from the last seen name, so it happens
        /// once per new file, including the first write. The name is recorded before the work, so a
        /// failed cleanup is not retried for the same file.
        /// </summary>
        private void CheckMaxFiles(string fileName, string directory, string baseFileName)
        {
            if (String.IsNullOrEmpty(fileName))
                return;

            if (fileName.Equals(m_currentFileName))
            {
                return;
            }

            try
            {
                m_currentFileName = fileName;
                string fullLogFileName = Path.Combine(directory, baseFileName);
                try
                {
                    IOboeManaged oboeInstance = AbstractOboeManaged.Instance;
                    if (oboeInstance != null)
                    {
                        // The directory and base name are passed here, not the full dated file
                        // name.
                        oboeInstance.UpdateLogFileName(fullLogFileName);
                    }
                }
                catch (Exception ex)
                {
                    //This should never happen so no need to localize
                    Scope.Trace(TracingScope.LogLevel.Warning, 0, String.Format("There was an error changing name of oboe log file: {0}", ex.Message));
                }

                DirectoryInfo dirInfo = new DirectoryInfo(directory);
                // We are appending a wildcard to the end of this in order to match all full log files which we generate switch up dates each day.
                // In the future we may need to search for more explicit file names if we just use a wildcard at the end.
                baseFileName = baseFileName + "*";
                // The wildcard matches every file in the directory whose name starts with the base
                // name.
                FileInfo[] allFileInfo = dirInfo.GetFiles(baseFileName, SearchOption.TopDirectoryOnly);

                // The count includes expired files. So with two or more matches, every file
                // created before the cutoff is deleted.
                if (allFileInfo.Length < m_minimumFilesToKeep)
                {
                    return;
                }

                // With the default of 45 days, files created more than 45 days before now, in UTC,
                // are removed.
                var cutOffDate = DateTime.UtcNow.AddDays(m_daysKeepFiles * -1);
                foreach (FileInfo fileInfo in allFileInfo)
                {
                    //Remove any logs that are dated more than the specified amount of days passed.
                    if (fileInfo.CreationTimeUtc < cutOffDate)
                    {
                        // If the file is more than a certain number of days old remove.
                        try
                        {
                            File.Delete(fileInfo.FullName);
                        }
                        catch (Exception ex)
                        {
                            //Should not need to localize.
                            Scope.Trace(TracingScope.LogLevel.Info, 0, String.Format("There was an error deleting an expired log file: {0}", ex.Message));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //This should never happen so no need to localize
                Scope.Trace(TracingScope.LogLevel.Warning, 0, String.Format("There was an error handling log file cleanup: {0}", e.Message));
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            try
            {
                if ((Filter != null) && !Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
                { return; }

                StringBuilder lineAppender = new StringBuilder();
                if ((TraceOutputOptions & TraceOptions.DateTime) == TraceOptions.DateTime)
                {
                    lineAppender.Append(eventCache.DateTime.ToString("u", CultureInfo.InvariantCulture) + Delimiter);
                }

                if ((TraceOutputOptions & TraceOptions.ProcessId) == TraceOptions.ProcessId)
                {
                    lineAppender.Append(eventCache.ProcessId.ToString(CultureInfo.InvariantCulture) + Delimiter);
                }

                if ((TraceOutputOptions & TraceOptions.ThreadId) == TraceOptions.ThreadId)
                {
                    lineAppender.Append(eventCache.ThreadId + Delimiter);
                }

                lineAppender.Append(id.ToString(CultureInfo.InvariantCulture) + Delimiter);
                lineAppender.Append(message);
                // This goes through the overridden WriteLine, so the cleanup check also runs for
                // trace events. Any exception in this method is swallowed.
                WriteLine(lineAppender.ToString());
            }
            catch (Exception)
            {
            }
        }
    }
}
