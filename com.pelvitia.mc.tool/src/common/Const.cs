/*
 * Defines the shared constants for the program: UDP and TCP timeouts and attempt counts, a local
 * port range, STUN and test-packet ports, remote host names, paths of helper executables and text
 * files, NAT type codes and process exit codes. Everything is a compile-time constant, so any
 * assembly that references these values bakes them in at build time and must be rebuilt after a
 * change.
 */
using System;
  
namespace com.pelvitia.mc.tool.common
{
    /// <summary>
    /// The NAT type codes mirror values returned by PELVARIXCheckTool, so they must match that tool,
    /// with 10 to 17 being the TCP versions of 2 to 9. The exit codes are read by the caller of
    /// this process, so existing numbers must not be reused or renumbered.
    /// </summary>
    public static class Const
    {
        /// <summary>送信側のタイムアウト値。間にPingが入るが、最悪タイムアウト値の1秒</summary>
        public const int UDP_SEND_TIMEOUT = 1000;

        /// <summary>受信側のタイムアウト値</summary>
        public const int UDP_RECEIVE_TIMEOUT = 100;

        /// <summary>UDPの試行回数</summary>
        public const int RETRY_COUNT = 10;
        /// <summary>
        /// A second UDP attempt count, set to 7, kept apart from RETRY_COUNT (10) so the two can be
        /// tuned independently.
        /// </summary>
        public const int RETRY_COUNT_NAT = 7;

        /// <summary>TCPのListen待ちのタイムアウト値(ms)</summary>
        public const int TCP_ACCEPT_TIMEOUT = 1000;
        /// <summary>
        /// Number of TCP connect attempts, 7, the same as RETRY_COUNT_NAT.
        /// </summary>
        public const int TCP_CONNECT_RETRY_COUNT = 7;
        /// <summary>TCPのタイムアウト値(ms)</summary>
        public const int TCP_CONNECT_TIMEOUT = 1000;
        /// <summary>
        /// TCP send and receive timeouts in milliseconds, both 1000 like TCP_CONNECT_TIMEOUT,
        /// unlike UDP, where the receive timeout is only 100 ms.
        /// </summary>
        public const int TCP_SEND_TIMEOUT = 1000;
        /// <summary>
        /// Equal to TCP_SEND_TIMEOUT, so TCP reads and writes share one limit.
        /// </summary>
        public const int TCP_RECEIVE_TIMEOUT = 1000;

        /// <summary>
        /// Size limit of 255, shared by every user of MAX_BUF.
        /// </summary>
        public const int MAX_BUF = 255;

        /// <summary>
        /// Upper end of an inclusive port range whose lower end is MIN_PORT: 65529 - 65520 + 1
        /// gives ten ports. The exit code comment for EXITCODE_ERRORFREEPORTNOTFOUND names this
        /// same 65520 to 65529 span, so changing these bounds makes that comment stale.
        /// </summary>
        public const int MAX_PORT = 65529;
        /// <summary>
        /// Lower end of the inclusive range; it must stay at or below MAX_PORT or the range is
        /// empty.
        /// </summary>
        public const int MIN_PORT = 65520;

        // テストパケットのポート
        public const int TEST_PACKET_REMOTE_PORT = 65530;
        /// <summary>
        /// Equal to TEST_PACKET_REMOTE_PORT, one above MAX_PORT, so the test packet port lies
        /// outside the 65520 to 65529 range.
        /// </summary>
        public const int TEST_PACKET_LOCAL_PORT = 65530;

        /// <summary>
        /// 3478 is the standard STUN port.
        /// </summary>
        public const int STUN_SEND_PORT_X = 3478;
        /// <summary>
        /// One above STUN_SEND_PORT_X, giving a second STUN port next to the standard one.
        /// </summary>
        public const int STUN_SEND_PORT_Y = 3479;


        // 公開側が使うポート
        /// <summary>ポートフォワード、及び公開側が使うポート名</summary>
        public const string PORT_STRING = "MyCloud";

        /// <summary>仮想Wi-Fiアダプタ名</summary>
        public const string MS_VIRTUAL_WIFI = "Microsoft Hosted Network Virtual Adapter";

        /// <summary>
        /// Fixed byte count of a STUN binding response, kept as one size rather than being read
        /// from the message.
        /// </summary>
        public const int STUN_BINDING_RESPONSE_LENGTH = 68;

        /// <summary>
        /// 102 bytes matches the Wake-on-LAN magic packet layout: 6 bytes of 0xFF followed by the
        /// 6-byte MAC address repeated 16 times, 6 + 16 × 6 = 102.
        /// </summary>
        public const int MAGIC_PACKET_LENGTH = 102;


        /// <summary>有線</summary>
        public const String NETWORK_TYPE_WIRED = "WIRED";

        /// <summary>無線</summary>
        public const String NETWORK_TYPE_WIRELESS = "WIRELESS";

        /// <summary>両方OFF</summary>
        public const String NETWORK_TYPE_INVALID = "INVALID";

        /// <summary>テストパケット受信用</summary>
        public const String TESTPACKET_REMOTE_HOST = "relay.service.example";

        /// <summary>STUN</summary>
        public const String STUN_REMOTE_HOST_1 = "relay.service.example";

        // 外部ツール名
        public const string UPNP_FILE_NAME = "PELVARIX\\SetPortForward.exe";
        /// <summary>
        /// Helper tool paths are relative and sit under the PELVARIX folder; the doubled backslash
        /// is the C# escape for one Windows path separator. This entry names PELVARIXCheckTool, the
        /// tool whose return values the NAT type codes below must match.
        /// </summary>
        public const string CATCHG_FILE_NAME = "PELVARIX\\PELVARIXCheckTool.exe";
        /// <summary>
        /// Kept separate from CATCHG_FILE_NAME, with its own executable in the same PELVARIX
        /// folder.
        /// </summary>
        public const string CATCHECK_FILE_NAME = "PELVARIX\\getNetworkCategory.exe";
        /// <summary>
        /// Another helper executable in the PELVARIX folder, named as it stands.
        /// </summary>
        public const string CHECK_FILE_NAME = "PELVARIX\\DalraLix.exe";

        // 設定ファイル名
        public const string INFO_FILE_NAME = "PELVARIXSetting.txt";
        /// <summary>
        /// Bare file names with no folder, unlike the tool paths above, so they resolve wherever
        /// the code that opens them places them.
        /// </summary>
        public const string LOG_FILE_NAME = "SYSANOCheckLog.txt";
        /// <summary>
        /// Same bare-name form as INFO_FILE_NAME and LOG_FILE_NAME.
        /// </summary>
        public const string WANIP_FILE_NAME = "WANIP.txt";

        // 外部ツール(PELVARIXCheckTool)のreturn値
        // AICH_UNDEFINED           未定義のNATタイプを返却した場合
        public const Int32 NAT_TYPE_UNDEFINED = 0;

        // AICH_NOTHING             裏にグローバルネットワークがあり、ポートコントロール機能チェックNAT特性不明、ポートフォワード可能
        public const Int32 NAT_TYPE_NOTHING = 1;

        // AICH_FULL                裏にプライベートネットワーク、ポートフォワード可能
        public const Int32 NAT_TYPE_FULL = 2;

        // AICH_LIMITATION          裏にプライベートネットワーク、ポートフォワード可能
        public const Int32 NAT_TYPE_LIMITATION = 3;

        // AICH_PORT_LIMITATION     裏にプライベートネットワーク、ポートフォワード可能
        public const Int32 NAT_TYPE_PORT_LIMITATION = 4;

        // AICH_SYMMETRIC_HOME      在宅で確実に接続できるが、ポートフォワードは不可能
        public const Int32 NAT_TYPE_SYMMETRIC_HOME = 5;

        // AICH_SYMMETRIC_INTERNET  在宅で不確実な接続が可能、外出先で確実に接続できる
        // QUICはUDPで動作するため、NAT環境下でSYMMETRICは全て事前測定ツール&鍵公開可否属性はNG
        public const Int32 NAT_TYPE_SYMMETRIC_INTERNET = 6;

        // AICH_UDP_BLOCK           裏にグローバルネットワークがあり、ポートコントロール機能チェックNAT特性不明、ポートフォワード不可
        public const Int32 NAT_TYPE_UPD_BLOCK = 7;

        // AICH_UNKNOWN             判定不可、ポートフォワード可能
        public const Int32 NAT_TYPE_UNKNOWN = 8;

        // AICH_SYMMETRIC_UNKNOWN   在宅も外出先も不確実、ポートフォワード不可能
        public const Int32 NAT_TYPE_SYMMETRIC = 9;

        // 以降はTCP用
        public const Int32 TCP_NAT_TYPE_FULL = 10;

        // TCP_AICH_LIMITATION      裏にプライベートネットワーク、ポートフォワード可能
        public const Int32 TCP_NAT_TYPE_LIMITATION = 11;

        // TCP_AICH_PORT_LIMITATION     裏にプライベートネットワーク、ポートフォワード可能
        public const Int32 TCP_NAT_TYPE_PORT_LIMITATION = 12;

        // TCP_AICH_SYMMETRIC_HOME      在宅で確実に接続できるが、ポートフォワードは不可能
        public const Int32 TCP_NAT_TYPE_SYMMETRIC_HOME = 13;

        // TCP_AICH_SYMMETRIC_INTERNET  在宅で不確実な接続が可能、外出先で確実に接続できる
        // QUICはUDPで動作するため、NAT環境下でSYMMETRICは全て事前測定ツール&鍵公開可否属性はNG
        public const Int32 TCP_NAT_TYPE_SYMMETRIC_INTERNET = 14;

        // TCP_AICH_UDP_BLOCK           裏にグローバルネットワークがあり、ポートコントロール機能チェックNAT特性不明、ポートフォワード不可
        public const Int32 TCP_NAT_TYPE_UPD_BLOCK = 15;

        // TCP_AICH_UNKNOWN             判定不可、ポートフォワード可能
        public const Int32 TCP_NAT_TYPE_UNKNOWN = 16;

        // TCP_AICH_SYMMETRIC_UNKNOWN   在宅も外出先も不確実、ポートフォワード不可能
        public const Int32 TCP_NAT_TYPE_SYMMETRIC = 17;

        //終了コード
        //正常終了
        public const Int32 EXITCODE_SUCCESS = 0;
        //パラメータ解析エラー
        public const Int32 EXITCODE_ERRORPARSEARG = 1;
        //SYSANOCheckToolの複数起動
        public const Int32 EXITCODE_ERRORMULTICONNECTION = 2;
        //何かしらのエラー
        public const Int32 EXITCODE_ERRORCONNECTION = 3;
        //カテゴリ設定失敗
        public const Int32 EXITCODE_ERRORSETCAT = 4;
        //ポートフォワード設定失敗
        public const Int32 EXITCODE_ERRORPORTFWD = 5;
        //プロファイルチェック失敗([ARPダイナミックアップデートを無効にする]がDWORD:0x2)
        public const Int32 EXITCODE_ERRORPMARP = 6;
        //プロファイルチェック失敗([NetBIOSを介したTCP/IPを無効にする]がDWORD:0x1)
        public const Int32 EXITCODE_ERRORPMNS = 7;
        //プロファイルチェック失敗([Windowsファイアウォールのステートフル FTPを無効にする]がDWORD:0x1)
        public const Int32 EXITCODE_ERRORPMWOMP = 8;
        //不正なタイプのパラメータで起動(起動タイプ = STRING:WOLG)
        public const Int32 EXITCODE_ERRORINVALIDTYPE = 9;
        //不正なステートのパラメータで起動(接続情報テーブル未設定の状態でdisableを引数として起動)
        public const Int32 EXITCODE_ERRORINVALIDSTATE = 10;
        //前回からNATタイプが変わっている
        public const Int32 EXITCODE_ERRORCHECKDIFFER = 11;
        //設定ファイルが読み出せない
        public const Int32 EXITCODE_ERRORREADSETTING = 12;
        //カテゴリ設定済みでdisableを要求したがポートフォワードが無く変更する必要もなく終了した
        public const Int32 EXITCODE_ERRORNONEEDDISABLE = 13;
        // ポートフォワードの削除に失敗
        public const Int32 EXITCODE_ERRORPORTFWDREMOVE = 14;
        //ネットワークカテゴリ、プロファイルチェック失敗
        public const Int32 EXITCODE_ERRORCHECKCAT = 15;
        //ネットワークカテゴリ、プライベートのみに設定できない
        public const Int32 EXITCODE_ERRORCHECKCATNOTPRIVATE = 16;
        //ポートフォワード設定チェック失敗
        public const Int32 EXITCODE_ERRORPORTFWDCHECK = 17;
        //ネットワーク疎通チェック失敗(取得した内部IP宛に送信できない)
        public const Int32 EXITCODE_ERRORPORTFWDNOTASSIGN = 18;
        //ポートフォワードの設定事項not指定
        public const Int32 EXITCODE_ERRORPORTFWDDESC = 19;
        //ポートフォワードの設定事項not設定
        public const Int32 EXITCODE_ERRORPORTFWDCHECKNOSET = 20;
        //デバイスウェイクアップ設定disable失敗
        public const Int32 EXITCODE_ERRORDEVICEWAKEDISABLE = 21;
        //デバイスウェイクアップ設定情報取得失敗
        public const Int32 EXITCODE_ERRORDEVICEWAKEGETINFO = 22;
        //デバイスウェイクアップ設定情報設定enable失敗
        public const Int32 EXITCODE_ERRORDEVICEWAKESETINFO = 23;
        //盗聴確認ツールで1次盗聴(多段NAT)を検出
        public const Int32 EXITCODE_ERRORMULTISTAGENAT = 24;
        //テストパケット送信失敗
        public const Int32 EXITCODE_ERRORSENDTESTPACKET = 25;
        //UPnP機能が無効になっている
        public const Int32 EXITCODE_ERRORUPNPENABLE = 26;
        //ファイアウォールがUDP:65522で送信している外部サーバの宛先を廃棄している
        public const Int32 EXITCODE_ERRORFIREWALLUPDBLOCKCHECK = 27;
        //接続状態チェック失敗
        public const Int32 EXITCODE_ERRORNETWORKCONNECTIONCHECK = 28;
        //システム全体で65520～65529のポートが全て使用中
        public const Int32 EXITCODE_ERRORFREEPORTNOTFOUND = 29;
        //UPnP設定復旧に失敗
        public const Int32 EXITCODE_ERRORUPNPROLEBACK = 30;
        //グローバルIPが取得できない
        public const Int32 EXITCODE_ERRORGLOBALIPNOSET = 31;
        //ネットワークカテゴリ設定復旧に失敗
        public const Int32 EXITCODE_ERRORCATEGORYROLEBACK = 32;
        //UDPポート生成失敗
        public const Int32 EXITCODE_ERRORUDPSOCKETOPEN = 33;

        //内部エラー
        public const Int32 EXITCODE_INNERERROR = 99;

    }
}
