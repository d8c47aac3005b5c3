/*
 * Loads a per-locale table of translated strings from a tab-separated UTF-8 file and looks strings
 * up by key, with a fallback. The file is read once, in the constructor, from a folder named after
 * the locale next to the executable, so LocaleName only affects instances created after it is set.
 * Escape turns backslash sequences in the values into real characters. When the file is missing or
 * reading fails, the table stays null and every lookup returns its fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrameRel
{
    public class Localize
    {
        /// <summary>
        /// ロケール名の設定
        /// </summary>
        public static string LocaleName { set { lname = value; } }
        /// <summary>
        /// Defaults to the current culture's name, such as "ja-JP". That name becomes the subfolder
        /// that Init looks in.
        /// </summary>
        private static string lname = System.Globalization.CultureInfo.CurrentCulture.Name;
        /// <summary>
        /// 言語リスト
        /// </summary>
        private Dictionary<string, string> list;
        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="fname">リソースファイル名</param>
        public Localize(string fname)
        {
            Init(fname);
        }
        /// <summary>
        /// エスケープ文字変換
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Escape(string str)
        {
            // A backslash sets esc, and the next character picks the output. For example, "a\nb"
            // becomes "a", a newline and "b", and "\\" becomes one backslash.
            StringBuilder sb = new StringBuilder(str.Length);
            bool esc = false;
            foreach (char c in str)
            {
                if (esc)
                {
                    switch (c)
                    {
                        case 'n':
                            sb.Append(Environment.NewLine);
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case '\\':
                            sb.Append('\\');
                            break;
                        // Any other escaped character stands for itself, so "\q" becomes "q".
                        default:
                            sb.Append(c);
                            break;
                    }
                    esc = false;
                }
                else
                {
                    if (c == '\\')
                    {
                        // A backslash at the very end of the string sets esc with no character
                        // after it, so it is dropped.
                        esc = true;
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="fname">リソースファイル名</param>
        private void Init(string fname)
        {
            // With fname "setup" and lname "ja-JP", the result is "<exe folder>\ja-JP\setup.tsv".
            // The separator check stops a root folder from getting a doubled separator.
            string path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            if (!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                path += System.IO.Path.DirectorySeparatorChar;
            path += lname + System.IO.Path.DirectorySeparatorChar + fname + ".tsv";
            // A missing file leaves list null, so IsValid is false and GetString returns
            // fallbacks.
            if (File.Exists(path))
            {
                list = new Dictionary<string, string>();
                FileStream fs = null;
                string str;
                string[] item;
                try
                {
                    fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    System.IO.StreamReader sr = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8);
                    while ((str = sr.ReadLine()) != null)
                    {
                        // Each line is key, tab, value. A line without a tab, such as a blank line,
                        // is skipped. A repeated key throws, and the catch below discards the whole
                        // table.
                        item = str.Split('\t');
                        if (item.Length < 2)
                            continue;
                        // Only the first two fields are used. Text after a second tab on the same
                        // line is ignored.
                        list.Add(item[0], Escape(item[1]));
                    }
                }
                catch
                {
                    // A partly read table is thrown away as a whole rather than kept half-filled.
                    list = null;
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }
        }
        public bool IsValid { get { return list != null; } }
        /// <summary>
        /// Returns the translation if there is one. Otherwise it returns defval, or the key itself
        /// when defval is null. For example, GetString("ok") with no table gives "ok".
        /// </summary>
        public string GetString(string key, string defval = null)
        {
            if (list == null || !list.ContainsKey(key))
            {
                if (defval != null)
                    return defval;
                else
                    return key;
            }
            return list[key];
        }
    }
}
