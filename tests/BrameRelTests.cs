using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using BrameRel;
using Microsoft.Win32;
using Xunit;

// BrameRel: Installer のレジストリ、Localize のファイルと既定値、同梱の日本語テキスト
public class BrameRelTests
{
    [Fact]
    public void InstallerReadsAndWritesUnderTheGuidOfInstallType()
    {
        Installer ins = new Installer();
        try
        {
            Installer.install_type = Installer.CONTROLLER;
            ins.SetInstallLocation("/opt/controller/");
            Assert.True(ins.Installed);
            Assert.Equal("/opt/controller/", ins.GetInstallLocation());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Installer.UninstallReg + Installer.ContlGuid))
                Assert.Equal("/opt/controller/", key.GetValue("InstallLocation"));
            // Only install_type changes, so the same Installer now reads the TOUCH key, which this
            // test never writes.
            Installer.install_type = Installer.TOUCH;
            Assert.False(ins.Installed);
            Assert.Null(ins.GetInstallLocation());
        }
        finally
        {
            // Runs even on failure so the CONTROLLER entry does not leak into later tests;
            // install_type is static and is reset too.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Installer.UninstallReg, true))
                key.DeleteSubKeyTree(Installer.ContlGuid);
            Installer.install_type = Installer.TOUCH;
        }
    }

    /// <summary>実行ファイルのフォルダに locale のフォルダを作り、files をそこへ置いて test を実行する</summary>
    static void WithLocale(Action<string> files, Action test)
    {
        // A random locale name means only the files written by the caller are found in that
        // folder.
        string locale = "xx-" + Guid.NewGuid().ToString("N");
        string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), locale);
        Directory.CreateDirectory(dir);
        try
        {
            files(dir);
            Localize.LocaleName = locale;
            test();
        }
        finally
        {
            Localize.LocaleName = CultureInfo.CurrentCulture.Name;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void LocalizeReadsItsFileWithEscapesAndFallsBackToTheDefault()
    {
        WithLocale(dir =>
        {
            // The file holds the escapes \t, \n, \\ and \x. The first three become a tab, a
            // newline and one backslash, and \x stays as written.
            File.WriteAllText(Path.Combine(dir, "texts.tsv"), "a\tone\\ttwo\\nthree\\\\\\x\n");
            // A repeated key makes the whole file invalid, so even the first value of "a" is not
            // used.
            File.WriteAllText(Path.Combine(dir, "broken.tsv"), "a\tone\na\ttwo\n");
        }, () =>
        {
            Localize l = new Localize("texts");
            Assert.True(l.IsValid);
            Assert.Equal("one\ttwo" + Environment.NewLine + "three\\x", l.GetString("a", "default"));
            Assert.Equal("default", l.GetString("b", "default"));
            Assert.Equal("b", l.GetString("b"));
            Localize broken = new Localize("broken");
            Assert.False(broken.IsValid);
            Assert.Equal("default", broken.GetString("a", "default"));
            Assert.False(new Localize("missing").IsValid);
        });
    }

    [Fact]
    public void ShippedJapaneseTextsLoadAndShowInSetUp()
    {
        WithLocale(dir =>
        {
            foreach (string file in Directory.GetFiles(UI.Dist + "ja-JP"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            foreach (string file in Directory.GetFiles(UI.Dist + "files/ja-JP"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }, () =>
        {
            foreach (string name in new[] { "setup", "setting", "uninstall", "mainform" })
                Assert.True(new Localize(name).IsValid, name);
            SetUp.MainForm form = UI.Run(() => new SetUp.MainForm());
            Assert.Equal("Windows マルチタッチパッド インストーラ", UI.Run(() => form.Text));
            UI.Run(() => form.Dispose());
        });
    }
}
