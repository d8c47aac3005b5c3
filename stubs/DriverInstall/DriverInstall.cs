// 代用品 (stand-in): タッチドライバ (vmulti) のインストーラ DriverInstall.exe。
// ドライバはデバイスなので何もインストールしない。i (インストール)、r (修復)、c (削除) を
// 受けたことを表示して 0 で終わり、それ以外の引数では 0 以外で終わる。
using System;

namespace DriverInstall
{
    static class Program
    {
        static int Main(string[] args)
        {
            string arg = args.Length == 1 ? args[0] : string.Empty;
            switch (arg)
            {
                case "i":
                    Console.WriteLine("DriverInstall: driver installed");
                    return 0;
                case "r":
                    Console.WriteLine("DriverInstall: driver repaired");
                    return 0;
                case "c":
                    Console.WriteLine("DriverInstall: driver removed");
                    return 0;
            }
            Console.Error.WriteLine("DriverInstall: unknown argument '{0}'", string.Join(" ", args));
            return 1;
        }
    }
}
