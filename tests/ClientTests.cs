using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Client: MainForm を Program と同じく作り、端末側をループバックで演じる
public class ClientTests : IDisposable
{
    /// <summary>
    /// Unique paths per test instance, so tests share neither the settings file nor the report log.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "wmt-data-" + Guid.NewGuid().ToString("N"));
    readonly string reports = Path.Combine(Path.GetTempPath(), "wmt-vmulti-" + Guid.NewGuid().ToString("N") + ".log");
    readonly string dat;
    readonly int port = FreePort();
    Client.MainForm form;

    public ClientTests()
    {
        // The client's settings file lives below XDG_DATA_HOME, so each test starts from the file
        // written below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("VMULTI_LOG", reports);
        dat = Path.Combine(data, "RENVIZA Software", "WinMultiTouch.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(dat));
        // connect:0 selects the network listener, and port is the free port found for this test.
        // otherdev follows chkDisconnect when saved, and lo is the loopback interface.
        File.WriteAllText(dat, "connect:0\nport:" + port + "\notherdev:True\ndevname:lo\n");
    }

    public void Dispose()
    {
        if (form != null && !UI.Run(() => form.IsDisposed))
            Exit();
        Directory.Delete(data, true);
        File.Delete(reports);
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        // The port is released before it is returned, so another process could take it before the
        // client binds it.
        l.Stop();
        return port;
    }

    /// <summary>
    /// Only a prefix; WaitLog matches lines with StartsWith.
    /// </summary>
    void Open(string connected = "Connected (Address : 127.0.0.1 / Port : ")
    {
        form = UI.Run(() => { var f = new Client.MainForm(); f.Show(); return f; });
        WaitLog(connected);
    }

    [DllImport("libc")] static extern int unshare(int flags);
    [DllImport("libc")] static extern int setns(int fd, int type);
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
    /// <summary>
    /// Linux flag for a new network namespace, used with unshare and setns.
    /// </summary>
    const int CLONE_NEWNET = 0x40000000;

    void Exit()
    {
        UI.Run(() => UI.Call(form, "OnClickExit", form, EventArgs.Empty));
    }

    string[] Log()
    {
        return UI.Run(() => UI.Get<ListBox>(form, "lstLog").Items.Cast<object>().Select(o => o.ToString()).ToArray());
    }

    void WaitLog(string text)
    {
        UI.WaitFor(() => Log().Any(s => s.StartsWith(text)), "log " + text, 10);
    }

    T Control<T>(string name) where T : Control
    {
        return UI.Run(() => UI.Get<T>(form, name));
    }

    /// <summary>端末の一つの接続: WCS, バージョン, 続くバイト</summary>
    static NetworkStream Phone(int port, params byte[] request)
    {
        // Every request starts with the bytes WCS and a version. Then 0 is a hello, and 1 is
        // followed by 1 for screen, 2 for input or 3 for disconnect.
        NetworkStream s = new TcpClient("127.0.0.1", port).GetStream();
        s.ReadTimeout = 10000;
        s.Write(new byte[] { (byte)'W', (byte)'C', (byte)'S' }, 0, 3);
        s.Write(request, 0, request.Length);
        return s;
    }

    /// <summary>挨拶して答えを返す。1 なら端末ができるまで待つ</summary>
    int Hello(int port, byte version = 0x65)
    {
        using (NetworkStream s = Phone(port, version, 0))
        {
            int answer = s.ReadByte();
            // Answer 1 means accepted. The device field is set later on the form, so the test
            // waits before sending more.
            if (answer == 1)
                UI.WaitFor(() => UI.Get<Client.Device>(form, "device") != null, "device");
            return answer;
        }
    }

    static NetworkStream Input(int port, params ushort[] contacts)
    {
        NetworkStream s = Phone(port, 0x65, 1, 2);
        BinaryWriter w = new BinaryWriter(s);
        // One count byte, then four values per contact: id byte, state byte, then x and y as
        // little-endian 16-bit values.
        w.Write((byte)(contacts.Length / 4));
        for (int i = 0; i < contacts.Length; i += 4)
        {
            w.Write((byte)contacts[i]);
            w.Write((byte)contacts[i + 1]);
            w.Write(contacts[i + 2]);
            w.Write(contacts[i + 3]);
        }
        w.Flush();
        return s;
    }

    string WaitReport()
    {
        // Waiting for a newline makes sure a whole report line has been written before the last
        // one is read.
        UI.WaitFor(() => File.Exists(reports) && File.ReadAllText(reports).Contains("\n"), "driver report", 10);
        return File.ReadAllLines(reports).Last();
    }

    [Fact]
    public void OpensAtBottomRightWithTabsAndTheSavedSettings()
    {
        Open();
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal(area.Width, UI.Run(() => form.Right));
        Assert.Equal(area.Height, UI.Run(() => form.Bottom));
        Assert.Equal(new[] { "Log", "Connection", "Information" }, UI.Run(() => Control<TabControl>("tabData").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()));
        Assert.Equal("RENVIZA Windows MultiTouchPad Client Ver 1.0", Control<Label>("lblVer").Text);
        Assert.Equal(port.ToString(), Control<MaskedTextBox>("txtPort").Text.Trim());
        Assert.Equal("lo", Control<ComboBox>("cmbLAN").Text);
        Assert.NotNull(Control<Label>("label1").Image);
    }

    [Fact]
    public void ListensOnTheChosenPortAndLogsAPortInUse()
    {
        Open("Connected (Address : 127.0.0.1 / Port : " + port + ")");
        TcpListener taken = new TcpListener(IPAddress.Loopback, FreePort());
        taken.Start();
        try
        {
            UI.Run(() => Control<MaskedTextBox>("txtPort").Text = ((IPEndPoint)taken.LocalEndpoint).Port.ToString());
            UI.Run(() => UI.Call(form, "OnClickConnect", form, EventArgs.Empty));
            WaitLog("Connection aborted");
            Assert.Contains("Closing", Log());
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void HelloIsAnsweredAndASecondDeviceRefusedUnlessAllowed()
    {
        Open();
        Assert.Equal(1, Hello(port));
        WaitLog("New device accessed");
        UI.Run(() => Control<CheckBox>("chkDisconnect").Checked = false);
        Thread.Sleep(1100);
        // Version 0x66 is newer than this client handles, so it is refused with answer 0 even
        // though a second device is now allowed.
        Assert.Equal(0, Hello(port, 0x66));
        WaitLog("There was a connection exceeding a Maximum Connections of devices.");
        Assert.Contains("Please update this client software.", Log());
    }

    [Fact]
    public void ScreenStreamsJpegFramesWithTheirLength()
    {
        Open();
        Hello(port);
        using (NetworkStream s = Phone(port, 0x65, 1, 1))
        {
            BinaryReader r = new BinaryReader(s);
            for (int frame = 0; frame < 2; frame++)
            {
                byte[] jpeg = r.ReadBytes(r.ReadInt32());
                // A JPEG starts with FF D8 and ends with FF D9.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                Assert.Equal(new byte[] { 0xFF, 0xD9 }, jpeg.Skip(jpeg.Length - 2));
            }
        }
    }

    [Fact]
    public void InputFramesBecomeScaledDriverReports()
    {
        Open();
        Hello(port);
        Rectangle screen = Screen.PrimaryScreen.Bounds;
        // Screen width W maps to 0..32767 and is clamped. For example, W/2 gives 16383 and 2W
        // gives 32767, the full height gives 32767, and state 1 is reported as 7.
        using (Input(port, 3, 1, (ushort)(screen.Width / 2), 0, 4, 0, (ushort)(screen.Width * 2), (ushort)screen.Height))
            Assert.Equal("multitouch 2 [id=3 state=7 x=16383 y=0] [id=4 state=0 x=32767 y=32767]", WaitReport());
        WaitLog("Input ended");
    }

    [Fact]
    public void DisconnectEndsTheDeviceAndItsLoops()
    {
        Open();
        Hello(port);
        using (NetworkStream input = Input(port))
        {
            WaitLog("Input started");
            // The disconnect command comes on its own connection and still ends the open input
            // loop.
            Phone(port, 0x65, 1, 3).Dispose();
            WaitLog("Device disconnected");
            WaitLog("Input ended");
            Assert.Null(UI.Run(() => UI.Get<Client.Device>(form, "device")));
        }
    }

    [Fact]
    public void TimerDropsADeviceSilentForAWholePeriod()
    {
        Open();
        Hello(port);
        // One frame, so the device has been heard once. The first timer tick keeps it, and a
        // second tick with nothing in between drops it.
        Input(port, 0, 1, 1, 1).Dispose();
        WaitReport();
        UI.Run(() => UI.Call(form, "OnTimer", form, EventArgs.Empty));
        Assert.NotNull(UI.Run(() => UI.Get<Client.Device>(form, "device")));
        UI.Run(() => UI.Call(form, "OnTimer", form, EventArgs.Empty));
        Assert.Null(UI.Run(() => UI.Get<Client.Device>(form, "device")));
        Assert.Contains("Since there was no response for a definite period of time, the device was disconnected.", Log());
    }

    [Fact]
    public void TrayMenuHidesAndShowsAndExitSavesTheSettings()
    {
        Open();
        UI.Run(() => UI.Call(form, "OnClickSetting", form, EventArgs.Empty));
        Assert.False(UI.Run(() => form.Visible));
        UI.Run(() => UI.Call(form, "OnClickSetting", form, EventArgs.Empty));
        Assert.True(UI.Run(() => form.Visible));
        UI.Run(() => form.Close());
        Assert.False(UI.Run(() => form.Visible || form.IsDisposed));
        UI.Run(() => Control<CheckBox>("chkDisconnect").Checked = false);
        Exit();
        Assert.True(UI.Run(() => form.IsDisposed));
        Assert.Equal(new[] { "connect:0", "port:" + port, "otherdev:False", "devname:lo" }, File.ReadAllLines(dat));
    }

    [Fact]
    public void SecondStartIsHandedToTheFirstAndRResetsTheDriver()
    {
        string client = UI.Dist + "files/Client.exe";
        var first = UI.Start(client, "", "XDG_DATA_HOME", data, "VMULTI_LOG", reports);
        try
        {
            // The first client is up once its port accepts connections.
            UI.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, "first client");
            // A second start must hand over and exit while the first keeps running.
            var second = UI.Start(client, "", "XDG_DATA_HOME", data);
            Assert.True(second.WaitForExit(30000));
            Assert.False(first.HasExited);
            // With r the client resets the driver, which reports 10 contacts all at zero.
            var reset = UI.Start(client, "r", "VMULTI_LOG", reports);
            Assert.True(reset.WaitForExit(30000));
            Assert.Equal(0, reset.ExitCode);
            Assert.StartsWith("multitouch 10 [id=0 state=0 x=0 y=0] [id=1 state=0", WaitReport());
        }
        finally
        {
            first.Kill();
        }
    }

    [Fact]
    public void WithoutANetworkDeviceItListensOverBluetooth()
    {
        // IPv4 のインターフェイスが一つもない: UI スレッドだけ空のネットワーク名前空間でフォームを作る
        form = UI.Run(() =>
        {
            // The handle is taken before unshare so setns can bring the UI thread back; otherwise
            // later tests on that thread would have no network.
            int fd = open("/proc/thread-self/ns/net", 0);
            Assert.Equal(0, unshare(CLONE_NEWNET));
            try { return new Client.MainForm(); }
            finally { setns(fd, CLONE_NEWNET); close(fd); }
        });
        Assert.Equal(0, Control<ComboBox>("cmbLAN").Items.Count);
        UI.Run(() => form.Show());
        WaitLog("Connected (Address : 000000000000)");
        Assert.False(Control<RadioButton>("rdoLAN").Enabled);
    }

    [Fact]
    public void ResetLogsTheStartupDemand()
    {
        Open();
        UI.Run(() => form.Reset());
        Assert.Contains("Received the demand of startup. Reset input operation.", Log());
    }

    [Fact]
    public void BluetoothListensOnEveryServiceAndIsSavedForTheNextStart()
    {
        Open();
        UI.Run(() => { Control<RadioButton>("rdoBT").Checked = true; UI.Call(form, "OnClickConnect", form, EventArgs.Empty); });
        WaitLog("Connected (Address : 000000000000)");
        // A refused connection shows the TCP listener closed when Bluetooth was chosen.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        string services = Path.Combine(Path.GetTempPath(), "32feet");
        // One port file per service GUID; by their use below they are screen, hello and input.
        int[] ports = new[] { "d6ed8549-67bd-4136-9213-0a8de9dcb9ea", "2c8e0aae-9664-47fe-b76f-093739b5db30", "87eb988e-060f-4b16-a345-5344101611e2" }
            .Select(g => int.Parse(File.ReadAllText(Path.Combine(services, g)))).ToArray();
        Assert.Equal(1, Hello(ports[1]));
        WaitLog("New device accessed");
        using (Input(ports[2], 1, 1, 0, 0))
            Assert.Equal("multitouch 1 [id=1 state=7 x=0 y=0]", WaitReport());
        using (BinaryReader screen = new BinaryReader(Phone(ports[0], 0x65, 1, 1)))
            Assert.True(screen.ReadInt32() > 0);
        Exit();
        Assert.Equal("connect:1", File.ReadLines(dat).First());

        Open("Connected (Address : 000000000000)");
        UI.Run(() => { Control<RadioButton>("rdoLAN").Checked = true; UI.Call(form, "OnClickConnect", form, EventArgs.Empty); });
        WaitLog("Connected (Address : 127.0.0.1");
        // Stop deletes each port file, so an empty folder means every listener stopped.
        UI.WaitFor(() => !Directory.GetFiles(services).Any(), "Bluetooth listeners stopped");
    }
}
