/*
 * Runs the network checks for one configured application and holds their settings and results in
 * public properties. Initialize turns the dynamic config's Applications entries into
 * TypeApplication records. SetNetworkCheckSchedule picks one record and sets the Enable flags, the
 * WOL ports and the MQTT host and port. Check then runs WOL Type B, the category change to
 * Private, UPnP, STUN, WOL Type A and MQTT in that order, and restores the category at the end.
 * The calls must come in the order Initialize, SetNetworkCheckSchedule, Check.
 * GetNumberOfCheckSteps tells a caller in advance how many times Check will invoke its step
 * callback.
 */
using com.pelvitia.mc.tool.core;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace com.pelvitia.mc.tool.ui
{
	/// <summary>
	/// 
	/// 全てのチェック処理の実態がある
	/// 
	/// 
	/// 
	/// </summary>
    public class NetworkCheck
    {
		/// <summary>
		/// 適用可能なアプリケーション
		/// </summary>
		private Dictionary<string, TypeApplication> apps;

       
        /// <summary>
        /// The three Enable flags are set only by SetNetworkCheckSchedule, and they decide which
        /// optional steps Check runs and GetNumberOfCheckSteps counts.
        /// </summary>
        public bool EnableSTUNCheck { get; set; }  // チェックすべきアプリかどうか
        public bool EnableWOLCheck { get; set; }  // チェックすべきアプリかどうか
        /// <summary>
        /// チェックすべきWOLポート番号
        /// </summary>
        public int[] WOLCheckTypeAPortList { get; set; }
        public bool EnableMQTTCheck { get; set; }  // チェックすべきアプリかどうか
        /// <summary>
        /// チェックすべきサーバーのアドレス
        /// </summary>
        public string MQTTCheckHost { get; set; }  // MQTTのチェックに利用するサーバーのアドレス
        /// <summary>
        /// チェックすべきサーバのポート番号
        /// </summary>
        public string MQTTCheckPort { get; set; }  // MQTTのチェックに利用するポート
        
        /// <summary>
        /// STUNの実行結果
        /// </summary>
        public NATType STUNCheckResult { get; set; }

        /// <summary>
        /// WOLの実行結果
        /// </summary>
        public bool WOLCheckTypeAResult { get; set; }  // WOLの実行結果
        /// <summary>
        /// WOLのエラー情報
        /// </summary>
        public List<DalraLix.Error<DalraLix.WOLCheckResult>> WOLCheckTypeAError { get; set; }  // WOLのエラー情報
        /// <summary>
        /// WOLの実行結果
        /// </summary>
        public bool WOLCheckTypeBResult { get; set; }
        /// <summary>
        /// WOLのエラー情報
        /// </summary>
        public List<DalraLix.Error<DalraLix.WOLCheckResult>> WOLCheckTypeBError { get; set; }  // WOLのエラー情報
        /// <summary>
        /// MQTTのチェック結果
        /// </summary>
        public bool MQTTCheckResult { get; set; }


        /// <summary>
        /// 初期化
        /// 
        /// チェックを実施するまえにコールしなければならない
        /// </summary>
        public void Initialize(dynamic config)
        {

            // Any failure while reading the config is logged and rethrown as
            // FatalSystemException(InternalError); this includes a missing member, a wrong type,
            // or a duplicate key rejected by Dictionary.Add. After a failure, apps may hold only
            // the entries read so far.
            try
            {
                // apps is rebuilt on every call, so calling Initialize again drops all earlier
                // entries.
                apps = new Dictionary<string, TypeApplication>();
                foreach (KeyValuePair<string, dynamic> app in config.Applications)
                {
                    TypeApplication wApplication = new TypeApplication();
                    // Each part is read only when the no-argument call on the entry returns true.
                    // Otherwise the field stays null, and SetNetworkCheckSchedule treats a null
                    // section as a check that is not wanted.
                    if (app.Value.Name())
                    {
                        wApplication.Name = app.Value.Name;
                    }
                    if (app.Value.CheckMQTT())
                    {
                        wApplication.CheckMQTT = new TypeApplication.TypeCheckMQTT();
                        wApplication.CheckMQTT.Description = app.Value.CheckMQTT.Description;
                        wApplication.CheckMQTT.Host = app.Value.CheckMQTT.Host;
                        wApplication.CheckMQTT.Port = app.Value.CheckMQTT.Port;
                    }
                    if (app.Value.CheckSTUN())
                    {
                        wApplication.CheckSTUN = new TypeApplication.TypeCheckSTUN();
                        wApplication.CheckSTUN.Description = app.Value.CheckSTUN.Description;
                    }
                    if (app.Value.CheckWOL())
                    {
                        wApplication.CheckWOL = new TypeApplication.TypeCheckWOL();
                        wApplication.CheckWOL.Description = app.Value.CheckWOL.Description;
                        // Ports is kept as given and later becomes WOLCheckTypeAPortList, the port
                        // list handed to CheckWOLTypeA.
                        wApplication.CheckWOL.Ports = app.Value.CheckWOL.Ports;
                    }

                    // Records are keyed by the config key, not by Name, so
                    // SetNetworkCheckSchedule's check_app must match that key.
                    apps.Add(app.Key, wApplication);
                }
            }
            catch (Exception e)
            {
                LogManager.Log("NetworkCheck.Initialize(): 初期化に失敗: " + e);
                throw new FatalSystemException(FatalSystemError.InternalError);
            }
        }

        /// <summary>
        /// 予定を設定する
        /// </summary>
        /// <param name="check_app"></param>
        public void SetNetworkCheckSchedule(string check_app)
        {
            // チェック項目を設定する
            var app = apps[check_app];

            // 適用可能項目を初期化する
            EnableWOLCheck = false;
            // The flags are cleared first so that a schedule set for an earlier application does
            // not carry over. The lookup above throws KeyNotFoundException for an unknown
            // check_app and fails if Initialize has not run.
            EnableSTUNCheck = false;
            EnableMQTTCheck = false;

            // WOL チェック項目を設定する
            if (app.CheckWOL != null)
            {
                EnableWOLCheck = true;
                // WOLCheckTypeAPortList, MQTTCheckHost and MQTTCheckPort are not cleared when a
                // section is absent, so they keep old values. Check reads them only when the
                // matching flag is true.
                WOLCheckTypeAPortList = app.CheckWOL.Ports;
            }

            // STUN チェック項目を設定する
            if (app.CheckSTUN != null)
            {
                EnableSTUNCheck = true;
            }

            // MQTT チェック項目を設定する
            if (app.CheckMQTT != null)
            {
                EnableMQTTCheck = true;
                MQTTCheckHost = app.CheckMQTT.Host;
                MQTTCheckPort = app.CheckMQTT.Port;
            }
        }

        /// <summary>
        /// 予定のチェック回数を取得する
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfCheckSteps()
        {
            // Must match the step() calls in Check one for one. Check calls step once for Type B,
            // once for the category change, once for UPnP and once for the restore, and runs STUN
            // also when only WOL is enabled; e.g. with all three checks enabled it calls step 7
            // times.
            int steps = 0;
            steps++;  // デバイス確認
            steps++;  // UPnP確認
            steps++;  // ConnectivityLevel確認
            steps++;  // ネットワークカテゴリ復元
            // This is the STUN step, which Check runs when either WOL or STUN is enabled.
            if (EnableWOLCheck || EnableSTUNCheck)
            {
                steps++;
            }
            if (EnableWOLCheck)
            {
                steps++;
            }
            if (EnableMQTTCheck)
            {
                steps++;
            }
            return steps;
        }


        /// <summary>
        /// チェック処理を実施
        /// </summary>
        public void Check(Action step)
        {
            Program.NetworkCategory last_networkcategory;

            // (B/T-003)WOL検査：PING
            CheckWOLTypeB(out bool _wolResult, out List<DalraLix.Error<DalraLix.WOLCheckResult>> _wolPINGErrorList);

            // Type B runs before the category change, so it sees the network category as it was.
            WOLCheckTypeBResult = _wolResult;
            WOLCheckTypeBError = _wolPINGErrorList;
            step();

            // Setup is outside the try, so if it throws, nothing is restored and no further step
            // is reported.
            SetupNetworkCategory(out last_networkcategory);
            step();

            try
            {
                CheckUPnP();
                step();
                // STUN also runs when only WOL is enabled, because its result is passed to
                // CheckWOLTypeA.
                if (EnableWOLCheck || EnableSTUNCheck)
                {
                    // (A/S/T/互-001)NATタイプ検査：STUN RFC5389
                    STUNCheckResult = CheckSTUN();
                    step();
                }

                if (EnableWOLCheck)
                {
                    // (A-003)WOL検査：Direct Magic Packet（3000/TCP,UDP）方式
                    bool _wolPingResult;
                    List<DalraLix.Error<DalraLix.WOLCheckResult>> _wolPINGErrorList1;
                    CheckWOLTypeA(WOLCheckTypeAPortList, STUNCheckResult, out _wolPingResult, out _wolPINGErrorList1);

                    WOLCheckTypeAResult = _wolPingResult;
                    WOLCheckTypeAError = _wolPINGErrorList1;
                    step();

                }
                if (EnableMQTTCheck)
                {
                    // Any result other than OK, including INVALID_CONFIGURATION, is recorded as
                    // false.
                    if (CheckMQTT(MQTTCheckHost, MQTTCheckPort) == MQTTResult.OK)
                    {
                        MQTTCheckResult = true;
                    }
                    else
                    {
                        MQTTCheckResult = false;
                    }
                    step();
                }
            }
            finally
            {
                // The finally restores the category and reports the last step even when a check
                // throws. In that case, the steps of the checks that did not run are never
                // reported.
                UnSetupNetworkCategory(last_networkcategory);
                step();
            }
        }

		/// <summary>
		/// 一時的にネットワーク カテゴリをプライベートにする
		/// </summary>
		/// <param name="last_networkcategory"></param>
		/// <returns></returns>
		/// <exception cref="FatalCheckException">此関数が失敗した場合、FatalCheckExceptionが発生する</exception>
		public static bool SetupNetworkCategory(out Program.NetworkCategory last_networkcategory)
        {
            // The out value is set before any throw and is the value UnSetupNetworkCategory needs
            // to undo the change.
            last_networkcategory = Program.GetNetworkCategory();
            if (last_networkcategory == Program.NetworkCategory.NoNetwork)
            {
                // ネットワークに接続されていない
                throw new FatalCheckException(FatalCheckError.NETWORK_CATEGORY_IS_NOT_PRIVATE);
            }

            // ネットワークが強制的にパブリックの時はプライベートに変更
            if (last_networkcategory != Program.NetworkCategory.Private)
            {
                // Any category other than Private and NoNetwork, such as Public, is switched to
                // Private. A failed switch throws the same error code as having no network.
                if (!Program.SetNetworkCategory(Program.NetworkCategory.Private))
                {
                    throw new FatalCheckException(FatalCheckError.NETWORK_CATEGORY_IS_NOT_PRIVATE);
                }
            }

            // Every path that does not throw returns true.
            return true;
        }


		/// <summary>
		/// ネットワークを元に戻す
		/// </summary>
		public static void UnSetupNetworkCategory(Program.NetworkCategory last_networkcategory)
        {
            // ネットワーク カテゴリがプライベートである場合は、戻す必要がない
            if (last_networkcategory == Program.NetworkCategory.Private)
            {
                // Setup changed nothing when the category was already Private, so there is nothing
                // to undo.
                return;
            }

            // ネットワーク カテゴリを元に戻す
            Program.SetNetworkCategory(last_networkcategory);
        }

        /// <summary>
        /// STUN接続を実施する
        /// </summary>
        /// <exception cref="FatalCheckException">此関数が失敗した場合、FatalCheckExceptionが発生する</exception>
        public static NATType CheckSTUN()
        {
            // The dictionary must hold the keys "AdapterError" and "NATType". A missing key throws
            // KeyNotFoundException from the indexer.
            Dictionary<string, string> wDic = Program.CheckNATType(); //項目１ネットワーク
            // Any AdapterError value other than these two falls through to the NAT type check.
            switch (wDic["AdapterError"])
            {
                case "MULTIPLE_ADAPTERS_FOUND":
                    // 項目１AdapterError多い
                    throw new FatalCheckException(FatalCheckError.MULTIPLE_ADAPTERS_FOUND);
                case "ADAPTER_NOT_FOUND":
                    // 項目１AdapterError出来なかった
                    throw new FatalCheckException(FatalCheckError.ADAPTER_NOT_FOUND);
            }
                

            // （Ａ-001同チェックを含む)
            switch (wDic["NATType"])
            {
                case "NOTHING":
                    // 項目②ポートフォワーディングなし
                    // （A-002チェックへ進む）
                    return NATType.NOTHING;
                case "FULL":
                    // 項目①全ドメイン到達（二重ＮＡＴ）
                    // （全クライアントからシグナリングサーバーから受信でき、接続する事ができる/２重ＮＡＴ環境未対応）
                    return NATType.FULL;
                case "LIMITATION":
                    // 項目② LIMITATION交換ドメインに到達
                    return NATType.LIMITATION;
                case "PORT_LIMITATION":
                    // 項目③PORT_LIMITATION 交換ポート限定
                    return NATType.PORT_LIMITATION;
                case "SYMMETRIC":
                    // 項目④SYMMETRIC 対象機器に都度、ポートを割り当て
                    return NATType.SYMMETRIC;
                case "UNKNOWN":
                    // 未知のネットワーク
                    return NATType.UNKNOWN;
            }

            // Reached only when the NATType string matches none of the cases above.
            throw new FatalCheckException(FatalCheckError.NONE);

        }

        /// <summary>
        /// WOLチェック（自宅NW / LAN内発パターン)
        /// ・（A-003）Direct Type Aパケット検査 
        ///   クライアントエージェント及び管理サーバから送出
        /// </summary>
        /// <param name="portforwardcheck_portlist">ポートフォワード・チェックポート一覧</param>
        /// <param name="nat_type"></param>
        /// <param name="result"></param>
        /// <param name="error"></param>
        public static void CheckWOLTypeA(int[] portforwardcheck_portlist, NATType nat_type, out bool result, out List<DalraLix.Error<DalraLix.WOLCheckResult>>error)
        {
            // WOL検査：Magic Packet（3000/UDP）方式
            result = Program.CheckWOL(portforwardcheck_portlist, out error);
            // The first method's result is final when it succeeds. Otherwise the second method
            // runs, and its result and error list replace the first ones.
            if (result)
            {
                return;
            }

            // WOL検査：Direct Magic Packet（3000/TCP）方式
            result = Program.CheckWOLDirect(portforwardcheck_portlist, out error);
        }

        /// <summary>
        /// WOLチェック（Type B 外発パターン)
        /// 　・（B/T/M-003）WOL検査：PING
        /// 　　管理サーバから送出
        /// </summary>
        /// <param name="result"></param>
        /// <param name="error"></param>
        public static void CheckWOLTypeB(out bool result, out List<DalraLix.Error<DalraLix.WOLCheckResult>>error)
        {
            // WOL検査：PING
            result = Program.CheckRealWoW(out error);
        }

		/// <summary>
		/// UPnPチェックを実行
		/// </summary>
		public static void CheckUPnP()
        {
            // Any exception from Program.CheckUPnP propagates to Check, whose finally still
            // restores the category.
            Program.CheckUPnP();
        }

        /// <summary>
        /// MQTT検査
        /// </summary>
        /// <returns></returns>
        public static MQTTResult CheckMQTT(string serverAddrString, string serverPortString)
        {
            // 接続先に指定できる情報は単数、複数いずれも可とする。
            // 接続先に指定できる情報は、アドレスとポート番号のみとする。

            // カンマで文字列は分解
            var _command_arr_addr = serverAddrString.Split(',');
            // Both strings are split on commas without trimming. A null string throws before any
            // connection is tried.
            var _command_arr_port = serverPortString.Split(',');

            if ((_command_arr_addr.Length == 0) || (_command_arr_port.Length == 0))
            {
                return MQTTResult.INVALID_CONFIGURATION;
            }

            // The loop runs over the longer list, so every address and every port is used at least
            // once.
            int max_length;
            if (_command_arr_addr.Length > _command_arr_port.Length)
            {
                max_length = _command_arr_addr.Length;
            }
            else
            {
                max_length = _command_arr_port.Length;
            }

            string _checkAddr = null;
            ushort _checkPort = 0;

            // Example: host "a,b" and port "1883" give max_length 2. Index 0 tries a:1883. At
            // index 1 the port list has run out, so 1883 is kept and b:1883 is tried.
            for (int index = 0; index < max_length; index++)
            {
                // When a list is shorter than the other, its last value stays in _checkAddr or
                // _checkPort for the later indexes.
                if (_command_arr_addr.Length > index)
                {
                    _checkAddr = _command_arr_addr[index];
                }

                if (_command_arr_port.Length > index)
                {

                    // TryParse rejects blanks, negatives and values over 65535. A failure, like a
                    // parsed 0, sets _checkPort to 0, which skips the connection attempt for this
                    // index.
                    if (!UInt16.TryParse(_command_arr_port[index], out ushort wTempPort))
                    {
                        // A bad port resets to 0 instead of keeping the previous one. For example,
                        // host "a" with port "x,1883" skips index 0 and tries a:1883 at index 1.
                        _checkPort = 0;
                    }
                    else
                    {
                        if (wTempPort > 0)
                        {
                            _checkPort = wTempPort;
                        }
                        else
                        {
                            _checkPort = 0;
                        }
                    }
                }


                // 接続先に指定できる情報は、アドレスとポート番号のみとする。
                if ((_checkPort != 0) && (CheckTCPConnection(_checkAddr, _checkPort)))
                {
                    // The first pair that connects ends the search.
                    return MQTTResult.OK;
                }
            }

            // Also returned when every port was 0 or invalid, because then no connection was
            // attempted.
            return MQTTResult.CONNECTION_ERROR;


        }

        /// <summary>
        /// v1.1.2.0
        /// 
        /// TCPの接続を確認する
        /// </summary>
        /// <param name="serverAddr"></param>
        /// <param name="serverPort"></param>
        /// <returns></returns>
        public static bool CheckTCPConnection(string serverAddr, ushort serverPort)
        {
            // A new checker is created for each call, so no connection state is shared between
            // attempts.
            TcpConnectionCheck  check =   new TcpConnectionCheck();

            if (check.checkConnect(serverAddr, serverPort))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Holds one application's configuration. A null CheckMQTT, CheckSTUN or CheckWOL means
        /// that check is not configured for the application.
        /// </summary>
        private class TypeApplication
        {
            public string Name;
            public TypeCheckMQTT CheckMQTT;
            public TypeCheckSTUN CheckSTUN;
            public TypeCheckWOL CheckWOL;

            public class TypeCheckMQTT
            {
                /// <summary>
                /// Description is copied from config but not read in this class.
                /// </summary>
                public string Description;
                public string Host;
                public string Port;
            }

            public class TypeCheckSTUN
            {
                public string Description;
            }

            public class TypeCheckWOL
            {
                public string Description;
                /// <summary>
                /// Ports is the list passed as portforwardcheck_portlist to Program.CheckWOL and
                /// Program.CheckWOLDirect.
                /// </summary>
                public int[] Ports;
            }
        }

    }
}
