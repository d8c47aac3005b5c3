/*
 * Reads and writes the Windows uninstall registry entry under HKEY_LOCAL_MACHINE for one of two
 * product variants, using the GUID chosen by the static install_type as the subkey name. Installed
 * tests whether that subkey exists. GetInstallString and SetInstallString each open or create the
 * subkey, read or write one string value, and close it again, and the named setters and getters
 * wrap them for fixed value names. install_type is shared by all instances, so it must be set
 * before any of them reads or writes. Otherwise every call goes to the touch variant's entry.
 */
using System;
using Microsoft.Win32;

namespace BrameRel
{
    public class Installer
    {
        public const int TOUCH = 0;
        public const int CONTROLLER = 1;
        /// <summary>
        /// Starts as TOUCH. Guid, the form titles, the default folder name and the shortcut names
        /// all branch on this one static value.
        /// </summary>
        public static int install_type = TOUCH;
        /// <summary>
        /// Each GUID is the subkey name under UninstallReg, so the two variants keep separate
        /// entries and one can be installed alongside the other.
        /// </summary>
        public static readonly string TouchGuid = "{D062CF19-F7F5-4591-9F05-57DA260E6BDF}";
        public static readonly string ContlGuid = "{AA853955-962B-4054-AFDF-4A7B88565786}";
        public static readonly string UninstallReg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public static readonly string INSTALLER_EXE = "DriverInstall.exe";
        public static readonly string UNINSTALL_EXE = "uninstall.exe";

        private static readonly string sInstallLocation = "InstallLocation";
        private static readonly string DisplayName = "DisplayName";
        private static readonly string UninstallString = "UninstallString";

        /// <summary>
        /// インストール種別に応じた Guid
        /// </summary>
        public static string Guid { get { return install_type == CONTROLLER ? ContlGuid : TouchGuid; } }
        /// <summary>
        /// インストール済みかチェック
        /// </summary>
        public bool Installed
        {
            get
            {
                // OpenSubKey without a writable flag opens the key read-only and gives null when
                // the subkey is absent. A key with no values still counts as installed.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallReg + Guid);
                if (key == null)
                    return false;
                key.Close();
                return true;
            }
        }
        #region ヘルパーメソッド
        public string GetInstallString(string name)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallReg + Guid);
            if (key == null)
                return null;
            // The "as" cast gives null both for a missing value and for a value stored as a
            // non-string registry type.
            string str = key.GetValue(name) as string;
            key.Close();
            return str;
        }
        public void SetInstallString(string name, string value)
        {
            // CreateSubKey opens the subkey if it exists and creates it otherwise. Any first write
            // therefore makes Installed report true from then on.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallReg + Guid);
            if (key == null)
                return;
            key.SetValue(name, value);
            key.Close();
        }
        #endregion ヘルパーメソッド
        #region レジストリ操作
        public void SetInstallLocation(string loc)
        {
            SetInstallString(sInstallLocation, loc);
        }
        public string GetInstallLocation()
        {
            return GetInstallString(sInstallLocation);
        }
        public void SetDisplayName(string name)
        {
            SetInstallString(DisplayName, name);
        }
        public string GetDisplayName()
        {
            return GetInstallString(DisplayName);
        }
        public void SetUninstallString(string cmd)
        {
            SetInstallString(UninstallString, cmd);
        }
        public string GetUninstallString()
        {
            return GetInstallString(UninstallString);
        }
        public void SetDisplayIcon(string loc)
        {
            SetInstallString("DisplayIcon", loc);
        }
        public void SetInstallDate()
        {
            // Stored as eight digits: four for the year, then two for the month and two for the
            // day.
            SetInstallString("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
        public void SetPublisher(string name)
        {
            SetInstallString("Publisher", name);
        }
        #endregion レジストリ操作
    }
}
