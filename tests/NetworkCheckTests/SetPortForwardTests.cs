using System;
using System.IO;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>SetPortForward against the router stand-in, with its own router state.</summary>
    public class SetPortForwardTests : InWorkFolder
    {
        private const string Udn = "uuid:0f6c1a2e-4b7d-4e0a-9c55-3d2f8a1b6e70";
        private const string External = "198.51.100.23";

        public SetPortForwardTests()
        {
            // Each test writes its own router state: the device UDN, its name and the external
            // address that check later reports.
            File.WriteAllLines("router.state", new[] { "udn " + Udn, "name test router", "external " + External });
            SetVariable("NWCHECK_ROUTER", Path.Combine(Dir, "router.state"));
        }

        private static int Forward(string args)
        {
            string output;
            // Every call passes DUMMY as the first argument; the verb and its operands follow it.
            return RunProgram("PELVARIX/SetPortForward.exe", "DUMMY " + args, out output);
        }

        [Fact]
        public void AddThenCheckSucceedsAndWritesWanIpAndGatewayUdn()
        {
            Assert.Equal(0, Forward("add 3000 UDP " + Address + " MyCloud"));
            // Both files are deleted after the add, so the asserts below show that check itself
            // writes them.
            File.Delete("WANIP.txt");
            File.Delete("GW_UDN.txt");

            // The protocol is matched without case: "udp" finds the mapping added as "UDP".
            Assert.Equal(0, Forward("check 3000 udp " + Address + " MyCloud"));
            Assert.Equal(External, File.ReadAllText("WANIP.txt"));
            Assert.Equal(Udn, File.ReadAllText("GW_UDN.txt"));
        }

        [Fact]
        public void CheckTellsAnotherDescriptionFromAnotherAddress()
        {
            Assert.Equal(0, Forward("add 3000 UDP " + Address + " MyCloud"));

            // Exit codes tell which field differs: 8 for the description, 7 for the internal
            // address, 6 when no mapping has that port and protocol.
            Assert.Equal(8, Forward("check 3000 UDP " + Address + " Other"));
            Assert.Equal(7, Forward("check 3000 UDP 10.213.0.99 MyCloud"));
            Assert.Equal(6, Forward("check 3000 TCP " + Address + " MyCloud"));
        }

        [Fact]
        public void RemoveThenCheckFindsNoMapping()
        {
            Assert.Equal(0, Forward("add 3000 UDP " + Address + " MyCloud"));
            Assert.Equal(0, Forward("remove 3000 UDP"));
            Assert.Equal(6, Forward("check 3000 UDP " + Address + " MyCloud"));
        }

        [Fact]
        public void InfoLogsTheMappingsWhenTheLogFileExists()
        {
            Assert.Equal(0, Forward("add 3000 UDP " + Address + " MyCloud"));
            Assert.Equal(0, Forward("info x x"));
            // Without the log file, info still exits 0 but writes nothing.
            Assert.False(File.Exists("SetPortForward.log"));

            File.WriteAllText("SetPortForward.log", "");
            Assert.Equal(0, Forward("info x x"));
            string log = File.ReadAllText("SetPortForward.log");
            Assert.Contains(External + ":3000/Udp -> " + Address + ":3000/Udp", log);
            Assert.Contains("Udn             : " + Udn, log);
        }

        [Fact]
        public void NoRouterGivesExitCode5()
        {
            File.Delete("router.state");
            // Missing router state gives exit code 5 for both add and check.
            Assert.Equal(5, Forward("add 3000 UDP " + Address + " MyCloud"));
            Assert.Equal(5, Forward("check 3000 UDP " + Address + " MyCloud"));
        }

        [Fact]
        public void BadArgumentsPrintUsageAndExit100()
        {
            string output;
            // An unknown protocol and a short argument list both exit 100 with usage text.
            Assert.Equal(100, RunProgram("PELVARIX/SetPortForward.exe", "DUMMY add 3000 XDP " + Address + " MyCloud", out output));
            Assert.Contains("usage:", output);
            Assert.Equal(100, RunProgram("PELVARIX/SetPortForward.exe", "DUMMY add 3000", out output));
            Assert.Contains("usage:", output);
        }
    }
}
