namespace Client
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// タッチの接点 (座標は画面のピクセル)
    /// </summary>
    public struct TouchPoint
    {
        public byte id;
        public bool down;
        public int x;
        public int y;
    }

    /// <summary>
    /// vmulti 仮想 HID ドライバへタッチを送る (クライアント ライブラリ vmulticlient.dll 経由)
    /// </summary>
    public class HidClient
    {
        private const int MAX_VALUE = 32767;
        private const int MAX_CONTACTS = 10;
        private const byte MULTI_TIPSWITCH_BIT = 1;
        private const byte MULTI_IN_RANGE_BIT = 2;
        private const byte MULTI_CONFIDENCE_BIT = 4;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TOUCH
        {
            public byte Status;
            public byte ContactID;
            public ushort XValue;
            public ushort YValue;
            public ushort Width;
            public ushort Height;
        }

        [DllImport("vmulticlient.dll")]
        private static extern IntPtr vmulti_alloc();
        [DllImport("vmulticlient.dll")]
        private static extern void vmulti_free(IntPtr vmulti);
        [DllImport("vmulticlient.dll")]
        private static extern bool vmulti_connect(IntPtr vmulti);
        [DllImport("vmulticlient.dll")]
        private static extern void vmulti_disconnect(IntPtr vmulti);
        [DllImport("vmulticlient.dll")]
        private static extern bool vmulti_update_multitouch(IntPtr vmulti, [In] TOUCH[] pTouch, byte actualCount);

        private IntPtr vmulti = IntPtr.Zero;
        private Size screen;
        private object lockobj = new object();

        public HidClient()
        {
            this.UpdateScreenSize();
        }

        /// <summary>
        /// 画面サイズを読み直す (座標の変換に使う)
        /// </summary>
        public void UpdateScreenSize()
        {
            this.screen = Screen.PrimaryScreen.Bounds.Size;
        }

        /// <summary>
        /// 一つのフレームの接点をドライバへ送る (0-32767 に変換)
        /// </summary>
        public bool SendTouch(TouchPoint[] points)
        {
            TOUCH[] touch = new TOUCH[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                touch[i].ContactID = points[i].id;
                touch[i].Status = points[i].down ? (byte) (MULTI_TIPSWITCH_BIT | MULTI_IN_RANGE_BIT | MULTI_CONFIDENCE_BIT) : (byte) 0;
                touch[i].XValue = Scale(points[i].x, this.screen.Width);
                touch[i].YValue = Scale(points[i].y, this.screen.Height);
            }
            return this.Update(touch);
        }

        /// <summary>
        /// 全ての接点を離す。disconnect ならその後ドライバから切断する。
        /// </summary>
        public bool Reset(bool disconnect)
        {
            TOUCH[] touch = new TOUCH[MAX_CONTACTS];
            for (int i = 0; i < MAX_CONTACTS; i++)
                touch[i].ContactID = (byte) i;
            bool result = this.Update(touch);
            if (disconnect)
                this.Disconnect();
            return result;
        }

        /// <summary>
        /// ドライバから切断する。次の送信で接続し直す。
        /// </summary>
        public void Disconnect()
        {
            lock (this.lockobj)
            {
                if (this.vmulti == IntPtr.Zero)
                    return;
                vmulti_disconnect(this.vmulti);
                vmulti_free(this.vmulti);
                this.vmulti = IntPtr.Zero;
            }
        }

        private bool Update(TOUCH[] touch)
        {
            lock (this.lockobj)
            {
                if (this.vmulti == IntPtr.Zero)
                {
                    IntPtr v = vmulti_alloc();
                    if (v == IntPtr.Zero)
                        return false;
                    if (!vmulti_connect(v))
                    {
                        vmulti_free(v);
                        return false;
                    }
                    this.vmulti = v;
                }
                return vmulti_update_multitouch(this.vmulti, touch, (byte) touch.Length);
            }
        }

        private static ushort Scale(int value, int size)
        {
            return (ushort) Math.Min(MAX_VALUE, Math.Max(0, value) * MAX_VALUE / Math.Max(1, size));
        }
    }
}
