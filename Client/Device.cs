namespace Client
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Windows.Forms;
    using BrameRel;

    /// <summary>
    /// 接続中の端末 (一台)。画面の送信とタッチ入力の受信を行う。
    /// </summary>
    public class Device : IDisposable
    {
        public static HidClient HidClient;
        public static LogList LogList;

        private volatile bool active;
        private volatile bool disposed;
        private List<Stream> streams = new List<Stream>();

        /// <summary>
        /// 最後のタイマー以降にフレームがあったか
        /// </summary>
        public bool Active { get { return this.active; } set { this.active = value; } }

        /// <summary>
        /// 画面を JPEG で送り続ける (各フレームの前にバイト数を Int32 で)。once なら一枚だけ。
        /// </summary>
        public void CaptureLoop(Stream s, bool once, Localize l)
        {
            this.Loop(s, delegate
            {
                BinaryWriter writer = new BinaryWriter(s);
                do
                {
                    byte[] jpeg = Capture();
                    writer.Write(jpeg.Length);
                    writer.Write(jpeg);
                    writer.Flush();
                    this.active = true;
                }
                while (!once && !this.disposed);
            }, l.GetString("log_screen", "Screen transfer started"), l.GetString("log_screenend", "Screen transfer ended"));
        }

        /// <summary>
        /// タッチのフレームを受けて HidClient へ渡し続ける。
        /// フレーム: 接点数 (byte)、接点ごとに id (byte)、押下 (byte, 0/1)、x、y (UInt16, 画面ピクセル)
        /// </summary>
        public void InputLoop(Stream s, Localize l)
        {
            this.Loop(s, delegate
            {
                BinaryReader reader = new BinaryReader(s);
                while (!this.disposed)
                {
                    TouchPoint[] points = new TouchPoint[reader.ReadByte()];
                    for (int i = 0; i < points.Length; i++)
                    {
                        points[i].id = reader.ReadByte();
                        points[i].down = reader.ReadByte() != 0;
                        points[i].x = reader.ReadUInt16();
                        points[i].y = reader.ReadUInt16();
                    }
                    this.active = true;
                    HidClient.SendTouch(points);
                }
            }, l.GetString("log_input", "Input started"), l.GetString("log_inputend", "Input ended"));
        }

        /// <summary>
        /// ストリームが終わるか Dispose されるまで body を実行し、開始と終了をログに残す
        /// </summary>
        private void Loop(Stream s, Action body, string start, string end)
        {
            lock (this.streams)
            {
                if (this.disposed)
                    return;
                this.streams.Add(s);
            }
            LogList.AppendLog(LogState.Info, start);
            try
            {
                body();
            }
            catch (Exception ex) when (!(ex is IOException || ex is ObjectDisposedException))
            {
                LogList.AppendLog(LogState.Error, ex.Message);
            }
            catch (Exception)
            {
                // ストリームの終了
            }
            finally
            {
                lock (this.streams)
                {
                    this.streams.Remove(s);
                }
            }
            LogList.AppendLog(LogState.Info, end);
        }

        /// <summary>
        /// ループを終わらせる (使用中のストリームを閉じる)
        /// </summary>
        public void Dispose()
        {
            lock (this.streams)
            {
                this.disposed = true;
                foreach (Stream s in this.streams)
                    s.Close();
                this.streams.Clear();
            }
        }

        private static byte[] Capture()
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            using (Bitmap bmp = new Bitmap(bounds.Width, bounds.Height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
