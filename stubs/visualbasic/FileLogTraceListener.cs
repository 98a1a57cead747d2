// Stand-in for Visual Basic's Microsoft.VisualBasic.Logging.FileLogTraceListener, which .NET Core
// does not have. It is compiled into the agent's net10.0 build only and has only the members that
// TracingScope and FileLogTraceRetentionListener use: a trace listener that appends to the file
// that CustomLocation, BaseFileName and the creation schedule name, and discards what would pass
// MaxFileSize or leave less than ReserveDiskSpace free.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Microsoft.VisualBasic.Logging
{
    public enum LogFileLocation
    {
        Custom
    }

    public enum DiskSpaceExhaustedOption
    {
        DiscardMessages
    }

    public enum LogFileCreationScheduleOption
    {
        None,
        Daily,
        Weekly
    }

    public class FileLogTraceListener : TraceListener
    {
        private readonly object _lock = new object();
        private StreamWriter _writer;
        private string _fileName;

        public FileLogTraceListener(string name) : base(name)
        {
        }

        public LogFileLocation Location { get; set; }
        public string CustomLocation { get; set; } = Path.GetTempPath();
        public string BaseFileName { get; set; } = "trace";
        public long MaxFileSize { get; set; } = long.MaxValue;
        public long ReserveDiskSpace { get; set; }
        public DiskSpaceExhaustedOption DiskSpaceExhaustedBehavior { get; set; }
        public LogFileCreationScheduleOption LogFileCreationSchedule { get; set; }
        public bool Append { get; set; } = true;
        public bool AutoFlush { get; set; }
        public string Delimiter { get; set; } = "\t";

        /// <summary>
        /// BaseFileName, then the day (Daily) or the first day of the week (Weekly), then ".log".
        /// </summary>
        public string FullLogFileName
        {
            get
            {
                DateTime day = LogFileCreationSchedule == LogFileCreationScheduleOption.Weekly ? DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek) : DateTime.Today;
                string date = LogFileCreationSchedule == LogFileCreationScheduleOption.None ? string.Empty : "-" + day.ToString("yyyy-MM-dd");
                return Path.GetFullPath(Path.Combine(CustomLocation, BaseFileName + date + ".log"));
            }
        }

        public override void Write(string message)
        {
            WriteText(message);
        }

        public override void WriteLine(string message)
        {
            WriteText(message + Environment.NewLine);
        }

        private void WriteText(string text)
        {
            lock (_lock)
            {
                string fileName = FullLogFileName;
                if (_writer == null || fileName != _fileName)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    _writer = new StreamWriter(new FileStream(fileName, Append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                    _fileName = fileName;
                }
                long size = Encoding.UTF8.GetByteCount(text);
                if (_writer.BaseStream.Length + size > MaxFileSize || new DriveInfo(fileName).AvailableFreeSpace - size < ReserveDiskSpace)
                {
                    return;
                }
                _writer.Write(text);
                if (AutoFlush)
                {
                    _writer.Flush();
                }
            }
        }

        public override void Flush()
        {
            lock (_lock)
            {
                _writer?.Flush();
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
            base.Dispose(disposing);
        }
    }
}
