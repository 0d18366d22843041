/*
 * Sends one UDP datagram and waits for a single reply, retrying, and checks whether a local UDP
 * port can be bound. SendAndReceiveUdpClient binds a send socket to localPort. When
 * localReceivePort is given, it also binds a second socket that does the receiving. It then loops
 * send-and-receive until a reply of an accepted length arrives. Both sockets are closed before the
 * result or error is handled, so nothing stays bound after the call, and progress and errors go to
 * LogManager.
 */
using com.pelvitia.mc.tool.common;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace com.pelvitia.mc.tool.core
{
    public class ConnectionManager
    {
        public ConnectionManager()
        {
        }

        /// <summary>
        /// Returns the accepted reply, or null when the tries ended without one and either no
        /// exception is pending or the last socket error code was 10060. Other errors are rethrown
        /// after the sockets are closed. Constructing the send socket throws at once if localPort
        /// is taken.
        /// </summary>
        public byte[] SendAndReceiveUdpClient(
            string remoteHost,
            int remotePort,
            int localPort,
            byte[] message,
            int sendTimeout,
            int receiveTimeout,
            int retryCount,
            int? localReceivePort = null)
        {
            LogManager.Log("SendAndReceiveUdpClient() IN");
            byte[] response = null;
            Exception ex = null;
            int? sockException = null;
            IPEndPoint remoteEP = null;
            UdpClient bindSocket = new UdpClient(localPort);

            UdpClient bindReceiveSocket = null;

            // Receive overwrites this endpoint with the sender's address, so a reply from any host
            // or port is taken.
            remoteEP = new IPEndPoint(IPAddress.Any, remotePort);

            if (localReceivePort != null)
            {
                try
                {
                    bindReceiveSocket = new UdpClient((int)localReceivePort);
                }
                catch
                {
                    // 受信ポートを取れなければ、送信用にBindしたポートも解放する
                    bindSocket.Close();
                    throw;
                }
                bindReceiveSocket.Client.SendTimeout = sendTimeout;
                bindReceiveSocket.Client.ReceiveTimeout = receiveTimeout;
            }

            bindSocket.Client.SendTimeout = sendTimeout;
            bindSocket.Client.ReceiveTimeout = receiveTimeout;

            int i = 0;
            int receiveTimeoutWork = receiveTimeout;

            while (i != retryCount)
            {
                try
                {
                    i++;

                    // The first two tries use receiveTimeout as given, and each later try doubles
                    // it. Example: 500 ms gives 500, 500, 1000 and 2000 for tries one to four.
                    if (i > 2)
                    {
                        receiveTimeoutWork *= 2;

                        if (localReceivePort != null)
                        {
                            bindReceiveSocket.Client.ReceiveTimeout = receiveTimeoutWork;
                        }

                        bindSocket.Client.ReceiveTimeout = receiveTimeoutWork;
                    }

                    bindSocket.Send(message, message.Length, remoteHost, remotePort);
                    if (localReceivePort != null)
                    {
                        response = bindReceiveSocket.Receive(ref remoteEP);
                    }
                    else
                    {
                        response = bindSocket.Receive(ref remoteEP);
                    }

                    // A reply is kept only when its length equals one of the two expected sizes.
                    // Anything else is dropped, and the next try sends the message again.
                    if ((response == null) || ((response.Length != Const.STUN_BINDING_RESPONSE_LENGTH) && (response.Length != Const.MAGIC_PACKET_LENGTH)))
                    {
                        response = null;
                        continue;
                    }

                    // Replies of the binding-response size must repeat the request's 12 bytes at
                    // offsets 8 through 19 or they are dropped. Replies of the other size skip
                    // this check. The message must be at least 20 bytes long.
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
                            continue;
                        }
                    }

                    // A good reply clears any exception left by an earlier try, so the call
                    // succeeds even if previous tries threw.
                    ex = null;
                }
                catch (SocketException exSocket)
                {
                    // Only the code of the most recent SocketException is kept, and it decides
                    // below whether the failure is swallowed.
                    sockException = exSocket.ErrorCode;
                    ex = exSocket;
                    continue;
                }
                catch (Exception exAll)
                {
                    ex = exAll;
                    continue;
                }
                break;
            }

            bindSocket.Close();
            if (bindReceiveSocket != null)
            {
                bindReceiveSocket.Close();
            }

            // ex is non-null when some try threw and no later try produced a good reply.
            if (ex != null)
            {
                LogManager.Log("SendAndReceiveUdpClient error");
                LogManager.Log(ex.ToString());
                if (sockException == null)
                {
                    throw ex;
                }
                LogManager.Log("ErrorCode：" + sockException.Value.ToString());
                // Code 10060 becomes a null result instead of an exception, and any other code is
                // rethrown.
                if (sockException.Value == 10060)
                {
                    response = null;
                }
                else
                {
                    throw ex;
                }
            }

            LogManager.Log("SendAndReceiveUdpClient() OUT");
            return response;
        }

        /// <summary>
        /// Tests the port by binding a UdpClient to it and closing it at once. True means the bind
        /// succeeded; any exception is logged and gives false. The port is free again when this
        /// returns.
        /// </summary>
        public bool isAvailableUdpSocketPortNo(int localPort)
        {
            LogManager.Log("isAvailableUdpSocketPortNo() IN");
            bool result = false;
            UdpClient bindSocket = null;

            try
            {
                bindSocket = new UdpClient(localPort);
                result = true;
            }
            catch (Exception ex)
            {
                LogManager.Log(ex.ToString());
            }
            finally
            {
                if (bindSocket != null)
                {
                    bindSocket.Close();
                }
            }

            LogManager.Log("result:" + result.ToString());
            LogManager.Log("isAvailableUdpSocketPortNo() OUT");
            return result;
        }
    }
}
