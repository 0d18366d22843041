/*
 * Waits for one incoming TCP connection on a listener with a time limit, turning the asynchronous
 * accept into a blocking call. Accept starts the listener and begins an accept with the listener
 * as its state. It then blocks on a ManualResetEvent that the callback sets after storing the
 * accepted client or the exception. Every field is static, so overlapping calls would share one
 * event and one result.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace com.pelvitia.mc.tool.core
{
    public class TcpAccept
    {
        /// <summary>
        /// 非同期に接続を試みるかどうか決定するブール値。
        /// </summary>
        private static bool IsConnectionSuccessful = false;

        /// <summary>
        /// 接続を要求する同期イベントを表すオブジェクト。
        /// </summary>
        private static ManualResetEvent TimeoutObject = new ManualResetEvent(false);

        private static Exception socketexception;
        private static TcpClient tcpclient = null;

        /// <summary>
        /// 現在の Accept が待つリスナー。前回タイムアウトした Accept の遅れたコールバックは無視する。
        /// </summary>
        private static TcpListener currentListener = null;

        /// <summary>
        /// Returns the accepted client, rethrows the exception the callback stored, or stops the
        /// listener and throws TimeoutException after timeoutMSec. Start is called here, so socket
        /// options on the listener must be set before this call.
        /// </summary>
        public static TcpClient Accept(TcpListener listener, int timeoutMSec)
        {
            //同期イベントを制御し、接続を要求するスレッドを進めるかブロックする。
            TimeoutObject.Reset();
            socketexception = null;
            currentListener = listener;

            listener.Start();
            listener.BeginAcceptTcpClient(CallBackMethod, listener);

            //指定されたパラメータに従って、イベントの設定があるかどうかに応
            //じて、現在のスレッドを一時停止する。
            if (TimeoutObject.WaitOne(timeoutMSec, false))
            {
                //接続失敗
                if (IsConnectionSuccessful == false)
                {
                    throw socketexception;
                }
            }
            else
            {
                //タイムアウトエラーを表示
                listener.Stop();
                // Stopping the listener makes the pending accept complete with an error. That late
                // callback is ignored once the next Accept has started on another listener.
                throw new System.TimeoutException("TimeOut Exception");
            }

            return tcpclient;
        }

        //このメソッドは非同期処理が完了したときに呼ばれる。
        private static void CallBackMethod(IAsyncResult asyncresult)
        {
            if (asyncresult.AsyncState != currentListener)
            {
                return;
            }

            try
            {
                IsConnectionSuccessful = false;

                TcpListener listener = asyncresult.AsyncState as TcpListener;
                if (listener.Server != null)
                {
                    // EndAcceptTcpClient throws the accept error, which the catch stores for
                    // Accept to rethrow on the waiting thread.
                    tcpclient = listener.EndAcceptTcpClient(asyncresult);
                    //接続成功
                    IsConnectionSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                IsConnectionSuccessful = false;
                socketexception = ex;
            }
            finally
            {
                // ここでメインスレッドに制御を移す
                TimeoutObject.Set();
            }
        }
    }
}
