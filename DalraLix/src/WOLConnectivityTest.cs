/*
 * Runs two reachability checks against a test server. CheckWOLPacket sends a 16-byte probe naming
 * a MAC address and a local port from an ephemeral socket. It then listens on that port for a
 * 102-byte magic packet whose first MAC copy must match. CheckRealWoW sends a one-record TLV test
 * request over a connected socket and succeeds when PacketTLV parses the reply's type as
 * RealWoWTestRes. Both try up to Retry times and report through the replaceable Log delegate,
 * which by default discards messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DalraLix
{
    internal class WOLConnectivityTest
    {
        const int STUN_BINDING_RESPONSE_LENGTH = 68;
        /// <summary>
        /// A magic packet is six 0xFF bytes followed by sixteen copies of the six-byte MAC: 6 + 16
        /// × 6 = 102 bytes.
        /// </summary>
        const int MAGIC_PACKET_LENGTH = 102;

        public delegate bool Logger(string format, params object[] args);
        public Logger Log { get; set; }
        public string MPPFNwChkSvHost { get; set; }
        public ushort MPPFNwChkSvPort_WOL { get; set; }
        public ushort MPPFNwChkSvPort_RealWoW { get; set; }
        public int Timeout { get; set; }
        public int Retry { get; set; }

        /// <summary>
        /// Defaults: server port 0xFFFA (65530) for the magic-packet check and 9003 for RealWoW,
        /// the same port AppSetting.setDef uses. Timeout is in milliseconds, and there are three
        /// tries.
        /// </summary>
        public WOLConnectivityTest() {
            Log = new Logger((format, args) => { return false; });
            MPPFNwChkSvHost = "wolcheck.example";
            MPPFNwChkSvPort_WOL = 0xFFFA;
            MPPFNwChkSvPort_RealWoW = 9003;
            Timeout = 1000;
            Retry = 3;
        }

        /// <summary>
        /// SUCCESS means the expected reply arrived. Both check methods return RECEIVEPACKETERROR
        /// for every failure they handle, including no reply, and neither returns ERROR.
        /// </summary>
        public enum RET_CODE {
            SUCCESS = 0,
            RECEIVEPACKETERROR = 1,
            ERROR = 2
        };

        /// <summary>
        /// check integrity of WOL magic packet
        /// </summary>
        /// <param name="recv_port">receive port</param>
        /// <param name="macaddr"></param>
        /// <returns></returns>
        public RET_CODE CheckWOLPacket(ushort recv_port, byte[] macaddr) {
            // macaddr must hold at least six bytes for createWOLPacket; if it is longer, the
            // comparison with the six received bytes can never match.
            Log("==== CheckWOLPacket(send_port={0}, macaddr={1})", recv_port, BitConverter.ToString(macaddr));

            byte[] recv_packet = null;

            /* create WOL packet */
            byte[] wol_packet = createWOLPacket(recv_port, macaddr);

            // Binding recv_port throws SocketException when the port is taken. This happens before
            // the try, so the exception goes to the caller.
            UdpClient cli = new UdpClient(recv_port);
    
            // The send socket uses an ephemeral port. Both sockets are closed in the finally block.
            UdpClient sendcli = new UdpClient();
            cli.Client.SendTimeout = Timeout;
            
            IPEndPoint localep = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // With the defaults, the waits are 1000, 2000 and 4000 ms, because the shift
                // doubles Timeout on each try.
                for (int count = 0; count < Retry; count++)
                {
                    try
                    {
                         /* 送信→受信→チェック */
                        cli.Client.ReceiveTimeout = Timeout << count; // 1秒を2の累乗で
                        Log("Send : [{0}] (length={1})", BitConverter.ToString(wol_packet), wol_packet.Length);
                        Log("---> : {0}:{1}", MPPFNwChkSvHost, MPPFNwChkSvPort_WOL);
                        sendcli.Send(wol_packet, wol_packet.Length, MPPFNwChkSvHost, MPPFNwChkSvPort_WOL);
                        Log("Local {0}:{1}", localep.Address, localep.Port);
                        recv_packet = cli.Receive(ref localep);
                        if (recv_packet == null)
                        {
                            /* パケットの受信ができなかった */
                            Log("Receive : packet is null");
                            continue;
                        }
                        Log("Receive : [{0}] (length={1})", BitConverter.ToString(recv_packet), recv_packet.Length);
                        Log("-from-> : {0}:{1}", localep.Address, localep.Port);
                        // A reply of any other length ends the loop at once, without retrying, and
                        // the method returns RECEIVEPACKETERROR.
                        if (recv_packet.Length == MAGIC_PACKET_LENGTH)
                        {
                            Log("packet receive. packet check start");

                            /* check recv packet */
                            byte[] recv_macaddr = recv_packet.Skip(6).Take(6).ToArray();
                            // Bytes 6 to 11 are the first MAC copy after the six-byte 0xFF header.
                            // A mismatch returns at once rather than retrying.
                            if (recv_macaddr.SequenceEqual(macaddr))
                            {
                                Log("test packet check success");
                                Log("==== CheckWOLPacket(): {0}", RET_CODE.SUCCESS);
                                return RET_CODE.SUCCESS;
                            }
                            else
                            {
                                Log("test packet check error");
                                Log("SendMacAddress:" + BitConverter.ToString(macaddr));
                                Log("ReceiveMacAddress:" + BitConverter.ToString(recv_macaddr));
                                Log("==== CheckWOLPacket(): {0}", RET_CODE.RECEIVEPACKETERROR);
                                return RET_CODE.RECEIVEPACKETERROR;
                            }
                        }
                        else
                        {
                            // 他の通信の場合は中断
                            break;
                        }
                    }
                    catch (SocketException se)
                    {
                        // Socket errors, including receive timeouts, and all other exceptions are
                        // logged and end only the current try.
                        Log("CheckWOLPacket() Exception: ErrorCode={0}, {1}:{2}", se.ErrorCode, se, se.Message);
                        if (se.ErrorCode == 10060)
                        {
                            Log("UDP TIMEOUT error");
                        }
                        else {
                            Log("Unkonwn error");
                        }
                    }
                    catch (Exception e)
                    {
                        Log("CheckWOLPacket() Exception {0}:{1}", e, e.Message);
                    }
                }
            }
            finally
            {
                cli.Close();
                sendcli.Close();
            }

            Log("==== CheckWOLPacket(): {0}", RET_CODE.RECEIVEPACKETERROR);
            return RET_CODE.RECEIVEPACKETERROR;
        }

        /// <summary>
        /// WOLパケット作成
        /// [TransID: 4 byte][MacAddr: 6byte][UdpPort_RandomPort: 2byte][Nonce: 4byte][ReplayProofMAC: 16byte]
        /// 提供の条件によりLocalからのパケットに制限あり。
        /// ※[TransID][MacAddr][UdpPort_RandomPort][Nonce]の順番に並んでいれば問題なし
        /// [ReplayProofMAC]は不要とのこと。
        /// </summary>
        /// <param name="localport">送信用Port(UDP送信元Portの始めの2byteとして格納)</param>
        /// <param name="macaddr"></param>
        /// <returns>WOLパケット</returns>
        private byte[] createWOLPacket(ushort localport, byte[] macaddr)
        {
            // Only four fields are filled, 16 bytes in all. The transaction ID and nonce are fresh
            // random bytes from a new Random on each call.
            byte[] wol_packet = new byte[16];

            /* トランザクションIDをランダム生成 */
            Random r = new Random();
            byte[] tx_id = new byte[4];
            byte[] nonce = new byte[4];
            r.NextBytes(tx_id);
            r.NextBytes(nonce);

            /* set txID */
            wol_packet[0] = tx_id[0];
            wol_packet[1] = tx_id[1];
            wol_packet[2] = tx_id[2];
            wol_packet[3] = tx_id[3];

            /* set MAC Address */
            wol_packet[4] = macaddr[0];
            wol_packet[5] = macaddr[1];
            wol_packet[6] = macaddr[2];
            wol_packet[7] = macaddr[3];
            wol_packet[8] = macaddr[4];
            wol_packet[9] = macaddr[5];

            /* set UDP Port (big endian) */
            byte[] udpport = BitConverter.GetBytes(localport);
            // BitConverter gives host byte order, so on a little-endian host the bytes are
            // swapped. For example, port 50000 = 0xC350 yields {0x50, 0xC3} and is stored as 0xC3,
            // 0x50.
            wol_packet[10] = udpport[1];
            wol_packet[11] = udpport[0];

            /* nonce */
            wol_packet[12] = nonce[0];
            wol_packet[13] = nonce[1];
            wol_packet[14] = nonce[2];
            wol_packet[15] = nonce[3];

            return wol_packet;
        }

        /// <summary>
        /// check WOL by RealWoL
        /// </summary>
        /// <returns></returns>
        public RET_CODE CheckRealWoW()
        {
            Log("==== CheckRealWoW()");
            byte[] testCtrlReq_packet = createRealWoWPacket();
            try
            {
                Log("UdpClient {0}:{1}", MPPFNwChkSvHost, MPPFNwChkSvPort_RealWoW);
                // Creating the client resolves the host and connects the socket, so Send needs no
                // address and the socket takes datagrams only from that peer. A failure here is
                // caught by the outer handler and reported as RECEIVEPACKETERROR.
                using (UdpClient cli = new UdpClient(MPPFNwChkSvHost, MPPFNwChkSvPort_RealWoW))
                {
                    // Unlike in CheckWOLPacket, the timeout stays fixed at Timeout for every try.
                    cli.Client.ReceiveTimeout = Timeout;
                    for (int count = 0; count < Retry; count++)
                    {
                        byte[] recv_packet = null;
                        try
                        {
                            Log("Send : [{0}] (length={1})", BitConverter.ToString(testCtrlReq_packet), testCtrlReq_packet.Length);
                            Log("---> : {0}:{1}", MPPFNwChkSvHost, MPPFNwChkSvPort_RealWoW);
                            cli.Send(testCtrlReq_packet, testCtrlReq_packet.Length);
                            IPEndPoint localep = new IPEndPoint(IPAddress.Any, 0);
                            Log("Local {0}:{1}", localep.Address, localep.Port);
                            recv_packet = cli.Receive(ref localep);
                            if (recv_packet == null)
                            {
                                /* パケットの受信ができなかった */
                                Log("Receive packet UDP TIMEOUT error");
                                continue;
                            }
                            Log("Receive : [{0}] (length={1})", BitConverter.ToString(recv_packet), recv_packet.Length);
                            Log("-from-> : {0}:{1}", localep.Address, localep.Port);

                            // PacketTLV sets its type from the reply's PKT_TYPE record before its
                            // own checks. A test response is therefore recognised even though
                            // parseTLV reports failure for any type but a registration response.
                            PacketTLV realwol_packet = new PacketTLV(recv_packet);
                            if (realwol_packet.getType() == PKT_TYPE.RealWoWTestRes)
                            {
                                Log("Receive RealWoWRegRes Packet");
                                Log("==== CheckRealWoW(): {0}", RET_CODE.SUCCESS);
                                return RET_CODE.SUCCESS;
                            }
                            else
                            {
                                // Unlike in CheckWOLPacket, an unexpected reply is retried by
                                // resending the request.
                                Log("Receive Unkown UDP({0})", realwol_packet.getType());
                            }
                        }
                        catch (SocketException se)
                        {
                            Log("CheckRealWoW() Exception: ErrorCode={0}, {1}:{2}", se.ErrorCode, se, se.Message);
                            if (se.ErrorCode == 10060)
                            {
                                Log("UDP TIMEOUT error");
                            }
                            else
                            {
                                Log("Unkonwn error");
                            }
                        }
                        catch (Exception e)
                        {
                            Log("CheckRealWoW() Exception {0}:{1}", e, e.Message);
                        }
                    }
                } //using
            }
            catch (Exception e)
            {
                Log("CheckRealWoW() Exception {0}:{1}", e, e.Message);
                Log("==== CheckRealWoW(): {0}", RET_CODE.RECEIVEPACKETERROR);
                return RET_CODE.RECEIVEPACKETERROR;
            }

            Log("==== CheckRealWoW(): {0}", RET_CODE.RECEIVEPACKETERROR);
            return RET_CODE.RECEIVEPACKETERROR;
        }
        private byte[] createRealWoWPacket()
        {
            OrderedDictionary sends = new OrderedDictionary();
            // A single record names the test request. The bytes below use the same framing as
            // PacketTLV's private createUDP.
            sends[TLS_TYPE.PKT_TYPE] = Encoding.ASCII.GetBytes(PKT_TYPEHelper.toValue(PKT_TYPE.RealWoWTestReq));

            using (MemoryStream mem = new MemoryStream())
            {
                foreach (DictionaryEntry pair in sends)
                {
                    TLS_TYPE t = TLS_TYPEHelper.fromValue((byte)pair.Key);
                    byte[] b = (byte[])pair.Value;
                    // For example, a five-character type name becomes seven bytes: the type byte,
                    // length 5, then the five ASCII codes.
                    mem.WriteByte((byte)t);
                    mem.WriteByte((byte)b.Length);
                    mem.Write(b, 0, b.Length);
                }
                byte[] udpPacket = mem.ToArray();
                Log("createWoWPacket : [{0}]", string.Join(", ", udpPacket));
                // Casting each byte to a char shows the ASCII type name as text in the log.
                Log("--------------> : ({0})", new string(udpPacket.Select( x => (char)x ).ToArray()));
                return udpPacket;
            }
        }
    }
}
