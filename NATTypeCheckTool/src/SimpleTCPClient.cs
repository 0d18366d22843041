/*
 * Sends one TCP packet from a fixed local address and port and waits for a reply, retrying with
 * growing timeouts until the Check delegate accepts what came back. One Request overload reads the
 * reply on the same connection. The other closes that connection after sending and waits for the
 * remote side to connect back on a separate local port. Both rely on Connect and Accept, which
 * start an asynchronous operation and block on a ManualResetEvent until its callback signals or
 * the timeout passes. The results of each operation are passed through instance fields, so these
 * fields hold the state of one operation at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace NATTypeCheckTool
{
    class SimpleTCPClient
    {
        public delegate bool Logger(string format, params object[] args);
        /// <summary>
        /// The default logger discards every message and returns true.
        /// </summary>
        public SimpleTCPClient.Logger Log { get; set; } = (format, args) => { return true; };

        public delegate bool RecvPacketChecker(byte[] recv_packet);
        /// <summary>
        /// The default checker rejects every reply, so unless a caller sets Check, Request retries
        /// until attempts run out and then returns false.
        /// </summary>
        public SimpleTCPClient.RecvPacketChecker Check { get; set; } = (recv_packet) => { return false; };

        /// <summary>
        /// Number of attempts per Request; zero or less makes Request return false without sending
        /// anything.
        /// </summary>
        public int retryCount { get; set; } = 4;
        /// <summary>
        /// Connect and accept timeouts are in milliseconds and stay fixed across attempts, unlike
        /// the send and receive timeouts.
        /// </summary>
        public int connectTimeout { get; set; } = 100;
        public int sendTimeout { get; set; } = 100;
        public int receiveTimeout { get; set; } = 100;
        public int acceptTimeout { get; set; } = 100;

        public SimpleTCPClient()
        {
        }

        public bool Request(string send_host, int send_port, byte[] send_packet,
            string remote_host, int remote_port,
            out byte[] recv_packet)
        {
            Log("====SimpleTCPClient.Request(send_port={0}, remote_host={1}, remote_port={2})", send_port, remote_host, remote_port);
            recv_packet = null;
            for (int i = 0; i < retryCount; ++i)
            {
                NetworkStream stream = null;
                MemoryStream ms = null;
                TcpClient tcp = new TcpClient();
                // Send and receive timeouts double with each attempt: with the default 100 ms,
                // attempts 0 to 3 get 100, 200, 400 and 800 ms.
                tcp.Client.SendTimeout = sendTimeout * (1 << i);
                tcp.Client.ReceiveTimeout = receiveTimeout * (1 << i);
                tcp.ExclusiveAddressUse = false;
                // Zero linger makes Close reset the connection at once, and ReuseAddress, set
                // before Bind, lets the next attempt bind the same local port again.
                tcp.LingerState = new LingerOption(true, 0);
                tcp.Client.ExclusiveAddressUse = false;
                tcp.Client.LingerState = new LingerOption(true, 0);
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                try
                {
                    // Every attempt leaves from the same source address and port, send_port.
                    tcp.Client.Bind(new IPEndPoint(IPAddress.Parse(send_host), send_port));
                    // Connect returns false only when its callback found no socket; errors and
                    // timeouts are thrown and turned into retries by the catches below, and the
                    // finally still closes this attempt's client.
                    if (Connect(tcp, remote_host, remote_port) == false) continue;
                    stream = tcp.GetStream();

                    stream.Write(send_packet, 0, send_packet.Length);
                    stream.Flush();

                    ms = new MemoryStream();
                    byte[] buffer = new byte[1024];
                    // The first Read blocks up to ReceiveTimeout, and a timeout there surfaces as
                    // an IOException and a retry. Later reads happen only while data is already
                    // buffered, so the reply is whatever has arrived once the buffer drains; a
                    // zero read means the peer closed.
                    do
                    {
                        int recv_size = stream.Read(buffer, 0, buffer.Length);
                        if (recv_size == 0) break;
                        ms.Write(buffer, 0, recv_size);
                    } while (stream.DataAvailable);

                    recv_packet = ms.ToArray();
                    if (recv_packet == null) continue;
                    // A reply that Check rejects is dropped and the whole send is repeated.
                    if (Check(recv_packet) == false)
                    {
                        recv_packet = null;
                        continue;
                    }
                    return true;
                }
                catch (TimeoutException ex)
                {
                    Log(ex.ToString());
                    continue;
                }
                catch (IOException ex)
                {
                    Log(ex.ToString());
                    continue;
                }
                catch (SocketException ex)
                {
                    Log(ex.ToString());
                    continue;
                }
                catch (Exception ex)
                {
                    Log("SendAndReceiveSameConnection error");
                    Log(ex.ToString());
                    throw ex;
                }
                finally
                {
                    // Runs on continue and return alike, so each attempt's socket is closed before
                    // the next attempt binds the same port.
                    if (ms != null) ms.Close();
                    if (stream != null) stream.Close();
                    if (tcp != null) tcp.Close();
                }
            }
            return false;
        }

        public bool Request(string send_host, int send_port, byte[] send_packet,
            string remote_host, int remote_port, int recv_port,
            out byte[] recv_packet)
        {
            Log("====SimpleTCPClient.Request(send_port={0}, remote_host={1}, remote_port={2}, recv_port={3})", send_port, remote_host, remote_port, recv_port);
            recv_packet = null;
            for (int i = 0; i < retryCount; ++i)
            {
                NetworkStream stream = null;
                MemoryStream ms = null;
                TcpClient tcp = new TcpClient();
                tcp.Client.SendTimeout = sendTimeout * (1 << i);
                tcp.Client.ReceiveTimeout = receiveTimeout * (1 << i);
                tcp.ExclusiveAddressUse = false;
                tcp.LingerState = new LingerOption(true, 0);
                tcp.Client.ExclusiveAddressUse = false;
                tcp.Client.LingerState = new LingerOption(true, 0);
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                TcpListener listener = null;
                TcpClient accepted = null;
                try
                {
                    tcp.Client.Bind(new IPEndPoint(IPAddress.Parse(send_host), send_port));
                    if (Connect(tcp, remote_host, remote_port) == false) continue;
                    stream = tcp.GetStream();

                    stream.Write(send_packet, 0, send_packet.Length);
                    stream.Flush();

                    // The outbound connection is closed before listening, so the reply has to
                    // arrive on a new inbound connection to recv_port.
                    stream.Close();
                    stream = null;
                    tcp.Close();
                    tcp = null;

                    // Listens on all interfaces. ReuseAddress is set before Accept starts the
                    // listener, so repeated attempts can bind recv_port again.
                    listener = new TcpListener(IPAddress.Any, recv_port);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    listener.ExclusiveAddressUse = false;
                    accepted = Accept(listener);
                    // Accept returns null only when its callback found the listener's socket gone;
                    // a timeout throws and becomes a retry.
                    if (accepted == null) continue;
                    stream = accepted.GetStream();

                    ms = new MemoryStream();
                    byte[] buffer = new byte[1024];
                    do
                    {
                        int recv_size = stream.Read(buffer, 0, buffer.Length);
                        if (recv_size == 0) break;
                        ms.Write(buffer, 0, recv_size);
                    } while (stream.DataAvailable);
                    recv_packet = ms.ToArray();
                    // One zero byte is written back to the connecting side before the reply is
                    // checked.
                    stream.WriteByte(0);

                    if (Check(recv_packet) == false)
                    {
                        recv_packet = null;
                        continue;
                    }
                    return true;
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (IOException)
                {
                    continue;
                }
                catch (SocketException ex)
                {
                    Log(ex.ToString());
                    continue;
                }
                catch (Exception ex)
                {
                    Log("SendAndReceiveSameConnection error");
                    Log(ex.ToString());
                    throw ex;
                }
                finally
                {
                    // tcp is set to null once the packet is sent, so it is closed here only when
                    // the attempt failed before that point.
                    if (tcp != null) tcp.Close();
                    if (ms != null) ms.Close();
                    if (stream != null) stream.Close();
                    if (accepted != null) accepted.Close();
                    if (listener != null) listener.Stop();
                }
            }
            return false;
        }

        /// <summary>
        /// Written by EndConnect on a callback thread and read by Connect after the event is
        /// signalled.
        /// </summary>
        private bool connect_is_ok;
        private Exception connect_exception;
        private ManualResetEvent connect_timeout_event = new ManualResetEvent(false);
        // 現在の Connect のクライアント。前回タイムアウトした Connect の遅れたコールバックは無視する。
        private TcpClient connect_client;
        /// <summary>
        /// Starts an asynchronous connect and waits up to connectTimeout. If signalled, it returns
        /// true on success, rethrows the callback's exception, or returns false when the callback
        /// found no socket. Otherwise it throws TimeoutException. The pending connect may still
        /// complete later, and its callback is ignored once connect_client points to another
        /// client.
        /// </summary>
        private bool Connect(TcpClient tcp, string remoteHost, int remotePort)
        {
            // The event is reset before BeginConnect so that a signal from an earlier callback
            // cannot wake this wait.
            connect_timeout_event.Reset();
            connect_exception = null;
            connect_client = tcp;
            tcp.BeginConnect(remoteHost, remotePort, new AsyncCallback(EndConnect), tcp);
            if (connect_timeout_event.WaitOne(connectTimeout, false) == true)
            {
                if (connect_is_ok == true) return true;
                if (connect_exception != null) throw connect_exception;
                return false;
            }
            throw new TimeoutException("TimeOut Exception");
        }
        private void EndConnect(IAsyncResult asyncresult)
        {
            // Drops late callbacks from a connect that has already timed out and been replaced.
            if (asyncresult.AsyncState != connect_client) return;
            connect_is_ok = false;
            try
            {
                TcpClient tcp = asyncresult.AsyncState as TcpClient;
                // The client may already be closed after a timeout. Returning here leaves
                // connect_is_ok false, but the finally block still signals.
                if (tcp.Client == null) return;
                tcp.EndConnect(asyncresult);
                connect_is_ok = true;
            }
            catch (Exception ex)
            {
                connect_exception = ex;
            }
            finally
            {
                // Signalled on every path past the guard, so Connect wakes on failure as well as
                // on success.
                connect_timeout_event.Set();
            }
        }

        private TcpClient accept_client;
        private bool accept_is_ok;
        private Exception accept_exception;
        private ManualResetEvent accept_timeout_event = new ManualResetEvent(false);
        // 現在の Accept のリスナー。前回タイムアウトした Accept の遅れたコールバックは無視する。
        private TcpListener accept_listener;
        /// <summary>
        /// Starts the listener, begins a single asynchronous accept and waits up to acceptTimeout.
        /// It returns the accepted client, rethrows the callback's exception, returns null when the
        /// listener had no socket, or stops the listener and throws TimeoutException.
        /// </summary>
        public TcpClient Accept(TcpListener listener)
        {
            accept_exception = null;
            accept_client = null;
            accept_timeout_event.Reset();
            accept_listener = listener;
            listener.Start();
            listener.BeginAcceptTcpClient(new AsyncCallback(EndAccept), listener);
            if (accept_timeout_event.WaitOne(acceptTimeout, false) == true)
            {
                if (accept_is_ok == true) return accept_client;
                if (accept_exception != null) throw accept_exception;
                return null;
            }
            // Stopping closes the listening socket so the pending accept ends instead of keeping
            // the port open.
            listener.Stop();
            throw new TimeoutException("TimeOut Exception");
        }
        private void EndAccept(IAsyncResult asyncresult)
        {
            // Ignores callbacks from a listener that a newer Accept has replaced.
            if (asyncresult.AsyncState != accept_listener) return;
            accept_is_ok = false;
            try
            {
                TcpListener listener = asyncresult.AsyncState as TcpListener;
                if (listener.Server == null) return;
                // The accepted client goes to the caller, and Request closes it in its finally
                // block.
                accept_client = listener.EndAcceptTcpClient(asyncresult);
                accept_is_ok = true;
            }
            catch (Exception ex)
            {
                accept_exception = ex;
            }
            finally
            {
                accept_timeout_event.Set();
            }
        }
    }
}
