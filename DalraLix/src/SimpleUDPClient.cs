/*
 * Sends a UDP packet and waits for a reply that a caller-supplied Check accepts, resending with a
 * doubled receive timeout on each try. Log and Check are delegates set by the caller. The defaults
 * log nothing and reject every packet, so Check must be replaced for Request to ever succeed.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DalraLix
{
    public class SimpleUDPClient
    {
        public delegate bool Logger(string format, params object[] args);
        public Logger Log { get; set; }
        public delegate bool RecvPacketChecker(byte[] recv_packet);
        public RecvPacketChecker Check { get; set; }

        /// <summary>
        /// milli seconds (default 100ms)
        /// </summary>
        public int sendTimeout { get; set; }

        /// <summary>
        /// milli seconds (default 100ms)
        /// </summary>
        public int receiveTimeout { get; set; }

        /// <summary>
        /// リトライ回数カウント
        /// 2の冪乗: receiveTimeout * (1<<timesCnt)
        /// default: 4 = 100ms * 2^n => 100ms->200ms->400ms->800ms
        /// </summary>
        public int retryCount { get; set; }

        public SimpleUDPClient() {
            Log = new Logger((format, args) => { return true; });
            Check = new RecvPacketChecker((recv) => { return false; });
            sendTimeout = 100;
            receiveTimeout = 100;
            retryCount = 4;
        }

        /// <summary>
        /// Binding send_port 0 picks an ephemeral port. When recv_port equals send_port, one socket
        /// both sends and receives; otherwise replies must reach a second socket bound to
        /// recv_port. Binding errors from the first constructor reach the caller directly.
        /// </summary>
        public bool Request(int send_port, byte[] send_packet, string remote_host, int remote_port, int recv_port, out byte[] recv_packet)
        {
            Log("====SimpleUDPClient.Request(send_port={0}, remote_host={1}, remote_port={2}, recv_port={3})", send_port, remote_host, remote_port, recv_port);
            
            recv_packet = null;
            
            UdpClient sender = new UdpClient(send_port);
            sender.Client.SendTimeout = sendTimeout; // milli seconds
            sender.Client.ReceiveTimeout = receiveTimeout; // milli seconds

            UdpClient recver;
            if (send_port != recv_port)
            {
                try
                {
                    recver = new UdpClient(recv_port);
                }
                catch
                {
                    // 受信ポートを取れなければ、送信用にBindしたポートも解放する
                    sender.Close();
                    throw;
                }
                recver.Client.SendTimeout = sendTimeout; // milli seconds
                recver.Client.ReceiveTimeout = receiveTimeout; // milli seconds
            }
            else
            {
                recver = sender;
            }

            try
            {
                // With the defaults, the tries wait 100, 200, 400 and then 800 ms. A retryCount of
                // 0 or less returns false without sending.
                for (int count = 0; count < retryCount; count++)
                {
                    try
                    {
                        recver.Client.ReceiveTimeout = receiveTimeout * (1 << count);
                        sender.Client.ReceiveTimeout = receiveTimeout * (1 << count);
                        sender.Send(send_packet, send_packet.Length, remote_host, remote_port);
                        // Receive overwrites remote with the reply's source, so replies from any
                        // address or port are taken and left to Check.
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, remote_port);
                        recv_packet = recver.Receive(ref remote);
                        if (recv_packet == null)
                        {
                            continue;
                        }
                        // A rejected packet uses up an attempt and triggers a resend.
                        if (!Check(recv_packet))
                        {
                            recv_packet = null;
                            continue;
                        }
                        return true;
                    }
                    catch (SocketException se)
                    {
                        // Timeouts arrive as SocketException and end only the current try.
                        // Exceptions of other types, including any thrown by Check, leave the
                        // method through the finally block.
                        if (se.ErrorCode == 10060)
                        {
                            //10060 => TIMEOUT err
                            Log("SimpleUdpClient.Request: ErrorCode:{0} (Timeout)", se.ErrorCode);
                        }
                        else
                        {
                            Log("SimpleUdpClient.Request: ErrorCode:{0}", se.ErrorCode);
                            Log(se.ToString());
                        }
                    }
                }
                return false;
            }
            finally
            {
                // Closing in finally frees both ports on every exit, and the identity check avoids
                // closing a shared socket twice.
                sender.Close();
                if (sender != recver)
                {
                    recver.Close();
                }
                Log("====SimpleUDPClient.Request()=void");
            }
        }

    }
}
