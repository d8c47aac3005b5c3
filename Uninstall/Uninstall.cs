using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using BrameRel;
using Microsoft.Win32;
using System.Diagnostics;

namespace Uninstall
{
	static class Uninstall
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main(string[] arg)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			string baseloc = Path.GetDirectoryName(Application.ExecutablePath);
			string installloc = baseloc + Path.DirectorySeparatorChar;
			Localize lz = new Localize("uninstall");

			//確認
			if (MessageBox.Show(lz.GetString("exec", "Begin uninstallation. Are you sure?"),
				lz.GetString("confirm", "Confirm"),
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
			{
				return;
			}

			try
			{
				//インストーラーを実行
				if (File.Exists(installloc + Installer.INSTALLER_EXE))
					Process.Start(installloc + Installer.INSTALLER_EXE, "c").WaitForExit();

				//インストーラー登録情報取得
				Installer inst = new Installer();
				// The shortcut paths are read from the uninstall key, so they must be read before
				// that key is deleted below.
				string smloc = inst.GetInstallString("StartMenu");
				if (smloc != null && Directory.Exists(smloc))
					Directory.Delete(smloc, true);

				string dtloc = inst.GetInstallString("Desktop");
				if (dtloc != null && File.Exists(dtloc))
					File.Delete(dtloc);

				string suloc = inst.GetInstallString("StartUp");
				if (suloc != null && File.Exists(suloc))
					File.Delete(suloc);

				RegistryKey ukey = Registry.LocalMachine.OpenSubKey(Installer.UninstallReg, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (ukey != null)
				{
					// An ArgumentException here means the subkey is already gone, so it is
					// ignored.
					try { ukey.DeleteSubKeyTree(Installer.Guid); }
					catch (ArgumentException) { }
					ukey.Close();
				}

				ProcessStartInfo psi = new ProcessStartInfo();
				psi.UseShellExecute = false;
				psi.WindowStyle = ProcessWindowStyle.Hidden;
				psi.FileName = "cmd";
				// "cd .." moves the shell out of the folder so its own working directory does not
				// hold the folder open. It is started without waiting so this process can exit, and
				// "timeout" gives it that time, since the running uninstall.exe cannot be deleted.
				psi.Arguments = "/C timeout /t 2 /nobreak > nul & cd .. & rmdir /s /q \"" + baseloc + "\"";
				Process.Start(psi);

				Application.Exit();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
	}
}
