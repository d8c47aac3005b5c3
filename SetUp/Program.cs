/*
 * Ensures a single setup instance with a named mutex taken from the product name: when WaitOne(0)
 * acquires it, MainForm runs, and otherwise the program exits silently. GC.KeepAlive keeps the
 * mutex alive until the window closes.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace SetUp
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Mutex m = new Mutex(false, Application.ProductName);
            if (m.WaitOne(0, false))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                GC.KeepAlive(m);
                m.Close();
            }
            else
            {//二重起動
                GC.KeepAlive(m);
                m.Close();
            }
        }
    }
}
