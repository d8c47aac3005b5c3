// 代用品 (stand-in): Windows Script Host の COM ライブラリ IWshRuntimeLibrary。
// どのパッケージも提供しないので、SetUp の MainForm が呼ぶメンバーだけを持つ。
// Save() はショートカットのパスにファイルを作り、リンク先 (TargetPath) を書き込む。
using System.IO;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// ショートカット
    /// </summary>
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        void Save();
    }

    /// <summary>
    /// シェル
    /// </summary>
    public class WshShellClass
    {
        /// <summary>
        /// COM と同じく object を返す。呼び出し側が IWshShortcut にキャストする。
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string path;

        public WshShortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllText(path, TargetPath);
        }
    }
}
