using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// フォームは一つの UI スレッドで動かす (メッセージループ付き)。テストはそこへ Invoke する。
static class UI
{
    static Control invoker;

    static UI()
    {
        // 型の初期化中なので、UI スレッドは静的フィールドに触れない
        ManualResetEvent ready = new ManualResetEvent(false);
        Control control = null;
        Thread thread = new Thread(() =>
        {
            control = new Control();
            // Reading Handle creates the window on this thread, so Invoke marshals here; Invoke
            // needs a created handle.
            IntPtr handle = control.Handle;
            ready.Set();
            Application.Run();
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Assign only after the handle exists, so Run never sees a control without one.
        ready.WaitOne();
        invoker = control;
    }

    /// <summary>
    /// Static field initializers run before the static constructor body; Dist must stay below Root.
    /// </summary>
    public static string Root = FindRoot();
    public static string Dist = Path.Combine(Root, "dist") + Path.DirectorySeparatorChar;

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the output directory; if the file is never found, dir becomes null and
        // Path.Combine throws.
        while (!File.Exists(Path.Combine(dir, "WinMultiTouch.slnx")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static T Run<T>(Func<T> f) { return (T)invoker.Invoke(f); }
    public static void Run(Action a) { invoker.Invoke(a); }
    /// <summary>UI スレッドで始めて待たない (モーダルなダイアログを開く操作)</summary>
    public static void Post(Action a) { invoker.BeginInvoke(a); }

    public static void WaitFor(Func<bool> done, string what, int seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!Run(done))
        {
            // Checked after done, so a last-moment success still passes.
            Assert.True(DateTime.Now < end, "timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>開いているフォームを型名で待つ</summary>
    public static Form WaitForm(string typeName)
    {
        Form found = null;
        WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible)) != null, typeName);
        return found;
    }

    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name)
    {
        // Without FlattenHierarchy, private fields of base classes are not found and this throws
        // NullReferenceException.
        return (T)o.GetType().GetField(name, All).GetValue(o);
    }

    public static void Set(object o, string name, object value)
    {
        o.GetType().GetField(name, All).SetValue(o, value);
    }

    public static object Call(object o, string name, params object[] args)
    {
        return o.GetType().GetMethod(name, All).Invoke(o, args);
    }

    /// <summary>mono でプログラムを起動する (stubs/ を PATH の先頭に)</summary>
    public static Process Start(string exe, string args = "", params string[] env)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        // env is name/value pairs; an odd trailing name is ignored.
        for (int i = 0; i + 1 < env.Length; i += 2)
            psi.EnvironmentVariables[env[i]] = env[i + 1];
        return Process.Start(psi);
    }

    /// <summary>題名で X のウィンドウを待ってキーを送る (xdotool)</summary>
    public static void AnswerWindow(string title, string keys)
    {
        Process p = Process.Start(new ProcessStartInfo("sh", "-c \"w=$(timeout 30 xdotool search --sync --name '" + title + "' | head -1); sleep 0.5; xdotool windowfocus --sync $w key " + keys + "\"") { UseShellExecute = false });
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "no window " + title);
    }
}
