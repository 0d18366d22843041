using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>NATTypeCheckTool, run from the working folder against the check server.</summary>
    public class NATTypeCheckToolTests : InWorkFolder
    {
        private string[] RunTool()
        {
            string output;
            // A nonzero exit fails the test with the tool's output as the message; the result is
            // then read from NATType.txt in the working folder.
            Assert.True(RunProgram("PELVARIX/NATTypeCheckTool.exe", "", out output) == 0, output);
            return File.ReadAllLines("NATType.txt");
        }

        [Fact]
        public void WritesTheNatTypeWithTheAdaptersAddressAndMac()
        {
            // BitConverter writes the MAC as dash-separated hex pairs, the form expected on the
            // MACAddress line.
            string mac = BitConverter.ToString(NetworkInterface.GetAllNetworkInterfaces()
                .Single(n => n.Name == Adapter).GetPhysicalAddress().GetAddressBytes());

            string[] lines = RunTool();

            // The first five lines come in this fixed order; the timestamp follows as the sixth.
            Assert.Equal(new[] { "AdapterError:NONE", "UDPFirewall:False", "NATType:FULL",
                                 "IPAddress:" + Address, "MACAddress:" + mac }, lines.Take(5));
            Assert.StartsWith("TimeStamp:", lines[5]);
        }

        [Fact]
        public void FallsBackToTcpWhenUdpIsBlocked()
        {
            string[] lines;
            using (new Blocked("udp dport 3478"))
            {
                lines = RunTool();
            }
            Assert.Equal("UDPFirewall:True", lines[1]);
            // TCP は自分のアドレスにバインドするので、サーバーから見えるのも同じアドレスとポート
            Assert.Equal("NATType:NOTHING", lines[2]);
        }

        [Fact]
        public void WritesAdapterNotFoundWhenNoAdapterIsUp()
        {
            string[] lines;
            using (new AdapterDown(Adapter))
            {
                lines = RunTool();
            }
            // With no adapter the firewall flag is written as lowercase "false", unlike "False" on
            // a normal run.
            Assert.Equal(new[] { "AdapterError:ADAPTER_NOT_FOUND", "UDPFirewall:false", "NATType:UNKNOWN",
                                 "IPAddress:UNKNOWN", "MACAddress:UNKNOWN" }, lines.Take(5));

            // an adapter that is up without an IPv4 address leaves no address to check from
            Assert.Equal(0, Shell.Ip("addr del " + Address + "/24 dev " + Adapter));
            try
            {
                lines = RunTool();
            }
            finally
            {
                // Restored in finally so a failed run does not leave the adapter without its
                // address for later tests.
                Shell.Ip("addr add " + Address + "/24 dev " + Adapter);
            }
            Assert.Equal(new[] { "AdapterError:NONE", "UDPFirewall:false", "NATType:UNKNOWN",
                                 "IPAddress:UNKNOWN", "MACAddress:UNKNOWN" }, lines.Take(5));
        }
    }
}
