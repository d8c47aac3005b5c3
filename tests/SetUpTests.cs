using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrameRel;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// SetUp と uninstall.exe: インストール、修復、ロールバック、アンインストール
public class SetUpTests : IDisposable
{
    /// <summary>
    /// The trailing slash is needed because paths are joined by string concatenation, as in folder
    /// + file.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "wmt-" + Guid.NewGuid().ToString("N")) + "/";
    readonly string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    /// <summary>
    /// The installer records these paths on this system. They lie outside the temp folder, so
    /// Dispose removes them.
    /// </summary>
    readonly string startMenu = "/MultiTouchPad/";
    readonly string startUp = "/MultiTouchPad.lnk";
    readonly bool madeDesktop;
    string payload;

    public SetUpTests()
    {
        Installer.install_type = Installer.TOUCH;
        DeleteKey();
        // Dispose removes the desktop folder only when this test made it.
        madeDesktop = !Directory.Exists(desktop);
        Directory.CreateDirectory(desktop);
        // Puts the stubs folder first on PATH so programs started by name are looked up there
        // first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(UI.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose()
    {
        DeleteKey();
        foreach (string dir in new[] { folder, startMenu, payload })
            if (dir != null && Directory.Exists(dir))
                Directory.Delete(dir, true);
        File.Delete(startUp);
        File.Delete(Path.Combine(desktop, "MultiTouchPad.lnk"));
        if (madeDesktop)
            Directory.Delete(desktop, true);
    }

    static void DeleteKey()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Installer.UninstallReg, true))
            if (key != null && key.OpenSubKey(Installer.TouchGuid) != null)
                key.DeleteSubKeyTree(Installer.TouchGuid);
    }

    static string Value(string name)
    {
        return new Installer().GetInstallString(name);
    }

    static SetUp.MainForm Open(string exefolder)
    {
        return UI.Run(() =>
        {
            SetUp.MainForm form = new SetUp.MainForm();
            UI.Set(form, "exefolder", exefolder);
            form.Show();
            return form;
        });
    }

    static T Control<T>(object form, string name) where T : Control
    {
        return UI.Run(() => UI.Get<T>(form, name));
    }

    /// <summary>Install ボタンを押し、フォルダ ダイアログで setup を行って OK、完了のメッセージを閉じる</summary>
    static string Install(SetUp.MainForm form, Action<Form> setup)
    {
        bool returned = false;
        // Posted because the handler shows a modal dialog and does not return until it closes;
        // returned marks that it did.
        UI.Post(() => { UI.Call(form, "OnClickInstall", form, EventArgs.Empty); returned = true; });
        Form dialog = UI.WaitForm("InsFolderForm");
        Loaded(dialog);
        UI.Run(() => { setup(dialog); UI.Get<Button>(dialog, "btnOK").PerformClick(); });
        string message = null;
        UI.WaitFor(() =>
        {
            // Message boxes are closed as they appear, keeping the text of the last one. The
            // install counts as done once the handler returned and the worker field is cleared.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
            if (box != null)
            {
                message = UI.Get<string>(box, "msgbox_text");
                box.Close();
            }
            return returned && UI.Get<BackgroundWorker>(form, "w") == null;
        }, "install");
        return message;
    }

    /// <summary>OnLoad がフォルダを入れるまで待つ</summary>
    static void Loaded(Form dialog)
    {
        // The folder is filled in OnLoad after the dialog shows, and until then the text is empty.
        UI.WaitFor(() => UI.Get<TextBox>(dialog, "txtFolder").Text != "", "folder dialog loaded");
    }

    void InstallAll(SetUp.MainForm form)
    {
        Install(form, d =>
        {
            UI.Get<TextBox>(d, "txtFolder").Text = folder;
            UI.Get<CheckBox>(d, "chkStartUp").Checked = true;
        });
    }

    [Fact]
    public void WindowOffersInstallOrRepairByTheRegistryEntry()
    {
        SetUp.MainForm form = Open(UI.Dist);
        Assert.Equal("Windows MultiTouchPad Installer", UI.Run(() => form.Text));
        Assert.Equal("Install", Control<Button>(form, "btnInstall").Text);
        Assert.True(Control<Button>(form, "btnInstall").Enabled);
        Assert.False(Control<Button>(form, "btnUninstall").Enabled);
        UI.Run(() => form.Close());

        new Installer().SetInstallLocation(folder);
        form = Open(UI.Dist);
        Assert.Equal("Repair/Update", Control<Button>(form, "btnInstall").Text);
        Assert.True(Control<Button>(form, "btnUninstall").Enabled);
        UI.Run(() => form.Close());
    }

    [Fact]
    public void InstallCopiesRunsDriverMakesShortcutsAndRecordsTheEntry()
    {
        SetUp.MainForm form = Open(UI.Dist);
        string proposed = null;
        string message = Install(form, d =>
        {
            proposed = UI.Get<TextBox>(d, "txtFolder").Text;
            UI.Get<TextBox>(d, "txtFolder").Text = folder;
            UI.Get<CheckBox>(d, "chkStartUp").Checked = true;
        });
        Assert.Equal("/WinMultiTouch/", proposed);
        Assert.Contains("Installation completed.", message);
        foreach (string file in new[] { "Client.exe", "uninstall.exe", "BrameRel.dll", "DriverInstall.exe", "libvmulticlient.so", "ja-JP/mainform.tsv", "ja-JP/uninstall.tsv" })
            Assert.True(File.Exists(folder + file), file);
        Assert.Equal(folder + "Client.exe", File.ReadAllText(startMenu + "Client.lnk"));
        Assert.Equal(folder + "uninstall.exe", File.ReadAllText(startMenu + "Uninstall.lnk"));
        Assert.Equal(folder + "Client.exe", File.ReadAllText(Path.Combine(desktop, "MultiTouchPad.lnk")));
        Assert.Equal(folder + "Client.exe", File.ReadAllText(startUp));
        Assert.Equal(folder, Value("InstallLocation"));
        Assert.Equal("MultiTouchPad", Value("DisplayName"));
        Assert.Equal(folder + "Client.exe", Value("DisplayIcon"));
        Assert.Equal("Example Publisher", Value("Publisher"));
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Value("InstallDate"));
        Assert.Equal(folder + "uninstall.exe", Value("UninstallString"));
        Assert.Equal(startMenu, Value("StartMenu"));
        Assert.Equal(startUp, Value("StartUp"));
        string log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "winmulti.log"));
        Assert.Contains("Driver install with : " + folder + "DriverInstall.exe i", log);
        Assert.Contains("DriverInstall: driver installed", log);
        Assert.Contains("Installation finished", log);
        Assert.Equal("Repair/Update", Control<Button>(form, "btnInstall").Text);
        Assert.True(Control<Button>(form, "btnUninstall").Enabled);
        UI.Run(() => form.Close());
    }

    [Fact]
    public void RepairShowsTheRecordedFolderReadOnlyAndRunsTheDriverWithR()
    {
        SetUp.MainForm form = Open(UI.Dist);
        InstallAll(form);
        // A missing file that repair must copy back.
        File.Delete(folder + "Client.exe");
        string shown = null;
        bool editable = true;
        Install(form, d =>
        {
            shown = UI.Get<TextBox>(d, "txtFolder").Text;
            editable = UI.Get<TextBox>(d, "txtFolder").Enabled;
        });
        Assert.Equal(folder, shown);
        Assert.False(editable);
        Assert.True(File.Exists(folder + "Client.exe"));
        Assert.Contains("DriverInstall.exe r", File.ReadAllText(Path.Combine(Path.GetTempPath(), "winmulti.log")));
        UI.Run(() => form.Close());
    }

    /// <summary>dist/files のファイルを写した payload (files/ja-JP はない)</summary>
    string Payload()
    {
        // Copies only the top level of dist/files, so files/ja-JP is absent.
        payload = Path.Combine(Path.GetTempPath(), "wmt-payload-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(payload + "files");
        foreach (string file in Directory.GetFiles(UI.Dist + "files"))
            File.Copy(file, payload + "files/" + Path.GetFileName(file));
        return payload;
    }

    void AssertRolledBack(SetUp.MainForm form)
    {
        Assert.False(Directory.Exists(folder));
        Assert.False(new Installer().Installed);
        Assert.Equal(Color.Red, Control<Label>(form, "lblMsg").ForeColor);
        Assert.NotEqual("Please select", Control<Label>(form, "lblMsg").Text);
        Assert.False(Control<Button>(form, "btnUninstall").Enabled);
    }

    [Fact]
    public void FailingFirstInstallRollsBack()
    {
        // files/ja-JP がないので GetFiles が例外を投げる
        SetUp.MainForm form = Open(Payload());
        InstallAll(form);
        AssertRolledBack(form);
        UI.Run(() => form.Close());

        // ログを作れない (同じ名前のフォルダがある)
        string log = Path.Combine(Path.GetTempPath(), "winmulti.log");
        File.Delete(log);
        // A folder with the log's name makes the log impossible to create.
        Directory.CreateDirectory(log);
        try
        {
            form = Open(UI.Dist);
            InstallAll(form);
            AssertRolledBack(form);
            UI.Run(() => form.Close());
            // After a rollback the form must still close for real.
            Assert.True(UI.Run(() => form.IsDisposed));
        }
        finally
        {
            Directory.Delete(log);
        }
    }

    [Fact]
    public void DriverToolWithLongOutputIsReadToTheEnd()
    {
        string tool = Payload() + "files/DriverInstall.exe";
        Directory.CreateDirectory(payload + "files/ja-JP");
        // This writes far more than a pipe buffer holds, so the tool would block if its output
        // were not read while it runs.
        File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\n");
        // WriteAllText does not set the execute bit.
        System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();
        SetUp.MainForm form = Open(payload);
        Assert.Contains("Installation completed.", Install(form, d => UI.Get<TextBox>(d, "txtFolder").Text = folder));
        Assert.Contains(new string('x', 200000), File.ReadAllText(Path.Combine(Path.GetTempPath(), "winmulti.log")));
        UI.Run(() => form.Close());
    }

    [Fact]
    public void FolderThatIsNotRootedKeepsTheDialogOpen()
    {
        SetUp.InsFolderForm dialog = UI.Run(() => new SetUp.InsFolderForm());
        // Posted because ShowDialog blocks until the dialog closes.
        UI.Post(() => dialog.ShowDialog());
        Loaded(dialog);
        UI.Run(() => { UI.Get<TextBox>(dialog, "txtFolder").Text = "relative/folder"; UI.Get<Button>(dialog, "btnOK").PerformClick(); });
        Assert.True(UI.Run(() => dialog.Visible));
        UI.Run(() => { UI.Get<TextBox>(dialog, "txtFolder").Text = folder; UI.Get<Button>(dialog, "btnOK").PerformClick(); });
        UI.WaitFor(() => !dialog.Visible, "dialog closed");
        Assert.Equal(folder, dialog.Folder);
    }

    [Fact]
    public void UninstallButtonStartsUninstallWhichRemovesEverything()
    {
        SetUp.MainForm form = Open(UI.Dist);
        InstallAll(form);
        UI.Run(() => UI.Call(form, "OnClickUninstall", form, EventArgs.Empty));
        Assert.True(UI.Run(() => form.IsDisposed || !form.Visible));
        // Return takes the default Yes button.
        UI.AnswerWindow("Confirm", "Return");
        UI.WaitFor(() => !Directory.Exists(folder), "install folder removed");
        Assert.False(new Installer().Installed);
        Assert.False(Directory.Exists(startMenu));
        Assert.False(File.Exists(startUp));
        Assert.False(File.Exists(Path.Combine(desktop, "MultiTouchPad.lnk")));
    }

    [Fact]
    public void UninstallAnsweredNoLeavesAllAsItWas()
    {
        SetUp.MainForm form = Open(UI.Dist);
        InstallAll(form);
        UI.Run(() => form.Close());
        var uninstall = UI.Start(folder + "uninstall.exe");
        // Tab moves focus to No before Return.
        UI.AnswerWindow("Confirm", "Tab Return");
        Assert.True(uninstall.WaitForExit(30000));
        Assert.True(File.Exists(folder + "uninstall.exe"));
        Assert.True(new Installer().Installed);
        Assert.True(Directory.Exists(startMenu));
    }
}
