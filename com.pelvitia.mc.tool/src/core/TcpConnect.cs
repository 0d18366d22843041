/*
 * Connects a TcpClient with a time limit by starting an asynchronous connect and blocking on a
 * ManualResetEvent. The wait ends when the callback signals or timeoutMSec passes. The callback
 * records success or the exception in static fields that Connect reads after the wait, so
 * overlapping calls would share them.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace com.pelvitia.mc.tool.core
{
    public class TcpConnect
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

        /// <summary>
        /// 現在の Connect が待つクライアント。前回タイムアウトした Connect の遅れたコールバックは無視する。
        /// </summary>
        private static TcpClient currentClient = null;

        /// <summary>
        /// Returns true on success and otherwise throws, either the stored connect exception or
        /// TimeoutException. It never returns false, so callers see every failure as an exception.
        /// </summary>
        public static bool Connect(TcpClient tcpclient, string remoteHost, int remotePort, int timeoutMSec)
        {
            //同期イベントを制御し、接続を要求するスレッドを進めるかブロックする。
            TimeoutObject.Reset();
            socketexception = null;
            currentClient = tcpclient;

            tcpclient.BeginConnect(remoteHost, remotePort, new AsyncCallback(CallBackMethod), tcpclient);

            //指定されたパラメータに従って、イベントの設定があるかどうかに応じて、現在のスレッドを一時停止する。
            if (TimeoutObject.WaitOne(timeoutMSec, false))
            {
                //接続成功
                if (IsConnectionSuccessful)
                {
                    return true;
                }
                //接続失敗
                else
                {
                    throw socketexception;
                }
            }
            else
            {
                //タイムアウトエラーを表示
                throw new TimeoutException("TimeOut Exception");
            }
        }

        //このメソッドは非同期処理が完了したときに呼ばれる。
        private static void CallBackMethod(IAsyncResult asyncresult)
        {
            if (asyncresult.AsyncState != currentClient)
            {
                return;
            }

            try
            {
                IsConnectionSuccessful = false;

                TcpClient tcpclient = asyncresult.AsyncState as TcpClient;

                if (tcpclient.Client != null)
                {
                    // EndConnect throws the connect error, which the catch stores for Connect to
                    // rethrow on the waiting thread.
                    tcpclient.EndConnect(asyncresult);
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
