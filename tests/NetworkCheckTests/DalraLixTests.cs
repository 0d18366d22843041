using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>DalraLix's checks (J9-J11), run as SyroLia runs them, from a folder laid out as its own.</summary>
    public class DalraLixTests : InWorkFolder
    {
        private readonly string previousRouter = Environment.GetEnvironmentVariable("NWCHECK_ROUTER");
        private readonly string previousRegistry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");

        public DalraLixTests()
        {
            LayOutRunFolder();
            File.WriteAllLines("router.state", new[] { "udn uuid:6a1f7c3e-0b2d-4c8e-9f15-2e7d4a9b0c33", "name test router", "external 198.51.100.41" });
            Environment.SetEnvironmentVariable("NWCHECK_ROUTER", Path.Combine(Dir, "router.state"));
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("NWCHECK_ROUTER", previousRouter);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", previousRegistry);
            base.Dispose();
        }

        /// <summary>Runs DalraLix and gives its exit code and the error IDs it stored.</summary>
        private static int Check(string args, out string[] errors)
        {
            string output;
            int exit = RunProgram("PELVARIX/DalraLix.exe", args, out output);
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

            Directory.CreateDirectory("emptyregistry");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "emptyregistry"));
            Assert.NotEqual(0, Check("/check /realwow", out errors));
            Assert.Equal(new[] { "NO_REALWOW_DRIVER", "NO_REALWOW_ADAPTER" }, errors);
        }

        [Fact]
        public void PortCheckForwardsTestsAndRemovesEachPort()
        {
            File.WriteAllText("SetPortForward.log", "");
            string[] errors;
            Assert.NotEqual(0, Check("/check 3000", out errors));

            // Mono has no Windows UPnP device finder; the forward goes through SetPortForward.exe
            Assert.Equal(new[] { "UPNP_NOT_AVAILABLE" }, errors);
            string log = File.ReadAllText("SetPortForward.log");
            Assert.Contains("Add(protocol=Udp, portnum=3000, ipaddr=" + Address + ", desc=MyCloud)", log);
            Assert.Contains("StaticPortMapping の削除に成功しました.", log);
            Assert.DoesNotContain("mapping", File.ReadAllText("router.state"));
        }

        [Fact]
        public void PortCheckWithoutARouterRecordsThatTheForwardCannotBeRemoved()
        {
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
