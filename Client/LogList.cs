namespace Client
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public enum LogState
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// ログ表示用リスト。各行に状態のアイコンと文字列を自前で描く (DrawMode は OwnerDrawFixed)。
    /// </summary>
    public class LogList : ListBox
    {
        private delegate void AppendLogHandler(LogState state, string text);

        /// <summary>
        /// ログを追加する。ワーカースレッドからも呼ばれるので UI スレッドへ回す (待たない)。
        /// </summary>
        public void AppendLog(LogState state, string text)
        {
            if (base.InvokeRequired)
            {
                base.BeginInvoke(new AppendLogHandler(this.AppendLog), state, text);
                return;
            }
            base.TopIndex = base.Items.Add(new LogItem(state, text));
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                LogItem item = (LogItem) base.Items[e.Index];
                Icon icon = (item.state == LogState.Error) ? SystemIcons.Error
                    : (item.state == LogState.Warning) ? SystemIcons.Warning : SystemIcons.Information;
                int size = e.Bounds.Height - 2;
                e.Graphics.DrawIcon(icon, new Rectangle(e.Bounds.X + 1, e.Bounds.Y + 1, size, size));
                Rectangle rect = new Rectangle(e.Bounds.X + size + 4, e.Bounds.Y, e.Bounds.Width - size - 4, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, item.text, e.Font, rect, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }

        private class LogItem
        {
            public LogState state;
            public string text;

            public LogItem(LogState state, string text)
            {
                this.state = state;
                this.text = text;
            }

            public override string ToString()
            {
                return this.text;
            }
        }
    }
}
