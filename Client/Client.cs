/*
 * Runs a tray-resident client that accepts connections from a remote device over Bluetooth or LAN
 * and hands each session's stream to a Device object for screen or input handling. MainForm wires
 * a Listener to its handlers, restores saved choices from Setting and starts listening on load
 * through a background worker. Incoming streams carry a "WCS" header, a version byte and a command
 * that either claims the single device slot or runs an action on the current device. A shared lock
 * guards that slot against the ten-minute timeout timer, and settings are written back only on a
 * real exit.
 */
namespace Client
{
    using Microsoft.VisualBasic.ApplicationServices;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using BrameRel;

    /// <summary>
    /// Picks how the listener is started. Only Bluetooth and LAN are chosen from the radio buttons,
    /// and OnSuccessConnect logs a port only for modes other than Bluetooth.
    /// </summary>
    public enum HostMode
    {
        Bluetooth = 0,
        LAN = 1,
        Internet = 2
    }

    /// <summary>
    /// Signature of the Listener's OnException event, which MainForm routes into the log.
    /// </summary>
    public delegate void ExceptionHandler(Exception ex);

    /// <summary>
    /// Holds at most one active Device at a time and swaps it according to the "allow other device"
    /// checkbox. Clicking the window's close box hides it rather than exiting.
    /// </summary>
    public class MainForm : Form
    {
        private IContainer components = null;
        private CheckBox chkDisconnect;
        private Button btnConnect;
        private ContextMenuStrip cmenuTask;
        private ComboBox cmbLAN;
        private LogList lstLog;
        private Label lblConnect;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label lblDevice;
        private Label lblPort;
        private Label lblVer;
        private Listener ln;
        private Setting setting;
        private NotifyIcon nicon;
        private Panel panel1;
        private Panel pnlLAN;
        private RadioButton rdoBT;
        private RadioButton rdoLAN;
        private TabControl tabData;
        private TabPage tpConnect;
        private TabPage tpInfo;
        private TabPage tpLog;
        private Timer timer;
        private ToolStripMenuItem tsExit;
        private ToolStripMenuItem tsSetting;
        /// <summary>
        /// The first of three Bluetooth service ids registered with the listener in the
        /// constructor.
        /// </summary>
        private Guid servicename = new Guid("D6ED8549-67BD-4136-9213-0A8DE9DCB9EA");
        private HidClient hc;
        /// <summary>
        /// Set only by the exit menu and the session events, so OnClosing can tell a real shutdown
        /// from a hide request.
        /// </summary>
        private bool exit;
        private BrameRel.Localize l;
        /// <summary>
        /// The single connected device slot; replaced or cleared only under lockobj, except where
        /// it is read into a local in OnAccessStream.
        /// </summary>
        private Device device;
        /// <summary>
        /// Guards device and lastaccess, which are shared by listener callbacks and the UI timer.
        /// </summary>
        private object lockobj = new object();
        /// <summary>
        /// Environment.TickCount of the last accepted claim request, used to drop repeats within
        /// one second.
        /// </summary>
        private int lastaccess;
        private MaskedTextBox txtPort;

        /// <summary>
        /// Event handlers are attached before the controls exist, but listening only begins in
        /// OnLoad, so no callback can reach lstLog before it is created.
        /// </summary>
        public MainForm()
        {
            this.ln = new Listener();
            this.ln.AppendBluetoothService(this.servicename);
            this.ln.AppendBluetoothService(new Guid("2C8E0AAE-9664-47FE-B76F-093739B5DB30"));
            this.ln.AppendBluetoothService(new Guid("87EB988E-060F-4B16-A345-5344101611E2"));
            this.ln.OnException += new ExceptionHandler(this.OnException);
            this.ln.OnAccessStream += new StreamHandler(this.OnAccessStream);
            this.ln.OnSuccessConnect += new SuccessHandler(this.OnSuccessConnect);
            // Must run before localization and setting restore, since those overwrite the
            // designer's default texts and values.
            this.InitializeComponent();
            this.l = new BrameRel.Localize("mainform");
            base.Text = this.l.GetString("title", base.Text);
            this.nicon.Text = this.l.GetString("ititle", this.nicon.Text);
            this.tsSetting.Text = this.l.GetString("setting", this.tsSetting.Text);
            this.tsExit.Text = this.l.GetString("exit", this.tsExit.Text);
            this.btnConnect.Text = this.l.GetString("connect", this.btnConnect.Text);
            this.tpLog.Text = this.l.GetString("log", this.tpLog.Text);
            this.tpInfo.Text = this.l.GetString("info", this.tpInfo.Text);
            this.tpConnect.Text = this.l.GetString("connect", this.tpConnect.Text);
            this.chkDisconnect.Text = this.l.GetString("allowother", this.chkDisconnect.Text);
            this.lblConnect.Text = this.l.GetString("connectto", this.lblConnect.Text);
            this.lblPort.Text = this.l.GetString("port", this.lblPort.Text);
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // lblVer's designer text holds a {0} placeholder. For assembly version 1.2.x.x it
            // becomes "... Ver 1.2".
            this.lblVer.Text = string.Format(this.lblVer.Text, version.Major + "." + version.Minor);
            this.setting = new Setting();
            this.setting.Load();
            this.txtPort.Text = this.setting.Port.ToString();
            // ConnectType 0 means LAN and any other value means Bluetooth, matching what OnClosing
            // writes.
            if (this.setting.ConnectType == 0)
            {
                this.rdoLAN.Checked = true;
            }
            else
            {
                this.rdoBT.Checked = true;
            }
            this.chkDisconnect.Checked = this.setting.OtherDevice;
            foreach (NetworkDevice device in NetworkDevice.GetNetworkDevices())
            {
                this.cmbLAN.Items.Add(device);
            }
            // The saved device name is matched against each adapter's name ignoring case. The
            // first match becomes the selection.
            bool found = false;
            foreach (NetworkDevice device in this.cmbLAN.Items)
            {
                if (device.name.Equals(this.setting.DeviceName, StringComparison.CurrentCultureIgnoreCase))
                {
                    this.cmbLAN.SelectedItem = device;
                    found = true;
                    break;
                }
            }
            // With no adapters at all, LAN is disabled and Bluetooth forced. Otherwise an
            // unmatched saved name falls back to the first adapter.
            if (!found)
            {
                if (this.cmbLAN.Items.Count == 0)
                {
                    this.rdoLAN.Enabled = this.pnlLAN.Enabled = false;
                    this.rdoBT.Enabled = true;
                    this.rdoBT.Checked = true;
                }
                else
                {
                    this.cmbLAN.SelectedIndex = 0;
                }
            }
            this.hc = new HidClient();
            // Static hooks shared by every Device; they are set here, before any connection can
            // create a Device.
            Device.HidClient = this.hc;
            Device.LogList = this.lstLog;
            // Manual placement overrides the CenterScreen value set in InitializeComponent and
            // puts the window at the bottom-right corner of the primary screen's working area.
            this.StartPosition = FormStartPosition.Manual;
            base.Left = Screen.PrimaryScreen.WorkingArea.Width - base.Width;
            base.Top = Screen.PrimaryScreen.WorkingArea.Height - base.Height;
            // These static subscriptions are removed in OnClosed.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(this.OnDisplaySettingChanged);
            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(this.OnSessionEnding);
            Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(this.OnSessionSwitch);
        }

        /// <summary>
        /// Called by the listener for each accepted stream. A header other than "WCS" ends the call
        /// without a reply.
        /// </summary>
        private void OnAccessStream(Stream s)
        {
            BinaryReader reader = new BinaryReader(s);
            if (Encoding.UTF8.GetString(reader.ReadBytes(3)) == "WCS")
            {
                int version = reader.Read();
                // A version byte above 101 only logs a warning; handling continues. Read returns
                // -1 at end of stream, which matches no command case.
                if (version > 101)
                {
                    this.lstLog.AppendLog(LogState.Warning, this.l.GetString("updateclient", "Please update this client software."));
                }
                // Command 0 asks to claim the device slot. Command 1 carries an action for the
                // device already in the slot.
                int command = reader.Read();
                switch (command)
                {
                    case 0:
                        lock (this.lockobj)
                        {
                            // Claims arriving under a second apart are ignored with no reply. For
                            // example, lastaccess 4500 and now 5000 gives 500, so the request is
                            // skipped.
                            int tickCount = Environment.TickCount;
                            if (tickCount - this.lastaccess >= 1000)
                            {
                                this.lastaccess = tickCount;
                                // An empty slot is always taken. An occupied slot is taken over
                                // only when the checkbox allows other devices, and the old Device
                                // is disposed first.
                                if ((this.device == null) || this.chkDisconnect.Checked)
                                {
                                    if (this.device != null)
                                    {
                                        this.device.Dispose();
                                    }
                                    // The reply byte tells the peer the outcome: 1 means accepted,
                                    // 0 means refused because a device is already connected.
                                    s.WriteByte(1);
                                    this.lstLog.AppendLog(LogState.Info, this.l.GetString("log_newdevice", "New device accessed"));
                                    this.device = new Device();
                                }
                                else
                                {
                                    s.WriteByte(0);
                                    this.lstLog.AppendLog(LogState.Info, this.l.GetString("log_fulldevice", "There was a connection exceeding a Maximum Connections of devices."));
                                }
                            }
                        }
                        break;
                    case 1:
                        // タイマーや他の接続が this.device を入れ替えても、この接続は読んだ端末を使う
                        Device device = this.device;
                        if (device != null)
                        {
                            // Marks the device as seen so the next timer tick keeps it.
                            device.Active = true;
                            // One byte picks the RemoteAction: 0 CONNECT, 1 SCREEN, 2 INPUT, 3
                            // DISCONNECT. Any other value returns without effect.
                            RemoteAction action = (RemoteAction) reader.ReadByte();
                            switch (action)
                            {
                                case RemoteAction.SCREEN:
                                    // SCREEN and INPUT give the stream to the device's loop and
                                    // return, so these sessions never clear the slot.
                                    device.CaptureLoop(s, false, this.l);
                                    return;

                                case RemoteAction.INPUT:
                                    device.InputLoop(s, this.l);
                                    return;

                                // CONNECT and DISCONNECT both fall through to release the slot.
                                case RemoteAction.CONNECT:
                                case RemoteAction.DISCONNECT:
                                    break;

                                default:
                                    return;
                            }
                            lock (this.lockobj)
                            {
                                // 他の接続が作った新しい端末は切らない
                                if (this.device == device)
                                {
                                    this.device.Dispose();
                                    this.device = null;
                                }
                            }
                            // The format argument is passed along with the localized text. Text
                            // without a placeholder prints unchanged.
                            this.lstLog.AppendLog(LogState.Info, string.Format(this.l.GetString("log_disconnect", "Device disconnected"), command));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Restarts listening in the mode selected by the radio buttons.
        /// </summary>
        private void OnClickConnect(object sender, EventArgs e)
        {
            this.ChangeHost(this.rdoLAN.Checked ? HostMode.LAN : HostMode.Bluetooth);
        }

        private void OnClickExit(object sender, EventArgs e)
        {
            this.exit = true;
            base.Close();
        }

        private void OnClickIcon(object sender, EventArgs e)
        {
            base.Activate();
        }

        /// <summary>
        /// Toggles window visibility and keeps the tray menu's check mark in step with it.
        /// </summary>
        private void OnClickSetting(object sender, EventArgs e)
        {
            if (!base.Visible)
            {
                this.tsSetting.Checked = true;
                base.Visible = true;
            }
            else
            {
                this.tsSetting.Checked = false;
                base.Visible = false;
            }
        }

        /// <summary>
        /// Releases the input client and stops the listener before unhooking system events, so no
        /// callback outlives the form.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            this.hc.Disconnect();
            this.ln.Stop();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(this.OnDisplaySettingChanged);
            Microsoft.Win32.SystemEvents.SessionEnding -= new Microsoft.Win32.SessionEndingEventHandler(this.OnSessionEnding);
            Microsoft.Win32.SystemEvents.SessionSwitch -= new Microsoft.Win32.SessionSwitchEventHandler(this.OnSessionSwitch);
            base.OnClosed(e);
        }

        /// <summary>
        /// Unless exit is set, closing is cancelled and the window is just hidden. A real exit
        /// saves the port, adapter, mode and checkbox state.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!this.exit)
            {
                e.Cancel = true;
                this.OnClickSetting(this.tsSetting, e);
            }
            else
            {
                int port;
                // The masked text may carry padding. " 2850" still parses as 2850. Unparsable text
                // leaves the previously saved port unchanged.
                if (int.TryParse(this.txtPort.Text, out port))
                {
                    this.setting.Port = port;
                }
                this.setting.DeviceName = (this.cmbLAN.SelectedItem != null) ? this.cmbLAN.SelectedItem.ToString() : string.Empty;
                // Stored as 0 for LAN and 1 for Bluetooth, which the constructor reads back.
                this.setting.ConnectType = this.rdoLAN.Checked ? 0 : 1;
                this.setting.OtherDevice = this.chkDisconnect.Checked;
                this.setting.Save();
            }
            base.OnClosing(e);
        }

        private void OnDblClickIcon(object sender, EventArgs e)
        {
            this.OnClickSetting(sender, e);
        }

        private void OnDisplaySettingChanged(object sender, EventArgs e)
        {
            this.hc.UpdateScreenSize();
        }

        /// <summary>
        /// Starts listening as soon as the form loads, using the restored choices.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.OnClickConnect(this.btnConnect, e);
        }

        private void OnException(Exception ex)
        {
            this.lstLog.AppendLog(LogState.Error, ex.Message);
            this.lstLog.AppendLog(LogState.Error, this.l.GetString("log_abort", "Connection aborted"));
        }

        private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            this.exit = true;
            base.Close();
        }

        /// <summary>
        /// Any session switch, such as a lock or user change, exits the app the same way session
        /// ending does.
        /// </summary>
        private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            this.exit = true;
            base.Close();
        }

        /// <summary>
        /// Bluetooth logs only the address; other modes log the address and the port.
        /// </summary>
        private void OnSuccessConnect(Listener ln)
        {
            string message = this.l.GetString("log_success", "Connected");
            if (ln.HostMode == HostMode.Bluetooth)
            {
                message = message + string.Format(" (Address : {0})", ln.Address);
            }
            else
            {
                message = message + string.Format(" (Address : {0} / Port : {1})", ln.Address, ln.Port);
            }
            this.lstLog.AppendLog(LogState.Info, message);
        }

        /// <summary>
        /// Fires every ten minutes. A device seen since the last tick has its Active flag reset;
        /// one still inactive at the next tick is disposed. An idle device is therefore dropped
        /// after ten to twenty minutes.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            lock (this.lockobj)
            {
                if ((this.device != null) && !this.device.Active)
                {
                    this.device.Dispose();
                    this.device = null;
                    this.lstLog.AppendLog(LogState.Warning, this.l.GetString("log_timeout", "Since there was no response for a definite period of time, the device was disconnected."));
                }
                else if (this.device != null)
                {
                    this.device.Active = false;
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread, so stopping and starting the listener does not block the UI.
        /// LAN binds to the chosen adapter's address and port.
        /// </summary>
        private void OnWorkHostChange(object sender, DoWorkEventArgs e)
        {
            this.ln.Stop();
            this.lstLog.AppendLog(LogState.Info, this.l.GetString("log_connect", "Connection start"));
            ConData argument = (ConData) e.Argument;
            if (argument.hm == HostMode.LAN)
            {
                this.ln.Start(argument.nd.address, argument.port);
            }
            else
            {
                this.ln.Start();
            }
        }

        /// <summary>
        /// Invoked when another instance is launched. It logs the request and disconnects the input
        /// client.
        /// </summary>
        public void Reset()
        {
            this.lstLog.AppendLog(LogState.Warning, this.l.GetString("log_devreset", "Received the demand of startup. Reset input operation."));
            this.hc.Disconnect();
        }

        /// <summary>
        /// Reads a UInt16 length followed by that many UTF-8 bytes. A length of 5 reads 5 bytes,
        /// and 0 yields an empty string.
        /// </summary>
        private string ReadString(BinaryReader r)
        {
            ushort length = r.ReadUInt16();
            if (length == 0)
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        /// <summary>
        /// Syncs the radio buttons with hm, then queues the restart on a BackgroundWorker with a
        /// snapshot of adapter and port.
        /// </summary>
        private void ChangeHost(HostMode hm)
        {
            int port;
            // An unparsable port is replaced with the default 2850 so the int.Parse below
            // succeeds.
            if (!int.TryParse(this.txtPort.Text, out port))
            {
                this.txtPort.Text = "2850";
            }
            if (hm == HostMode.Bluetooth)
            {
                this.rdoBT.Checked = true;
            }
            else if (hm == HostMode.LAN)
            {
                this.rdoLAN.Checked = true;
            }
            if (this.ln.IsConnect)
            {
                this.lstLog.AppendLog(LogState.Info, this.l.GetString("log_closing", "Closing"));
            }
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(this.OnWorkHostChange);
            worker.RunWorkerAsync(new ConData { hm = hm, nd = (NetworkDevice) this.cmbLAN.SelectedItem, port = int.Parse(this.txtPort.Text) });
        }

        /// <summary>
        /// Disposes the designer container, which owns the tray icon, context menu and timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It sets the timer to 600000 ms (ten minutes), defaults to LAN on port
        /// 2850 with other devices allowed, and hides the form from the taskbar.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.nicon = new NotifyIcon(this.components);
            this.cmenuTask = new ContextMenuStrip(this.components);
            this.tsSetting = new ToolStripMenuItem();
            this.tsExit = new ToolStripMenuItem();
            this.tabData = new TabControl();
            this.tpLog = new TabPage();
            this.lstLog = new LogList();
            this.tpConnect = new TabPage();
            this.pnlLAN = new Panel();
            this.lblDevice = new Label();
            this.cmbLAN = new ComboBox();
            this.lblPort = new Label();
            this.txtPort = new MaskedTextBox();
            this.chkDisconnect = new CheckBox();
            this.panel1 = new Panel();
            this.rdoLAN = new RadioButton();
            this.rdoBT = new RadioButton();
            this.lblConnect = new Label();
            this.btnConnect = new Button();
            this.tpInfo = new TabPage();
            this.label3 = new Label();
            this.label1 = new Label();
            this.label2 = new Label();
            this.lblVer = new Label();
            this.timer = new Timer(this.components);
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.cmenuTask.SuspendLayout();
            this.tabData.SuspendLayout();
            this.tpLog.SuspendLayout();
            this.tpConnect.SuspendLayout();
            this.pnlLAN.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tpInfo.SuspendLayout();
            base.SuspendLayout();
            this.nicon.ContextMenuStrip = this.cmenuTask;
            this.nicon.Icon = (System.Drawing.Icon) resources.GetObject("nicon.Icon");
            this.nicon.Text = "MultiTouchPad Client";
            this.nicon.Visible = true;
            this.nicon.Click += new EventHandler(this.OnClickIcon);
            this.nicon.DoubleClick += new EventHandler(this.OnDblClickIcon);
            this.cmenuTask.Items.AddRange(new ToolStripItem[] { this.tsSetting, this.tsExit });
            this.cmenuTask.Name = "cmenuTask";
            this.cmenuTask.Size = new Size(117, 48);
            this.tsSetting.Checked = true;
            this.tsSetting.CheckState = CheckState.Checked;
            this.tsSetting.Name = "tsSetting";
            this.tsSetting.Size = new Size(116, 22);
            this.tsSetting.Text = "Setting";
            this.tsSetting.Click += new EventHandler(this.OnClickSetting);
            this.tsExit.Name = "tsExit";
            this.tsExit.Size = new Size(116, 22);
            this.tsExit.Text = "Exit";
            this.tsExit.Click += new EventHandler(this.OnClickExit);
            this.tabData.Appearance = TabAppearance.Buttons;
            this.tabData.Controls.Add(this.tpLog);
            this.tabData.Controls.Add(this.tpConnect);
            this.tabData.Controls.Add(this.tpInfo);
            this.tabData.Location = new Point(10, 10);
            this.tabData.Name = "tabData";
            this.tabData.SelectedIndex = 0;
            this.tabData.Size = new Size(350, 190);
            this.tabData.TabIndex = 0;
            this.tpLog.BorderStyle = BorderStyle.FixedSingle;
            this.tpLog.Controls.Add(this.lstLog);
            this.tpLog.Location = new Point(4, 25);
            this.tpLog.Name = "tpLog";
            this.tpLog.Padding = new System.Windows.Forms.Padding(3);
            this.tpLog.Size = new Size(342, 161);
            this.tpLog.TabIndex = 0;
            this.tpLog.Text = "Log";
            this.tpLog.UseVisualStyleBackColor = true;
            this.lstLog.BorderStyle = BorderStyle.None;
            this.lstLog.Dock = DockStyle.Fill;
            this.lstLog.DrawMode = DrawMode.OwnerDrawFixed;
            this.lstLog.FormattingEnabled = true;
            this.lstLog.IntegralHeight = false;
            this.lstLog.ItemHeight = 18;
            this.lstLog.Location = new Point(3, 3);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new Size(334, 153);
            this.lstLog.TabIndex = 0;
            this.tpConnect.BorderStyle = BorderStyle.FixedSingle;
            this.tpConnect.Controls.Add(this.pnlLAN);
            this.tpConnect.Controls.Add(this.chkDisconnect);
            this.tpConnect.Controls.Add(this.panel1);
            this.tpConnect.Controls.Add(this.lblConnect);
            this.tpConnect.Controls.Add(this.btnConnect);
            this.tpConnect.Location = new Point(4, 25);
            this.tpConnect.Name = "tpConnect";
            this.tpConnect.Size = new Size(342, 161);
            this.tpConnect.TabIndex = 4;
            this.tpConnect.Text = "Connection";
            this.tpConnect.UseVisualStyleBackColor = true;
            this.pnlLAN.Controls.Add(this.lblDevice);
            this.pnlLAN.Controls.Add(this.cmbLAN);
            this.pnlLAN.Controls.Add(this.lblPort);
            this.pnlLAN.Controls.Add(this.txtPort);
            this.pnlLAN.Location = new Point(0, 30);
            this.pnlLAN.Name = "pnlLAN";
            this.pnlLAN.Size = new Size(340, 40);
            this.pnlLAN.TabIndex = 26;
            this.lblDevice.Location = new Point(10, 0);
            this.lblDevice.Name = "lblDevice";
            this.lblDevice.Size = new Size(90, 20);
            this.lblDevice.TabIndex = 29;
            this.lblDevice.Text = "LAN device";
            this.lblDevice.TextAlign = ContentAlignment.MiddleLeft;
            this.cmbLAN.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbLAN.FormattingEnabled = true;
            this.cmbLAN.Location = new Point(100, 0);
            this.cmbLAN.Name = "cmbLAN";
            this.cmbLAN.Size = new Size(230, 20);
            this.cmbLAN.TabIndex = 28;
            this.lblPort.Location = new Point(10, 20);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new Size(90, 20);
            this.lblPort.TabIndex = 26;
            this.lblPort.Text = "Port";
            this.lblPort.TextAlign = ContentAlignment.MiddleLeft;
            this.txtPort.Location = new Point(100, 20);
            this.txtPort.Mask = "99999";
            this.txtPort.Name = "txtPort";
            this.txtPort.PromptChar = ' ';
            this.txtPort.Size = new Size(40, 19);
            this.txtPort.TabIndex = 27;
            this.txtPort.Text = " 2850";
            this.txtPort.TextAlign = HorizontalAlignment.Right;
            this.chkDisconnect.CheckAlign = ContentAlignment.MiddleRight;
            this.chkDisconnect.Checked = true;
            this.chkDisconnect.CheckState = CheckState.Checked;
            this.chkDisconnect.Location = new Point(10, 70);
            this.chkDisconnect.Name = "chkDisconnect";
            this.chkDisconnect.Size = new Size(320, 20);
            this.chkDisconnect.TabIndex = 3;
            this.chkDisconnect.Text = "Allow changing connection from other device";
            this.chkDisconnect.UseVisualStyleBackColor = true;
            this.panel1.Controls.Add(this.rdoLAN);
            this.panel1.Controls.Add(this.rdoBT);
            this.panel1.Location = new Point(100, 10);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(240, 20);
            this.panel1.TabIndex = 23;
            this.rdoLAN.Checked = true;
            this.rdoLAN.Location = new Point(0, 0);
            this.rdoLAN.Name = "rdoLAN";
            this.rdoLAN.Size = new Size(80, 20);
            this.rdoLAN.TabIndex = 0;
            this.rdoLAN.TabStop = true;
            this.rdoLAN.Text = "LAN";
            this.rdoLAN.UseVisualStyleBackColor = true;
            this.rdoBT.Location = new Point(80, 0);
            this.rdoBT.Name = "rdoBT";
            this.rdoBT.Size = new Size(80, 20);
            this.rdoBT.TabIndex = 1;
            this.rdoBT.Text = "Bluetooth";
            this.rdoBT.UseVisualStyleBackColor = true;
            this.lblConnect.Location = new Point(10, 10);
            this.lblConnect.Name = "lblConnect";
            this.lblConnect.Size = new Size(90, 20);
            this.lblConnect.TabIndex = 0;
            this.lblConnect.Text = "Connect to";
            this.lblConnect.TextAlign = ContentAlignment.MiddleLeft;
            this.btnConnect.Location = new Point(250, 130);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(80, 20);
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.OnClickConnect);
            this.tpInfo.Controls.Add(this.label3);
            this.tpInfo.Controls.Add(this.label1);
            this.tpInfo.Controls.Add(this.label2);
            this.tpInfo.Controls.Add(this.lblVer);
            this.tpInfo.Location = new Point(4, 25);
            this.tpInfo.Name = "tpInfo";
            this.tpInfo.Size = new Size(342, 161);
            this.tpInfo.TabIndex = 2;
            this.tpInfo.Text = "Information";
            this.tpInfo.UseVisualStyleBackColor = true;
            this.label3.Image = Properties.Resources.vmulti;
            this.label3.Location = new Point(180, 80);
            this.label3.Name = "label3";
            this.label3.Size = new Size(160, 40);
            this.label3.TabIndex = 4;
            this.label1.Image = Properties.Resources._32feet;
            this.label1.Location = new Point(10, 80);
            this.label1.Name = "label1";
            this.label1.Size = new Size(170, 40);
            this.label1.TabIndex = 3;
            this.label2.Location = new Point(10, 130);
            this.label2.Name = "label2";
            this.label2.Size = new Size(320, 20);
            this.label2.TabIndex = 2;
            this.label2.Text = "(C) RENVIZA Software 2013";
            this.label2.TextAlign = ContentAlignment.MiddleCenter;
            this.lblVer.Location = new Point(10, 20);
            this.lblVer.Name = "lblVer";
            this.lblVer.Size = new Size(320, 20);
            this.lblVer.TabIndex = 1;
            this.lblVer.Text = "RENVIZA Windows MultiTouchPad Client Ver {0}";
            this.lblVer.TextAlign = ContentAlignment.MiddleCenter;
            this.timer.Enabled = true;
            this.timer.Interval = 600000;
            this.timer.Tick += new EventHandler(this.OnTimer);
            base.AutoScaleDimensions = new SizeF(6F, 12F);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(361, 210);
            base.Controls.Add(this.tabData);
            base.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            base.Name = "MainForm";
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Windows MultiTouchPad Client";
            this.cmenuTask.ResumeLayout(false);
            this.tabData.ResumeLayout(false);
            this.tpLog.ResumeLayout(false);
            this.tpConnect.ResumeLayout(false);
            this.pnlLAN.ResumeLayout(false);
            this.pnlLAN.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.tpInfo.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Snapshot of the mode, adapter and port handed to OnWorkHostChange, so the worker thread
        /// does not touch controls.
        /// </summary>
        private class ConData
        {
            public HostMode hm;
            public NetworkDevice nd;
            public int port;
        }

        /// <summary>
        /// Underlying values 0 to 3 match the action byte read in OnAccessStream.
        /// </summary>
        private enum RemoteAction
        {
            CONNECT,
            SCREEN,
            INPUT,
            DISCONNECT
        }
    }

    /// <summary>
    /// Hosts MainForm as a single-instance application. A second launch reaches the running
    /// instance instead of opening another window.
    /// </summary>
    internal class ClientApplication : WindowsFormsApplicationBase
    {
        public ClientApplication()
        {
            base.EnableVisualStyles = true;
            base.IsSingleInstance = true;
            base.Startup += new StartupEventHandler(this.OnStartup);
            base.StartupNextInstance += new StartupNextInstanceEventHandler(this.OnStartupNextInstance);
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            base.MainForm = new MainForm();
        }

        /// <summary>
        /// Forwards the second launch to the running form's Reset.
        /// </summary>
        private void OnStartupNextInstance(object sender, StartupNextInstanceEventArgs e)
        {
            ((MainForm) this.MainForm).Reset();
        }
    }

    /// <summary>
    /// Entry point. The "r" argument only resets the input client and exits without any UI.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if ((args.Length > 0) && (args[0] == "r"))
            {
                HidClient client = new HidClient();
                client.Reset(true);
            }
            else
            {
                new ClientApplication().Run(args);
            }
        }
    }

    /// <summary>
    /// Persists the four connection choices as "key:value" lines in a per-user file.
    /// </summary>
    public class Setting
    {
        private int connect_type;
        private string devname = string.Empty;
        /// <summary>
        /// Defaults used when the file is missing: LAN (0), port 2850, other devices allowed, and
        /// no adapter name.
        /// </summary>
        private bool otherdev = true;
        private int port = 2850;
        private string path;

        /// <summary>
        /// Builds the file path under the local application data folder. CreateDirectory does
        /// nothing if the folder already exists.
        /// </summary>
        public Setting()
        {
            this.path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            this.path = this.path + Path.DirectorySeparatorChar + "RENVIZA Software";
            Directory.CreateDirectory(this.path);
            this.path = this.path + Path.DirectorySeparatorChar + "WinMultiTouch.dat";
        }

        /// <summary>
        /// Reads lines in order and applies known keys. Unknown keys are skipped. Any exception,
        /// including a missing file or a bad number, stops reading, and values parsed so far are
        /// kept.
        /// </summary>
        public void Load()
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(this.path, FileMode.Open);
                StreamReader reader = new StreamReader(stream);
                string str;
                while ((str = reader.ReadLine()) != null)
                {
                    // Each value is taken from the text after the first colon.
                    string[] item = str.Split(':');
                    switch (item[0])
                    {
                        case "connect":
                            this.connect_type = int.Parse(item[1]);
                            break;
                        case "port":
                            this.port = int.Parse(item[1]);
                            break;
                        case "otherdev":
                            this.otherdev = bool.Parse(item[1]);
                            break;
                        case "devname":
                            this.devname = item[1];
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Writes all four keys every time. Errors are swallowed, so a failed save leaves no trace.
        /// </summary>
        public void Save()
        {
            FileStream stream = null;
            try
            {
                // FileMode.Create truncates any existing file, so only the four current keys
                // remain.
                stream = new FileStream(this.path, FileMode.Create);
                StreamWriter writer = new StreamWriter(stream);
                writer.WriteLine("connect:" + this.connect_type.ToString());
                writer.WriteLine("port:" + this.port.ToString());
                // bool.ToString gives "True" or "False", which bool.Parse in Load accepts.
                writer.WriteLine("otherdev:" + this.otherdev.ToString());
                writer.WriteLine("devname:" + this.devname);
                writer.Flush();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        public int ConnectType
        {
            get
            {
                return this.connect_type;
            }
            set
            {
                this.connect_type = value;
            }
        }

        public string DeviceName
        {
            get
            {
                return this.devname;
            }
            set
            {
                this.devname = value;
            }
        }

        public bool OtherDevice
        {
            get
            {
                return this.otherdev;
            }
            set
            {
                this.otherdev = value;
            }
        }

        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                this.port = value;
            }
        }
    }
}
