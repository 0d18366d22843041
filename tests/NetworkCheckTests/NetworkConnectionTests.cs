using com.pelvitia.mc.tool.common;
using com.pelvitia.mc.tool.network;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>The library's NAT classification against the check server.</summary>
    public class NetworkConnectionTests : InWorkFolder
    {
        [Fact]
        public void UdpClassificationGivesFullCone()
        {
            var data = new CheckData { NetworkIP = Address };
            var connection = new NetworkConnection();
            // The firewall check runs first on the same data, which ends holding the server's
            // change address and port and the mapped WAN address.
            NetworkConnectionCheckResponse firewall = connection.NetworkConnectionFirewallCheck(data, 65520);
            NetworkConnectionCheckResponse check = connection.NetworkConnectionCheck(data, 65520, 65521);

            Assert.Equal(0, firewall.ResultCode);
            Assert.Equal("127.0.0.2", data.ChangeIP);
            Assert.Equal(3479, data.ChangePort);
            Assert.Equal("127.0.0.1", data.WANIP);
            Assert.Equal(0, check.ResultCode);
            Assert.Equal(Const.NAT_TYPE_FULL, check.NATType);
        }

        [Fact]
        public void UdpWithoutAnswerFromServer1IsFinal()
        {
            var data = new CheckData { NetworkIP = Address };
            var connection = new NetworkConnection();
            using (new Blocked("udp dport 3478"))
            {
                // When server 1 never answers, both calls report NAT type 7.
                Assert.Equal(7, connection.NetworkConnectionFirewallCheck(data, 65520).NATType);
                Assert.Equal(7, connection.NetworkConnectionCheck(data, 65520, 65521).NATType);
            }
        }

        [Fact]
        public void TcpClassificationGivesFullConeByConnectingBack()
        {
            var data = new CheckData { NetworkIP = Address };
            var connection = new TcpNetworkConnection();
            // The TCP test uses its own local port pair, apart from the UDP tests' 65520 and
            // 65521.
            NetworkConnectionCheckResponse firewall = connection.NetworkConnectionFirewallCheck(data, 65522);
            NetworkConnectionCheckResponse check = connection.NetworkConnectionCheck(data, 65522, 65523);

            Assert.Equal(0, firewall.ResultCode);
            // With no NAT between, the WAN port the server sees equals the local port 65522.
            Assert.Equal(65522, data.WANPort);
            Assert.Equal(0, check.ResultCode);
            Assert.Equal(Const.TCP_NAT_TYPE_FULL, check.NATType);
        }
    }
}
