/*
 * Asks the user for an install folder and three shortcut options, and hands them back through
 * properties once the dialog closes. The caller sets Folder before ShowDialog: null means no
 * earlier install, so OnLoad proposes Program Files plus a product subfolder, and any other value
 * is shown locked. The folder browser runs the same path-building step on the folder the user
 * picks. OnClosing copies the text box and the check boxes into fields, and on OK it refuses to
 * close while the path is not rooted.
 */
using System;
using System.Windows.Forms;
using System.IO;
using BrameRel;

namespace SetUp
{
    public class InsFolderForm : Form
    {
        private string folder;
        private bool startmenu;
        private bool startup;
        private bool desktop;
        /// <summary>
        /// The "setting" table for this dialog. It is kept for the form's lifetime but used only in
        /// the constructor.
        /// </summary>
        private Localize l;

        /// <summary>
        /// フォルダ
        /// </summary>
        public string Folder { get { return folder; } set { folder = value; } }
        /// <summary>
        /// スタートメニュー登録付き
        /// </summary>
        public bool StartMenu { get { return startmenu; } }
        /// <summary>
        /// スタートアップ登録付き
        /// </summary>
        public bool StartUp { get { return startup; } }
        /// <summary>
        /// デスクトップ登録付き
        /// </summary>
        public bool Desktop { get { return desktop; } }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public InsFolderForm()
        {
            InitializeComponent();
            l = new Localize("setting");
            // The designer texts serve as the defaults, so the dialog stays in English when the
            // table or a key is missing.
            this.Text = l.GetString("specify", this.Text);
            chkDesktop.Text = l.GetString("desktop", chkDesktop.Text);
            chkStartMenu.Text = l.GetString("startmenu", chkStartMenu.Text);
            chkStartUp.Text = l.GetString("startup", chkStartUp.Text);
            btnOK.Text = l.GetString("ok", btnOK.Text);
        }
        /// <summary>
        /// ロード時処理
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // MainForm passes the registry InstallLocation here, so null means no location has
            // been recorded yet.
            if (folder == null)
            {
                folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                UpdateFolderPath();
            }
            else
            {
                // An existing location cannot be changed, so a repair or update installs into the
                // same folder as before.
                txtFolder.Text = folder;
                txtFolder.Enabled = false;
                btnFolder.Enabled = false;
            }
        }
        /// <summary>
        /// フォルダパスの修正
        /// </summary>
        private void UpdateFolderPath()
        {
            // Ensures a trailing separator and then appends the product subfolder, also ending in
            // a separator. For example, "C:\Program Files" becomes "C:\Program
            // Files\WinMultiTouch\". MainForm joins file names straight onto this value.
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folder += Path.DirectorySeparatorChar;
            if (Installer.install_type == Installer.TOUCH)
                folder += "WinMultiTouch" + Path.DirectorySeparatorChar;
            else
                folder += "WinController" + Path.DirectorySeparatorChar;
            txtFolder.Text = folder;
        }
        /// <summary>
        /// フォルダ指定ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                // The browser always opens at Program Files, not at the folder shown in the text
                // box.
                fd.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                fd.ShowNewFolderButton = true;
                if (fd.ShowDialog() == DialogResult.Cancel)
                    return;
                // The product subfolder is appended to the chosen folder, not used as the folder
                // itself.
                folder = fd.SelectedPath;
            }
            UpdateFolderPath();
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // The text box is the source of truth, so a path typed or edited by hand is what the
            // caller receives.
            folder = txtFolder.Text;
            desktop = chkDesktop.Checked;
            startmenu = chkStartMenu.Checked;
            startup = chkStartUp.Checked;
            // Only the OK button is checked. Closing by the window's close box gives no OK result
            // and skips this check.
            if (DialogResult == DialogResult.OK)
                if (!Path.IsPathRooted(folder))
                {
                    // Places the balloon 60 pixels above the text box. Setting e.Cancel keeps the
                    // dialog open so the path can be corrected.
                    tooltip.Show("wrong", txtFolder, 0, -60);
                    e.Cancel = true;
                }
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
            this.components = new System.ComponentModel.Container();
            this.txtFolder = new System.Windows.Forms.TextBox();
            this.btnFolder = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tooltip = new System.Windows.Forms.ToolTip(this.components);
            this.chkStartMenu = new System.Windows.Forms.CheckBox();
            this.chkDesktop = new System.Windows.Forms.CheckBox();
            this.chkStartUp = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // txtFolder
            // 
            this.txtFolder.Location = new System.Drawing.Point(10, 10);
            this.txtFolder.Name = "txtFolder";
            this.txtFolder.Size = new System.Drawing.Size(350, 19);
            this.txtFolder.TabIndex = 0;
            // 
            // btnFolder
            // 
            this.btnFolder.Location = new System.Drawing.Point(360, 10);
            this.btnFolder.Name = "btnFolder";
            this.btnFolder.Size = new System.Drawing.Size(30, 20);
            this.btnFolder.TabIndex = 1;
            this.btnFolder.Text = "...";
            this.btnFolder.UseVisualStyleBackColor = true;
            this.btnFolder.Click += new System.EventHandler(this.OnClickFolder);
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(340, 70);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(50, 20);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // tooltip
            // 
            this.tooltip.IsBalloon = true;
            this.tooltip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
            this.tooltip.ToolTipTitle = "Notice";
            // 
            // chkStartMenu
            // 
            this.chkStartMenu.Checked = true;
            this.chkStartMenu.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStartMenu.Location = new System.Drawing.Point(10, 30);
            this.chkStartMenu.Name = "chkStartMenu";
            this.chkStartMenu.Size = new System.Drawing.Size(200, 20);
            this.chkStartMenu.TabIndex = 2;
            this.chkStartMenu.Text = "Append to Start Menu";
            this.chkStartMenu.UseVisualStyleBackColor = true;
            // 
            // chkDesktop
            // 
            this.chkDesktop.Checked = true;
            this.chkDesktop.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDesktop.Location = new System.Drawing.Point(10, 50);
            this.chkDesktop.Name = "chkDesktop";
            this.chkDesktop.Size = new System.Drawing.Size(200, 20);
            this.chkDesktop.TabIndex = 3;
            this.chkDesktop.Text = "Append to Desktop";
            this.chkDesktop.UseVisualStyleBackColor = true;
            // 
            // chkStartUp
            // 
            this.chkStartUp.Location = new System.Drawing.Point(10, 70);
            this.chkStartUp.Name = "chkStartUp";
            this.chkStartUp.Size = new System.Drawing.Size(200, 20);
            this.chkStartUp.TabIndex = 4;
            this.chkStartUp.Text = "Regist Start Up";
            this.chkStartUp.UseVisualStyleBackColor = true;
            // 
            // InsFolderForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(401, 100);
            this.Controls.Add(this.chkStartUp);
            this.Controls.Add(this.chkDesktop);
            this.Controls.Add(this.chkStartMenu);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnFolder);
            this.Controls.Add(this.txtFolder);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "InsFolderForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Please specify an install folder";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox txtFolder;
        private System.Windows.Forms.Button btnFolder;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.ToolTip tooltip;
        private System.Windows.Forms.CheckBox chkStartMenu;
        private System.Windows.Forms.CheckBox chkDesktop;
        private System.Windows.Forms.CheckBox chkStartUp;
    }
}
