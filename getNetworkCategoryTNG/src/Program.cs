/*
 * Reads or changes the Windows network category of the first connected network and reports the
 * outcome through the process exit code. With no arguments, Main returns the category value
 * itself. With "set <name>", Main returns 0 or an error code. Both helpers query
 * NetworkListManager for connected networks and act only on the first one. They log its current
 * category through the replaceable Log delegate.
 */
using Microsoft.WindowsAPICodePack.Net;
using System;
using System.IO;

namespace getNetworkCategoryTNG
{
    class Program
    {
        // 外部ログ呼び出し用のDelegate
        public delegate bool Logger(string format, params object[] args);
        // 外部ログ呼び出し用デリゲート
        public static Logger Log { get; set; } = LogAsDefault;

        // 戻り値
        public enum ReturnStatus
        {
            /// <summary>
            /// Error codes start at 100, so they never overlap the category values 5 to 7 that Main
            /// also returns as exit codes.
            /// </summary>
            OK = 0,
            ERROR_PARAMETER = 100,
            ERROR_CANNOT_GET_NETWORK_CATEGORY = 101,
            ERROR_CANNOT_SET_NETWORK_CATEGORY = 102
        }

        // ネットワークカテゴリ
        public enum NetworkCategory
        {
            Private = 5,
            Public = 6,
            Authenticated = 7,
            None = 1
        }

        // メイン処理
        static int Main(string[] args)
        {
            NetworkCategory Category;

            // 引数がない場合は現在のネットワークカテゴリを確認する
            if (args.Length < 1)
            {
                // A Public first network gives exit code 6; None never reaches here because
                // GetNetworkCategory reports failure for it, giving 101.
                if (!GetNetworkCategory(out Category)) return (int)ReturnStatus.ERROR_CANNOT_GET_NETWORK_CATEGORY;
                else return (int)Category;
            }

            // 引数解析
            string strCmd = args[0];
            // The command word must be exactly "set" with a second argument; anything else prints
            // usage.
            if ((strCmd == "set") && (args.Length >= 2))
            {
                if (!SetNetworkCategory(args[1])) return (int)ReturnStatus.ERROR_CANNOT_SET_NETWORK_CATEGORY;
                else return (int)ReturnStatus.OK;
            }
            else
            {
                Console.Write("usage: $ {0} set {{Private|Public}}\r\n", Environment.GetCommandLineArgs()[0]);
                return (int)ReturnStatus.ERROR_PARAMETER;
            }
        }

        // 最小限のログ出力
        public static bool LogAsDefault(string format, params object[] args)
        {
            // Logging happens only if this file already exists in the current directory; otherwise
            // the message is dropped and true is still returned.
            if (!File.Exists("getNetworkCategory.log")) return true;
            var message = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + string.Format(format, args) + "\r\n";
            File.AppendAllText("getNetworkCategory.log", message);
            return true;
        }

        // 現在のネットワークプロファイルを取得する
        public static bool GetNetworkCategory(out NetworkCategory category)
        {
            // ネットワークの取得
            var networks = NetworkListManager.GetNetworks(NetworkConnectivityLevels.Connected);

            // とりあえず一番目のネットワークカテゴリを返す
            foreach (var network in networks)
            {
                var current = network.Category;
                Log("NetworkCategory：" + current.ToString());
                // Only Private, Public and Authenticated map across; any other category yields
                // None with failure, and returning inside the loop limits the check to the first
                // network.
                switch (current)
                {
                    case Microsoft.WindowsAPICodePack.Net.NetworkCategory.Private:
                        category = NetworkCategory.Private;
                        break;
                    case Microsoft.WindowsAPICodePack.Net.NetworkCategory.Public:
                        category = NetworkCategory.Public;
                        break;
                    case Microsoft.WindowsAPICodePack.Net.NetworkCategory.Authenticated:
                        category = NetworkCategory.Authenticated;
                        break;
                    default:
                        category = NetworkCategory.None;
                        return false;
                }
                return true;
            }
            // ネットワークが見つからない場合はNoneを返して終わると
            category = NetworkCategory.None;
            // Reached when no network is connected.
            return false;
        }

        // ネットワークプロファイルを設定する
        public static bool SetNetworkCategory(string category)
        {
            // ネットワークの取得
            var networks = NetworkListManager.GetNetworks(NetworkConnectivityLevels.Connected);

            // とりあえず一番目のネットワークを設定する
            foreach (var network in networks)
            {
                Log("NetworkCategory：" + network.Category.ToString());
                // The name match is case-sensitive, so "private" falls to default and nothing
                // changes; "Authenticated" is also accepted.
                switch (category)
                {
                    case "Private":
                        network.Category = Microsoft.WindowsAPICodePack.Net.NetworkCategory.Private;
                        break;
                    case "Public":
                        network.Category = Microsoft.WindowsAPICodePack.Net.NetworkCategory.Public;
                        break;
                    case "Authenticated":
                        network.Category = Microsoft.WindowsAPICodePack.Net.NetworkCategory.Authenticated;
                        break;
                    default:
                        return false;
                }
                return true;
            }
            // With no connected network, even a valid name fails, so Main returns 102.
            return false;
        }
    }
}
