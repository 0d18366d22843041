/*
 * Sends a UDP datagram and waits for a reply that the caller-supplied Check accepts. On each
 * failure it resends with a doubled timeout, until retryCount tries are used up. Sockets are bound
 * per call and closed before Request returns.
 */
using System.Net;
using System.Net.Sockets;


namespace NATTypeCheckTool
{
    public class SimpleUDPClient {
        public delegate bool Logger(string format, params object[] args);
        public delegate bool RecvPacketChecker(byte[] recv_packet);

        /// <summary>
        /// With the defaults, logging does nothing and every packet is rejected, so Check must be
        /// set or Request never succeeds.
        /// </summary>
        public Logger Log { get; set; } = (format, args) => true;
        public RecvPacketChecker Check { get; set; } = (packet) => false;
        public int sendTimeout { get; set; } = 100;
        public int receiveTimeout { get; set; } = 100;
        /// <summary>
        /// With the defaults, the receive waits are 100, 200, 400 and 800 ms, about 1.5 s in total
        /// before Request gives up.
        /// </summary>
        public int retryCount { get; set; } = 4;

        public SimpleUDPClient() {}

        public bool Request(int send_port,
                            byte[] send_packet,
                            string remote_host, int remote_port,
                            int recv_port,
                            out byte[] recv_packet) {

            Log("====SimpleUDPClient.Request(send_port={0}, remote_host={1}, remote_port={2}, recv_port={3})",
                send_port, remote_host, remote_port, recv_port);
            recv_packet = null;

            // If send_port is taken, this throws before the try block, so Request exits with
            // nothing left open.
            UdpClient send_sock = new UdpClient(send_port);
            send_sock.Client.SendTimeout = sendTimeout;
            send_sock.Client.ReceiveTimeout = receiveTimeout;

            UdpClient recv_sock;
            if (send_port != recv_port) {
                try {
                    recv_sock = new UdpClient(recv_port);
                } catch {
                    // 受信ポートを取れなければ、送信用にBindしたポートも解放する
                    send_sock.Close();
                    throw;
                }
                recv_sock.Client.SendTimeout = sendTimeout;
                recv_sock.Client.ReceiveTimeout = receiveTimeout;
            } else {
                recv_sock = send_sock;
            }
            try {
                for(int retry=0; retry<retryCount; retry++) {
                    try {
                        // The wait doubles on each try; for example, retry 2 with receiveTimeout
                        // 100 waits 400 ms.
                        recv_sock.Client.ReceiveTimeout = receiveTimeout * (1<<retry);
                        send_sock.Client.ReceiveTimeout = receiveTimeout * (1<<retry);

                        send_sock.Send(send_packet, send_packet.Length, remote_host, remote_port);

                        // Receive overwrites remote_ep with the actual sender, and that sender is
                        // never compared with remote_host, so acceptance rests on Check alone.
                        IPEndPoint remote_ep = new IPEndPoint(IPAddress.Any, remote_port);

                        recv_packet = recv_sock.Receive(ref remote_ep);
                        if (recv_packet == null) {
                            continue;
                        }
                        // A rejected packet costs a try: the loop sends the request again.
                        if(!Check(recv_packet)) {
                            recv_packet = null;
                            continue;
                        }
                    return true;

                    } catch (SocketException ex) {
                        // 10060 is the Winsock timeout code raised when Receive waits longer than
                        // ReceiveTimeout. Other socket errors are logged in full but retried the
                        // same way.
                        if (ex.ErrorCode == 10060) {
                            Log("SimpleUdpClient.Request: ErrorCode:{0} (Timeout)", ex.ErrorCode);
                        } else {
                            Log("SimpleUdpClient.Request: ErrorCode:{0}", ex.ErrorCode);
                            Log(ex.ToString());
                        }
                    }
                }
                return false;

            } finally {
                {
                    send_sock.Close();
                    if (send_sock != recv_sock) {
                        recv_sock.Close();
                    }
                    Log("====SimpleUDPClient.Request()=void");
                }
            }
        }
    }
}
