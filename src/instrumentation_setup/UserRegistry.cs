/*
 * Opens the registry hive of an identity under HKEY_USERS for the span of a using block. The
 * constructor first looks for a hive already mounted under that name. Failing that, on Windows
 * only, it finds the profile folder through the account's SID in ProfileList, enables the restore
 * and backup privileges in the process token and mounts NTUSER.DAT under the given name. Failures
 * end up in the out error string rather than as exceptions, and loaded tells the caller whether
 * HKEY_USERS\name can be opened. Dispose unmounts only a hive this instance mounted itself, which
 * _loadedHere records.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace instrumentation_setup
{
    /// <summary>
    /// Gives access to an identity's registry hive under HKEY_USERS\&lt;name&gt; while the using
    /// block lasts. A hive that is not mounted is loaded from the profile's NTUSER.DAT (Windows
    /// only) and unloaded again on Dispose; a hive that was mounted already is left as it is.
    /// </summary>
    public class UserRegistry : IDisposable
    {
        /// <summary>
        /// Predefined handle value of HKEY_USERS, passed as hKey to RegLoadKey and RegUnLoadKey so
        /// the hive is mounted directly beneath it as HKEY_USERS\name.
        /// </summary>
        private static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
        private const string PROFILE_LIST = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        /// <summary>
        /// True while HKEY_USERS\&lt;name&gt; can be opened.
        /// </summary>
        public bool loaded;
        /// <summary>
        /// Set only when this instance called RegLoadKey successfully, so Dispose never unmounts a
        /// hive that was already mounted before the constructor ran.
        /// </summary>
        private bool _loadedHere;
        private readonly string _name;

        /// <summary>
        /// Every failure path leaves loaded false and puts a message in error, including exceptions
        /// from GetProfilePath and EnablePrivilege, which the catch below turns into text. Callers
        /// must check loaded or error before opening HKEY_USERS\name.
        /// </summary>
        public UserRegistry(string name, out string error)
        {
            _name = name;
            error = null;
            try
            {
                // A hive already mounted under this name is used as it is, and _loadedHere stays
                // false so Dispose leaves it mounted.
                using (RegistryKey hive = Registry.Users.OpenSubKey(name))
                {
                    if (hive != null)
                    {
                        loaded = true;
                        return;
                    }
                }

                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    error = string.Format("The registry hive of {0} is not present and can be loaded only on Windows.", name);
                    return;
                }

                string hiveFile = Path.Combine(GetProfilePath(name), "NTUSER.DAT");
                // RegLoadKey needs both privileges enabled in the caller's token. EnablePrivilege
                // throws when it cannot enable them, and the catch reports that through error.
                EnablePrivilege("SeRestorePrivilege");
                EnablePrivilege("SeBackupPrivilege");
                // RegLoadKey returns the Win32 error code itself instead of setting the last
                // error, so the code is turned into its message directly. A result of 0 means the
                // hive now sits at HKEY_USERS\name.
                int result = RegLoadKey(HKEY_USERS, name, hiveFile);
                if (result != 0)
                {
                    error = new Win32Exception(result).Message;
                    return;
                }
                loaded = true;
                _loadedHere = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        /// <summary>
        /// A second call does nothing, because _loadedHere is cleared after the first unload. For a
        /// hive that was mounted beforehand, both flags stay as they are.
        /// </summary>
        public void Dispose()
        {
            if (_loadedHere)
            {
                RegUnLoadKey(HKEY_USERS, _name);
                _loadedHere = false;
                loaded = false;
            }
        }

        /// <summary>
        /// The profile folder of the pool's identity "IIS APPPOOL\name", or of the account name.
        /// </summary>
        private static string GetProfilePath(string name)
        {
            // Tries the application pool's virtual account first and then the plain account name,
            // so for name "Foo" the order is "IIS APPPOOL\Foo" and then "Foo". A name that maps to
            // no SID is skipped through the empty catch.
            foreach (string account in new[] { @"IIS APPPOOL\" + name, name })
            {
                try
                {
                    string sid = new NTAccount(account).Translate(typeof(SecurityIdentifier)).Value;
                    using (RegistryKey profile = Registry.LocalMachine.OpenSubKey(PROFILE_LIST + "\\" + sid))
                    {
                        if (profile != null)
                        {
                            // ProfileImagePath may hold environment variables such as
                            // %SystemDrive%, so it is expanded before NTUSER.DAT is appended to
                            // it.
                            return Environment.ExpandEnvironmentVariables((string)profile.GetValue("ProfileImagePath"));
                        }
                    }
                }
                catch (IdentityNotMappedException)
                {
                }
            }
            // Reached when neither account maps to a SID that has a ProfileList entry. The
            // constructor passes this message on through error.
            throw new InvalidOperationException(string.Format("No user profile was found for {0}.", name));
        }

        #region Native

        [StructLayout(LayoutKind.Sequential)]
        private struct TokenPrivileges
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        private static void EnablePrivilege(string privilege)
        {
            IntPtr token;
            // 0x0028 combines TOKEN_ADJUST_PRIVILEGES (0x20) and TOKEN_QUERY (0x08), the access
            // that AdjustTokenPrivileges needs on the token.
            if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, 0x0028, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Attributes 2 is SE_PRIVILEGE_ENABLED, and each call changes exactly one
                // privilege.
                var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = 2 };
                // LookupPrivilegeValue writes the LUID straight into the struct's field, and a
                // null system name looks the privilege up on the local machine. The short-circuit
                // means AdjustTokenPrivileges runs only once the LUID is known.
                if (!LookupPrivilegeValue(null, privilege, out privileges.Luid) || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKey(UIntPtr hKey, string lpSubKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion
    }
}
