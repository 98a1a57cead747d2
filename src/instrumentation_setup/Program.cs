using System;
using System.IO;
using System.Windows.Forms;

namespace instrumentation_setup
{
    static class Program
    {
        private const string LOG_FILE_NAME = "instrumentation_setup.log";

        /// <summary>
        /// With no arguments it shows the application pools. Otherwise the arguments are the files
        /// the installer is about to replace: the "close applications" dialog is shown when a
        /// process holds one of them, and its ReturnValue is the exit code (0 when none does).
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 0)
            {
                Application.Run(new Main_Form());
                return 0;
            }

            if (!Form2.ShouldStart(args))
            {
                return 0;
            }

            using (Form2 form = new Form2(args))
            {
                Application.Run(form);
                return form.ReturnValue;
            }
        }

        /// <summary>
        /// Appends a timestamped line to the setup log beside the executable and echoes it to the
        /// console, where the installer's log picks it up. It never throws.
        /// </summary>
        public static void Log(string message)
        {
            string line = string.Format("{0}: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), message);
            try
            {
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(ApplicationPoolInstrumenter.ValvaVioDotnetAgentHome(), LOG_FILE_NAME), line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
