/*
 * Maps seven WOLCheckResult values to Japanese warning texts in a read-only dictionary that is
 * built once, when the class is first used.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DalraLix
{
    /// <summary>
    /// OK, NONE and the other results have no entry, so the indexer throws KeyNotFoundException for
    /// them and a lookup needs TryGetValue or ContainsKey. Callers cannot add or change entries
    /// through the ReadOnlyDictionary wrapper.
    /// </summary>
    class WarnInfoMessageTable
    {
        /// <summary>
        /// 警告メッセージテーブル。
        /// </summary>
        public static readonly ReadOnlyDictionary<WOLCheckResult, string> MessageTable = new ReadOnlyDictionary<WOLCheckResult, string>(new Dictionary<WOLCheckResult, string> { 
                { WOLCheckResult.INVALID_PORT_PARAMETER, "ポート番号の指定が正しくありません。" },
                { WOLCheckResult.WOL_PACKET_UNREACHABLE, "テストパケットによるパケット送受信テストに失敗しました。ファイアウォールでパケットがブロックされている可能性があります。" },
                { WOLCheckResult.REALWOW_PACKET_UNREACHABLE, "RealWoWパケットによるパケット送受信テストに失敗しました。" },
                { WOLCheckResult.NO_REALWOW_DRIVER, "RealWoWプロトコルドライバがインストールされていません。" },
                { WOLCheckResult.NO_REALWOW_ADAPTER, "Realtek NICデバイスがRealWoW対応のNICではありません。" },
                { WOLCheckResult.PPPOE_FOUND, "ご利用のネットワーク環境はPPPoEで接続されており、リモート起動(WOL)がご利用いただけません。" },
                { WOLCheckResult.IPV4ADDR_NOT_FOUND, "ご利用のネットワーク環境はIPv4のアドレスで接続されていませんので、リモート起動(WOL)がご利用いただけません。" }
            });
    }
}
