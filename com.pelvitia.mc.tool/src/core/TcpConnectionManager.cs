/*
 * Exchanges one request and one fixed-size reply with a remote host over TCP, in two ways. One
 * reads the reply on the connection that sent the request. The other closes that connection and
 * accepts a new inbound one on the same local port. tryConnect binds a client to localPort with
 * zero linger and shared address use, then retries TcpConnect.Connect; both send methods build on
 * it, and the inbound case uses TcpAccept. A reply counts only with the binding-response length
 * and the request's bytes 8 through 19 repeated. Running out of tries gives null, socket and
 * stream errors are logged or retried, and other exceptions are rethrown.
 */
using com.pelvitia.mc.tool.common;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.pelvitia.mc.tool.core
{
    class TcpConnectionManager
    {
        public TcpConnectionManager()
        {
        }

        /// <summary>
        /// Connects once, then up to sendRetryCount times writes the message and reads a reply over
        /// that same connection. Returns null at once if no connection could be made, and null
        /// after every try fails. The message must be at least 20 bytes long, or the echo check
        /// throws.
        /// </summary>
        public byte[] SendAndReceiveSameConnection(
            string remoteHost,
            int remotePort,
            int localPort,
            byte[] message,
            int connectRetryCount,
            int connectTimeout,
            int sendRetryCount,
            int sendTimeout,
            int receiveTimeout)
        {
            LogManager.Log("SendAndReceiveSameConnection() IN");
            byte[] response = null;
            TcpClient tcpclient = null;
            NetworkStream ntwStream = null;
            MemoryStream ms = null;
            int i = 0;

            try
            {
                tcpclient = tryConnect(
                    remoteHost,
                    remotePort,
                    localPort,
                    connectRetryCount,
                    connectTimeout);

                // The finally block still closes everything on this early return, but the OUT log
                // line is skipped.
                if (tcpclient == null)
                {
                    return null;
                }

                // A read that exceeds receiveTimeout surfaces from NetworkStream as an
                // IOException, which counts as a failed try below.
                tcpclient.SendTimeout = sendTimeout;
                tcpclient.ReceiveTimeout = receiveTimeout;
                ntwStream = tcpclient.GetStream();

                while (i < sendRetryCount)
                {
                    try
                    {
                        //送信
                        ntwStream.Write(message, 0, message.Length);
                        ntwStream.Flush();

                        //受信
                        ms = new MemoryStream();
                        byte[] resBytes = new byte[1024];
                        // Reads until no more bytes are buffered and at least the 68 reply bytes
                        // have come, so a reply that arrives in two parts is read whole.
                        do
                        {
                            // Read blocks for up to receiveTimeout. A return of 0 means the peer
                            // closed the connection, so the bytes gathered so far are kept and
                            // checked.
                            int resSize = ntwStream.Read(resBytes, 0, resBytes.Length);
                            if (resSize == 0)
                            {
                                break; //読み込めるものが無ければbreak
                            }
                            ms.Write(resBytes, 0, resSize);
                        } while (ntwStream.DataAvailable || ms.Length < Const.STUN_BINDING_RESPONSE_LENGTH);

                        response = ms.ToArray();

                        // The length must match exactly, so a reply followed by extra bytes in the
                        // same read is rejected as well as a short one. A rejected reply counts as
                        // a try, and the message is written again on the same connection.
                        if ((response == null) || (response.Length != Const.STUN_BINDING_RESPONSE_LENGTH))
                        {
                            response = null;
                            i++;            
                            continue;
                        }
                        
                        if (response.Length == Const.STUN_BINDING_RESPONSE_LENGTH)
                        {
                            bool bEqual = true;
                            // The 12 bytes at offsets 8 through 19 must equal the request's, and
                            // the first difference ends the comparison.
                            for (int bMidx = 8; bMidx < 20; bMidx++)
                            {
                                if (message[bMidx] != response[bMidx])
                                {
                                    bEqual = false;
                                    break;
                                }
                            }
                            if (!bEqual)
                            {
                                response = null;
                                i++;
                                continue;
                            }
                        }
                        break;
                    }
                    catch (IOException)
                    {
                        // Timeouts and stream errors count as a try, and the loop writes again on
                        // the same stream.
                        i++;
                    }
                    catch (SocketException exSocket)
                    {
                        LogManager.Log(exSocket.ToString());
                        i++;
                    }
                    catch (Exception exAll)
                    {
                        // Any other exception ends the loop; it is logged here and again by the
                        // outer catch on its way out.
                        LogManager.Log("SendAndReceiveSameConnection error");
                        LogManager.Log(exAll.ToString());
                        throw exAll;
                    }
                }
            }
            catch (SocketException exSocket)
            {
                // A SocketException reaching this level is logged and not rethrown, and the method
                // goes on to return response.
                LogManager.Log(exSocket.ToString());
            }
            catch (Exception exAll)
            {
                LogManager.Log("SendAndReceiveSameConnection error");
                LogManager.Log(exAll.ToString());
                throw exAll;
            }
            finally
            {
                // Runs on every exit, including the early null return, so the connection is closed
                // on each path and no client is handed to the caller.
                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }
                if (ntwStream != null)
                {
                    ntwStream.Close();
                    ntwStream = null;
                }
                if (tcpclient != null)
                {
                    tcpclient.Close();
                    tcpclient = null;
                }
            }

            LogManager.Log("SendAndReceiveSameConnection() OUT");
            return response;
        }

        /// <summary>
        /// Each try opens a fresh outbound connection, sends the message and closes it. It then
        /// listens on the same localPort for the peer to connect back with the reply. tryConnect's
        /// own retries nest inside sendRetryCount tries: connectRetryCount 3 and sendRetryCount 2
        /// allow up to 6 connect attempts. Returns null when every try fails.
        /// </summary>
        public byte[] SendAndReceiveAnotherConnection(
            string remoteHost,
            int remotePort,
            int localPort,
            byte[] message,
            int connectRetryCount,
            int connectTimeout,
            int sendRetryCount,
            int sendTimeout,
            int receiveTimeout,
            int acceptTimeout)
        {
            LogManager.Log("SendAndReceiveAnotherConnection() IN");
            byte[] response = null;
            TcpClient tcpclient = null;
            NetworkStream ntwStream = null;
            TcpListener server= null;
            TcpClient tcpclientW = null;
            NetworkStream ntwStreamW = null;
            MemoryStream ms = null;
            int i = 0;

            try
            {
                while (i < sendRetryCount)
                {
                    try
                    {
                        // 前回の試行で受け付けた接続とリスナーを閉じる
                        if (ntwStreamW != null)
                        {
                            ntwStreamW.Close();
                            ntwStreamW = null;
                        }
                        if (tcpclientW != null)
                        {
                            tcpclientW.Close();
                            tcpclientW = null;
                        }
                        if (server != null)
                        {
                            server.Stop();
                            server = null;
                        }

                        tcpclient = tryConnect(
                            remoteHost,
                            remotePort,
                            localPort,
                            connectRetryCount,
                            connectTimeout);

                        // A failed connect counts as a try. Nothing was sent, so no listener is
                        // opened.
                        if (tcpclient == null)
                        {
                            i++;
                            continue;
                        }

                        tcpclient.SendTimeout = sendTimeout;
                        tcpclient.ReceiveTimeout = receiveTimeout;
                        ntwStream = tcpclient.GetStream();

                        //送信
                        ntwStream.Write(message, 0, message.Length);
                        ntwStream.Flush();

                        // The outbound connection is closed before the listener binds localPort.
                        // With the zero linger set in tryConnect, the close resets the connection
                        // instead of keeping the port held.
                        ntwStream.Close();
                        ntwStream = null;
                        tcpclient.Close();
                        tcpclient = null;

                        // The listener takes the same local port the request was sent from, on all
                        // addresses. ReuseAddress and ExclusiveAddressUse must be set here, before
                        // TcpAccept.Accept calls Start and the socket binds.
                        server = new TcpListener(new IPEndPoint(IPAddress.Any, localPort));
                        server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                        server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                        server.ExclusiveAddressUse = false;

                        // Accept throws TimeoutException when no peer connects within
                        // acceptTimeout. The catch below stops the listener and counts the try.
                        tcpclientW = TcpAccept.Accept(server, acceptTimeout);
                        if (tcpclientW == null)
                        {
                            i++;
                            continue;
                        }

                        // A peer that connects but stalls makes Read time out with an IOException,
                        // which is counted as a try.
                        tcpclientW.ReceiveTimeout = receiveTimeout;
                        ntwStreamW = tcpclientW.GetStream();

                        //受信
                        ms = new MemoryStream();
                        byte[] resBytes = new byte[1024];
                        do
                        {
                            int resSize = ntwStreamW.Read(resBytes, 0, resBytes.Length);
                            if (resSize == 0)
                            {
                                break; //読み込めるものが無ければbreak
                            }
                            ms.Write(resBytes, 0, resSize);
                        } while (ntwStreamW.DataAvailable || ms.Length < Const.STUN_BINDING_RESPONSE_LENGTH);

                        response = ms.ToArray();

                        // One zero byte goes back to the peer after the read and before the reply
                        // is checked, so it is sent for rejected replies too.
                        ntwStreamW.WriteByte(0);

                        // The connections and listener from a failed try are closed when the next
                        // try starts, and in finally.
                        if ((response == null) || (response.Length != Const.STUN_BINDING_RESPONSE_LENGTH))
                        {
                            response = null;
                            i++;
                            continue;
                        }

                        if (response.Length == Const.STUN_BINDING_RESPONSE_LENGTH)
                        {
                            bool bEqual = true;
                            for (int bMidx = 8; bMidx < 20; bMidx++)
                            {
                                if (message[bMidx] != response[bMidx])
                                {
                                    bEqual = false;
                                    break;
                                }
                            }
                            if (!bEqual)
                            {
                                response = null;
                                i++;
                                continue;
                            }
                        }
                        // A matching reply ends the loop, and the accepted connection and listener
                        // stay open until finally.
                        break;
                    }
                    catch (TimeoutException)
                    {
                        // Timeouts, stream errors and socket errors each stop the listener and
                        // count as a try.
                        if (server != null)
                        {
                            server.Stop();
                            server = null;
                        }

                        i++;
                    }
                    catch (IOException)
                    {
                        if (server != null)
                        {
                            server.Stop();
                            server = null;
                        }

                        i++;
                    }
                    catch (SocketException exSocket)
                    {
                        LogManager.Log(exSocket.ToString());
                        if (server != null)
                        {
                            server.Stop();
                            server = null;
                        }

                        i++;
                    }
                    catch (Exception exAll)
                    {
                        // Other exceptions are logged and rethrown, and finally still releases
                        // every socket.
                        LogManager.Log("SendAndReceiveSameConnection error");
                        LogManager.Log(exAll.ToString());
                        throw exAll;
                    }
                }
            }
            catch (SocketException exSocket)
            {
                LogManager.Log(exSocket.ToString());
            }
            catch (Exception exAll)
            {
                LogManager.Log("SendAndReceiveSameConnection error");
                LogManager.Log(exAll.ToString());
                throw exAll;
            }
            finally
            {
                // Closes both the outbound and the accepted side and stops the listener on every
                // exit, whether a reply was found or not.
                if (ntwStream != null)
                {
                    ntwStream.Close();
                    ntwStream = null;
                }
                if (tcpclient != null)
                {
                    tcpclient.Close();
                    tcpclient = null;
                }
                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }
                if (ntwStreamW != null)
                {
                    ntwStreamW.Close();
                    ntwStreamW = null;
                }
                if (tcpclientW != null)
                {
                    tcpclientW.Close();
                    tcpclientW = null;
                }
                if (server != null)
                {
                    server.Stop();
                    server = null;
                }
            }

            LogManager.Log("SendAndReceiveAnotherConnection() OUT");
            return response;
        }

        /// <summary>
        /// Returns a client connected from localPort, or null when every try failed, the bind
        /// failed, or connectRetryCount is 0 or less. The caller owns the returned client and must
        /// close it.
        /// </summary>
        private TcpClient tryConnect(
            string remoteHost,
            int remotePort,
            int localPort,
            int connectRetryCount,
            int connectTimeout)
        {
            LogManager.Log("tryConnect() IN");
            TcpClient tcpclient = null;
            int i = 0;
            bool result = false;

            try
            {
                //ローカルBind用
                tcpclient = new TcpClient();
                // ExclusiveAddressUse and linger have to be set before Bind. Zero linger lets a
                // closed socket give up localPort at once, so later sockets in this class can bind
                // it again.
                tcpclient.ExclusiveAddressUse = false;
                tcpclient.LingerState = new System.Net.Sockets.LingerOption(true, 0);

                tcpclient.Client.ExclusiveAddressUse = false;
                tcpclient.Client.LingerState = new System.Net.Sockets.LingerOption(true, 0);

                tcpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, localPort);
                // This bind is done once; every retry reuses the same bound socket, except after a
                // timeout, which leaves the connect pending and so needs a new socket.
                tcpclient.Client.Bind(localEP);

                while (i < connectRetryCount)
                {
                    try
                    {
                        // Waits 100 ms between tries, but not before the first.
                        if (i > 0)
                        {
                            Thread.Sleep(100);
                        }

                        // Connect either returns true or throws, so the break runs whenever it
                        // returns.
                        result = TcpConnect.Connect(tcpclient, remoteHost, remotePort, connectTimeout);

                        if (result)
                        {
                            break;
                        }

                        i++;
                        continue;

                    }
                    catch (TimeoutException)
                    {
                        //エラー時再接続を試みる
                        // 接続要求中のソケットでは再接続できないため、同じ設定で作り直す
                        tcpclient.Close();
                        // If this Bind fails because localPort is still held, the SocketException
                        // leaves the loop. The outer catch logs it, and null is returned.
                        tcpclient = new TcpClient();
                        tcpclient.Client.LingerState = new System.Net.Sockets.LingerOption(true, 0);
                        tcpclient.Client.Bind(localEP);
                        i++;
                    }
                    catch (SocketException exSocket)
                    {
                        //エラー時再接続を試みる
                        LogManager.Log(exSocket.ToString());
                        i++;
                    }
                    catch (Exception exAll)
                    {
                        LogManager.Log(exAll.ToString());
                        i++;
                    }
                }
            }
            catch (SocketException exSocket)
            {
                result = false;
                LogManager.Log(exSocket.ToString());
            }
            catch (Exception exAll)
            {
                LogManager.Log("tryConnect error");
                LogManager.Log(exAll.ToString());
                throw exAll;
            }
            finally
            {
                // Only a failed attempt closes the client here; on success ownership passes to the
                // caller.
                if (!result)
                {
                    if (tcpclient != null)
                    {
                        tcpclient.Close();
                        tcpclient = null;
                    }
                }
            }

            LogManager.Log("Result:" + result.ToString());
            LogManager.Log("tryConnect() OUT");

            if (result)
            {
                return tcpclient;
            }
            else
            {
                return null;
            }
        }
    }
}
