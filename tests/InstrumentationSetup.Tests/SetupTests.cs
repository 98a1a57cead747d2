/*
 * Tests the instrumentation setup program in-process under Mono: the main form's pool list,
 * enabling and disabling profiling for an application pool, stopping and starting pools, and the
 * form that finds and closes processes holding files. The static constructor points the Mono
 * registry, HOME and the IIS configuration path at one temp folder before any Registry or
 * ServerManager use. Each test's constructor then restores applicationHost.config and rebuilds the
 * user hives, so every test starts from the same pool and registry state. File-lock tests use a
 * python3 process that maps a file and sleeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using instrumentation_setup;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Application = System.Windows.Forms.Application;
using Xunit;

namespace InstrumentationSetup.Tests
{
    /// <summary>
    /// Each test gets a fresh copy of the sample applicationHost.config and a Mono registry of
    /// its own: DefaultAppPool's identity is instrumented, ShopPool runs as NetworkService
    /// (S-1-5-20), the other pools have no hive.
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// Static because the environment variables that point into it are set once, in the static
        /// constructor.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Output = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
        private readonly string _config = Path.Combine(Root, "applicationHost.config");

        static SetupTests()
        {
            Directory.CreateDirectory(Path.Combine(Root, "home"));
            // These have to be in place before Registry or ServerManager is first touched, and the
            // static constructor runs before any test instance is created.
            System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            System.Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            System.Environment.SetEnvironmentVariable(ServerManager.CONFIG_PATH_VARIABLE, Path.Combine(Root, "applicationHost.config"));
        }

        public SetupTests()
        {
            // Overwriting undoes config edits made by an earlier test, such as the
            // shutdownTimeLimit change in MissingHiveOrStopFailureIsReported.
            File.Copy(Path.Combine(Output, "applicationHost.config"), _config, true);
            foreach (string hive in Registry.Users.GetSubKeyNames())
            {
                Registry.Users.DeleteSubKeyTree(hive);
            }
            // ShopPool runs as NetworkService, whose hive is S-1-5-20. That hive's Environment key
            // has to exist for EnableInstrumentation to succeed, as
            // MissingHiveOrStopFailureIsReported shows by deleting it.
            Environment("DefaultAppPool").SetValue("COR_ENABLE_PROFILING", "1");
            Environment("ShopPool").Close();
            Environment("S-1-5-20").Close();
        }

        /// <summary>
        /// Creates or opens HKEY_USERS\&lt;hive&gt;\Environment; the caller owns the returned key
        /// and closes or disposes it.
        /// </summary>
        private static RegistryKey Environment(string hive)
        {
            return Registry.Users.CreateSubKey(hive + @"\Environment");
        }

        private static ApplicationPoolInstrumenter ShopPool()
        {
            return new ApplicationPoolInstrumenter("ShopPool", "NetworkService", "", "v4.0", true);
        }

        private static ListView ShowPools(Form form)
        {
            // Show and DoEvents let queued form messages run before the list view is looked up and
            // read.
            form.Show();
            Application.DoEvents();
            return (ListView)form.Controls.Find("application_pools_listView", true).Single();
        }

        [Fact]
        public void StartReplacesTheModuleAndListsThePools()
        {
            using (var form = new Main_Form())
            {
                // Constructing the form is enough to rewrite the module entry in the config:
                // exactly one matching line remains, carrying the expected assembly version.
                string[] modules = File.ReadAllLines(_config).Where(line => line.Contains("ValteMexAPM")).ToArray();
                Assert.Single(modules);
                Assert.Contains("Version=5.3.5.0", modules[0]);

                ListView pools = ShowPools(form);

                // Column 1 holds the pool name and column 2 the identity.
                Assert.Equal(new[] { "DefaultAppPool", "ShopPool", "ReportsPool", "LegacyPool" }, pools.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                Assert.Equal("NetworkService", pools.Items[1].SubItems[2].Text);
                // The check state follows each identity's hive: DefaultAppPool's hive has
                // COR_ENABLE_PROFILING, ShopPool's doesn't. LegacyPool's row is grey, and its
                // instrumenter reports Enabled as false in MissingHiveOrStopFailureIsReported.
                Assert.True(pools.Items[0].Checked);
                Assert.False(pools.Items[1].Checked);
                Assert.Equal(System.Drawing.Color.Gray, pools.Items[3].ForeColor);
            }
        }

        [Fact]
        public void EnableThenDisableInstrumentation()
        {
            bool restart = false;
            var sites = new List<string>();
            ApplicationPoolInstrumenter pool = ShopPool();

            // StopAppPool reports through its ref arguments that the pool needs restarting and
            // which sites it serves; StartAppPool gets the same site list back.
            Assert.True(Main_Form.StopAppPool("ShopPool", ref restart, ref sites));
            Assert.True(restart);
            Assert.Equal(new[] { "Shop" }, sites);
            Assert.Equal(ObjectState.Stopped, new ServerManager().ApplicationPools["ShopPool"].State);

            Assert.True(pool.EnableInstrumentation());
            Assert.True(Main_Form.StartAppPool("ShopPool", sites));

            // Enabling writes to NetworkService's hive S-1-5-20, not to a hive named after the
            // pool.
            using (RegistryKey environment = Environment("S-1-5-20"))
            {
                Assert.Equal("1", environment.GetValue("COR_ENABLE_PROFILING"));
                Assert.Equal("TYPE_IIS", environment.GetValue("APP_TYPE"));
                Assert.Equal(ApplicationPoolInstrumenter.ProfilerGuid, environment.GetValue("COR_PROFILER"));
                Assert.Equal(ApplicationPoolInstrumenter.ValvaVioDotnetAgentHome() + "\\", environment.GetValue("SW_APM_HOME_DOTNET"));
            }
            ApplicationPool applicationPool = new ServerManager().ApplicationPools["ShopPool"];
            // IIS's loadUserProfile and setProfileEnvironment let the identity's profile
            // environment reach the worker process.
            Assert.Equal("true", applicationPool.ProcessModel.GetAttributeValue("loadUserProfile"));
            Assert.Equal("true", applicationPool.ProcessModel.GetAttributeValue("setProfileEnvironment"));
            Assert.Equal(ObjectState.Started, applicationPool.State);
            Assert.True(pool.InstrumentationEnabled());

            Assert.True(pool.DisableInstrumentation());

            Assert.False(pool.InstrumentationEnabled());
            using (RegistryKey environment = Environment("S-1-5-20"))
            {
                // Disabling removes the profiler values but leaves APP_TYPE in place.
                Assert.Equal(new[] { "APP_TYPE" }, environment.GetValueNames());
            }
        }

        [Fact]
        public void RefreshRereadsTheState()
        {
            using (var form = new Main_Form())
            {
                ListView pools = ShowPools(form);
                Assert.False(pools.Items[1].Checked);
                // The hive is changed without the form knowing, so only the Refresh click makes
                // the row show it.
                Environment("S-1-5-20").SetValue("COR_ENABLE_PROFILING", "1");

                ((Button)form.Controls.Find("btnRefresh", true).Single()).PerformClick();

                Assert.True(pools.Items[1].Checked);
            }
        }

        [Fact]
        public void FailedOrGreyRowKeepsItsCheckbox()
        {
            using (var form = new Main_Form())
            {
                ListView pools = ShowPools(form);
                // With the hive gone, two rows are checked: there is one dialog in total, and both
                // rows end up unchecked again.
                Registry.Users.DeleteSubKeyTree("S-1-5-20");
                int dialogs = 0;
                // A WinForms timer ticks on this thread, including inside a modal dialog's message
                // loop. It closes and counts every form other than the main one, so no dialog
                // blocks the test.
                var closer = new Timer { Interval = 200 };
                closer.Tick += (sender, e) =>
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        dialogs++;
                        open.Close();
                    }
                };
                closer.Start();

                pools.Items[1].Checked = true;
                pools.Items[3].Checked = true;
                // The item-check handlers and the timer run during these message passes.
                for (int i = 0; i < 10; i++)
                {
                    Application.DoEvents();
                }
                closer.Stop();

                Assert.Equal(1, dialogs);
                Assert.False(pools.Items[1].Checked);
                Assert.False(pools.Items[3].Checked);
            }
        }

        [Fact]
        public void MissingHiveOrStopFailureIsReported()
        {
            Registry.Users.DeleteSubKeyTree("S-1-5-20");
            Assert.False(ShopPool().EnableInstrumentation());
            // LegacyPool runs as LocalSystem, which has no hive here, so its instrumenter reports
            // not Enabled.
            Assert.False(new ApplicationPoolInstrumenter("LegacyPool", "LocalSystem", "", "v2.0", false).Enabled);

            // With a zero shutdown time limit, the stop reports failure while restart is still set
            // to true; the pool is then started again by hand.
            File.WriteAllText(_config, File.ReadAllText(_config).Replace("shutdownTimeLimit=\"00:00:05\"", "shutdownTimeLimit=\"00:00:00\""));
            bool restart = false;
            var sites = new List<string>();
            Assert.False(Main_Form.StopAppPool("ShopPool", ref restart, ref sites));
            Assert.True(restart);
            new ServerManager().ApplicationPools["ShopPool"].Start();
        }

        [Fact]
        public void LockedFilesAreFoundAndTheirProcessesClosed()
        {
            string file = Path.Combine(Root, "locked.dll");
            File.WriteAllText(file, "in use");
            using (Process holder = Hold(file))
            {
                string[] files = { file };
                // The python holder is found through its mapping of the file.
                Assert.Equal(holder.Id, InUseDetection.GetProcessesUsingFiles(files).Single().Id);
                Assert.True(Form2.ShouldStart(files));
                // AreFilesLocked gives 1 while the file is held and 0 once the holder has exited.
                Assert.Equal(1, Form2.AreFilesLocked(files, false));

                using (var form = new Form2(files))
                {
                    form.Show();
                    Application.DoEvents();
                    ((Button)form.Controls.Find("closeApps", true).Single()).PerformClick();

                    // closeApps ends the holding process and sets ReturnValue to 2; the test then
                    // waits up to 5000 ms for the holder to exit before checking the file again.
                    Assert.Equal(2, form.ReturnValue);
                }
                Assert.True(holder.WaitForExit(5000));
                Assert.False(Form2.ShouldStart(files));
                Assert.Equal(0, Form2.AreFilesLocked(files, true));
            }
        }

        [Fact]
        public void CancelReturnsOne()
        {
            string file = Path.Combine(Root, "cancel.dll");
            File.WriteAllText(file, "in use");
            using (Process holder = Hold(file))
            using (var form = new Form2(new[] { file }))
            {
                form.Show();
                Application.DoEvents();
                ((Button)form.Controls.Find("cancel", true).Single()).PerformClick();

                // Cancel sets ReturnValue to 1 and leaves the holder running, so the test kills it
                // itself.
                Assert.Equal(1, form.ReturnValue);
                Assert.False(holder.HasExited);
                holder.Kill();
            }
        }

        [Fact]
        public void NothingLockedExitsZeroWithoutAWindow()
        {
            string file = Path.Combine(Root, "free.dll");
            File.WriteAllText(file, "free");
            // The setup program is run as its own process with one free file; a window waiting for
            // input would hold it past the 30000 ms wait.
            using (Process setup = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "instrumentation_setup.exe") + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                Assert.True(setup.WaitForExit(30000));
                Assert.Equal(0, setup.ExitCode);
            }
        }

        /// <summary>
        /// A process that keeps the file mapped, as a process keeps a DLL it loaded.
        /// </summary>
        private static Process Hold(string file)
        {
            // The child maps the file read-only, prints one line once the mapping exists, then
            // sleeps 60 seconds; reading that line makes Hold return only after the file is held.
            Process holder = Process.Start(new ProcessStartInfo("python3", "-c \"import mmap,sys,time; f=open(sys.argv[1],'rb'); m=mmap.mmap(f.fileno(),0,access=mmap.ACCESS_READ); print(1, flush=True); time.sleep(60)\" \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            holder.StandardOutput.ReadLine();
            return holder;
        }
    }
}
