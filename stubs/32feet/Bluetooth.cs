// 代用品 (stand-in): Bluetooth ライブラリ 32feet.NET (InTheHand.Net.Personal)。
// Client の Listener が呼ぶメンバーだけを、同じアセンブリ名・名前空間で持つので、Windows では
// 本物と差し替えられる。無線機はデバイスなので、各サービスはループバックの TCP で運ぶ。
// サービスの受付先: 一時フォルダの 32feet/<サービスの GUID> に、待ち受けているポート番号を書く。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    /// <summary>
    /// Bluetooth アドレス (48 ビット)。12 桁の 16 進数で表す。
    /// </summary>
    public sealed class BluetoothAddress
    {
        private readonly long address;

        public BluetoothAddress(long address)
        {
            this.address = address;
        }

        public override string ToString()
        {
            return address.ToString("X12");
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// ローカルの無線機。代用品の無線機は一台だけで、アドレスは 0。
    /// </summary>
    public sealed class BluetoothRadio
    {
        public static BluetoothRadio PrimaryRadio
        {
            // Never null here, unlike 32feet.NET, whose PrimaryRadio gives null when no radio is
            // present.
            get { return new BluetoothRadio(); }
        }

        public BluetoothAddress LocalAddress
        {
            get { return new BluetoothAddress(0); }
        }
    }
}

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// サービスの待ち受け
    /// </summary>
    public class BluetoothListener
    {
        private readonly string file;
        private TcpListener tcp;

        public BluetoothListener(Guid service)
        {
            string folder = Path.Combine(Path.GetTempPath(), "32feet");
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, service.ToString());
        }

        public void Start()
        {
            tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            File.WriteAllText(file, ((IPEndPoint)tcp.LocalEndpoint).Port.ToString());
        }

        public void Stop()
        {
            File.Delete(file);
            tcp.Stop();
        }

        public BluetoothClient AcceptBluetoothClient()
        {
            return new BluetoothClient(tcp.AcceptTcpClient());
        }
    }

    /// <summary>
    /// 受け付けた接続
    /// </summary>
    public class BluetoothClient : IDisposable
    {
        private readonly TcpClient client;

        internal BluetoothClient(TcpClient client)
        {
            this.client = client;
        }

        public NetworkStream GetStream()
        {
            return client.GetStream();
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
