using System.Net.NetworkInformation;
using System.Management;
using CompanionLib;

namespace SentinelSystemControl.Infomation
{
    /// <summary>
    /// Publishes network totals under "network". Despite the query names, both report cumulative
    /// counters since interface start, not per-second rates.
    /// </summary>
    class Network : ApiObject
    {
        private const string NETWORK_QUERY_CLASS = "Win32_PerfRawData_Tcpip_NetworkInterface";
        private const string BYTES_SENT_KEY = "BytesSentPersec";
        private const string BYTES_RECEIVED_KEY = "BytesReceivedPersec";
        private const string PACKETS_SENT_KEY = "PacketsSentPersec";
        private const string PACKETS_RECEIVED_KEY = "PacketsReceivedPersec";
        private const string NETWORK_QUERY = "SELECT * FROM Win32_PerfRawData_Tcpip_NetworkInterface WHERE BytesSentPersec>0 OR BytesReceivedPersec>0";
        private ManagementObjectSearcher m_Searcher;
        private WqlObjectQuery m_Query = new WqlObjectQuery(NETWORK_QUERY);

        public Network(CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "network", ownerName)
        {
            m_Searcher = new ManagementObjectSearcher(m_Query);
            TryToAddMethod("BytesPerSec", new Method(this.BytesPerSec));
            TryToAddMethod("PacketsPerSec", new Method(this.PacketsPerSec));
        }

        /// <summary>
        /// Sums IPv4 byte counters over every interface, including loopback and inactive ones, into
        /// longs. With no network available both keys are still added with 0, so callers always get
        /// both entries.
        /// </summary>
        private void BytesPerSec(ref DataDictionary data)
        {
            long bytesSent = 0;
            long bytesReceived = 0;

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                data.Add(BYTES_SENT_KEY, bytesSent);
                data.Add(BYTES_RECEIVED_KEY, bytesReceived);
                return;
            }

            NetworkInterface[] nets = NetworkInterface.GetAllNetworkInterfaces();
            
            foreach (NetworkInterface ni in nets)
            {
                IPv4InterfaceStatistics stats = ni.GetIPv4Statistics();
                bytesReceived += stats.BytesReceived;
                bytesSent += stats.BytesSent;
            }
            data.Add(BYTES_SENT_KEY, bytesSent);
            data.Add(BYTES_RECEIVED_KEY, bytesReceived);
        }
        /// <summary>
        /// Same shape as BytesPerSec but counts packets: unicast plus non-unicast for each
        /// direction, e.g. 100 unicast + 5 broadcast received gives 105.
        /// </summary>
        private void PacketsPerSec(ref DataDictionary data)
        {
            long packetsSent = 0;
            long packetsReceived = 0;

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                data.Add(PACKETS_SENT_KEY, packetsSent);
                data.Add(PACKETS_RECEIVED_KEY, packetsReceived);
                return;
            }

            NetworkInterface[] nets = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface ni in nets)
            {
                IPv4InterfaceStatistics stats = ni.GetIPv4Statistics();
                packetsReceived += stats.UnicastPacketsReceived + stats.NonUnicastPacketsReceived;
                packetsSent += stats.UnicastPacketsSent + stats.NonUnicastPacketsSent;
            }
            data.Add(PACKETS_SENT_KEY, packetsSent);
            data.Add(PACKETS_RECEIVED_KEY, packetsReceived);
        }
    }
}
