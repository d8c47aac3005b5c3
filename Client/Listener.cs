namespace Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using InTheHand.Net.Bluetooth;
    using InTheHand.Net.Sockets;

    public delegate void StreamHandler(Stream s);

    public delegate void SuccessHandler(Listener ln);

    /// <summary>
    /// 端末からの接続を待ち受ける (LAN は TCP、Bluetooth は 32feet.NET)。
    /// 受け付けた接続はそれぞれ別スレッドで OnAccessStream に渡し、戻ったら閉じる。
    /// </summary>
    public class Listener
    {
        private List<Guid> services = new List<Guid>();
        private TcpListener tcp;
        private List<BluetoothListener> bluetooth = new List<BluetoothListener>();
        private object lockobj = new object();

        public event ExceptionHandler OnException;
        public event StreamHandler OnAccessStream;
        public event SuccessHandler OnSuccessConnect;

        public bool IsConnect { get; private set; }
        public HostMode HostMode { get; private set; }
        public object Address { get; private set; }
        public int Port { get; private set; }

        public void AppendBluetoothService(Guid service)
        {
            this.services.Add(service);
        }

        /// <summary>
        /// LAN で待ち受けを開始
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            TcpListener listener = new TcpListener(address, port);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                this.RaiseException(ex);
                return;
            }
            lock (this.lockobj)
            {
                this.tcp = listener;
                this.HostMode = HostMode.LAN;
                this.Address = address;
                this.Port = port;
                this.IsConnect = true;
            }
            this.StartThread(this.AcceptLoop, listener);
            if (this.OnSuccessConnect != null)
                this.OnSuccessConnect(this);
        }

        /// <summary>
        /// Bluetooth で待ち受けを開始 (追加された全サービス)
        /// </summary>
        public void Start()
        {
            List<BluetoothListener> list = new List<BluetoothListener>();
            object address;
            try
            {
                address = BluetoothRadio.PrimaryRadio.LocalAddress;
                foreach (Guid service in this.services)
                {
                    BluetoothListener listener = new BluetoothListener(service);
                    list.Add(listener);
                    listener.Start();
                }
            }
            catch (Exception ex)
            {
                foreach (BluetoothListener listener in list)
                    listener.Stop();
                this.RaiseException(ex);
                return;
            }
            lock (this.lockobj)
            {
                this.bluetooth = list;
                this.HostMode = HostMode.Bluetooth;
                this.Address = address;
                this.IsConnect = true;
            }
            foreach (BluetoothListener listener in list)
                this.StartThread(this.BluetoothAcceptLoop, listener);
            if (this.OnSuccessConnect != null)
                this.OnSuccessConnect(this);
        }

        /// <summary>
        /// 全ての待ち受けを終了
        /// </summary>
        public void Stop()
        {
            TcpListener listener;
            List<BluetoothListener> list;
            lock (this.lockobj)
            {
                listener = this.tcp;
                list = this.bluetooth;
                this.tcp = null;
                this.bluetooth = new List<BluetoothListener>();
                this.IsConnect = false;
            }
            if (listener != null)
                listener.Stop();
            foreach (BluetoothListener bl in list)
                bl.Stop();
        }

        private void AcceptLoop(object obj)
        {
            TcpListener listener = (TcpListener) obj;
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    this.StartThread(this.Serve, new Connection { stream = client.GetStream(), client = client });
                }
            }
            catch (Exception ex)
            {
                // Stop による終了は報告しない
                if (this.tcp == listener)
                    this.RaiseException(ex);
            }
        }

        private void BluetoothAcceptLoop(object obj)
        {
            BluetoothListener listener = (BluetoothListener) obj;
            try
            {
                while (true)
                {
                    BluetoothClient client = listener.AcceptBluetoothClient();
                    this.StartThread(this.Serve, new Connection { stream = client.GetStream(), client = client });
                }
            }
            catch (Exception ex)
            {
                if (this.bluetooth.Contains(listener))
                    this.RaiseException(ex);
            }
        }

        private void Serve(object obj)
        {
            Connection con = (Connection) obj;
            try
            {
                if (this.OnAccessStream != null)
                    this.OnAccessStream(con.stream);
            }
            catch (Exception)
            {
                // 途中で切れた接続は閉じるだけ
            }
            finally
            {
                con.stream.Close();
                con.client.Dispose();
            }
        }

        private void StartThread(ParameterizedThreadStart start, object arg)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start(arg);
        }

        private void RaiseException(Exception ex)
        {
            if (this.OnException != null)
                this.OnException(ex);
        }

        private class Connection
        {
            public Stream stream;
            public IDisposable client;
        }
    }
}
