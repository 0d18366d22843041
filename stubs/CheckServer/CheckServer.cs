// STAND-IN: the service's network-check server, which cannot be had here. It does the real work
// for every request the project's code sends:
//   UDP and TCP STUN on PORT (3478) and PORT+1 of ADDRESS and ALTERNATE: 68-byte binding
//   responses (MAPPED at 20, SOURCE at 32, CHANGED-ADDRESS at 44, XOR-MAPPED at 56 XORed with
//   the standard magic cookie 0x2112A442); CHANGE-REQUEST flags (byte 27: 4 = other address, 2 = other port) are
//   answered from that address/port, over TCP by connecting back to the client's address and port.
//   UDP 65530: WOL test packet [txid 4][MAC 6][port 2][nonce 4] answered by a 102-byte magic packet
//   sent to the sender's address at that port.
//   UDP 9003: RealWoW TLV requests, REQ01 with ID answered RES01 with ID and a KEY it makes,
//   REQ02 answered RES02.
// Usage: CheckServer.exe [ADDRESS [ALTERNATE [PORT]]]   (default 127.0.0.1 127.0.0.2 3478)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CheckServer
{
    class Program
    {
        static IPAddress[] addrs;
        static int[] ports;
        static readonly Dictionary<string, UdpClient> udp = new Dictionary<string, UdpClient>();

        static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + string.Format(format, args));
        }

        static void Main(string[] args)
        {
            addrs = new[] { IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"),
                            IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.2") };
            int port = args.Length > 2 ? int.Parse(args[2]) : 3478;
            ports = new[] { port, port + 1 };
            var threads = new List<Thread>();
            for (int a = 0; a < 2; a++) {
                for (int p = 0; p < 2; p++) {
                    var ep = new IPEndPoint(addrs[a], ports[p]);
                    var sock = new UdpClient(ep);
                    udp[ep.ToString()] = sock;
                    int ia = a, ip = p;
                    threads.Add(new Thread(() => Serve(sock, (req, client, s) => AnswerStunUdp(req, client, ia, ip))));
                    var listener = new TcpListener(ep);
                    listener.Start();
                    threads.Add(new Thread(() => ServeStunTcp(listener, ia, ip)));
                }
            }
            var wol = new UdpClient(new IPEndPoint(addrs[0], 65530));
            threads.Add(new Thread(() => Serve(wol, AnswerWol)));
            var relay = new UdpClient(new IPEndPoint(addrs[0], 9003));
            threads.Add(new Thread(() => Serve(relay, AnswerRealWoW)));
            foreach (var t in threads) t.Start();
            Log("check server on {0} (alternate {1}), STUN {2}/{3}, WOL 65530, RealWoW 9003", addrs[0], addrs[1], ports[0], ports[1]);
        }

        /// <summary>CHANGE-REQUEST のフラグから返信元 (アドレス番号, ポート番号) を選ぶ</summary>
        static void Choose(byte[] req, int a, int p, out int ra, out int rp)
        {
            int flags = req.Length >= 28 ? req[27] : 0;
            ra = (flags & 0x04) != 0 ? 1 - a : a;
            rp = (flags & 0x02) != 0 ? 1 - p : p;
        }

        static void PutAddress(byte[] b, int at, ushort type, IPEndPoint ep)
        {
            b[at] = (byte)(type >> 8); b[at + 1] = (byte)type;
            b[at + 3] = 8; b[at + 5] = 1;
            b[at + 6] = (byte)(ep.Port >> 8); b[at + 7] = (byte)ep.Port;
            Array.Copy(ep.Address.GetAddressBytes(), 0, b, at + 8, 4);
        }

        /// <summary>68 バイトの Binding Response: client は見えた送信元、from は返信元、changed は CHANGED-ADDRESS</summary>
        static byte[] StunResponse(byte[] req, IPEndPoint client, IPEndPoint from, IPEndPoint changed)
        {
            var b = new byte[68];
            b[0] = 0x01; b[1] = 0x01; b[3] = 48;
            Array.Copy(req, 4, b, 4, 16);
            PutAddress(b, 20, 0x0001, client);
            PutAddress(b, 32, 0x0004, from);
            PutAddress(b, 44, 0x0005, changed);
            PutAddress(b, 56, 0x8020, client);
            byte[] cookie = { 0x21, 0x12, 0xA4, 0x42 };
            for (int i = 0; i < 6; i++) b[62 + i] ^= cookie[i < 2 ? i : i - 2];
            return b;
        }

        static IPEndPoint Changed(int a, int p) { return new IPEndPoint(addrs[1 - a], ports[1 - p]); }

        /// <summary>UDP STUN: 変更要求で選んだアドレス・ポートのソケットから返す</summary>
        static string AnswerStunUdp(byte[] req, IPEndPoint client, int a, int p)
        {
            if (req.Length < 20) return "ignored";
            int ra, rp;
            Choose(req, a, p, out ra, out rp);
            var from = new IPEndPoint(addrs[ra], ports[rp]);
            byte[] res = StunResponse(req, client, from, Changed(a, p));
            udp[from.ToString()].Send(res, res.Length, client);
            return "STUN answered from " + from;
        }

        static void ServeStunTcp(TcpListener listener, int a, int p)
        {
            while (true) {
                TcpClient conn = listener.AcceptTcpClient();
                try {
                    // 変更要求のクライアントは送信後すぐに切断する: 相手のアドレスは受け付けてすぐ読む
                    var client = (IPEndPoint)conn.Client.RemoteEndPoint;
                    new Thread(() => AnswerStunTcp(conn, client, a, p)).Start();
                } catch (Exception ex) {
                    Log("TCP STUN: {0}", ex.Message);
                    conn.Close();
                }
            }
        }

        static void AnswerStunTcp(TcpClient conn, IPEndPoint client, int a, int p)
        {
            try {
                byte[] req = ReadRequest(conn);
                if (req.Length < 20) { conn.Close(); return; }
                int ra, rp;
                Choose(req, a, p, out ra, out rp);
                if (ra == a && rp == p) {
                    byte[] res = StunResponse(req, client, (IPEndPoint)conn.Client.LocalEndPoint, Changed(a, p));
                    conn.GetStream().Write(res, 0, res.Length);
                    conn.Close();
                    Log("TCP STUN {0} -> {1}:{2}, answered on the same connection", client, addrs[a], ports[p]);
                    return;
                }
                conn.Close();
                // 変更要求: クライアントが同じポートで待ち受けるまで、選んだアドレスから接続し直す
                byte[] reply = StunResponse(req, client, new IPEndPoint(addrs[ra], ports[rp]), Changed(a, p));
                for (int i = 0; i < 20; i++) {
                    Thread.Sleep(100);
                    var back = new TcpClient(new IPEndPoint(addrs[ra], 0));
                    try {
                        back.Connect(client);
                        NetworkStream s = back.GetStream();
                        s.Write(reply, 0, reply.Length);
                        s.ReadTimeout = 2000;
                        s.ReadByte();
                        Log("TCP STUN {0} -> {1}:{2}, answered by connecting back from {3}", client, addrs[a], ports[p], addrs[ra]);
                        return;
                    } catch (Exception) {
                    } finally {
                        back.Close();
                    }
                }
                Log("TCP STUN {0}: could not connect back", client);
            } catch (Exception ex) {
                Log("TCP STUN: {0}", ex.Message);
            }
        }

        static byte[] ReadRequest(TcpClient conn)
        {
            var ms = new MemoryStream();
            var buf = new byte[256];
            NetworkStream s = conn.GetStream();
            s.ReadTimeout = 2000;
            while (ms.Length < 28) {
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                ms.Write(buf, 0, n);
            }
            return ms.ToArray();
        }

        static void Serve(UdpClient sock, Func<byte[], IPEndPoint, UdpClient, string> answer)
        {
            while (true) {
                try {
                    var client = new IPEndPoint(IPAddress.Any, 0);
                    byte[] req = sock.Receive(ref client);
                    Log("{0} from {1}: {2}", ((IPEndPoint)sock.Client.LocalEndPoint).Port, client, answer(req, client, sock));
                } catch (Exception ex) {
                    Log("UDP: {0}", ex.Message);
                }
            }
        }

        /// <summary>WOL テストパケットにマジックパケットを送信元アドレスの指定ポートへ返す</summary>
        static string AnswerWol(byte[] req, IPEndPoint client, UdpClient sock)
        {
            if (req.Length < 16) return "ignored";
            var magic = new byte[102];
            for (int i = 0; i < 6; i++) magic[i] = 0xFF;
            for (int i = 0; i < 16; i++) Array.Copy(req, 4, magic, 6 + i * 6, 6);
            var to = new IPEndPoint(client.Address, (req[10] << 8) | req[11]);
            sock.Send(magic, magic.Length, to);
            return "magic packet to " + to;
        }

        /// <summary>RealWoW の TLV ([type][length][value]...) を読み、REQ01 に RES01 (ID, KEY)、REQ02 に RES02 を返す</summary>
        static string AnswerRealWoW(byte[] req, IPEndPoint client, UdpClient sock)
        {
            var tlv = new Dictionary<byte, string>();
            for (int i = 0; i + 1 < req.Length && i + 2 + req[i + 1] <= req.Length; i += 2 + req[i + 1]) {
                tlv[req[i]] = Encoding.ASCII.GetString(req, i + 2, req[i + 1]);
            }
            string type, id;
            tlv.TryGetValue(0x01, out type);
            var res = new MemoryStream();
            if (type == "REQ01" && tlv.TryGetValue(0x4D, out id) && id.Length > 0) {
                string key = Guid.NewGuid().ToString("N").Substring(0, 16);
                Put(res, 0x01, "RES01"); Put(res, 0x4D, id); Put(res, 0x4B, key);
                type += " id=" + id + " key=" + key;
            } else if (type == "REQ02") {
                Put(res, 0x01, "RES02");
            } else {
                return "ignored " + type;
            }
            sock.Send(res.ToArray(), (int)res.Length, client);
            return type;
        }

        static void Put(MemoryStream ms, byte type, string value)
        {
            byte[] v = Encoding.ASCII.GetBytes(value);
            ms.WriteByte(type); ms.WriteByte((byte)v.Length); ms.Write(v, 0, v.Length);
        }
    }
}
