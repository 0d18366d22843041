/*
 * Works out what kind of NAT sits between this machine and the internet and writes the verdict to
 * NATType.txt. Main first picks the single active wired or wireless adapter and its IPv4 address.
 * It then runs a series of STUN binding requests over UDP against a fixed server, and repeats the
 * series over TCP only when the first UDP request gets no answer. Each step sends a request built
 * by CreateSTUNRequestPacket with a fresh transaction ID, accepts only a 68-byte reply that echoes
 * that ID, and decodes the endpoints with ParseSTUNResponsePacket. For the symmetric case the UDP
 * path adds a router port mapping through an external executable and removes it afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.IO;

namespace NATTypeCheckTool
{
    class Program
    {
        public delegate bool Logger(string format, params object[] args);
        /// <summary>
        /// Every diagnostic in Program, and in the clients it creates, goes through this delegate,
        /// so assigning another Logger redirects all of them; no shown caller uses the return
        /// value.
        /// </summary>
        public static Logger Log { get; set; } = LogAsDefault;

        /// <summary>
        /// This is a relative path, so it is resolved against the working directory.
        /// CheckNATTypeByUDP runs it twice: once to add a UDP mapping for port2 with this
        /// description, and once in a finally block to remove it.
        /// </summary>
        public static string UPNP_PORTFORWARD_EXE { get; set; } = @"PELVARIX\SetPortForward.exe";
        public static string UPNP_PORTFORWARD_DESCRIPTION { get; set; } = @"MyCloud";
        /// <summary>
        /// This is the first server for both the UDP and TCP series; the second server is not
        /// configured here but taken from the change address in the first response.
        /// </summary>
        public static string STUN_MPPFNWCHKSV_HOST { get; set; } = @"stun.nwcheck.example";
        public static int STUN_MPPFNWCHKSV_PORT { get; set; } = 3478;

        /// <summary>
        /// Logging is opt-in: nothing is written unless NATType.log already exists in the working
        /// directory, and this method never creates the file. Each entry gets a local timestamp
        /// with milliseconds and a CRLF ending.
        /// </summary>
        public static bool LogAsDefault(string format, params object[] args)
        {
            if (!File.Exists("NATTypeCheckTool.log")) {
                return true;
            }
            File.AppendAllText("NATTypeCheckTool.log", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + string.Format(format, args) + "\r\n");
            return true;
        }

        // NETWORK CHECK
        public enum NetworkCheckMethod { SAME_IPADDR_SAME_PORT=0, SAME_IPADDR_DIFFERENT_PORT=2, DIFFERENT_IPADDR_SAME_PORT=4, DIFFERENT_IPADDR_DIFFERENT_PORT=6 };
        /// <summary>
        /// The result file records the member name, not the number, as "NATType:" plus the name, so
        /// renaming a member changes the file's content.
        /// </summary>
        public enum NATType { NOTHING=1, FULL=2, LIMITATION=3, PORT_LIMITATION=4, SYMMETRIC=5, SYMMETRIC_INTERNET=6, SYMMETRIC_HOME=7, UNKNOWN=8 };

        /// <summary>
        /// Only MULTIPLE_ADAPTERS_FOUND and ADAPTER_NOT_FOUND make GetNetworkAdapter return false;
        /// it can set UNEXPECTED_ADAPTER_TYPE and still return true.
        /// </summary>
        public enum NetworkAdapterError { NONE, MULTIPLE_ADAPTERS_FOUND, UNEXPECTED_ADAPTER_TYPE, ADAPTER_NOT_FOUND };
        public enum NetworkAdapterType { WIRED, WIRELESS, INVALID };

        /// <summary>
        /// This is compared for exact equality with NetworkInterface.Description, so an adapter
        /// whose description is worded differently is not skipped.
        /// </summary>
        private const string MS_VIRTUAL_WIFI = "Microsoft Hosted Network Virtual Adapter";

        /// <summary>
        /// This is the Unix epoch in UTC; GenerateTransationID subtracts it from DateTime.UtcNow to
        /// get milliseconds since 1970.
        /// </summary>
        private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A binding response is accepted only at exactly this size. ParseSTUNResponsePacket reads
        /// fixed offsets up to index 67 and relies on this check having passed.
        /// </summary>
        public const int STUN_BINDING_RESPONSE_LENGTH = 68;
        public const int MAGIC_PACKET_LENGTH = 102;

        /// <summary>
        /// Every outcome, including an adapter failure, ends in exactly one WriteResult call. The
        /// UDP-then-TCP fallback decides which NAT verdict is reported.
        /// </summary>
        static void Main(string[] args)
        {
            // Get available port
            int port = GetUnusedUDPPort();
            // port is used for the first four UDP tests, and port2 only for the port-forwarding
            // symmetric test. Each port is released again before use, so the number only shows
            // that the OS had it free a moment earlier.
            int port2 = GetUnusedUDPPort();

            int tcpport;
            int tcpport2;
            tcpport = GetUnusedTCPPort();
            // These are the TCP ports for the fallback; tcpport2 is passed only to the full-cone
            // TCP request.
            tcpport2 = GetUnusedTCPPort();

            // Context
            NetworkAdapterError adaptererr;
            NetworkAdapterType adaptertype;
            IPAddress ipaddr;
            PhysicalAddress macaddr;
            // GetNetworkAdapter succeeds without an IPv4 address; that also leaves nothing to check from.
            if (!GetNetworkAdapter(out adaptererr, out adaptertype, out ipaddr, out macaddr) || ipaddr == null)
            {
                // adaptererr can still be NONE or UNEXPECTED_ADAPTER_TYPE here, when the adapter
                // was found but had no IPv4 address.
                Log("自分自身のIPアドレスが取得できません. 原因:{0}", adaptererr);
                WriteResult("AdapterError:" + adaptererr,
                            "UDPFirewall:false",
                            "NATType:" + NATType.UNKNOWN,
                            "IPAddress:UNKNOWN",
                            "MACAddress:UNKNOWN");
                return;
            }

            Log("========CheckNATType(ipaddr={0}, port={1}, port2={2})", ipaddr.ToString(), port, port2);
            bool is_udp_blocked;
            // is_udp_blocked stays true only when the first UDP request got no valid reply or
            // threw before getting one. Any later failure leaves it false and keeps the UDP
            // verdict.
            NATType result = CheckNATTypeByUDP(ipaddr.ToString(), port, port2, out is_udp_blocked);
            if (is_udp_blocked)
            {
                bool is_tcp_blocked;
                // The TCP verdict replaces the UDP one entirely; whether TCP was blocked as well
                // is not recorded in the result file.
                result = CheckNATTypeByTCP(ipaddr.ToString(), tcpport, tcpport2, out is_tcp_blocked);
            }
            Log("========CheckNATType()={0}", result);
            // BitConverter.ToString writes the MAC as two hex digits per byte, separated by
            // dashes.
            WriteResult("AdapterError:" + NetworkAdapterError.NONE,
                        "UDPFirewall:" + is_udp_blocked.ToString(),
                        "NATType:" + result,
                        "IPAddress:" + ipaddr,
                        "MACAddress:" + BitConverter.ToString(macaddr.GetAddressBytes()));
        }

        /// <summary>
        /// Overwrites NATType.txt on each call with the messages joined by CRLF, then a
        /// "TimeStamp:" line in local time. For example, messages "A:1" and "B:2" give three lines:
        /// A:1, B:2 and the timestamp. I/O errors propagate as exceptions.
        /// </summary>
        public static bool WriteResult(params string[] messages)
        {
            File.WriteAllText("NATType.txt", String.Join("\r\n", messages) + "\r\n" +
                                             "TimeStamp:" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\r\n");
            return true;
        }

        /// <summary>
        /// Runs an executable without a shell or window, blocks until it exits and returns its exit
        /// code. Any exception from starting or querying the process, for example a missing
        /// executable, makes it return 127, so callers cannot tell that case apart from a program
        /// that itself exited with 127.
        /// </summary>
        public static int ExecuteInternalCommand(string command, string arg, int millisecond = 1000)
        {
            int exitCode;
            long peakPagedMem = 0;
            long peakWorkingSet = 0;
            long peakVirtualMem = 0;
            Process process = new Process();
            try
            {
                Log("        ================ ExecuteInternalCommand(command={0}, arg={1}, millisecond={2})",command, arg, millisecond);

                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = arg;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();

                try
                {
                    // WaitForExit(millisecond) returns false while the process is still running,
                    // so the stats are logged again after each interval (1000 ms by default).
                    // There is no overall limit, so a process that never exits keeps this call
                    // waiting.
                    do
                    {
                        if (process.HasExited)
                        {
                            break;
                        }
                        process.Refresh();
                        Log("        physical memory usage: {0}", process.WorkingSet64);
                        Log("        base priority: {0}", process.BasePriority);
                        Log("        priority class: {0}", process.PriorityClass);
                        Log("        user processor time: {0}", process.UserProcessorTime);
                        Log("        privileged processor time: {0}", process.PrivilegedProcessorTime);
                        Log("        total processor time: {0}", process.TotalProcessorTime);

                        peakPagedMem = process.PeakPagedMemorySize64;
                        peakVirtualMem = process.PeakVirtualMemorySize64;
                        peakWorkingSet = process.PeakWorkingSet64;
                        if (process.Responding)
                        {
                            Log("        [Status=Running]");
                        }
                        else
                        {
                            Log("        [Status=NotResponding]");
                        }
                    } while (!process.WaitForExit(millisecond));
                }
                catch (InvalidOperationException ex)
                {
                    // This catch only ends the polling; if the process has not really exited,
                    // reading ExitCode below throws, and the outer catch turns the result into
                    // 127.
                    Log("        [Status=InvalidOperationException]: " + ex.ToString());
                }

                Log("        ...");
                Log("        [ExitCode={0}]", process.ExitCode);
                exitCode = process.ExitCode;

                Log("        Peak physical memory usage of the process: {0}", peakWorkingSet);
                Log("        Peak paged memory usage of the process: {0}", peakPagedMem);
                Log("        Peak virtual memory usage of the process: {0}", peakVirtualMem);
            }
            catch (Exception ex) {
                Log("        Exception: " + ex.ToString());
                exitCode = 127;
            }
            finally
            {
                if (process != null)
                {
                    // Close frees the Process object's resources; it does not terminate the child
                    // process.
                    process.Close();
                    Log("        Process closed");
                }
            }

            Log("        ================ ExecuteInternalCommand(): {0}", exitCode);
            return exitCode;
        }

        /// <summary>
        /// Binding an IPv4 UDP socket to port 0 makes the OS pick a free ephemeral port. The method
        /// reads that number and closes the socket, which releases the port so SimpleUDPClient can
        /// bind it later.
        /// </summary>
        private static int GetUnusedUDPPort() {
            UdpClient udpClient = null;
            try {
                udpClient = new UdpClient(0, AddressFamily.InterNetwork);
                return ((IPEndPoint)udpClient.Client.LocalEndPoint).Port;
            } finally {
                if (udpClient != null) {
                    udpClient.Close();
                }
            }
        }

        /// <summary>
        /// Uses the same approach for TCP: binding to IPAddress.Any on port 0 lets the OS choose a
        /// port, which is read back before the socket closes. If the bind throws, the exception
        /// propagates after the finally block runs.
        /// </summary>
        private static int GetUnusedTCPPort() {
            TcpClient tcpClient = null;
            int port;
            try {
                tcpClient = new TcpClient();
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                tcpClient.Client.Bind(ep);
                port = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Port;
            } finally {
                if (tcpClient != null) {
                    tcpClient.Close();
                }
            }
            return port;
        }

        /// <summary>
        /// Looks for exactly one adapter that is up and is not loopback, a tunnel or the hosted
        /// virtual Wi-Fi adapter. A second such adapter makes it return false at once with
        /// MULTIPLE_ADAPTERS_FOUND, leaving the outputs filled from the first adapter; finding none
        /// returns false with ADAPTER_NOT_FOUND. With one adapter it returns true even when no IPv4
        /// address exists, so callers must check ipaddr for null.
        /// </summary>
        public static bool GetNetworkAdapter(out NetworkAdapterError error,
                                             out NetworkAdapterType type,
                                             out IPAddress ipaddr,
                                             out PhysicalAddress macaddr)
        {
            error = NetworkAdapterError.NONE;
            type = NetworkAdapterType.INVALID;
            ipaddr = null;
            macaddr = null;
            bool found = false;

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in nics)
            {
                if (ni.OperationalStatus == OperationalStatus.Up) {
                    // 論理アダプタ系はスキップ
                    if ((ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) ||
                        (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel))
                    {
                        continue;
                    }

                    // 仮想WIFIはスキップ
                    if (MS_VIRTUAL_WIFI == ni.Description) {
                        Log("{0} is alive", ni.Description);
                        continue;
                    }

                    // found is checked before it is set, so the first qualifying adapter passes
                    // and any later one aborts the scan.
                    if (found) {
                        // NG!
                        Log("There is more than 2 interfaces with network connection");
                        error = NetworkAdapterError.MULTIPLE_ADAPTERS_FOUND;
                        return false;
                    }
                    found = true;

                    // アダプタ1個発見！
                    Log("--------GetNetworkAdapter()");

                    Log("ADAPTER:{0}", ni.Name);
                    Log("ADAPTERDESC:{0}", ni.Description);
                    Log("TYPE:{0}", ni.NetworkInterfaceType);
                    // Only Ethernet maps to WIRED and Wireless80211 to WIRELESS. Any other type
                    // records UNEXPECTED_ADAPTER_TYPE, but the adapter is still used and the scan
                    // continues.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet) {
                        type = NetworkAdapterType.WIRED;
                    } else if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) {
                        type = NetworkAdapterType.WIRELESS;
                    } else {
                        type = NetworkAdapterType.INVALID;
                        error = NetworkAdapterError.UNEXPECTED_ADAPTER_TYPE;
                    }
                    Log("MACADDR:{0}", ni.GetPhysicalAddress());
                    macaddr = ni.GetPhysicalAddress();
                    Log("ID:{0}", ni.Id);

                    // IPアドレスは取得できなくてもこの関数では正常終了する！
                    IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                    if (adapterProperties != null)
                    {
                            foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses) {
                            Log("Unicast Address:{0}", ip.Address);
                            // A 4-byte address is IPv4. When the adapter lists several IPv4
                            // addresses, the last one overwrites the earlier ones.
                            if (ip.Address.GetAddressBytes().Length == 4)
                            {
                                // IPv6ではなくIPv4取得
                                ipaddr = ip.Address;
                                Log("IP Address is stored.");
                            }
                            Log("IPv4Mask:{0}", ip.IPv4Mask);
                        }
                        // The DNS, DHCP and WINS lists are only logged and do not affect the
                        // result.
                        foreach (IPAddress ip in adapterProperties.DnsAddresses) {
                            Log("DNS:{0}", ip.ToString());
                        }
                        foreach (IPAddress ip in adapterProperties.DhcpServerAddresses) {
                            Log("DHCP:{0}", ip.ToString());
                        }
                        foreach (IPAddress ip in adapterProperties.WinsServersAddresses) {
                            Log("WINS:{0}", ip.ToString());
                        }
                    }
                    Log("--------GetNetworkAdapter(): END");
                }
            }

            if (!found) {
                Log("There is no interface with network connection");
                error = NetworkAdapterError.ADAPTER_NOT_FOUND;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the 12-byte STUN transaction ID. The first eight bytes come from UTC milliseconds
        /// since 1970, and the last four from a random int, most significant byte first; for
        /// example, s = 0x0A0B0C0D gives the final bytes 0A 0B 0C 0D. Callers regenerate the ID
        /// before every request, so Check compares each reply against the newest ID.
        /// </summary>
        public static byte[] GenerateTransationID()
        {
            ulong ts = (ulong)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
            Random r = new Random();
            // Random.Next returns a non-negative int, so the top bit of byte 8 is always 0.
            int s = r.Next();
            return new byte[] {
                (byte)((0xFF00000000000000 & ts) >> 60),
                (byte)((0x00FF000000000000 & ts) >> 52),
                (byte)((0x0000FF0000000000 & ts) >> 44),
                (byte)((0x000000FF00000000 & ts) >> 34),
                (byte)((0x00000000FF000000 & ts) >> 8*3),
                (byte)((0x0000000000FF0000 & ts) >> 8*2),
                (byte)((0x000000000000FF00 & ts) >> 8*1),
                (byte)((0x00000000000000FF & ts) >> 8*0),
                (byte)((0xFF000000 & s) >> 3*8),
                (byte)((0x00FF0000 & s) >> 2*8),
                (byte)((0x0000FF00 & s) >> 1*8),
                (byte)((0x000000FF & s) >> 0*8),
            };
        }

        /// <summary>
        /// Builds a 28-byte STUN Binding Request: type 0x0001, body length 8, the magic cookie, the
        /// 12-byte txid, then one CHANGE-REQUEST attribute (type 0x0003, length 4) whose last byte
        /// is the method value. The flag values ask the server to reply from its other port (2),
        /// its other address (4) or both (6); 0 asks for a reply from the same address and port.
        /// txid must hold at least 12 bytes, or the indexing throws.
        /// </summary>
        public static byte[] CreateSTUNRequestPacket(NetworkCheckMethod method, byte[] txid)
        {
            return new byte[] { 0x00, 0x01, 0x00, 0x08,
                                0x21, 0x12, 0xa4, 0x42, // Magic Cookie
                                txid[0], txid[ 1], txid[ 2], txid[ 3], txid[ 4], txid[ 5],
                                txid[6], txid[ 7], txid[ 8], txid[ 9], txid[10], txid[11],
                                0x00, 0x03, 0x00, 0x04, 0x00,
                                0x00, 0x00, (byte)method
            };
        }

        /// <summary>
        /// This matches CreateSTUNRequestPacket.
        /// </summary>
        public static byte[] CreateSTUNRequestPacketForTCP(NetworkCheckMethod method, byte[] txid)
        {
            return new byte[] { 0x00, 0x01, 0x00, 0x08,
                                0x21, 0x12, 0xa4, 0x42, // Magic Cookie
                                txid[0], txid[ 1], txid[ 2], txid[ 3], txid[ 4], txid[ 5],
                                txid[6], txid[ 7], txid[ 8], txid[ 9], txid[10], txid[11],
                                0x00, 0x03, 0x00, 0x04, 0x00,
                                0x00, 0x00, (byte)method
            };
        }

        /// <summary>
        /// Compares bytes 8 to 19 of the reply, where a STUN message carries its transaction ID,
        /// with the expected txid. The packet must be at least 20 bytes long, which the 68-byte
        /// check in the callers' Check delegates ensures before this runs.
        /// </summary>
        public static bool CheckStunResponsePacket(byte[] recv_packet, byte[] txid)
        {
            for(int i=0; i<12; i++) {
                if (recv_packet[8+i] != txid[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads two endpoints from fixed offsets: the change address at bytes 52 to 55 with its
        /// port at 50 and 51, and the mapped external address at 64 to 67 with its port at 62 and
        /// 63. It does not walk the attribute list, so the server's reply layout must match
        /// exactly. It always returns true.
        /// </summary>
        public static bool ParseSTUNResponsePacket(byte[] packet,
                                                   out string change_ipaddr, out int change_port,
                                                   out string external_ipaddr, out int external_port)
        {
            // The big-endian port bytes are placed into the buffer in reverse, so
            // BitConverter.ToInt32 on a little-endian machine yields the port. For example, bytes
            // 0x0D 0x96 at offsets 50 and 51 give 0x0D96 = 3478.
            byte[] port = new byte[4];
            port[1] = packet[50];
            port[0] = packet[51];
            change_port = BitConverter.ToInt32(port, 0);

            byte[] change_ipv4bytes = new byte[4];
            change_ipv4bytes[0] = packet[52];
            change_ipv4bytes[1] = packet[53];
            change_ipv4bytes[2] = packet[54];
            change_ipv4bytes[3] = packet[55];
            // The address is built in dotted decimal, the same form IPAddress.ToString gives for
            // IPv4. That lets it be compared as a string with the local address and passed to the
            // clients as a host name.
            change_ipaddr = change_ipv4bytes[0].ToString() + "." +
                            change_ipv4bytes[1].ToString() + "." +
                            change_ipv4bytes[2].ToString() + "." +
                            change_ipv4bytes[3].ToString();

            // The external port and address are XORed with the cookie bytes that
            // CreateSTUNRequestPacket sends (0x21 0x12 0xA4 0x42), then swapped the same way as
            // change_port.
            byte[] xport = new byte[4];
            // The compound assignment also stores each decoded byte back into packet. For example,
            // received bytes 0x2C 0x84 become 0x0D 0x96, which decode to port 3478.
            xport[1] = packet[62] ^= 0x21;
            xport[0] = packet[63] ^= 0x12;
            external_port = BitConverter.ToInt32(xport, 0);

            byte[] xipv4bytes = new byte[4];
            xipv4bytes[0] = packet[64] ^= 0x21;
            xipv4bytes[1] = packet[65] ^= 0x12;
            xipv4bytes[2] = packet[66] ^= 0xA4;
            xipv4bytes[3] = packet[67] ^= 0x42;
            external_ipaddr = xipv4bytes[0].ToString() + "." +
                              xipv4bytes[1].ToString() + "." +
                              xipv4bytes[2].ToString() + "." +
                              xipv4bytes[3].ToString();

            return true;
        }

        /// <summary>
        /// Classifies the NAT over UDP from local port port and stops at the first conclusive step.
        /// No reply to a plain request gives UNKNOWN with udp_is_blocked true, and a mapped
        /// endpoint equal to the local one gives NOTHING. A reply to a change-address-and-port
        /// request gives FULL, and a reply to a change-port request gives LIMITATION. Next, a plain
        /// request to the second server must be answered (otherwise UNKNOWN), and an unchanged
        /// mapping gives PORT_LIMITATION. Otherwise, the port2 forwarding test chooses among the
        /// symmetric types.
        /// </summary>
        public static NATType CheckNATTypeByUDP(string local_ipaddr, int port, int port2, out bool udp_is_blocked) {

            Log("NetworkConnectionFirewallCheck() IN");
            string stun_host = STUN_MPPFNWCHKSV_HOST;
            int stun_port = STUN_MPPFNWCHKSV_PORT;

            SimpleUDPClient client = new SimpleUDPClient();
            // The lambda reads Program.Log at each call, so a later reassignment of Log still
            // takes effect.
            client.Log = (format, args) => { return Log(format, args); };

            // Generate Send/Recv Packets
            byte[] txid = null;
            // The lambda captures the txid variable, not its value, so each reassignment below
            // changes which ID the next Request accepts. A reply to an older request is then
            // rejected and counts as a failed try.
            client.Check = (packet) => {
                if (packet.Length != STUN_BINDING_RESPONSE_LENGTH) {
                    return false;
                }
                return CheckStunResponsePacket(packet, txid);
            };

            // This is set before the try, so an exception or silence on the first request still
            // reports UDP as blocked; it becomes false only after one valid reply.
            udp_is_blocked = true;
            try
            {
                txid = GenerateTransationID();
                byte[] request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_SAME_PORT, txid);

                // Send STUN Request and Recv Response
                Log("ルータの有無の判定: Sever1, ChangeIP:off, ChangePort:off, LocalPortA:{0}", port);
                byte[] resp_packet;
                if (!client.Request(port, request_packet, stun_host, stun_port, port, out resp_packet)) {
                    Log("UDP packet not received");
                    return NATType.UNKNOWN;
                }
                Log("UDP packet received");
                udp_is_blocked = false;

                string chg_ipaddr; int chg_port;
                string ext_ipaddr; int ext_port;
                ParseSTUNResponsePacket(resp_packet,
                                        out chg_ipaddr, out chg_port,
                                        out ext_ipaddr, out ext_port);
                Log("NetworkConnectionFirewallCheck() OUT");
                // Equal address and port mean the server saw the packet come from the local
                // address and port unchanged, so no address translation is taking place.
                if ((ext_ipaddr==local_ipaddr)&&(ext_port==port)) {
                    return NATType.NOTHING;
                }
                
                // Full Cone Test
                txid = GenerateTransationID();
                request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.DIFFERENT_IPADDR_DIFFERENT_PORT, txid);
                
                Log("フルコーンNATの判定: start Sever1, ChangeIP:on, ChangePort:on, LocalPortA:{0}", port);
                // A reply here came from the server's other address and port, so the NAT lets
                // unsolicited traffic from any source reach the mapping.
                if (client.Request(port, request_packet, stun_host, stun_port, port, out resp_packet)) {
                    Log("UDP packet received");
                    return NATType.FULL;
                } else {
                    Log("UDP packet not received");
                }

                // Restricted Cone Test
                txid = GenerateTransationID();
                request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_DIFFERENT_PORT, txid);
                
                Log("制限コーンNATの判定: start Sever1, ChangeIP:off, ChangePort:on, LocalPortA:{0}", port);
                // This reply comes from the same server address but a different port, so a reply
                // means the NAT filters by remote address only.
                if (client.Request(port, request_packet, stun_host, stun_port, port, out resp_packet)) {
                    Log("UDP packet received");
                    return NATType.LIMITATION;
                }
                Log("UDP packet not received");

                // Port Restricted Cone or Symmetric Test
                txid = GenerateTransationID();
                request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_SAME_PORT, txid);
                
                Log("ポート制限コーンNATの判定: start Sever2, ChangeIP:off, ChangePort:off, LocalPortA:{0}", port);
                // This request goes to the change address and port taken from the first reply, not
                // to the configured host.
                if (!client.Request(port, request_packet, chg_ipaddr, chg_port, port, out resp_packet)) {
                    Log("UDP packet not received");
                    return NATType.UNKNOWN;
                }
                Log("UDP packet received");

                string next_chg_ipaddr; int next_chg_port;
                string next_ext_ipaddr; int next_ext_port;
                ParseSTUNResponsePacket(resp_packet,
                                        out next_chg_ipaddr, out next_chg_port,
                                        out next_ext_ipaddr, out next_ext_port);
                // The same mapped endpoint seen from two server addresses means the mapping does
                // not depend on the destination, so the earlier failures came from port-restricted
                // filtering. A different endpoint means a symmetric mapping.
                if ((ext_ipaddr == next_ext_ipaddr) && (ext_port == next_ext_port)) {
                    return NATType.PORT_LIMITATION;
                }

                // Symmetric Test
                string command = UPNP_PORTFORWARD_EXE;
                // For example, with port2 = 50001 the argument is "dum add 50001 UDP " followed by
                // the local address and the description. Any nonzero exit code, including 127 when
                // the executable cannot start, ends the test as SYMMETRIC.
                string arg = string.Format(@"dum add {0} UDP {1} {2}", port2, local_ipaddr, UPNP_PORTFORWARD_DESCRIPTION);
                int error = ExecuteInternalCommand(command, arg);
                if (error != 0) {
                    Log("Error on port-forwarding");
                    return NATType.SYMMETRIC;
                } else {
                    Log("Success on port-forwarding");
                }

                // The finally block below runs on every exit from this block, including the early
                // returns, so the mapping is removed whenever the add succeeded; a failed removal
                // is only logged.
                try {
                    txid = GenerateTransationID();
                    request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_SAME_PORT, txid);
                    Log("シンメトリックNATの判定1: start Sever1, ChangeIP:off, ChangePort:off, LocalPortB:{0}", port2);
                    // With the router mapping in place, a plain request from port2 should be
                    // answered; no reply is reported as SYMMETRIC.
                    if (!client.Request(port2, request_packet, stun_host, stun_port, port2, out resp_packet)) {
                        Log("Error on port-forwarding");
                        return NATType.SYMMETRIC;
                    } else {
                        Log("UDP packet received");
                    }

                    // Full Cone Test
                    txid = GenerateTransationID();
                    request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.DIFFERENT_IPADDR_DIFFERENT_PORT, txid);
                    Log("シンメトリックNATの判定2: start Sever1, ChangeIP:on, ChangePort:on, LocalPortB:{0}", port2);
                    // A reply through port2 to the change-address-and-port request gives
                    // SYMMETRIC_INTERNET; no reply gives SYMMETRIC_HOME.
                    if (!client.Request(port2, request_packet, stun_host, stun_port, port2, out resp_packet)) {
                        Log("UDP packet not received");
                        return NATType.SYMMETRIC_HOME;
                    } else {
                        Log("UDP packet received");
                    }
                    return NATType.SYMMETRIC_INTERNET;
                } finally {
                    // Remove PortForwarding
                    arg = string.Format(@"dum remove {0} UDP {1}", port2, UPNP_PORTFORWARD_DESCRIPTION);
                    Log(arg);
                    error = ExecuteInternalCommand(command, arg);
                    if (error != 0) {
                        Log("Error on port-forwarding removing");
                        Log(error.ToString());
                    } else {
                        Log("Succeed port-forwarding removing");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("NetworkConnectionCheck check error");
                Log(ex.ToString());
                // Any exception ends the whole check as UNKNOWN, for example a SimpleUDPClient
                // failing to bind port or port2. udp_is_blocked keeps whatever value it had when
                // the exception was thrown.
                return NATType.UNKNOWN;
            }
        }

        /// <summary>
        /// Repeats the UDP series over TCP with SimpleTCPClient, passing the local address and
        /// tcpport to each Request, up to the port-restricted test. tcp_is_blocked works like
        /// udp_is_blocked: it stays true until the first valid reply.
        /// </summary>
        private static NATType CheckNATTypeByTCP(string ipaddr, int tcpport, int tcpport2, out bool tcp_is_blocked)
        {
            Log("Tcp NetworkConnectionCheck() IN");
            string stun_host = STUN_MPPFNWCHKSV_HOST;
            int stun_port = STUN_MPPFNWCHKSV_PORT;

            SimpleTCPClient client = new SimpleTCPClient();
            client.Log = (format, args) => { return Log(format, args); };

            // Generate Send/Recv Packets
            byte[] txid = null;
            client.Check = (packet) => {
                if (packet.Length != STUN_BINDING_RESPONSE_LENGTH) {
                    return false;
                }
                return CheckStunResponsePacket(packet, txid);
            };

            tcp_is_blocked = true;
            try
            {
                txid = GenerateTransationID();
                byte[] request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_SAME_PORT, txid);

                // Send STUN Request and Recv Response
                Log("ルータの有無の判定: Sever1, ChangeIP:off, ChangePort:off, LocalPortA:{0}", tcpport);
                byte[] resp_packet;
                if (!client.Request(ipaddr, tcpport, request_packet, stun_host, stun_port, out resp_packet)) {
                    Log("TCP packet not received");
                    return NATType.UNKNOWN;
                }
                Log("TCP packet received");
                tcp_is_blocked = false;

                string chg_ipaddr; int chg_port;
                string ext_ipaddr; int ext_port;
                ParseSTUNResponsePacket(resp_packet,
                                        out chg_ipaddr, out chg_port,
                                        out ext_ipaddr, out ext_port);
                if ((ext_ipaddr==ipaddr)&&(ext_port==tcpport)) {
                    return NATType.NOTHING;
                }
                // Full Cone Test
                txid = GenerateTransationID();
                request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.DIFFERENT_IPADDR_DIFFERENT_PORT, txid);
                
                Log("フルコーンNATの判定: start Sever1, ChangeIP:on, ChangePort:on, LocalPortA:{0}", tcpport);
                // Only this request passes tcpport2 to the client; the later requests pass tcpport
                // in that position, and the first request passes nothing there.
                if (client.Request(ipaddr, tcpport, request_packet, stun_host, stun_port, tcpport2, out resp_packet)) {
                    Log("TCP packet received");
                    return NATType.FULL;
                } else {
                    Log("TCP packet not received");
                }
                
                // Restricted Cone Test
                txid = GenerateTransationID();
                request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_DIFFERENT_PORT, txid);
                
                Log("制限コーンNATの判定: start Sever1, ChangeIP:off, ChangePort:on, LocalPortA:{0}", tcpport);
                if (client.Request(ipaddr, tcpport, request_packet, stun_host, stun_port, tcpport, out resp_packet)) {
                    Log("TCP packet received");
                    return NATType.LIMITATION;
                } else {
                    Log("TCP packet not received");
                }

                // Port Restricted Cone or Symmetric Test
                txid = GenerateTransationID();
                request_packet = CreateSTUNRequestPacket(NetworkCheckMethod.SAME_IPADDR_SAME_PORT, txid);
                
                Log("ポート制限コーンの判定: start Sever2, ChangeIP:off, ChangePort:off, LocalPortA:{0}", tcpport);
                if (!client.Request(ipaddr, tcpport, request_packet, chg_ipaddr, chg_port, tcpport, out resp_packet)) {
                    Log("TCP packet not received");
                    return NATType.UNKNOWN;
                }
                Log("TCP packet received");

                string next_chg_ipaddr; int next_chg_port;
                string next_ext_ipaddr; int next_ext_port;
                ParseSTUNResponsePacket(resp_packet,
                                        out next_chg_ipaddr, out next_chg_port,
                                        out next_ext_ipaddr, out next_ext_port);
                if ((ext_ipaddr == next_ext_ipaddr) && (ext_port == next_ext_port)) {
                    return NATType.PORT_LIMITATION;
                }
                
                // Symmetric Test
                Log("Error on port-forwarding");
                // No port-forwarding test runs over TCP, so every case that gets past the
                // port-restricted test is reported as SYMMETRIC.
                return NATType.SYMMETRIC;
            }
            catch (Exception ex)
            {
                Log("CheckNATTypeByTCP() check error");
                Log(ex.ToString());
                return NATType.UNKNOWN;
            }
        }
    }
}
