/*
 * Tests whether a TCP connection to a host and port can be made. checkConnect binds a client to a
 * local port chosen by the system, tries to connect through TcpConnect.Connect with a pause
 * between tries, and closes any connection it gets straight away. Only true or false leaves the
 * class; socket errors along the way are logged and count as failed tries. TcpConnect keeps its
 * state in static fields, so these checks must not overlap with other TcpConnect calls.
 */
using com.pelvitia.mc.tool.common;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace com.pelvitia.mc.tool.core
{
    public class TcpConnectionCheck
    {
        /// <summary>
        /// Same as the tryConnect in TcpConnectionManager, but also sets ReuseAddress before
        /// binding.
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
                // Linger 0 on the client and its socket makes Close reset the connection at once,
                // so the local port is freed straight away.
                tcpclient.ExclusiveAddressUse = false;
                tcpclient.LingerState = new System.Net.Sockets.LingerOption(true, 0);

                tcpclient.Client.ExclusiveAddressUse = false;
                tcpclient.Client.LingerState = new System.Net.Sockets.LingerOption(true, 0);

                tcpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
                // ReuseAddress is set before Bind, because it only has an effect there; it lets a
                // port held by a recently closed connection be bound again.
                tcpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, localPort);
                tcpclient.Client.Bind(localEP);

                // With connectRetryCount of zero or less no try is made, and null is returned.
                while (i < connectRetryCount)
                {
                    try
                    {
                        if (i > 0)
                        {
                            // The first try starts at once; later tries wait 100 ms first.
                            Thread.Sleep(100);
                        }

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
                        // The new client repeats the linger and ReuseAddress settings and binds to
                        // the same localEP, so the next try uses the same local endpoint.
                        tcpclient = new TcpClient();
                        tcpclient.Client.LingerState = new System.Net.Sockets.LingerOption(true, 0);
                        tcpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                        tcpclient.Client.Bind(localEP);
                        i++;
                    }
                    catch (SocketException exSocket)
                    {
                        //エラー時再接続を試みる
                        LogManager.Log(exSocket.ToString());
                        // A refused connection comes here as the SocketException rethrown by
                        // TcpConnect.Connect and uses up one try.
                        i++;
                    }
                    catch (Exception exAll)
                    {
                        // Other errors, such as the NullReferenceException TcpConnect can raise,
                        // also use up one try instead of ending the loop.
                        LogManager.Log(exAll.ToString());
                        i++;
                    }
                }
            }
            catch (SocketException exSocket)
            {
                // A socket error during setup, or while rebuilding after a timeout, ends all tries
                // and gives null.
                result = false;
                LogManager.Log(exSocket.ToString());
            }
            catch (Exception exAll)
            {
                LogManager.Log("tryConnect error");
                LogManager.Log(exAll.ToString());
                // checkConnect catches this rethrown error and reports false.
                throw exAll;
            }
            finally
            {
                if (!result)
                {
                    // A client that never connected is closed here so its bound port is released.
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

        /// <summary>
        /// Returns true if a TCP connection to the host succeeds within 7 tries of 1000 ms each,
        /// about 7.6 s at most with the 100 ms gaps. The connection is closed at once.
        /// </summary>
        public bool checkConnect(string remoteHost, ushort remotePort)
        {
            // Port 0 lets the system choose any free local port.
            ushort localPort = 0;
            TcpClient tcpclient = null;

            try
            {
                tcpclient = tryConnect(
                    remoteHost,
                    remotePort,
                    localPort,
                    Const.TCP_CONNECT_RETRY_COUNT,
                    Const.TCP_CONNECT_TIMEOUT);

                // Null means every try failed or setup hit a socket error.
                if (tcpclient == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.Log("checkConnect tcp Connect try exception");
                LogManager.Log(ex.ToString());
                return false;
            }
            finally
            {
                if (tcpclient != null)
                {
                    // The connection only proves that the host can be reached, so it is closed
                    // even after return true has been chosen, because finally still runs.
                    tcpclient.Close();
                }
            }
        }
    }
}
