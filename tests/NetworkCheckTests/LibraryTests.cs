using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.pelvitia.mc.tool.core;
using Xunit;

namespace NetworkCheckTests
{
    public class TcpConnectionCheckTests
    {
        [Fact]
        public void CheckConnectTellsAnOpenPortFromAClosedOne()
        {
            // Port 0 lets the system pick a free loopback port, so the test never collides with a
            // fixed one.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Assert.True(new TcpConnectionCheck().checkConnect("127.0.0.1", port));
            }
            finally
            {
                listener.Stop();
            }
            // After Stop nothing listens on the port, so the same check must now return false.
            Assert.False(new TcpConnectionCheck().checkConnect("127.0.0.1", port));
        }

        [Fact]
        public void CheckConnectRetriesOnANewSocketAfterATryTimesOut()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                using (new Blocked("tcp dport " + port))
                {
                    // With the port blocked for the whole call every try is lost, so the check
                    // ends false.
                    Assert.False(new TcpConnectionCheck().checkConnect("127.0.0.1", port));
                }

                // The first try's SYN is lost; the port answers again after 1.5 s.
                var blocked = new Blocked("tcp dport " + port);
                // The timer lifts the block 1.5 s into the call; true here needs a try made after
                // the block is gone.
                using (blocked)
                using (new System.Threading.Timer(_ => blocked.Dispose(), null, 1500, -1))
                {
                    Assert.True(new TcpConnectionCheck().checkConnect("127.0.0.1", port));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    public class FileManagerTests : InWorkFolder
    {
        [Fact]
        public void GetMessageXmlReadsTheShippedTableAndGivesNullWithoutIt()
        {
            // The table is read from the working folder, not the binary folder; without the file
            // the result is null.
            Assert.Null(new FileManager().GetMessageXml());

            File.Copy(Path.Combine(BinDir, "Message.xml"), Path.Combine(Dir, "Message.xml"));
            MessageData data = new FileManager().GetMessageXml();

            Assert.NotNull(data);
            Assert.Equal(18, data.MessageSettings.Count);
            Assert.Contains(data.MessageSettings, m => m.Key == 2 && m.NATType == "FULL" && m.Message.Length > 0);
        }
    }

    public class LogManagerTests : InWorkFolder
    {
        [Fact]
        public void LogWritesOnlyWhenTheLogFileExists()
        {
            LogManager.Log("before");
            // Log never creates the file, so with no log file the message is dropped.
            Assert.False(File.Exists("SYSANOCheckLog.txt"));

            File.WriteAllText("SYSANOCheckLog.txt", "");
            LogManager.Log("after");
            // Each entry has a prefix ending in " : " before the message.
            Assert.Contains(" : after", File.ReadAllText("SYSANOCheckLog.txt"));
        }
    }
}
