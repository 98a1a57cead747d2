/*
 * Registers an HTTP module in the server-level IIS configuration at startup, lists the server's
 * application pools in a checkbox list, and toggles instrumentation on a pool when its box is
 * clicked. A toggle runs in a fixed order: stop the pool and wait for it, stop the sites that host
 * its applications, change the pool's instrumentation setting, then start the pool and only the
 * sites this tool stopped. SuppressEvents is shared between list population and the ItemCheck
 * handler, so check states set while filling the list are not treated as user clicks. The pool
 * helpers each open their own ServerManager, while the module and site helpers work on one passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Web.Administration;
using System.Threading;
using ValvaVio.Instrumentation.UI;

namespace instrumentation_setup
{
    public partial class Main_Form : Form
    {
        /// <summary>
        /// Builds the pool list view in code and places it inside panel1, because the designer
        /// declares lvAppPools but never creates it. Module registration runs first, before the
        /// window is shown, and any exception from the IIS configuration calls propagates out of
        /// the constructor.
        /// </summary>
        public Main_Form()
        {
            InitializeComponent();

            // Make sure the module is registered
            ServerManager sm = new ServerManager();
            // An existing entry is removed and a fresh one added, so the registered type string is
            // rebuilt on every launch from the agent DLL currently beside this program; on a first
            // run with no entry it only registers.
            if (IsModuleRegistered(sm, "ValteMexAPM"))
            {
                UnregisterModule(sm);
            }
            RegisterModule(sm);

            lvAppPools = new ApplicationPoolsListView();
            lvAppPools.Name = "application_pools_listView";
            lvAppPools.UseCompatibleStateImageBehavior = false;
            lvAppPools.View = System.Windows.Forms.View.Details;

            lvAppPools.FullRowSelect = true;
            lvAppPools.CheckBoxes = true;

            ColumnHeader chInstrumented = new ColumnHeader();
            chInstrumented.Text = "Instrumented";
            // A width of -1 sizes a column to its longest item; the AutoResizeColumns call below
            // then sizes all three to their header text, which is what counts here since the list
            // is still empty.
            chInstrumented.Width = -1;
            chInstrumented.TextAlign = HorizontalAlignment.Center;
            ColumnHeader chPoolName = new ColumnHeader();
            chPoolName.Text = "Application Pool";
            chPoolName.Width = -1;
            chPoolName.TextAlign = HorizontalAlignment.Left;
            ColumnHeader chIdentityType = new ColumnHeader();
            chIdentityType.Text = "IdentityType";
            chIdentityType.Width = -1;
            chIdentityType.TextAlign = HorizontalAlignment.Left;

            lvAppPools.Columns.Add(chInstrumented);
            lvAppPools.Columns.Add(chPoolName);
            lvAppPools.Columns.Add(chIdentityType);

            // Fill docking makes the list take the whole 459 by 227 area that the designer gives
            // panel1.
            lvAppPools.Dock = System.Windows.Forms.DockStyle.Fill;
            lvAppPools.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);

            panel1.Controls.Add(lvAppPools);
        }

        /**
         * This function will fill the UI with all available application pools.
         */
        private void PopulateAppDomainList()
        {
            // A new ServerManager is opened on each call, so a Refresh reads the configuration
            // again instead of reusing an earlier instance.
            ServerManager sm = new ServerManager();
            ApplicationPoolCollection appPools = sm.ApplicationPools;

            // Get all pools
            try
            {
                // Ensure the ItemCheck event is not processed while populating the appdomain
                SuppressEvents = true;

                this.lvAppPools.Items.Clear();

                foreach (ApplicationPool pool in appPools)
                {
                    string identityType = pool.ProcessModel.IdentityType.ToString();
                    string userName = pool.ProcessModel.UserName;
                    var poolItem = new ApplicationPoolInstrumenter(pool.Name, identityType, userName, pool.ManagedRuntimeVersion, pool.Enable32BitAppOnWin64);
                    // Setting Checked raises ItemCheck; on a Refresh the handler is already
                    // attached, so the SuppressEvents flag set above is what stops this from
                    // stopping pools and rewriting configuration.
                    poolItem.Checked = poolItem.InstrumentationEnabled();
                    // These assignments need the item to already carry sub-items at indices 1 and
                    // 2; column 0 holds the checkbox under the Instrumented header.
                    poolItem.SubItems[1].Text = pool.Name;
                    poolItem.SubItems[2].Text = identityType;
                    this.lvAppPools.Items.Add(poolItem);
                }
            }
            finally
            {
                // Reset in finally so an exception while reading one pool does not leave every
                // later click ignored.
                SuppressEvents = false;
            }
        }

        /// <summary>
        /// True only while the list is being filled; read by lvAppPools_ItemCheck.
        /// </summary>
        bool SuppressEvents { get; set; }

        private void Form1_Shown(object sender, EventArgs e)
        {
            PopulateAppDomainList();
            // The handler is attached after the first fill, so the initial Checked assignments
            // never reach it.
            lvAppPools.ItemCheck += lvAppPools_ItemCheck;
        }

        /// <summary>
        /// Runs before the checkbox changes, so e.CurrentValue is the old state and Checked means
        /// the user is turning instrumentation off. On any failure e.NewValue is set back to
        /// e.CurrentValue so the box keeps its old state. The whole sequence, including the polling
        /// waits in StopAppPool and StartAppPool, runs on the UI thread.
        /// </summary>
        private void lvAppPools_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            ListView lv = sender as ListView;
            ApplicationPoolInstrumenter poolItem = lv.Items[e.Index] as ApplicationPoolInstrumenter;
            // Gray items and suppressed events return here before any pool is touched.
            if (poolItem.ForeColor == Color.Gray || SuppressEvents)
            {
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            bool success = false;
            // Stop pool
            bool shouldRestart = false;
            List<string> sitesThatWereStopped = new List<string>();

            // shouldRestart comes back true whenever the pool was running and Stop was issued,
            // even if the stop later failed, which is why both branches may restart it.
            if (Main_Form.StopAppPool(poolItem.PoolName, ref shouldRestart, ref sitesThatWereStopped))
            {
                string msg;
                // Write the config option
                if (e.CurrentValue == CheckState.Checked)
                {
                    Program.Log("Disabling instrumentation for pool: " + poolItem.PoolName);
                    if (!poolItem.DisableInstrumentation())
                    {
                        e.NewValue = e.CurrentValue;
                        msg = "Failed to disable instrumentation for pool: " + poolItem.PoolName;
                        MessageBox.Show(msg);
                        Program.Log(msg);
                    }
                    else
                    {
                        Program.Log("Instrumentation disabled for pool: " + poolItem.PoolName);
                        success = true;
                    }
                }
                else
                {
                    Program.Log("Enabling instrumentation for pool: " + poolItem.PoolName);
                    if (!poolItem.EnableInstrumentation())
                    {
                        e.NewValue = e.CurrentValue;
                        msg = "Failed to enable instrumentation for pool: " + poolItem.PoolName;
                        MessageBox.Show(msg);
                        Program.Log(msg);
                    }
                    else
                    {
                        Program.Log("Instrumentation enabled for pool: " + poolItem.PoolName);
                        success = true;
                    }
                }

                // Restart pool
                if (shouldRestart)
                {
                    // Only sites listed in sitesThatWereStopped are started again, so sites that
                    // were already stopped before the click stay stopped.
                    Main_Form.StartAppPool(poolItem.PoolName, sitesThatWereStopped);
                }
            }
            else
            {
                e.NewValue = e.CurrentValue;
                // The pool, and the sites stopped before one failed, are started again.
                if (shouldRestart)
                {
                    Main_Form.StartAppPool(poolItem.PoolName, sitesThatWereStopped);
                }
                string msg = "Failed to stop application pool: " + poolItem.PoolName;
                MessageBox.Show(msg);
                Program.Log(msg);
            }

            Cursor.Current = Cursors.Default;

            if (success)
            {
                // CurrentValue still holds the state before the click, so Unchecked here means
                // instrumentation was just enabled.
                if (e.CurrentValue == CheckState.Unchecked)
                {
                    MessageBox.Show("Successfully instrumented");

                }
                else
                {
                    MessageBox.Show("Instrumentation successfully removed");
                }
            }

            // Writes a spacer entry that separates one toggle's log lines from the next.
            Program.Log("    ");
        }

        /// <summary>
        /// Returns true when the pool was not running, or when it reached Stopped and every running
        /// site with an application in it was stopped. needRestart tells the caller whether to call
        /// StartAppPool afterwards; sites collects the names of sites this call stopped, including
        /// those stopped before a later site failed.
        /// </summary>
        public static bool StopAppPool(string appPoolName, ref bool needRestart, ref List<string> sites)
        {
            ServerManager sm = new ServerManager();
            ApplicationPool appPool = sm.ApplicationPools[appPoolName];
            ObjectState state = ObjectState.Unknown;

            // Check if the pool is actually running (strangely, getting this property sometimes fails)
            try
            {
                state = appPool.State;
            }
            catch (Exception)
            {
            }
            // If reading State threw, state stays Unknown and the pool is treated as not running:
            // nothing is stopped, needRestart is false and the result is true.
            if (state != ObjectState.Started && state != ObjectState.Starting)
            {
                needRestart = false;
                return true;
            }
            appPool.Stop();
            needRestart = true;
            ConfigurationAttribute attr = appPool.ProcessModel.Attributes["ShutdownTimeLimit"];
            // The deadline is the pool's ShutdownTimeLimit from now; with a limit of 90 seconds
            // the loop below polls once a second and gives up after about 90 polls.
            DateTime maxTime = DateTime.Now.Add((TimeSpan)attr.Value);

            while (appPool.State != ObjectState.Stopped)
            {
                Thread.Sleep(1000);
                if (DateTime.Now >= maxTime)
                {
                    break;
                }
            }

            // On timeout this returns false, so the caller reports a stop failure and starts the
            // pool again.
            if (appPool.State == ObjectState.Stopped)
            {
                // Sites are stopped only after the pool reports Stopped, using the same
                // ServerManager.
                bool result = Main_Form.StopWebsites(sm, appPoolName, ref sites);
                return result;
            }
            return false;
        }

        /// <summary>
        /// Returns true at once, without starting any site, if the pool is neither Stopping nor
        /// Stopped. Otherwise it starts the pool, waits up to its StartupTimeLimit polling once a
        /// second, and then starts the listed sites, returning false if the pool never reached
        /// Started.
        /// </summary>
        public static bool StartAppPool(string appPoolName, List<string> sitesThatNeedRestart)
        {
            ServerManager sm = new ServerManager();
            ApplicationPool appPool = sm.ApplicationPools[appPoolName];

            if (appPool.State != ObjectState.Stopping && appPool.State != ObjectState.Stopped)
            {
                return true;
            }

            appPool.Start();
            ConfigurationAttribute attr = appPool.ProcessModel.Attributes["StartupTimeLimit"];
            DateTime maxTime = DateTime.Now.Add((TimeSpan)attr.Value);
            while (appPool.State != ObjectState.Started)
            {
                Thread.Sleep(1000);
                if (DateTime.Now >= maxTime)
                {
                    break;
                }
            }

            if (appPool.State == ObjectState.Started)
            {
                bool result = Main_Form.StartWebsites(sm, appPoolName, sitesThatNeedRestart);
                return result;
            }
            return false;
        }

        /// <summary>
        /// Walks every site looking for an application assigned to the pool; each site is handled
        /// at most once, since the inner loop breaks after the first match. Stopped or stopping
        /// sites are skipped and not recorded, so StartWebsites will not start them. Returns false
        /// at the first site whose Stop does not report Stopped, keeping the names of sites already
        /// stopped in the list.
        /// </summary>
        public static bool StopWebsites(ServerManager sm, string appPoolName, ref List<string> sitesThatWereStopped)
        {
            foreach (Site site in sm.Sites)
            {
                foreach (Microsoft.Web.Administration.Application app in site.Applications)
                {
                    if (appPoolName == app.ApplicationPoolName)
                    {
                        if (site.State == ObjectState.Stopped || site.State == ObjectState.Stopping)
                        {
                            continue;
                        }
                        if (site.Stop() == ObjectState.Stopped)
                        {
                            sitesThatWereStopped.Add(site.Name);
                        }
                        else
                        { // Failed to stop site
                            return false;
                        }
                        break;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Mirrors StopWebsites: each site with an application in the pool is started only if its
        /// name is in the list. Returns false at the first site that does not report Started,
        /// leaving any later sites unstarted.
        /// </summary>
        public static bool StartWebsites(ServerManager sm, string appPoolName, List<string> sitesThatWereStopped)
        {
            foreach (Site site in sm.Sites)
            {
                foreach (Microsoft.Web.Administration.Application app in site.Applications)
                {
                    if (appPoolName == app.ApplicationPoolName)
                    {
                        if (sitesThatWereStopped.Contains(site.Name))
                        {
                            if (site.Start() != ObjectState.Started)
                            { // Failed to start site
                                return false;
                            }
                        }
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Searches the server-level system.webServer/modules section of applicationHost.config;
        /// the name comparison is exact and case-sensitive.
        /// </summary>
        public static bool IsModuleRegistered(ServerManager sm, string name)
        {
            Configuration appHostConfig = sm.GetApplicationHostConfiguration();
            ConfigurationSection modulesSection = appHostConfig.GetSection("system.webServer/modules");
            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();


            foreach (ConfigurationElement module in modulesCollection)
            {
                ConfigurationAttribute nameAttribute = module.Attributes["name"];
                if (nameAttribute.Value.ToString() == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends an add element carrying the module name and the type string, then commits. It
        /// returns true whenever it completes; configuration errors surface as exceptions.
        /// </summary>
        public static bool RegisterModule(ServerManager sm)
        {
            Configuration appHostConfig = sm.GetApplicationHostConfiguration();
            ConfigurationSection modulesSection = appHostConfig.GetSection("system.webServer/modules");
            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            ConfigurationElement addElement = modulesCollection.CreateElement("add");
            string identity = GetIdentityString();
            addElement["name"] = "ValteMexAPM";
            addElement["type"] = identity;
            modulesCollection.Add(addElement);

            sm.CommitChanges();

            return true;
        }

        public static bool UnregisterModule(ServerManager sm)
        {
            Configuration appHostConfig = sm.GetApplicationHostConfiguration();
            ConfigurationSection modulesSection = appHostConfig.GetSection("system.webServer/modules");
            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            foreach (ConfigurationElement module in modulesCollection)
            {
                ConfigurationAttribute nameAttribute = module.GetAttribute("name");
                if (nameAttribute.Value.ToString() == "ValteMexAPM")
                {
                    modulesCollection.Remove(module);
                    // Leaving the loop right after Remove means the collection is not enumerated
                    // further once modified; only the first matching entry is removed.
                    break;
                }
            }

            // Commits even when no entry matched; the method returns true either way.
            sm.CommitChanges();

            return true;
        }

        private static string GetIdentityString()
        {
            string version = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Main_Form).Assembly.Location), "ValteMex.Apm.Agent.dll")).ProductVersion;
            string identity = String.Format("ValteMex.Apm.Agent.HttpInstrumentationModule, ValteMex.Apm.Agent, Version={0}, Culture=neutral, PublicKeyToken=9195cde59f6d12e5", version);
            return identity;
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Only the button shows the wait cursor; the list is rebuilt on the UI thread, and
            // each check state comes from that pool's InstrumentationEnabled.
            btnRefresh.UseWaitCursor = true;
            PopulateAppDomainList();
            btnRefresh.UseWaitCursor = false;
        }

    }
}
