namespace Client
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    /// <summary>
    /// IPv4 アドレスを持つネットワーク インターフェイス
    /// </summary>
    public class NetworkDevice
    {
        public string name;
        public IPAddress address;

        /// <summary>
        /// IPv4 アドレスを持つインターフェイスの一覧 (ループバックも含む。状態は問わない)
        /// </summary>
        public static NetworkDevice[] GetNetworkDevices()
        {
            List<NetworkDevice> list = new List<NetworkDevice>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        list.Add(new NetworkDevice { name = ni.Name, address = info.Address });
                        // Stops at the first IPv4 address, so each interface appears at most once
                        // and any further IPv4 addresses on it are ignored.
                        break;
                    }
                }
            }
            // Interfaces without an IPv4 address get no entry. The result is an empty array, never
            // null, when none has one.
            return list.ToArray();
        }

        /// <summary>
        /// 設定には名前で保存される
        /// </summary>
        public override string ToString()
        {
            return this.name;
        }
    }
}
