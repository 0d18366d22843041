/*
 * Runs Wake-on-LAN checks and RealWoW setup chosen by the command-line arguments, and reports the
 * outcome as an exit code. Main reads the setting, then dispatches to CheckPorts, CheckRealWoW,
 * EnableRealWoW or the disable call. The check paths add Error entries to one shared list instead
 * of throwing. Main saves that list under ERROR_STORE and turns it into exit code 0 or 1. FindNIC
 * must find exactly one usable adapter before any packet test runs, and its MAC and IPv4 address
 * feed the port forward and the packet test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace DalraLix
{
    /// <summary>
    /// WOL チェックツール。使い方:
    ///   DalraLix.exe /check PORT[,PORT...]           ポートフォワード + テストパケット + フォワード解除
    ///   DalraLix.exe /check /direct PORT[,PORT...]   テストパケットのみ
    ///   DalraLix.exe /check /realwow                 RealWoW ドライバ・アダプタ・パケット
    ///   DalraLix.exe /enable /realwow [ADAPTER]      RealWoW を設定 (情報ファイルとリセットファイルを書く)
    ///   DalraLix.exe /disable /realwow               RealWoW を解除
    /// チェックの結果は作業フォルダの WOLCheckError.xml。終了コード 0: エラーなし, 1: エラーあり
    /// (設定の失敗), 31: IO エラー, 32: 内部エラー, 100: 引数エラー。
    /// </summary>
    class Program
    {
        public delegate bool Logger(string format, params object[] args);
        /// <summary>
        /// Static and replaceable, so the test objects can be pointed at it through small lambdas.
        /// Callers here ignore the bool it returns.
        /// </summary>
        public static Logger Log { get; set; } = LogAsDefault;

        public static AppSetting Setting { get; set; }

        public const string SETTING_FILE = "DalraLix.xml";
        public const string INFO_FILE = "WOLInfo.txt";
        public const string RESET_FILE = "TeltaNix.txt";
        public const string ERROR_STORE = "WOLCheckError";
        public const string UPNP_PORTFORWARD_EXE = @"PELVARIX\SetPortForward.exe";
        public const string UPNP_PORTFORWARD_DESCRIPTION = "MyCloud";

        // 終了コード
        public const int EXIT_OK = 0;
        public const int EXIT_CHECK_FAILED = 1;
        public const int EXIT_IOERROR = 31;
        public const int EXIT_INTERNALERROR = 32;
        public const int EXIT_PARAMETER = 100;

        /// <summary>
        /// Logging is on only while DalraLix.log already exists, so creating an empty file enables
        /// it. With no args the format is written as it stands, so a message holding literal braces
        /// does not reach string.Format.
        /// </summary>
        public static bool LogAsDefault(string format, params object[] args)
        {
            // ログファイル DalraLix.log があるときだけ書く
            if (!File.Exists("DalraLix.log")) {
                return true;
            }
            File.AppendAllText("DalraLix.log", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + (args.Length == 0 ? format : string.Format(format, args)) + "\r\n");
            return true;
        }

        static int Main(string[] args)
        {
            Log("======== DalraLix {0}", string.Join(" ", args));
            List<Error<WOLCheckResult>> errors = new List<Error<WOLCheckResult>>();
            try {
                // Read before the arguments are checked, so a settings IO failure returns 31 even
                // when the arguments would have been rejected.
                Setting = ReadSetting();
                if ((args.Length == 2 || args.Length == 3) && args[0] == "/enable" && args[1] == "/realwow") {
                    // With exactly two arguments, null is passed as the adapter.
                    return EnableRealWoW(args.Length == 3 ? args[2] : null);
                } else if (args.Length == 2 && args[0] == "/disable" && args[1] == "/realwow") {
                    new RealWoWClient().disableWoL();
                    // Returns at once: like the enable path, it never writes the error store.
                    return EXIT_OK;
                } else if (args.Length == 2 && args[0] == "/check" && args[1] == "/realwow") {
                    CheckRealWoW(errors);
                } else if (args.Length == 3 && args[0] == "/check" && args[1] == "/direct") {
                    CheckPorts(args[2], false, errors);
                } else if (args.Length == 2 && args[0] == "/check" && !args[1].StartsWith("/")) {
                    CheckPorts(args[1], true, errors);
                } else {
                    Console.Write("usage: $ {0} /check PORT[,PORT...]\r\n         {0} /check /direct PORT[,PORT...]\r\n         {0} /check /realwow\r\n         {0} /enable /realwow [ADAPTER]\r\n         {0} /disable /realwow\r\n", Environment.GetCommandLineArgs()[0]);
                    return EXIT_PARAMETER;
                }
            } catch (BussinessLogicException e) {
                Log("BussinessLogicException: {0} at {1}", e.GetReason, e.GetLocation);
                // Only the IOERROR reason maps to 31; every other reason, and any other exception
                // below, gives 32. Errors collected so far are not stored on these paths.
                return e.GetReason == BussinessLogicException.Reason.IOERROR ? EXIT_IOERROR : EXIT_INTERNALERROR;
            } catch (Exception e) {
                Log("Exception: {0}", e);
                return EXIT_INTERNALERROR;
            }

            foreach (Error<WOLCheckResult> e in errors) {
                Log("Error: {0} {1}", e.ID, e.Args == null ? "" : string.Join(" ", e.Args));
            }
            // Also called when the list is empty, so a clean check still goes through the store. A
            // false result overrides the check outcome with 31.
            if (!ErrorStore<WOLCheckResult>.Store(ERROR_STORE, errors)) {
                Log("{0}.xml を保存できません", ERROR_STORE);
                return EXIT_IOERROR;
            }
            return errors.Count == 0 ? EXIT_OK : EXIT_CHECK_FAILED;
        }

        /// <summary>設定ファイルがあれば読み、なければ既定値</summary>
        static AppSetting ReadSetting()
        {
            AppSetting setting = new AppSetting();
            // The defaults from setDef apply only when the file is missing. An existing file is
            // deserialized as it is.
            if (!File.Exists(SETTING_FILE)) {
                setting.setDef();
                return setting;
            }
            try {
                using (FileStream fs = new FileStream(SETTING_FILE, FileMode.Open, FileAccess.Read)) {
                    return (AppSetting)new XmlSerializer(typeof(AppSetting)).Deserialize(fs);
                }
            } catch (IOException) {
                throw new BussinessLogicException(BussinessLogicException.Reason.IOERROR, BussinessLogicException.Location.INFOFILE_IO);
            }
        }

        /// <summary>ポート番号の一覧 "3000,3001" を読む。読めなければ null</summary>
        static ushort[] ParsePorts(string text)
        {
            List<ushort> ports = new List<ushort>();
            // One bad entry rejects the whole list. "3000,3001" gives [3000, 3001], while
            // "3000,,3001", "0" or "70000" give null. Duplicates are kept, so "3000,3000" tests
            // the port twice.
            foreach (string s in text.Split(',')) {
                ushort port;
                if (!ushort.TryParse(s, out port) || port == 0) {
                    return null;
                }
                ports.Add(port);
            }
            return ports.ToArray();
        }

        static void CheckPorts(string portsText, bool portForward, List<Error<WOLCheckResult>> errors)
        {
            // The adapter is looked up before the ports are parsed, so one run can record both an
            // adapter error and a port error.
            FoundNIC nic = FindNIC(errors);
            ushort[] ports = ParsePorts(portsText);
            if (ports == null) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.INVALID_PORT_PARAMETER, new[] { portsText }));
            }
            if (nic == null || ports == null) {
                return;
            }

            if (portForward) {
                try {
                    // A missing UPnP gateway is recorded but does not stop the loop, and
                    // forwarding is still attempted for each port.
                    if (!new UPnPControlPoint().getUpnpNw()) {
                        errors.Add(new Error<WOLCheckResult>(WOLCheckResult.UPNP_NOT_AVAILABLE));
                    }
                } catch (Exception e) {
                    Log("getUpnpNw: {0}", e.Message);
                    errors.Add(new Error<WOLCheckResult>(WOLCheckResult.UPNP_NOT_AVAILABLE));
                }
            }

            WOLConnectivityTest test = new WOLConnectivityTest();
            test.Log = (format, args) => Log(format, args);
            foreach (ushort port in ports) {
                if (portForward) {
                    // The exit code of the add is only logged, never checked. The forward maps the
                    // UDP port to the adapter's IPv4 address.
                    int r = ExecuteSetPortForward(string.Format("DUMMY add {0} UDP {1} {2}", port, nic.AdapterIPv4, UPNP_PORTFORWARD_DESCRIPTION));
                    Log("port forward {0}: {1}", port, r);
                }
                if (test.CheckWOLPacket(port, nic.AdapterMacAddressBytes) != WOLConnectivityTest.RET_CODE.SUCCESS) {
                    errors.Add(new Error<WOLCheckResult>(WOLCheckResult.WOL_PACKET_UNREACHABLE, new[] { port.ToString() }));
                }
                // Removal runs after every test, whatever its result. If the tool cannot be
                // started, the exception leaves the loop and Main returns 31 without storing
                // errors.
                if (portForward && ExecuteSetPortForward(string.Format("DUMMY remove {0} UDP", port)) != 0) {
                    errors.Add(new Error<WOLCheckResult>(WOLCheckResult.CANNOT_REMOVE_PORTFORWARD, new[] { port.ToString() }));
                }
            }
        }

        static void CheckRealWoW(List<Error<WOLCheckResult>> errors)
        {
            if (FindNIC(errors) == null) {
                return;
            }
            RealWoWClient client = new RealWoWClient();
            // The driver, adapter and packet checks run independently, so a single run can record
            // all three errors.
            if (!client.CheckRealWoWProtocolDriver()) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.NO_REALWOW_DRIVER));
            }
            if (!client.CheckRealWoWNetworkAdapter()) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.NO_REALWOW_ADAPTER));
            }
            WOLConnectivityTest test = new WOLConnectivityTest();
            test.Log = (format, args) => Log(format, args);
            if (test.CheckRealWoW() != WOLConnectivityTest.RET_CODE.SUCCESS) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.REALWOW_PACKET_UNREACHABLE));
            }
        }

        /// <summary>
        /// RealWoW を設定する: リセットファイルを読み、中継サーバーに登録してドライバに読み込ませ、
        /// 情報ファイルとリセットファイルを書く。
        /// </summary>
        static int EnableRealWoW(string adapter)
        {
            RealWoWClient client = new RealWoWClient();
            // The reset state is read before enableWoL, so the file written at the end carries the
            // state from before enabling.
            RealWoWClient.RESET_TYPE reset = client.checkResetWoL();
            if (!client.enableWoL(adapter)) {
                Log("enableWoL failed");
                return EXIT_CHECK_FAILED;
            }
            // The adapter description comes from the client's Realtek adapter lookup, not from the
            // adapter argument. "B" is passed as it stands.
            client.WriteInfoFileRenriNia(client.getRealtekNetworkAdapter().nic.Description, "B");
            client.WriteResetFileRenriNia(reset);
            return EXIT_OK;
        }

        /// <summary>
        /// 接続中 (Up) のアダプタ (ループバック・トンネルを除く) がちょうど 1 つで、有線か無線で
        /// IPv4 アドレスを持つとき、その情報を返す。そうでなければエラーを記録して null。
        /// </summary>
        static FoundNIC FindNIC(List<Error<WOLCheckResult>> errors)
        {
            // Only adapters that are up count, minus loopback and tunnel. An idle second adapter
            // is therefore ignored, and an active one fails the check.
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToArray();
            if (nics.Length == 0) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.ADAPTER_NOT_FOUND));
                return null;
            }
            if (nics.Length > 1) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.MULTIPLE_ADAPTERS_FOUND, nics.Select(n => n.Name).ToArray()));
                return null;
            }
            NetworkInterface ni = nics[0];
            // PPP is tested before the general type test, so a PPPoE link gets its own error
            // rather than INVALID_ADAPTER_TYPE.
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Ppp) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.PPPOE_FOUND, new[] { ni.Name }));
                return null;
            }
            if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.INVALID_ADAPTER_TYPE, new[] { ni.Name, ni.NetworkInterfaceType.ToString() }));
                return null;
            }
            IPInterfaceProperties props = ni.GetIPProperties();
            // The first IPv4 address is used when the adapter has several.
            UnicastIPAddressInformation ipv4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 == null) {
                errors.Add(new Error<WOLCheckResult>(WOLCheckResult.IPV4ADDR_NOT_FOUND, new[] { ni.Name }));
                return null;
            }
            // A missing IPv4 gateway is not an error; GatewayIPv4 is then null and is logged as
            // empty.
            GatewayIPAddressInformation gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);

            FoundNIC nic = new FoundNIC();
            nic.AdapterName = ni.Name;
            nic.AdapterDesc = ni.Description;
            nic.AdapterType = ni.NetworkInterfaceType.ToString();
            nic.AdapterMacAddressBytes = ni.GetPhysicalAddress().GetAddressBytes();
            // Gives hyphenated uppercase hex; for example, bytes 0x00 0x1A 0x2B become "00-1A-2B".
            nic.AdapterMacAddress = BitConverter.ToString(nic.AdapterMacAddressBytes);
            nic.AdapterID = ni.Id;
            nic.AdapterIPv4 = ipv4.Address.ToString();
            nic.GatewayIPv4 = gateway == null ? null : gateway.Address.ToString();
            Log("NIC: {0} ({1}) {2} {3} {4} gateway {5}", nic.AdapterName, nic.AdapterDesc, nic.AdapterType, nic.AdapterMacAddress, nic.AdapterIPv4, nic.GatewayIPv4);
            return nic;
        }

        /// <summary>SetPortForward.exe を実行して終了コードを返す。起動できなければ IO エラー</summary>
        static int ExecuteSetPortForward(string arg)
        {
            Log("{0} {1}", UPNP_PORTFORWARD_EXE, arg);
            try {
                using (Process process = new Process()) {
                    process.StartInfo.FileName = UPNP_PORTFORWARD_EXE;
                    process.StartInfo.Arguments = arg;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    // Waits with no timeout, so a child that hangs blocks the whole check.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            } catch (Exception e) {
                Log("{0}: {1}", UPNP_PORTFORWARD_EXE, e.Message);
                // Any launch failure, such as a missing executable, becomes an IO error, which
                // Main turns into exit code 31.
                throw new BussinessLogicException(BussinessLogicException.Reason.IOERROR, BussinessLogicException.Location.SETPORTFORWARD_EXE);
            }
        }

        /// <summary>
        /// リセットファイルから次の "ITEM:値" の行を読み、値を返す。項目がなければ空文字。
        /// 項目はファイルの並び順に読むこと。
        /// </summary>
        public static string ReadINFO(StreamReader sr, string item)
        {
            // Reads forward from the reader's current position and consumes every line it skips.
            // With CREATEDATE before STATE, asking for STATE first makes a later CREATEDATE
            // request return "". The appended colon stops "STATE" from matching "STATEX:"; for
            // "STATE:ON" it returns "ON".
            try {
                string line;
                while ((line = sr.ReadLine()) != null) {
                    if (line.StartsWith(item + ":")) {
                        return line.Substring(item.Length + 1);
                    }
                }
                return "";
            } catch (IOException) {
                throw new BussinessLogicException(BussinessLogicException.Reason.IOERROR, BussinessLogicException.Location.RESETFILE_IO);
            }
        }

        /// <summary>情報ファイルを書き、同じ内容をログにも残す</summary>
        public static void WriteInfoFileAsLog(string info)
        {
            // Logged before writing, so the content reaches the log even if the write fails.
            Log("{0}:\r\n{1}", INFO_FILE, info);
            try {
                // Overwrites any earlier file and adds a trailing CRLF.
                File.WriteAllText(INFO_FILE, info + "\r\n");
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                throw new BussinessLogicException(BussinessLogicException.Reason.IOERROR, BussinessLogicException.Location.INFOFILE_IO);
            }
        }

        /// <summary>リセットファイル (タイプ B: RealWoW。ポートフォワードの項目は空) を checkResetWoL の読む順に書く</summary>
        public static void WriteResetFileAsTypeB(string createDate, string state, string resetDate, string localIP, string remoteIP, string key)
        {
            string text = string.Format("CREATEDATE:{0}\r\nSTATE:{1}\r\nRESETDATE:{2}\r\nGW-UDN:\r\nPORT-FORWARD-ID:\r\nREALWOW-ENABLE-IP:{3}=>{4}\r\nREALWOW-REGIST-KEY:{5}\r\n",
                                        createDate, state, resetDate, localIP, remoteIP, key);
            Log("{0}:\r\n{1}", RESET_FILE, text);
            try {
                File.WriteAllText(RESET_FILE, text);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                throw new BussinessLogicException(BussinessLogicException.Reason.IOERROR, BussinessLogicException.Location.RESETFILE_IO);
            }
        }
    }
}
