using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;

using System.Globalization;

namespace BrameRel
{
	/// <summary>
	/// TSV形式で書かれた文字列を取り出すクラス
	/// </summary>
	public class Localize
	{
		/// <summary>
		/// The culture name is read once, when the type is first used. LocaleName only affects
		/// instances created after it is set.
		/// </summary>
		static string lname = CultureInfo.CurrentCulture.Name;
		public static string LocaleName { set { lname = value; } }

		/// <summary>
		/// ファイル初期化
		/// </summary>
		/// <param name="fname">ファイル名</param>
		public Localize(string fname)
		{
			Init(fname);
		}

		/// <summary>
		/// 内部の文字列を得る
		/// </summary>
		/// <param name="key">キー</param>
		/// <param name="defval">指定なしの場合に返す文字列</param>
		/// <returns>取得した文字列</returns>
		public string GetString(string key, string defval = null)
		{
			// If the file is missing or failed to load, this falls back to defval, or to the key
			// itself when defval is null.
			if (list == null || !list.ContainsKey(key))
				return defval ?? key;

			return list[key];
		}
		Dictionary<string, string> list;

		/// <summary>
		/// エスケープ文字を処理する
		/// </summary>
		/// <param name="str">処理対象の文字列</param>
		/// <returns>処理した文字列</returns>
		public static string Escape(string str)
		{
			StringBuilder sb = new StringBuilder(str.Length);
			bool esc = false;
			foreach (char c in str)
			{
				// "\t" becomes a tab, "\n" a newline, and "\\" one backslash. Any other escaped
				// char is kept without its backslash, e.g. "\x" gives "x". A lone trailing
				// backslash is dropped.
				if (esc)
				{
					switch (c)
					{
						case 't':
							sb.Append('\t');
							break;

						case 'n':
							sb.Append(Environment.NewLine);
							break;

						case '\\':
							sb.Append('\\');
							break;

						default:
							sb.Append(c);
							break;
					}
					esc = false;
				}
				else if (c == '\\')
					esc = true;
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// 実際の処理
		/// </summary>
		/// <param name="fname">ファイル名</param>
		void Init(string fname)
		{
			string file = Path.GetDirectoryName(Application.ExecutablePath);

			if (!file.EndsWith(Path.DirectorySeparatorChar.ToString()))
				file += Path.DirectorySeparatorChar;

			file += lname + Path.DirectorySeparatorChar + fname + ".tsv";

			if (File.Exists(file))
			{
				list = new Dictionary<string, string>();
				try
				{
					using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
					using (var sr = new StreamReader(fs, Encoding.UTF8))
					{
						string line;
						while ((line = sr.ReadLine()) != null)
						{
							var ary = line.Split('\t');
							// A line without a tab, such as a blank line, is skipped. A repeated key
							// throws, and the catch then discards the whole table.
							if (ary.Length < 2)
								continue;
							list.Add(ary[0], Escape(ary[1]));
						}
					}
				}
				catch
				{
					list = null;
				}
			}
		}

		/// <summary>
		/// 読み込みに成功しているか
		/// </summary>
		public bool IsValid
		{
			get { return list != null; }
		}
	}
}
