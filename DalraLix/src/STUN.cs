/*
 * Sends a STUN binding request and extracts the external IPv4 address from the reply. The request
 * carries a 12-byte transaction ID built from the current Unix-epoch milliseconds and a random
 * number. The receiving SimpleUDPClient accepts only replies at least 68 bytes long that echo that
 * ID. The reply is then read at fixed byte offsets, with the mapped address un-XORed against the
 * magic cookie.
 */
using System;
using System.Net.Sockets;

namespace DalraLix
{
    /// <summary>
    /// see. http://tools.ietf.org/html/rfc5389
    /// </summary>
    public class STUN
    {
        private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The first eight bytes come from the millisecond count and the last four from a Random
        /// value, giving the 12 bytes that CreateSTUNRequestPacket copies.
        /// </summary>
        public static byte[] GenerateTransationID() {
            ulong msec = (ulong)DateTime.UtcNow.Subtract(Jan1st1970).TotalMilliseconds;
            int random_val = new Random().Next();

            byte[] r = new byte[] {
                (byte)((0xFFUL << 56 & msec) >> 60),
                (byte)((0xFFUL << 48 & msec) >> 52),
                (byte)((0xFFUL << 40 & msec) >> 44),
                (byte)((0xFFUL << 32 & msec) >> 34),
                (byte)((ulong)(0xFF000000 & msec) >> 24),
                (byte)((ulong)(0x00FF0000 & msec) >> 16),
                (byte)((ulong)(0x0000FF00 & msec) >> 8),
                (byte)((ulong)(0x000000FF & msec)),
                (byte)((0xFF000000 & random_val) >> 24),
                (byte)((0x00FF0000 & random_val) >> 16),
                (byte)((0x0000FF00 & random_val) >> 8),
                (byte)((0x000000FF & random_val)) };
            return r;
        }
        public static byte[] CreateSTUNRequestPacket(byte[] txid)
        {
            // Layout: message type 0x0001 (binding request), message length 8, magic cookie
            // 0x2112A442, then the transaction ID. One attribute of type 0x0003 with a four-byte
            // zero value follows, and these are the 8 bytes the length field counts. txid needs at
            // least 12 bytes, or this throws IndexOutOfRangeException.
            byte[] request_packet = new byte[]
            {
                0x00, 0x01, 0x00, 0x08,
                0x21, 0x12, 0xA4, 0x42,
                txid[0],txid[1],txid[2],txid[3],txid[4],txid[5],txid[6],txid[7],txid[8],txid[9],txid[10],txid[11],
                0x00, 0x03, 0x00, 0x04,
                0x00, 0x00, 0x00, 0x00
            };
            return request_packet;
        }

        /// <summary>
        /// 受け取ったパケットがSTUNのレスポンスパケットかどうか判定する
        /// </summary>
        /// <param name="recv_packet"></param>
        /// <param name="txid"></param>
        /// <returns>true: STUNサーバーからのパケット, false: もっと別のサーバーからの通信</returns>
        public static bool CheckStunResponsePacket(byte[] recv_packet, byte[] txid)
        {
            // Bytes 8 to 19 of a STUN header hold the transaction ID, so recv_packet must be at
            // least 20 bytes long; RequestExternalIPAddress checks for 68 bytes first.
            for (int i = 0; i < 12; i++)
            {
                if (recv_packet[i + 8] != txid[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// receive packet include following data
        /// change port     2bytes  (version2ではこのポートで受け付けなくてはいけない)
        /// change ip       4bytes
        /// udp port        2bytes  (external_portと同じはず)
        /// global ipv4     4bytes
        /// </summary>
        /// <param name="packet">STUNサーバーからの戻りパケット</param>
        /// <param name="change_ipaddr"></param>
        /// <param name="change_port"></param>
        /// <param name="external_ipaddr">外部から見たIPアドレス</param>
        /// <param name="external_port">外部から見たポート番号</param>
        /// <returns></returns>
        public static bool ParseSTUNResponsePacket(byte[] packet, out string change_ipaddr, out int change_port, out string external_ipaddr, out int external_port)
        {
            // Offsets are fixed: the packet must be at least 68 bytes, with its fields at exactly
            // the positions read below, and no attribute types are checked.
            byte[] change_port_arr = new byte[4];
            change_port_arr[1] = packet[50];
            change_port_arr[0] = packet[51];
            // The two bytes are swapped into a little-endian int on a little-endian host. For
            // example, packet[50..51] = 0x0D, 0x96 gives {0x96, 0x0D, 0, 0}, which reads as 0x0D96
            // = 3478.
            change_port = BitConverter.ToInt32(change_port_arr, 0);

            byte[] change_ipaddr_arr = new byte[4];
            change_ipaddr_arr[0] = packet[52];
            change_ipaddr_arr[1] = packet[53];
            change_ipaddr_arr[2] = packet[54];
            change_ipaddr_arr[3] = packet[55];
            change_ipaddr = change_ipaddr_arr[0].ToString() + "." + change_ipaddr_arr[1].ToString() + "." + change_ipaddr_arr[2].ToString() + "." + change_ipaddr_arr[3].ToString();

            byte[] external_port_arr = new byte[4];
            // The address bytes are un-XORed with the magic cookie 0x2112A442 for
            // XOR-MAPPED-ADDRESS. This also changes the caller's packet array in place.
            external_port_arr[1] = (packet[62] ^= 0x21);
            external_port_arr[0] = (packet[63] ^= 0x12);
            // The port is XORed with 0x21 and 0x12, the cookie's top two bytes. Wire bytes 0x2B,
            // 0x06 become 0x0A, 0x14, giving port 0x0A14 = 2580. Because the XOR is written back
            // into the array, a second call on the same array would undo it.
            external_port = BitConverter.ToInt32(external_port_arr, 0);

            byte[] external_ipaddr_arr = new byte[4];
            external_ipaddr_arr[0] = (packet[64] ^= 0x21);
            external_ipaddr_arr[1] = (packet[65] ^= 0x12);
            external_ipaddr_arr[2] = (packet[66] ^= 0xA4);
            external_ipaddr_arr[3] = (packet[67] ^= 0x42);
            external_ipaddr = external_ipaddr_arr[0].ToString() + "." + external_ipaddr_arr[1].ToString() + "." + external_ipaddr_arr[2].ToString() + "." + external_ipaddr_arr[3].ToString();
            // Whenever this returns, it returns true; a packet shorter than 68 bytes throws
            // IndexOutOfRangeException instead.
            return true;
        }

        /// <summary>
        /// Default logger, which ignores its message.
        /// </summary>
        private static bool LogDefault(string format, object[] arg) {
            return false;
        }

        /// <summary>
        /// Request STUN binding request 
        /// </summary>
        /// <param name="host">ex. wolcheck.example</param>
        /// <param name="port">ex. 49152</param>
        /// <returns>external ipaddress(==global IPv4) [include NAT or ProxyServer]</returns>
        public static string RequestExternalIPAddress(string host, int port)
        {
            return RequestExternalIPAddress(host, port, LogDefault);
        }
        public static string RequestExternalIPAddress(string host, int port, SimpleUDPClient.Logger logger)
        {
            SimpleUDPClient cli = new SimpleUDPClient();
            cli.Log = logger;
            byte[] txid = GenerateTransationID();
            cli.Check = (recv) => { return recv.Length >= 68 && CheckStunResponsePacket(recv, txid); };
            byte[] request_packet = CreateSTUNRequestPacket(txid);
            byte[] recv_packet;
            // Send and receive ports are both 0, so SimpleUDPClient uses one socket on an
            // ephemeral port, and the reply arrives on the same port the request left from. Null
            // is returned if no accepted reply arrives within the retries.
            if (cli.Request(0, request_packet, host, port, 0, out recv_packet))
            {
                string change_ipaddr;
                int change_port;
                string external_ipaddr;
                int external_port;
                if (!ParseSTUNResponsePacket(recv_packet, out change_ipaddr, out change_port, out external_ipaddr, out external_port))
                {
                    return null;
                }
                return external_ipaddr;
            }
            return null;
        }
    }
}
