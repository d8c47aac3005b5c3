/*
 * Main installer window with an Install/Repair button and an Uninstall button. Install first
 * checks that Client.exe is not running from the recorded install folder, then gets the folder and
 * shortcut choices from InsFolderForm. It then runs OnWorkInstall on a BackgroundWorker, which
 * copies files, runs the driver tool, creates shortcuts and writes the uninstall registry entry,
 * logging each step. On failure it rolls back only when no uninstall entry exists. The field w is
 * non-null while that work runs: it blocks both buttons and closing the window, and
 * OnCompleteInstall clears it. SetMessage moves progress text from the worker thread onto the UI
 * thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using BrameRel;

namespace SetUp
{
    public class MainForm : Form
    {
        private static readonly string CLIENT_EXE = "Client.exe";
        /// <summary>
        /// Ends with a separator, so "files" can be appended directly to form the source folder
        /// next to the setup executable.
        /// </summary>
        private readonly string exefolder = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar;
        private Installer ins;
        private Localize l;
        private string folder;
        /// <summary>
        /// Lets SetMessage re-invoke itself on the UI thread through Control.Invoke.
        /// </summary>
        private delegate void SetMessageHandler(string msg);
        //バックグラウンドワーカー
        private BackgroundWorker w;
        /// <summary>
        /// These three flags and folder are copied from the dialog before the worker starts and
        /// only read by the worker afterwards. start means the Start Menu option.
        /// </summary>
        private bool start;
        private bool desktop;
        private bool startup;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            l = new Localize("setup");
            ins = new Installer();
            // The presence of the uninstall key decides between first-install mode and repair
            // mode.
            if (!ins.Installed)
            {
                btnUninstall.Enabled = false;
                btnInstall.Text = l.GetString("install",btnInstall.Text);
            }
            else
                ChangeToRepair();
            if(Installer.install_type==Installer.TOUCH)
                Text = l.GetString("title_touch","Windows MultiTouchPad Installer");
            else
                Text = l.GetString("title_cont", "Windows Controller Installer");
            btnUninstall.Text = l.GetString("uninstall",btnUninstall.Text);
            lblMsg.Text = l.GetString("select",lblMsg.Text);
        }
        /// <summary>
        /// 終了時
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing the window while the worker runs is refused with a beep.
            if (w != null)
            {//キャンセル出来ません
                SystemSounds.Beep.Play();
                e.Cancel = true;
            }
        }
        /// <summary>
        /// クライアントをチェック
        /// 起動中の Client.exe をチェックする
        /// </summary>
        /// <returns></returns>
        public bool CheckClient()
        {
            // GetProcessesByName matches the process name without ".exe", so copies of a
            // same-named program started from other folders are also listed here.
            Process[] procs = Process.GetProcessesByName("Client");
            if (procs.Length > 0)
            {
                // InstallLocation is written with a trailing separator, so appending the file name
                // gives the full path to compare against.
                string client = ins.GetInstallLocation() + CLIENT_EXE;
                if (client != null)
                {
                    foreach (Process proc in procs)
                    {
                        try
                        {
                            // The comparison ignores case, since Windows paths differ only in
                            // letter case.
                            if (proc.MainModule.FileName.Equals(client, StringComparison.OrdinalIgnoreCase))
                            {
                                MessageBox.Show(
                                    l.GetString("clientwork", "Client.exe is working. Please exit it."),
                                    l.GetString("notice", "Notice"), 
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                                // The first match stops the check, and the caller abandons the
                                // install or uninstall.
                                return false;
                            }
                        }
                        // 他のユーザーやビット数の違うプロセスはモジュールを読めないので飛ばす
                        catch (Win32Exception) { }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// 削除ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickUninstall(object sender, EventArgs e)
        {
            if (w != null)
            {//キャンセル出来ません
                SystemSounds.Beep.Play();
                return;
            }
            if (!CheckClient())
                return;
            try
            {
                // Any exception from starting the registered uninstall command is ignored, and the
                // window closes either way.
                Process.Start(ins.GetUninstallString());
            }
            catch { }
            // Close succeeds here because w is null, so OnClosing does not cancel it.
            Close();
        }
        /// <summary>
        /// インストールボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickInstall(object sender, EventArgs e)
        {
            if (w != null)
            {//キャンセル出来ません
                SystemSounds.Beep.Play();
                return;
            }
            if (!CheckClient())
                return;
            InsFolderForm f = new InsFolderForm();
            // Null on a first install makes the dialog propose a default folder. A recorded
            // location locks the dialog to that folder.
            f.Folder = ins.GetInstallLocation();
            if(f.ShowDialog()==DialogResult.Cancel)
                return;
            folder = f.Folder;
            start = f.StartMenu;
            desktop = f.Desktop;
            startup = f.StartUp;
            // Clears the red color left by an earlier failed run.
            lblMsg.ForeColor = SystemColors.ControlText;
            // A new worker is made for each run. w is assigned before RunWorkerAsync, so the
            // guards in the handlers take effect at once.
            w = new BackgroundWorker();
            w.DoWork += new DoWorkEventHandler(OnWorkInstall);
            w.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnCompleteInstall);
            w.RunWorkerAsync();
        }
        /// <summary>
        /// メッセージを設定
        /// </summary>
        /// <param name="msg"></param>
        private void SetMessage(string msg)
        {
            // Called from the worker thread. Invoke blocks the worker until the label has been
            // updated on the UI thread.
            if (lblMsg.InvokeRequired)
            {
                lblMsg.Invoke(new SetMessageHandler(SetMessage), msg);
            }
            else
                lblMsg.Text = msg;
        }
        /// <summary>
        /// 実際の実行処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnWorkInstall(object sender, DoWorkEventArgs e)
        {
            string tmp = Path.GetTempPath();
            if (!tmp.EndsWith(Path.DirectorySeparatorChar.ToString()))
                tmp += Path.DirectorySeparatorChar;
            string desk = null;
            string startDir = null;
            string startupPath = null;

            //logを残す
            FileStream fs = null;
            // ログを作れなくても catch のロールバックが書けるように、初めは捨てるだけの Writer
            StreamWriter sw = StreamWriter.Null;
            try
            {
                // FileMode.Create overwrites the previous run's log, so only the latest attempt is
                // kept.
                fs = new FileStream(tmp + "winmulti.log", FileMode.Create);
                sw = new StreamWriter(fs, Encoding.UTF8);
                sw.WriteLine("Create directry : " + folder);
                //フォルダー作成
                Directory.CreateDirectory(folder);
                //ファイルをコピー
                string[] files = Directory.GetFiles(exefolder + @"files");
                foreach (string path in files)
                {
                    string fn = Path.GetFileName(path);
                    sw.WriteLine("Copy {0} to {1}",path, folder + fn);
                    SetMessage(string.Format(l.GetString("copying","Copying {0}"),fn));
                    // Overwrite is true, so a repair replaces the files that are already there.
                    System.IO.File.Copy(path, folder + fn, true);
                }
                string[] folders = new string[]{ "ja-JP" };
                foreach (string fld in folders)
                {
                    Directory.CreateDirectory(folder + fld);
                    files = Directory.GetFiles(exefolder + @"files\" + fld);
                    foreach (string path in files)
                    {
                        string fn = Path.GetFileName(path);
                        SetMessage(string.Format(l.GetString("copying", "Copying {0}"), fn));
                        string dest = folder + fld + Path.DirectorySeparatorChar + fn;
                        sw.WriteLine("Copy {0} to {1}", path, dest);
                        System.IO.File.Copy(path, dest, true);
                    }
                }
                
                //ドライバのインストール
                SetMessage(l.GetString("insdriver", "Installing driver. Please accept."));
                // Installed is checked before the registry is written near the end of this method.
                // A first install therefore passes "i" and a repair passes "r".
                string arg = ins.Installed ? "r" : "i";
                sw.WriteLine("Driver install with : {0} {1}",
                    folder + Installer.INSTALLER_EXE, arg);
                ProcessStartInfo pr = new ProcessStartInfo();
                pr.FileName = folder + Installer.INSTALLER_EXE;
                pr.Arguments = arg;
                // Standard output is redirected so that the driver tool's text ends up in the log.
                pr.RedirectStandardOutput = true;
                pr.UseShellExecute = false;
                pr.CreateNoWindow = true;
                pr.StandardOutputEncoding = Encoding.UTF8;
                Process proc = Process.Start(pr);
                // 出力を読み切ってから終了を待つ (先に待つとパイプが一杯になった子が止まる)
                sw.Write(proc.StandardOutput.ReadToEnd());
                //起動の終了を待つ
                proc.WaitForExit();
                // A nonzero exit code raises an exception, which sends control into the catch
                // block. Its localized message ends up in the status label.
                if (proc.ExitCode != 0)
                {
                    throw new Exception(l.GetString("drvfail", "Driver installation failed"));
                }
                //ショートカット作成
                SetMessage(l.GetString("shortcut", "Creating shortcuts"));
                string name;
                // This one name is used for the Start Menu folder, the desktop and startup
                // shortcut file names, and DisplayName.
                if (Installer.install_type == Installer.TOUCH)
                    name = l.GetString("multitouch", "MultiTouchPad");
                else
                    name = l.GetString("controller", "WinController");
                if (start)
                {
                    startDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs) + Path.DirectorySeparatorChar;
                    startDir += name + Path.DirectorySeparatorChar;
                    Directory.CreateDirectory(startDir);
                    // All files in the Start Menu folder are deleted first, so shortcuts from an
                    // earlier install do not remain. Subfolders are left alone.
                    files = Directory.GetFiles(startDir);
                    //ショートカットを削除
                    foreach (string path in files)
                        System.IO.File.Delete(path);
                    sw.WriteLine("Craete shortcut to " + startDir);
                    WshShellClass shell = new WshShellClass();
                    IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)
                        shell.CreateShortcut(startDir + l.GetString("client", "Client") + ".lnk");
                    link.TargetPath = folder + CLIENT_EXE;
                    link.Save();
                    link = (IWshRuntimeLibrary.IWshShortcut)
                        shell.CreateShortcut(startDir + l.GetString("uninstall", "Uninstall") + ".lnk");
                    link.TargetPath = folder + Installer.UNINSTALL_EXE;
                    link.Save();
                    // Only the controller variant gets a third shortcut, which points at
                    // Studio.exe.
                    if (Installer.install_type == Installer.CONTROLLER)
                    {
                        link = (IWshRuntimeLibrary.IWshShortcut)
                        shell.CreateShortcut(startDir + l.GetString("studio", "Skin Creation Tool") + ".lnk");
                        link.TargetPath = folder + "Studio.exe";
                        link.Save();
                    }
                    // Records the path in the same uninstall key. SetInstallString creates that
                    // key, so from here on Installed reports true.
                    ins.SetInstallString("StartMenu", startDir);
                }
                if (desktop)
                {
                    // desk holds the full .lnk path so that the rollback can delete exactly this
                    // file.
                    desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + Path.DirectorySeparatorChar;
                    WshShellClass shell = new WshShellClass();
                    desk = desk + name + ".lnk";
                    IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(desk);
                    link.TargetPath = folder + CLIENT_EXE;
                    link.Save();
                    sw.WriteLine("Craete shortcut to " + desk);
                    ins.SetInstallString("Desktop", desk);
                }
                if (startup)
                {
                    // startupPath ends up as the full .lnk path, for the same reason as desk.
                    startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + Path.DirectorySeparatorChar;
                    WshShellClass shell = new WshShellClass();
                    startupPath = startupPath + name + ".lnk";
                    IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)
                        shell.CreateShortcut(startupPath);
                    link.TargetPath = folder + CLIENT_EXE;
                    link.Save();
                    sw.WriteLine("Create shortcut to " + startupPath);
                    ins.SetInstallString("StartUp", startupPath);
                }
                sw.WriteLine("Write install info to registry");
                //情報登録
                SetMessage(l.GetString("insinfo", "Writing install informations"));
                // These values are written only after every earlier step has succeeded. The
                // UninstallString points at uninstall.exe in the install folder.
                ins.SetInstallLocation(folder);
                ins.SetInstallDate();
                ins.SetDisplayName(name);
                ins.SetDisplayIcon(folder + CLIENT_EXE);
                ins.SetPublisher(l.GetString("bramerel", "Example Publisher"));
                ins.SetUninstallString(folder + Installer.UNINSTALL_EXE);
                sw.WriteLine("Installation finished");
            }
            catch (Exception ex)
            {//ロールバック
                // The exception is stored in e.Result instead of being allowed to escape DoWork,
                // so OnCompleteInstall sees it through Result rather than Error.
                sw.WriteLine("Error : {0}", ex.Message);
                sw.Write("Trace :\n{0}", ex.StackTrace);
                e.Result = ex;
                try
                {
                    // Rollback runs only when no uninstall key exists at the time of the failure.
                    // Otherwise the files, shortcuts and registry entry are left as they are.
                    if (!ins.Installed)
                    {
                        sw.WriteLine("Uninstall driver");
                        ProcessStartInfo pr = new ProcessStartInfo();
                        pr.FileName = folder + Installer.INSTALLER_EXE;
                        // The driver tool is called with "c", unlike the "i" or "r" used for
                        // installing.
                        pr.Arguments = "c";
                        pr.UseShellExecute = false;
                        pr.CreateNoWindow = true;
                        // Waits for the driver tool before its folder is deleted. The tool is run only
                        // if it was copied before the failure.
                        if (System.IO.File.Exists(pr.FileName))
                        {
                            Process proc = Process.Start(pr);
                            proc.WaitForExit();
                        }
                        // Deletes the whole install folder recursively, including everything
                        // copied during this run.
                        if (Directory.Exists(folder))
                        {
                            sw.WriteLine("Delete : {0}", folder);
                            Directory.Delete(folder, true);
                        }
                        // desk, startDir and startupPath stay null for options that were not
                        // chosen or not reached, and Exists returns false for null, so those steps
                        // are skipped.
                        if (System.IO.File.Exists(desk))
                        {
                            sw.WriteLine("Delete : {0}", desk);
                            System.IO.File.Delete(desk);
                        }
                        if (Directory.Exists(startDir))
                        {
                            sw.WriteLine("Delete : {0}", startDir);
                            Directory.Delete(startDir, true);
                        }
                        if (System.IO.File.Exists(startupPath))
                        {
                            sw.WriteLine("Delete : {0}", startupPath);
                            System.IO.File.Delete(startupPath);
                        }
                        sw.WriteLine("Delete registry");
                        // The parent Uninstall key is opened writable because deleting a subkey
                        // needs write access to its parent.
                        RegistryKey uninst = Registry.LocalMachine.OpenSubKey(
                            Installer.UninstallReg, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (uninst != null)
                        {
                            try
                            {
                                uninst.DeleteSubKeyTree(Installer.Guid);
                            }
                            catch (ArgumentException) { } // if no subkey 'Guid' return           
                            uninst.Close();
                        }
                    }
                }
                catch (Exception rbex)
                {
                    sw.WriteLine("Error : {0}", rbex.Message);
                    sw.Write("Trace :\n{0}", rbex.StackTrace);
                }
            }
            finally
            {
                // fs is null when the log could not be created, and sw is then the Null writer, so
                // nothing needs closing. Otherwise sw is flushed before fs is closed so buffered
                // log lines reach the file.
                if (fs != null)
                {
                    sw.Flush();
                    fs.Close();
                }
            }
        }
        /// <summary>
        /// 実行完了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCompleteInstall(object sender, RunWorkerCompletedEventArgs e)
        {
            // OnWorkInstall sets Result only in its catch block, so a null Result means success.
            if (e.Result is Exception)
            {//エラー
                lblMsg.ForeColor = System.Drawing.Color.Red;
                lblMsg.Text = ((Exception)e.Result).Message;
            }
            else
            {
                MessageBox.Show(this, l.GetString("complete", "Installation completed."),
                    l.GetString("info", "Information"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                // After a successful install, the window switches to repair mode and enables
                // Uninstall, as it does at startup when an entry exists.
                ChangeToRepair();
                btnUninstall.Enabled = true;
                lblMsg.Text = l.GetString("select", "Please select");
            }
            // Clearing w re-enables both buttons and lets the window close.
            w = null;
        }
        /// <summary>
        /// 修復モードに切り替え
        /// </summary>
        private void ChangeToRepair()
        {
            // Switches the install button's image and text to repair mode. It does not change what
            // OnClickInstall does.
            btnInstall.Image = SetUp.Properties.Resources.repair;
            btnInstall.Text = l.GetString("repair", "Repair/Update");
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.lblMsg = new System.Windows.Forms.Label();
            this.btnUninstall = new System.Windows.Forms.Button();
            this.btnInstall = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMsg
            // 
            this.lblMsg.Location = new System.Drawing.Point(10, 210);
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new System.Drawing.Size(390, 20);
            this.lblMsg.TabIndex = 4;
            this.lblMsg.Text = "Please select";
            this.lblMsg.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btnUninstall
            // 
            this.btnUninstall.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnUninstall.Image = SetUp.Properties.Resources.uninstall;
            this.btnUninstall.Location = new System.Drawing.Point(210, 10);
            this.btnUninstall.Name = "btnUninstall";
            this.btnUninstall.Size = new System.Drawing.Size(190, 190);
            this.btnUninstall.TabIndex = 2;
            this.btnUninstall.Text = "Uninstall";
            this.btnUninstall.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnUninstall.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnUninstall.UseVisualStyleBackColor = true;
            this.btnUninstall.Click += new System.EventHandler(this.OnClickUninstall);
            // 
            // btnInstall
            // 
            this.btnInstall.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnInstall.Image = SetUp.Properties.Resources.install;
            this.btnInstall.Location = new System.Drawing.Point(10, 10);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(190, 190);
            this.btnInstall.TabIndex = 0;
            this.btnInstall.Text = "Install";
            this.btnInstall.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnInstall.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.OnClickInstall);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(411, 231);
            this.Controls.Add(this.lblMsg);
            this.Controls.Add(this.btnUninstall);
            this.Controls.Add(this.btnInstall);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Windows MultiTouchPad Installer";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.Button btnUninstall;
        private System.Windows.Forms.Label lblMsg;
    }
}
