using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>DalraLix's checks, run as SyroLia runs them, from a folder laid out as its own.</summary>
    public class DalraLixTests : InWorkFolder
    {
        public DalraLixTests()
        {
            LayOutRunFolder();
            // The router starts with no mapping lines, so any mapping found later was added by the
            // run under test.
            File.WriteAllLines("router.state", new[] { "udn uuid:6a1f7c3e-0b2d-4c8e-9f15-2e7d4a9b0c33", "name test router", "external 198.51.100.41" });
            SetVariable("NWCHECK_ROUTER", Path.Combine(Dir, "router.state"));
        }

        /// <summary>Runs DalraLix and gives its exit code and the error IDs it stored.</summary>
        private static int Check(string args, out string[] errors)
        {
            string output;
            int exit = RunProgram("PELVARIX/DalraLix.exe", args, out output);
            // errors is null, not empty, when the run wrote no WOLCheckError.xml.
            errors = File.Exists("WOLCheckError.xml")
                ? XDocument.Load("WOLCheckError.xml").Descendants("ID").Select(e => e.Value).ToArray()
                : null;
            return exit;
        }

        [Fact]
        public void DirectCheckPassesAgainstTheCheckServer()
        {
            string[] errors;
            Assert.Equal(0, Check("/check /direct 3000,3001", out errors));
            Assert.Empty(errors);
        }

        [Fact]
        public void DirectCheckRecordsUnreachableWhenTheEchoIsLost()
        {
            string[] errors;
            // Blocks UDP to port 65530, where the check server answers WOL test packets, so no
            // magic packet comes back.
            using (new Blocked("udp dport 65530"))
            {
                Assert.NotEqual(0, Check("/check /direct 3000", out errors));
            }
            Assert.Equal(new[] { "WOL_PACKET_UNREACHABLE" }, errors);
        }

        [Fact]
        public void PortListThatDoesNotParseIsRecorded()
        {
            string[] errors;
            // 70000 is above the highest port, 65535, so the list cannot parse.
            Assert.NotEqual(0, Check("/check 70000", out errors));
            Assert.Equal(new[] { "INVALID_PORT_PARAMETER" }, errors);
        }

        [Fact]
        public void NoAdapterUpIsRecorded()
        {
            string[] errors;
            using (new AdapterDown(Adapter))
            {
                Assert.NotEqual(0, Check("/check /direct 3000", out errors));
            }
            Assert.Equal(new[] { "ADAPTER_NOT_FOUND" }, errors);
        }

        [Fact]
        public void RealWoWCheckPassesWithTheSeededRegistryAndFailsWithoutIt()
        {
            string[] errors;
            Assert.Equal(0, Check("/check /realwow", out errors));
            Assert.Empty(errors);

            // a protocol key without a Description, listed before the driver's (tmpfs lists the
            // newest entry first), is passed over
            string registry = Path.Combine("/dev/shm", Path.GetFileName(Dir));
            try
            {
                Assert.Equal(0, Shell.Run("cp", "-r '" + Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + "' " + registry));
                Directory.CreateDirectory(registry + "/LocalMachine/system/currentcontrolset/control/network/{4d36e975-e325-11ce-bfc1-08002be10318}/{00000000-0000-0000-0000-000000000000}");
                SetVariable("MONO_REGISTRY_PATH", registry);
                Assert.Equal(0, Check("/check /realwow", out errors));
            }
            finally
            {
                // Removes the copy even when an assertion above fails.
                Directory.Delete(registry, true);
            }

            // With an empty registry, both the driver and the adapter lookups fail, and both
            // errors are recorded in that order.
            Directory.CreateDirectory("emptyregistry");
            SetVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "emptyregistry"));
            Assert.NotEqual(0, Check("/check /realwow", out errors));
            Assert.Equal(new[] { "NO_REALWOW_DRIVER", "NO_REALWOW_ADAPTER" }, errors);
        }

        [Fact]
        public void PortCheckForwardsTestsAndRemovesEachPort()
        {
            // The log is emptied first so the checks below see only this run's lines.
            File.WriteAllText("SetPortForward.log", "");
            string[] errors;
            Assert.NotEqual(0, Check("/check 3000", out errors));

            // Mono has no Windows UPnP device finder; the forward goes through SetPortForward.exe
            Assert.Equal(new[] { "UPNP_NOT_AVAILABLE" }, errors);
            string log = File.ReadAllText("SetPortForward.log");
            Assert.Contains("Add(protocol=Udp, portnum=3000, ipaddr=" + Address + ", desc=MyCloud)", log);
            Assert.Contains("StaticPortMapping の削除に成功しました.", log);
            // No mapping line left in the router state means the test forward was removed again.
            Assert.DoesNotContain("mapping", File.ReadAllText("router.state"));
        }

        [Fact]
        public void PortCheckWithoutARouterRecordsThatTheForwardCannotBeRemoved()
        {
            // Without the state file no router answers, so the forward added for the test cannot
            // be removed.
            File.Delete("router.state");
            string[] errors;
            Assert.NotEqual(0, Check("/check 3000", out errors));
            Assert.Equal(new[] { "UPNP_NOT_AVAILABLE", "CANNOT_REMOVE_PORTFORWARD" }, errors);
        }

        [Fact]
        public void PortCheckWithoutSetPortForwardIsAnIOError()
        {
            File.Delete("PELVARIX\\SetPortForward.exe");
            string[] errors;
            Assert.Equal(31, Check("/check 3000", out errors));
        }
    }
}

namespace NetworkCheckTests
{
    /// <summary>RealWoW set-up and release through DalraLix, with the driver stand-in's own state.</summary>
    public class RealWoWSetUpTests : InWorkFolder
    {
        /// <summary>
        /// Must match the ID seeded in stubs/registry, because the keep-alive packet is expected to
        /// carry it.
        /// </summary>
        private const string MppfId = "5d0f3a9c2b7e4e61a8c4f09b3e2d7a15";   // stubs/registry

        public RealWoWSetUpTests()
        {
            SetVariable("NWCHECK_REALWOW", Path.Combine(Dir, "realwow.state"));
        }

        private static int DalraLix(string args)
        {
            string output;
            return RunProgram("PELVARIX/DalraLix.exe", args, out output);
        }

        private static string Field(string file, string name)
        {
            return File.ReadAllLines(file).Single(l => l.StartsWith(name + ":")).Substring(name.Length + 1);
        }

        private static string Driver(string name)
        {
            return File.ReadAllLines("realwow.state").Single(l => l.StartsWith(name + " ")).Substring(name.Length + 1);
        }

        [Fact]
        public void EnableRegistersLoadsTheDriverAndWritesTheInfoAndResetFiles()
        {
            Assert.Equal(0, DalraLix("/enable /realwow"));

            // The adapter's address, then the relay server's address.
            Assert.Equal(Address + "=>127.0.0.1", Field("TeltaNix.txt", "REALWOW-ENABLE-IP"));
            string key = Field("TeltaNix.txt", "REALWOW-REGIST-KEY");
            Assert.NotEmpty(key);
            Assert.Equal(new[] { "STATE:1", "MACADDR:RealWOW", "WANIP:0.0.0.0", "PORTNUM:0", "ADAPTER:" + Adapter, "TYPE:B" },
                         File.ReadAllLines("WOLInfo.txt"));

            Assert.Equal("1", Driver("enabled"));
            Assert.Equal("127.0.0.1:9003", Driver("server"));
            Assert.Equal(Address + ":50003", Driver("pc"));
            string hex = Driver("keepalive_packet");
            // Hex is decoded to one char per byte, so the ASCII fields of the keep-alive packet
            // can be searched as text.
            string kap = new string(Enumerable.Range(0, hex.Length / 2).Select(i => (char)Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
            Assert.Contains("INF01", kap);
            Assert.Contains(MppfId, kap);
            Assert.Contains(key, kap);
        }

        [Fact]
        public void SecondEnableKeepsTheCreateDateAndDisableReleasesTheDriver()
        {
            Assert.Equal(0, DalraLix("/enable /realwow"));
            // A fixed past date replaces the one the first enable wrote, so keeping it on the
            // second enable can be seen.
            File.WriteAllText("TeltaNix.txt", File.ReadAllText("TeltaNix.txt").Replace("CREATEDATE:" + Field("TeltaNix.txt", "CREATEDATE"), "CREATEDATE:01/02/2025"));

            Assert.Equal(0, DalraLix("/enable /realwow " + Adapter));
            Assert.Equal("01/02/2025", Field("TeltaNix.txt", "CREATEDATE"));

            Assert.Equal(0, DalraLix("/disable /realwow"));
            Assert.Equal("0", Driver("enabled"));
        }

        [Fact]
        public void EnableWithoutTheMppfIdFailsAndWritesNothing()
        {
            Directory.CreateDirectory("emptyregistry");
            SetVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "emptyregistry"));

            Assert.NotEqual(0, DalraLix("/enable /realwow"));
            // A missing ID must leave no partial set-up behind: no info files and no driver state.
            Assert.False(File.Exists("TeltaNix.txt"));
            Assert.False(File.Exists("WOLInfo.txt"));
            Assert.False(File.Exists("realwow.state"));
        }
    }
}
