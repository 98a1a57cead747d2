using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace instrumentation_setup
{
    public partial class Form2 : Form
    {
        private string[] files;
        /// <summary>
        /// Result codes: 0 when no process holds the files, 1 when cancelled or the window is
        /// closed, 2 when the applications were closed or the user chose Ignore.
        /// </summary>
        public int ReturnValue { set; get; }

        public Form2(string[] files)
        {
            InitializeComponent();
            this.Text = "Setup - Close Applications";
            // hide the Ignore button if showing the list at first.
            // If it bombs on retry then show the Ignore .
            Ignore.Hide();

            this.files = files;
            PopulateFileInUseList(this.files, true);
        }

        /// <summary>
        /// Returns true when the lookup throws, so a failed detection shows the dialog instead of
        /// silently going ahead. Returns false only for a null or empty result.
        /// </summary>
        public static bool ShouldStart(String[] files)
        {
            try
            {
                // if there are no applications using the files then just return
                // and let the setup install.

                IList<Process> processes = InUseDetection.GetProcessesUsingFiles(files);
                if (processes == null || processes.Count == 0)
                    return false;
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("ShouldStart: It couldn't show the CloseApplications window. Exception Thrown; {0}", ex.Message));
            }
            return true;
        }

        /// <summary>
        /// Check to see if the files are locked and shutdown which ever application
        /// are locking the files.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="closeApps"></param>
        /// <returns></returns>
        public static int AreFilesLocked(string[] files, Boolean closeApps)
        {
            // Starts as an empty list, so when the lookup throws, the logging loops below run zero
            // times and the method still reaches its close or refuse branch.
            IList<Process> processes = new List<Process>();
            try
            {
                processes = InUseDetection.GetProcessesUsingFiles(files);
                if (processes == null || processes.Count == 0)
                    return 0;
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("AreFilesLocked: It couldn't show the CloseApplications window. Exception Thrown; {0}", ex.Message));
            }

            if (closeApps)
            {
                // append the list of processes to log itself. This will get printed to the install logs as well.
                Program.Log(String.Format("the installer is closing the following files that were locking dlls."));
                foreach (Process process in processes)
                {
                    Program.Log(process.ProcessName + ": " + process.Id);
                }

                try
                {
                    // disable the env variable
                    // it's possible that a new IIS exe gets launched since the last time the processes were looked up.
                    // in this case the env variable is already injected and we need to turn it off.
                    DisableGlobalProfiler();

                    // Now close the applications that might be locking.
                    InUseDetection.ShutDownApplications(files);
                }
                catch (Exception)
                {
                    // DisableGlobalProfiler logs and swallows its own exceptions, so this catch is
                    // reached only through ShutDownApplications.
                    Program.Log(String.Format("Some of the applications previously listed cannot be closed at this time. Please try to close them manually and then retry. If you are unable to close the applications manually, a reboot maybe required."));
                    return 1;
                }

                return 0;
            }

            Program.Log(String.Format("The following process are locking files that need to be updated. The install is cancelled please close these applications and try later:"));
            foreach (Process process in processes)
            {
                Program.Log(process.ProcessName + ": " + process.Id);
            }
            return 1;

        }


        private void PopulateFileInUseList(string[] files, Boolean isInit)
        {
            try
            {
                this.files = files;
                listView1.Items.Clear();

                // make sure that all the applications that are locking files are closed
                IList<Process> processes = InUseDetection.GetProcessesUsingFiles(this.files);
                if (processes == null || processes.Count == 0)
                {
                    ReturnValue = 0;
                    if (isInit)
                    {
                        // The form is still inside its constructor and not yet shown, so closing
                        // now would not work. The close is deferred to the first Shown event.
                        this.Shown += new System.EventHandler(MyForm_CloseOnStart);
                    }
                    else
                    {
                        // DialogResult is set before Close so Form2_FormClosing returns early and
                        // leaves the profiler setting off.
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                }

                foreach (Process process in processes)
                {
                    listView1.Items.Add(process.ProcessName);
                }
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("ShouldStart: It couldn't show the CloseApplications window. Exception Thrown; {0}", ex.Message));
            }
        }

        private void retry_Click(object sender, EventArgs e)
        {
            label2.Text = "Attempting Retry";
            label2.ForeColor = System.Drawing.Color.Blue;
            // Detection runs synchronously on the UI thread, so the label is repainted now or the
            // retry text would never appear.
            label2.Update();
            label2.Refresh();

            PopulateFileInUseList(files, false);

            label2.Text = "The following applications are still open:";
            return;
        }

        private void closeApps_Click(object sender, EventArgs e)
        {
            try
            {
                // The setting is switched off before the shutdown so processes started in the
                // meantime do not pick the profiler up again.
                DisableGlobalProfiler();

                closeApps.Text = "Closing...";
                closeApps.Update();
                closeApps.Refresh();

                InUseDetection.ShutDownApplications(files);
                ReturnValue = 2;
                // Setting OK first makes Form2_FormClosing skip re-enabling the profiler.
                this.DialogResult = DialogResult.OK;
                this.Close();

                return;
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("ShouldStart: It couldn't close the applications. Exception Thrown; {0}", ex.Message));
                // After a failed close, Close is swapped for Ignore, which lets the install
                // continue with ReturnValue 2.
                closeApps.Hide();
                Ignore.Show();
                label1.Text = "Error:The applications listed below can't be closed at this time. Please close these applications manually, ensure that IIS is stopped (if running) and then click \"Retry\". If you choose \"Ignore\", the installer will continue and a reboot may be required to complete the installation.";
                label1.ForeColor = System.Drawing.Color.Red;
                return;
            }
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            try
            {
                // enable the global env variable
                EnableGlobalProfiler();
                // Form2_FormClosing also sees Cancel and enables the profiler a second time, which
                // writes the same value "1" again.
                ReturnValue = 1;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                return;
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("cancel_Click: It couldn't cancel. Exception Thrown; {0}", ex.Message));
                return;
            }
        }

        private void Form2_FormClosing(Object sender, FormClosingEventArgs e)
        {
            // If the applications are closed and the files are not locked we are successful.
            // If the form was closed by force, cancel the operation.

            // user clicked Ignore or OK - just close the dialog
            if (this.DialogResult == DialogResult.OK || this.DialogResult == DialogResult.Ignore)
                return;

            // UserClosing covers the title-bar close button, where DialogResult is still None.
            // That path is treated like Cancel.
            if (this.DialogResult == DialogResult.Cancel || e.CloseReason == CloseReason.UserClosing)
            {
                try
                {
                    // EnableGlobalProfiler catches its own exceptions, so ReturnValue is set to 1
                    // even when writing the variable fails.
                    EnableGlobalProfiler();
                    ReturnValue = 1;
                }
                catch (Exception ex)
                {
                    Program.Log(String.Format("Form2_FormClosing: It couldn't cancel. Exception Thrown; {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// if there are not applications that are locking the files then close the window
        /// and we are done here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyForm_CloseOnStart(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        #region HelperMethods

        /// <summary>
        /// Disable the Global Profiler
        /// </summary>
        private static void DisableGlobalProfiler()
        {
            try
            {
                // The variable is written as "0" only when it already exists at machine scope, so
                // it is never created here. Machine-scope writes need administrator rights, and a
                // failure is only logged.
                if (Environment.GetEnvironmentVariable(ApplicationPoolInstrumenter.EnableProfiling, EnvironmentVariableTarget.Machine) != null)
                {
                    System.Environment.SetEnvironmentVariable(ApplicationPoolInstrumenter.EnableProfiling, ((int)0).ToString(), EnvironmentVariableTarget.Machine);
                }
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("DisableGlobalProfiler: Exception Thrown; {0}", ex.Message));
            }
        }

        /// <summary>
        /// Enable the Global Profiler
        /// </summary>
        private static void EnableGlobalProfiler()
        {
            try
            {
                // This always writes "1", which creates the variable at machine scope if it is
                // absent.
                System.Environment.SetEnvironmentVariable(ApplicationPoolInstrumenter.EnableProfiling, 1.ToString(), EnvironmentVariableTarget.Machine);
            }
            catch (Exception ex)
            {
                Program.Log(String.Format("EnableGlobalProfiler Exception Thrown; {0}", ex.Message));
            }
        }
        #endregion

        private void Ignore_Click(object sender, EventArgs e)
        {
            ReturnValue = 2;
            // Ignore reports the same code, 2, as a successful close.
            this.DialogResult = DialogResult.Ignore;
            this.Close();
        }
    }
}
