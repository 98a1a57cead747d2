/*
 * Represents one IIS application pool as a list view row and sets or clears profiler environment
 * variables in the registry Environment key of the account the pool runs as. The constructor grays
 * the row out when that account's hive reports a load error. OnUserProfile chooses the hive, opens
 * its Environment key and runs a delegate on it: HKCU when the pool runs as the current user,
 * otherwise a profile under HKEY_USERS loaded through UserRegistry. InstrumentationEnabled,
 * EnableInstrumentation and DisableInstrumentation each pass their own delegate. Enabling also
 * sets loadUserProfile and setProfileEnvironment on the pool's processModel in applicationHost
 * config.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;

namespace instrumentation_setup
{
    public class ApplicationPoolInstrumenter : ListViewItem
    {
        public static readonly string ProfilerGuid = "{AAAA7777-11FE-4F94-8EDA-312C0EDF4141}";
        public static readonly string ProfilerGuidAo = "{824293AD-22E2-4DAA-BC28-166C140543BE}";
        public static readonly string EnableProfiling = "COR_ENABLE_PROFILING";
        public static readonly string ProfilerCoClass = "COR_PROFILER";
        public static readonly string ApplicationType = "APP_TYPE";
        public static readonly string ApplicationTypeCore = "APP_TYPE_CORE";
        public static readonly string CoreEnableProfiling = "CORECLR_ENABLE_PROFILING";
        public static readonly string CoreProfilerCoClass =  "CORECLR_PROFILER";
        public static readonly string ProfilerDllName = "valtemex_apm_profiler.dll";
        public static readonly string Path = "Path";
        public static readonly string X86 = "x86";
        public static readonly string X64 = "x64";

        private string name;
        private string username;
        private string type;
        private Boolean is32bit;
        private String runtimeVersion;
        

        private Boolean profileLoaded;
        public bool ProfileLoaded 
        { 
            get
            {
                return this.profileLoaded;
            }
            set
            {
                this.profileLoaded = value;
            }
        }
        public ApplicationPoolInstrumenter(String name, String identityType, String userName, String runtimeVersion, Boolean is32bit)
        {
            this.PoolName = name;
            this.IdentityType = identityType;
            this.username = userName;
            this.Is32bit = is32bit;
            this.RuntimeVersion = runtimeVersion;
            // Three empty subitems give the row cells after its first column.
            this.SubItems.Add("");
            this.SubItems.Add("");
            this.SubItems.Add("");
            this.Enabled = true;

            try
            {
                // For SpecificUser the hive belongs to the user, not the pool. This changes only
                // the local parameter, so PoolName keeps the pool name.
                if (identityType == "SpecificUser")
                {
                    name = userName;
                }

                string error;
                // The hive is opened only as a check and is disposed right away. A reported error
                // disables the row, but an exception leaves it enabled.
                using (UserRegistry userHive = new UserRegistry(name, out error))
                {
                    if (!String.IsNullOrEmpty(error))
                    {
                        this.Enabled = false;
                    }
                }
            }
            catch(Exception)
            { }

        }
        

        /// <summary>
        /// The enabled state is stored as the text color, so any code that sets ForeColor to gray
        /// also reads back as disabled.
        /// </summary>
        public bool Enabled
        {
            get
            { 
                return this.ForeColor != System.Drawing.Color.Gray; 
            }

            set
            { 
                this.ForeColor = value? System.Drawing.Color.Black : System.Drawing.Color.Gray; 
            }
        }

        public String PoolName
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public String RuntimeVersion
        {
            get
            {
                return this.runtimeVersion;
            }
            set
            {
                this.runtimeVersion = value;
            }
        }

        public String IdentityType
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        public String UserName
        {
            get
            {
                return this.username;
            }
            set
            {
                this.username = value;
            }
        }

        public Boolean Is32bit
        {
            get
            {
                return this.is32bit;
            }
            set
            {
                this.is32bit = value;
            }
        }

        public delegate bool EnebleDisableIsInstrumentedDelegate(RegistryKey environment);

        /// <summary>
        /// Returns the delegate's result, or false when the hive is not loaded, the Environment key
        /// is missing or the delegate throws, in which case a message box is shown. The key passed
        /// back through environment is already closed when the method returns.
        /// </summary>
        public bool OnUserProfile(ref RegistryKey environment, bool openForWriting, EnebleDisableIsInstrumentedDelegate lambda)
        {
            string profileName = this.PoolName;
            this.ProfileLoaded = false;
            
            if (this.IdentityType == "SpecificUser")
            {
                if (this.UserName == WindowsIdentity.GetCurrent().Name)
                {
                    environment = Registry.CurrentUser.OpenSubKey("Environment", openForWriting);

                    try
                    {
                        return lambda(environment);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                        return false;
                    }
                    finally
                    {
                        // This runs after the delegate returns, so its writes are flushed before
                        // the key closes.
                        environment.Flush();
                        environment.Close();
                    }
                }
                else if (UserName.IndexOf("\\") != -1)
                {
                    // For example, "DOMAIN\svcuser" becomes "svcuser", which is then used as the
                    // subkey name under HKEY_USERS.
                    profileName = UserName.Substring(UserName.IndexOf("\\") + 1);
                }
                else
                {
                    profileName = UserName;
                }
            }
            else if (this.IdentityType == "NetworkService")
            {
                // S-1-5-20 is the well-known SID of NetworkService. Other identity types keep the
                // pool name as profileName.
                profileName = "S-1-5-20";
            }

            string error;
            using (UserRegistry userHive = new UserRegistry(profileName, out error))
            {
                if (userHive.loaded)
                {
                    // This is set before the delegate runs, because InstrumentationEnabledDelegate
                    // checks it. On the current-user path above it stays false.
                    this.ProfileLoaded = true;
                    // For example, "S-1-5-20" opens HKEY_USERS\S-1-5-20\Environment.
                    environment = Registry.Users.OpenSubKey(String.Format("{0}{1}", profileName, @"\Environment"), openForWriting);

                    if (environment == null)
                        return false;

                    try
                    {
                        return lambda(environment);
                    }
                    catch (Exception e)
                    {
                        // After the message, control falls through to the final return false.
                        MessageBox.Show(e.Message);
                    }
                    finally
                    {
                        environment.Flush();
                        environment.Close();
                    }
                }
            }

            // A log entry is written only when UserRegistry reported an error; other failures
            // return false without one.
            if (!String.IsNullOrEmpty(error))
            {
                Program.Log("Failed to load user profile for user: " + profileName + " with error: " + error);
            }
            return false;
        }

        public bool InstrumentationEnabled()
        {
            // The ref argument is required by OnUserProfile. The key comes back closed, so the
            // value is discarded.
            RegistryKey dummy = null;
            return OnUserProfile(ref dummy, false, InstrumentationEnabledDelegate);
        }

        /// <summary>
        /// Only a string value of exactly "1" counts as enabled. Because ProfileLoaded stays false
        /// on the current-user path, this returns false there.
        /// </summary>
        private bool InstrumentationEnabledDelegate(RegistryKey environment)
        {
            if (this.ProfileLoaded)
            {
                String enabledValue = environment.GetValue(EnableProfiling) as String;

                return enabledValue != null && "1" == enabledValue;
            }

            return false;
        }

        public bool EnableInstrumentation()
        {
            RegistryKey dummy = null;
            return OnUserProfile(ref dummy, true, EnableInstrumentationDelegate);
        }

        private bool EnableInstrumentationDelegate(RegistryKey environment)
        {
            environment.SetValue(EnableProfiling, "1");
            environment.SetValue(ApplicationType, "TYPE_IIS");
            environment.SetValue(ProfilerCoClass, ProfilerGuid);
            // The home value is the entry executable's folder plus a backslash, e.g.
            // C:\Tools\setup.exe gives "C:\Tools\".
            environment.SetValue(ValvaVio.Instrumentation.InstallerConstants.HOME_ENVIRONMENT_VARIABLE, ApplicationPoolInstrumenter.ValvaVioDotnetAgentHome() + "\\");

            String path = environment.GetValue(Path) as String;

            // Clean up any wrongly appended path.
            if (!String.IsNullOrEmpty(path))
            {
                // The whole Path value in this Environment key is removed whenever it is
                // non-empty.
                environment.DeleteValue(Path);
            }

            // This pool-level change is made only after the registry writes succeed. The results
            // of Set are not checked, and the delegate returns true once CommitSettings completes.
            ApplicationHostConfiguration processModel = new ApplicationHostConfiguration("applicationPools", this.PoolName, "processModel");
            processModel.Set("loadUserProfile", "true");
            processModel.Set("setProfileEnvironment", "true");
            processModel.CommitSettings();

            return true;
        }

        public bool DisableInstrumentation()
        {
            RegistryKey dummy = null;
            return OnUserProfile(ref dummy, true, DisableInstrumentationDelegate);
        }

        private bool DisableInstrumentationDelegate(RegistryKey environment)
        {
            // Each value is deleted only if present, because RegistryKey.DeleteValue(name) throws
            // when the value is missing.
            if (null != environment.GetValue(EnableProfiling))
            {
                environment.DeleteValue(EnableProfiling);
            }
            if (null != environment.GetValue(ProfilerCoClass))
            {
                environment.DeleteValue(ProfilerCoClass);
            }
            if (null != environment.GetValue(ValvaVio.Instrumentation.InstallerConstants.HOME_ENVIRONMENT_VARIABLE))
            {
                environment.DeleteValue(ValvaVio.Instrumentation.InstallerConstants.HOME_ENVIRONMENT_VARIABLE);
            }
                
            return true;
        }

        public static String ValvaVioDotnetAgentHome()
        {
            // GetDirectoryName strips the executable's file name from the entry assembly's
            // location.
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Adds a directory to a semicolon-separated list unless the list already contains it as a
        /// substring. A trailing backslash is dropped before appending, e.g. "C:\A" plus "C:\B\"
        /// gives "C:\A;C:\B". A null path returns toappend with its backslash kept, and an empty
        /// path gives "C:\B" with no semicolon.
        /// </summary>
        private String AppendToPath(String path, String toappend)
        {
            String newPath = "";
            if (path == null)
            {
                newPath = toappend;
            }
            else if (path.IndexOf(toappend) == -1)
            {
                newPath = path;

                if (newPath != String.Empty && !newPath.EndsWith(";"))
                {
                    newPath += ";";
                }

                if (toappend.EndsWith("\\"))
                {
                    toappend = toappend.Substring(0, toappend.Length - 1);
                }

                newPath += toappend;
            }
            else
            {
                newPath = path;
            }

            return newPath;
        }
    }
}
