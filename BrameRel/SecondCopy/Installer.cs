using System;
using Microsoft.Win32;

namespace BrameRel
{
	public class Installer
	{
		/// <summary>
		/// A value of 1 selects ContlGuid, and any other value selects TouchGuid. Every registry
		/// method works under the key chosen here, so changing it redirects all of them.
		/// </summary>
		public static int install_type = 1;

		public static readonly string TouchGuid = "{D062CF19-F7F5-4591-9F05-57DA260E6BDF}";
		public static readonly string ContlGuid = "{AA853955-962B-4054-AFDF-4A7B88565786}";
		/// <summary>
		/// The trailing backslash lets the GUID be appended directly to form the subkey path.
		/// </summary>
		public static readonly string UninstallReg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

		public static readonly string INSTALLER_EXE = "DriverInstall.exe";
		public static readonly string UNINSTALL_EXE = "uninstall.exe";

		public static string Guid { get { return install_type == 1 ? ContlGuid : TouchGuid; } }

		private static readonly string sInstallLocation = "InstallLocation";
		private static readonly string DisplayName = "DisplayName";
		private static readonly string UninstallString = "UninstallString";

		/// <summary>
		/// インストール済みかどうか
		/// </summary>
		public bool Installed
		{
			get
			{
				// The key is opened read-only, and only its existence is tested.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallReg + Guid);
				if (key == null)
					return false;

				key.Close();
				return true;
			}
		}

		/// <summary>
		/// インストール情報を得る
		/// </summary>
		/// <param name="name">設定名</param>
		/// <returns>得た設定</returns>
		public string GetInstallString(string name)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallReg + Guid);
			if (key == null)
				return null;

			// Values that are not strings, such as DWORD values, come back as null, just like
			// missing ones.
			string val = key.GetValue(name) as string;
			key.Close();
			return val;
		}
		/// <summary>
		/// インストール情報を設定する
		/// </summary>
		/// <param name="name">設定名</param>
		/// <param name="value">設定</param>
		public void SetInstallString(string name, string value)
		{
			// CreateSubKey creates the key if it is absent. Writing under HKLM needs write access
			// to it.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallReg + Guid);
			if (key == null)
				return;

			key.SetValue(name, value);
			key.Close();
		}
		/// <summary>
		/// インストールしたディレクトリを設定する
		/// </summary>
		/// <param name="loc">ディレクトリ</param>
		public void SetInstallLocation(string loc)
		{
			SetInstallString(sInstallLocation, loc);
		}
		/// <summary>
		/// インストールしたディレクトリを得る
		/// </summary>
		/// <returns>ディレクトリ</returns>
		public string GetInstallLocation()
		{
			return GetInstallString(sInstallLocation);
		}
		/// <summary>
		/// 表示するタイトルを設定する
		/// </summary>
		/// <param name="name">タイトル</param>
		public void SetDisplayName(string name)
		{
			SetInstallString(DisplayName, name);
		}
		/// <summary>
		/// 表示するタイトルを得る
		/// </summary>
		/// <returns>タイトル</returns>
		public string GetDisplayName()
		{
			return GetInstallString(DisplayName);
		}
		/// <summary>
		/// アンインストール時に使うコマンドを設定する
		/// </summary>
		/// <param name="cmd"></param>
		public void SetUninstallString(string cmd)
		{
			SetInstallString(UninstallString, cmd);
		}
		/// <summary>
		/// アンインストール時に使うコマンドを得る
		/// </summary>
		/// <returns>コマンド</returns>
		public string GetUninstallString()
		{
			return GetInstallString(UninstallString);
		}
		/// <summary>
		/// 表示されるアイコンを設定する
		/// </summary>
		/// <param name="loc">設定する</param>
		public void SetDisplayIcon(string loc)
		{
			SetInstallString("DisplayIcon", loc);
		}
		/// <summary>
		/// インストールした日付を設定する
		/// </summary>
		public void SetInstallDate()
		{
			// The date is stored as an eight-digit year, month and day string in local time.
			SetInstallString("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
		}
		/// <summary>
		/// 開発元を設定する
		/// </summary>
		/// <param name="name">設定する</param>
		public void SetPublisher(string name)
		{
			SetInstallString("Publisher", name);
		}
	}
}
