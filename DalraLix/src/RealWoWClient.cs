/*
 * Prepares a network adapter and its driver for wake-over-network use. It finds the adapter
 * through the registry and the live interface list, registers with a relay server over UDP to get
 * a key, builds keep-alive and wake packets, and hands them to the driver through RealWoWAPI.
 * enableWoL is the main path: it calls getRealtekNetworkAdapter (which relies on
 * getRealtekNetworkAdapterRegistry and getPCIPv4Adr), then registServer, then init and the driver
 * calls, and rolls back with disableWoL if a driver step fails. LocalIP, RemoteIP and Key are the
 * state shared between enableWoL, checkResetWoL (which reloads them from a text file) and
 * WriteResetFileRenriNia (which writes them out); createTime is kept between the last two. The
 * static init_flg means that once driver initialisation succeeds it is not repeated in the
 * process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace DalraLix {
    class RealWoWClient {
        public  const string RealWoWHostName = "wol-relay.example";
        public const ushort RealWoWHostPort = 9003;
        /// <summary>
        /// Local port placed in the PC-side socket address passed to RealWoWKAP; the server's port
        /// comes from Program.Setting instead.
        /// </summary>
        private const ushort RealWoWClientPort = 50003;

        /// <summary>
        /// registServer sends its request up to this many times and waits RealWoWRcvTimeout
        /// milliseconds after each send, so a silent server costs about 3 × 1000 ms = 3 seconds.
        /// </summary>
        private const int RealWoWSndCnt = 3;
        private const int RealWoWRcvTimeout = 1000;
        /// <summary>
        /// These three are set together only when enableWoL succeeds, or read back from the reset
        /// file by checkResetWoL, and WriteResetFileRenriNia writes them out.
        /// </summary>
        public string LocalIP { get; set; }
        public string RemoteIP { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Fixed text written into the MACADDR field by WriteInfoFileRenriNia in place of a
        /// hardware address.
        /// </summary>
        public const String MACADR_VALUE = "RealWOW";

        /// <summary>
        /// Stays null until getRealtekNetworkAdapter finishes a scan that found no match or threw.
        /// </summary>
        private RealWoWInfo mRealWoWInfo;
        /// <summary>
        /// Creation date carried from checkResetWoL to WriteResetFileRenriNia; null means none was
        /// loaded, which makes the writer stamp today's date.
        /// </summary>
        private string createTime;
        /// <summary>
        /// Static, so it is shared by every instance: after one successful RealWoWInit, later init
        /// calls skip the adapter check and the driver call and just return true.
        /// </summary>
        static bool init_flg = false;

        static void Log(string fmt, params object[] args) {
            Program.Log(fmt, args);
        }

        /// <summary>
        /// Returns true only once driver initialisation has succeeded in this process. The debug
        /// log is switched off on every call, before the flag check. Initialisation is tried only
        /// if CheckRealWoWNetworkAdapter passes, and a failing or throwing RealWoWInit leaves the
        /// flag false, so the next call tries again.
        /// </summary>
        public bool init() {
            try {
                RealWoWAPI.DisableRealWoWDbgLog();
                if (!init_flg) {
                    if (CheckRealWoWNetworkAdapter()) {
                        // Starts as FAIL, so an exception from RealWoWInit is handled the same way
                        // as a failed return code.
                        RealWoWAPI.RealWoWReturnCode ret = RealWoWAPI.RealWoWReturnCode.RealWoW_FAIL;
                        try {
                            ret = RealWoWAPI.RealWoWInit();
                            Log("RealWoWInit() = " + ret);
                        } catch (Exception ee) {
                            Log("RealWoWInit Exception = {0}: {1}", ee, ee.Message);
                        }
                        if (ret == RealWoWAPI.RealWoWReturnCode.RealWoW_NO_ERROR) {
                            init_flg = true;
                        }
                    } else {
                        Log("RealWoW Not isSupported");
                    }
                }
            } catch (Exception e) {
                Log("EnableRealWoWDbgLog Exception = {0}: {1}", e, e.Message);
                // An exception anywhere in this block, including from the debug-log call, clears
                // the flag even if an earlier call had set it.
                init_flg = false;
            }
            return init_flg;
        }

        /// <summary>
        /// Finds the live interface that belongs to the adapter chosen in the registry and that
        /// carries this PC's IPv4 address. Returns null when no registry adapter qualifies or the
        /// PC has no IPv4 address. Returns an object with isEnable false when no interface matches
        /// or the scan throws. Returns a filled object with isEnable true on a match.
        /// </summary>
        public RealWoWInfo getRealtekNetworkAdapter()
        {
            // A cached unmatched result (isEnable false) is scanned again, so an adapter that comes
            // up or gets its address later is found.
            if (mRealWoWInfo != null && mRealWoWInfo.isEnable)
            {
                return mRealWoWInfo;
            }

            System.Net.NetworkInformation.NetworkInterface[] networkInterfaces = null;
            RealWoWInfo rInfo = new RealWoWInfo();
            Dictionary<string, Object> rtNetworkAdapter = getRealtekNetworkAdapterRegistry();
            if (rtNetworkAdapter == null)
            {
                Log("No RealtekNetworkAdderpter");
                return null;
            }
            // The address searched for is the first IPv4 address DNS gives for the host name, so
            // an interface matches only if it owns that exact address; an exception from the
            // lookup is not caught here.
            IPAddress pcIp = getPCIPv4Adr();
            if (pcIp == null)
            {
                Log("No address");
                return null;
            }
            try
            {
                networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                if (networkInterfaces == null || networkInterfaces.Length < 1)
                {
                    Log("  No network interfaces found.");
                    // An empty interface list gives a not-enabled result that, unlike the
                    // unmatched case at the end, is not stored in mRealWoWInfo.
                    return rInfo;
                }

                Log("Found NICs n={0}", networkInterfaces.Length);
                foreach (System.Net.NetworkInformation.NetworkInterface nic in networkInterfaces)
                {
                    bool ipv4req = false;
                    string str = "";

                    Log("### NetworkInterface = {0} ###", nic.Description);
                    Log("{0,-20}: {1}", "ID", nic.Id);
                    // The registry entry's NetCfgInstanceId is compared with the interface Id;
                    // only interfaces with that Id are examined further.
                    if (!nic.Id.Equals(rtNetworkAdapter["NetCfgInstanceId"]))
                    {
                        Log("Diff NetCfgInstanceId");
                        continue;
                    }

                    // The IPv6 check only feeds the log line; only IPv4 support (ipv4req) decides
                    // whether addresses are searched.
                    if (nic.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4))
                    {
                        str = "IPv4";
                        ipv4req = true;
                    }
                    if (nic.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv6))
                    {
                        if (str.Length > 0)
                        {
                            str += " ";
                        }
                        str += "IPv6";
                    }
                    Log("{0,-20}: {1}", "IPv4/6", str);

                    Log("{0,-20}: {1}", "Status", nic.OperationalStatus);
                    // An interface that is not Up, or is a loopback or tunnel, is skipped even
                    // when its Id matched.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        continue;
                    }
                    Log("{0,-20}: {1}", "Type", nic.NetworkInterfaceType);
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) {
                        continue;
                    }

                    if (ipv4req) {
                        System.Net.NetworkInformation.IPInterfaceProperties ipprop = nic.GetIPProperties();
                        System.Net.NetworkInformation.IPv4InterfaceProperties ipv4prop = ipprop.GetIPv4Properties();
                        Log("{0,-20}: {1}", "DHCP", ipv4prop.IsDhcpEnabled);

                        // All unicast addresses are scanned, IPv6 ones included, but only the IPv4
                        // address pcIp can match; the first match returns at once.
                        foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in ipprop.UnicastAddresses) {
                            IPAddress ipa = ip.Address;
                            if (!IPAddress.IsLoopback(ipa)) {
                                Log("{0,-20}: {1}", "IPv4 IP", ipa);
                                if (ipa.Equals(pcIp)) {
                                    Log("{0,-20}: {1}", "Used", "true");
                                    rInfo.ipAdr = ipa;
                                    rInfo.nic = nic;
                                    // The lease lifetime is in seconds; -1 marks a static address,
                                    // and enableWoL passes only a positive value to the driver.
                                    if (ipv4prop.IsDhcpEnabled)
                                    {
                                        rInfo.DhcpLeaseLifetime = ip.DhcpLeaseLifetime;
                                    }
                                    else
                                    {
                                        rInfo.DhcpLeaseLifetime = -1;
                                    }
                                    Log("{0,-20}: {1}", "DhcpLeaseLifetime", rInfo.DhcpLeaseLifetime);
                                    rInfo.isEnable = true;

                                    return rInfo;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                Log("Exception {0}:{1}", ee, ee.Message);
            }
            // Only an unmatched (or exception) result is stored; as isEnable is false, later calls
            // scan again.
            mRealWoWInfo = rInfo;
            return rInfo;
        }

        /// <summary>
        /// Resolves the local host name through DNS and returns the first IPv4 address in the order
        /// DNS lists them, or null if there is none.
        /// </summary>
        public static IPAddress getPCIPv4Adr()
        {
            foreach (IPAddress ipaddress in System.Net.Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (ipaddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ipaddress;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the registry adapter entry whose RtHwCapability value is listed in
        /// Program.Setting.RealWoWCapabilities, preferring the largest value, and returns that
        /// entry's values as a name-to-value dictionary. Returns null if the class key is missing,
        /// no entry qualifies, or the outer scan throws. Example: allowed entries with capabilities
        /// 3 then 5 give the 5 entry, and a later 4 does not replace it.
        /// </summary>
        private Dictionary<string,Object> getRealtekNetworkAdapterRegistry()
        {
            Dictionary<string, Object> rtNetworkDict = null;
            int HwCap = -1;
            try
            {
                string name = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(name))
                {
                    if (regKey == null)
                    {
                        Log("Not found - {0}", name);
                        return null;
                    }

                    foreach (string regname in regKey.GetSubKeyNames())
                    {
                        Log("### NetworkAdderpterRegistry = {0} ###", regname);
                        // Properties is not an adapter entry and is skipped.
                        if (regname == "Properties") {
                            continue;
                        }
                        try
                        {
                            using (RegistryKey subregkey = regKey.OpenSubKey(regname))
                            {
                                //ネットワークアダプタ情報をKeyValue化
                                Dictionary<string, Object> dic = subregkey.GetValueNames().ToDictionary(k => k, k => subregkey.GetValue(k));
                                // Entries without the capability value are not candidates and are
                                // not logged.
                                if (!dic.ContainsKey("RtHwCapability"))
                                {
                                    continue;
                                }

                                foreach (KeyValuePair<string,Object> entry in dic)
                                {
                                    Log("  {0,-30} = {1}", entry.Key, entry.Value);
                                }
                                // The unboxing cast needs the value stored as a 32-bit integer;
                                // any other type throws, and the inner catch skips just this
                                // entry.
                                if (Program.Setting.RealWoWCapabilities.Contains((int)(dic["RtHwCapability"])))
                                {
                                    // HwCap >= 0 means an allowed entry was already found; this
                                    // branch only logs, and the comparison below decides which
                                    // entry is kept.
                                    if (HwCap >= 0)
                                    {
                                        Log("Find different Realtek NetworkAdderpter?");
                                    }
                                    // The strict less-than keeps the first of two entries with
                                    // equal capability.
                                    if (HwCap < (int)(dic["RtHwCapability"]))
                                    {
                                        //同一存在の場合は、値の大きい方を優先
                                        rtNetworkDict = dic;
                                        HwCap = (int)(dic["RtHwCapability"]);
                                    }
                                }
                                else
                                {
                                    Log("Old adapter - .\\{0}\\{1} = {2} : {3}", regname, "RtHwCapability", dic["RtHwCapability"], Program.Setting.RealWoWCapabilities);
                                }
                            }
                        }
                        catch (Exception ee)
                        {
                            Log("Exception {0}:{1}", ee, ee.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Exception {0}:{1}", e, e.Message);
            }
            return rtNetworkDict;
        }
        /*
         * 関数説明
         * realWoWモードに切り替え
         * 
         * 引数
         * adapter: ネットワークアダプター名
         *
         * 戻り値
         * 成功: true 失敗: false
         * 
         * （詳細）
         * AcpiPattern作成
         *   mppf-ID読み出し
         *   kap-ID作成
         *   
         * NetworkAdderpter特定
         *   Registryから情報取得
         * 
         * registServer()
         *   UDPでmppf-ID送信してregisterKeyをもらう
         *   
         * RealWoWAPI
         *    RealWOWドライバーの呼び出し
         */
        public bool enableWoL(string adapter) {
            // The device ID is required: if it is missing or empty, the call returns false before
            // any network or driver work.
            string id = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Pelvitia\MPPF\EntryDevice", "MppfPhysicalDeviceId", null);
            string localIP = "";
            string remoteIP = "";
            string regKey = "";

            if (id == null) {
                Log("No Registry mppf-ID");
                return false;
            }
            if (id.Length == 0) {
                Log("Empty mppf-ID");
                return false;
            }

            // rInfo is non-null here but may have isEnable false; the nic check below catches that
            // case, because nic stays null without a match.
            RealWoWInfo rInfo = getRealtekNetworkAdapter();
            if (rInfo == null) {
                Log("Empty RealWoWInfo");
                return false;
            }
            Log("RealWoWInfo DhcpLeaseLifetime={0}", rInfo.DhcpLeaseLifetime);

            if (rInfo.nic == null) {
                Log("Empty RealWoWInfo.Nic");
                return false;
            }
            // A null adapter accepts whichever interface was found; otherwise the name must equal
            // the interface Description exactly.
            if ((adapter != null) && (adapter != rInfo.nic.Description)) {
                Log("Diff Realtek driver {0} != {1}", adapter, rInfo.nic.Description);
                return false;
            }

            string srvname = Program.Setting.RealWoWHostName;
            ushort srvport = Program.Setting.RealWoWHostPort;
            // Registration and the driver below both use the configured host and port.
            regKey = registServer(srvname, srvport, id);
            if (regKey == null) {
                Log("No regKey");
                return false;
            }

            // Both packets are built before the driver is touched, so a build failure returns
            // false without needing disableWoL.
            PacketTLV kap = new PacketTLV();
            if (!kap.createKAP(id, regKey)) {
                Log("ERR Create KAP");
                return false;
            }

            PacketTLV wp = new PacketTLV();
            if (!wp.createWoL(id)) {
                Log("ERR Create WP");
                return false;
            }

            Log("Start set realWoW driver");
            try {
                // Its return value is ignored; only the return codes of the driver calls below
                // decide success.
                init();

                RealWoWAPI.RealWoWReturnCode result;
                // The configured name is resolved here separately from registServer, and only the
                // first address is given to the driver as the server end.
                IPHostEntry srvhost = Dns.GetHostEntry(srvname);
                remoteIP = srvhost.AddressList[0].ToString();
                Log("Server = {0}:{1}", remoteIP, srvport);

                RealWoWAPI.SOCKADDR_IN srv = RealWoWAPI.createSOCKADDR_IN(srvhost.AddressList[0], srvport);

                string pcname = System.Net.Dns.GetHostName();
                IPAddress myIPAdr = getPCIPv4Adr();
                if (myIPAdr == null)
                {
                    Log("NG PC: " + pcname);
                    throw new System.Exception();
                }
                // The PC end uses the same first-IPv4 rule as getRealtekNetworkAdapter, together
                // with the fixed client port.
                RealWoWAPI.SOCKADDR_IN pc = RealWoWAPI.createSOCKADDR_IN(myIPAdr, RealWoWClientPort);
                localIP = myIPAdr.ToString();

                byte alive_mode = 0;
                byte keepalive_interval = Program.Setting.RealWoWKAPInterval;
                uint kapsize = (uint)kap.UdpPacket.Length;
                byte[] kapdata = kap.UdpPacket;

                // Each driver call from here on must return NO_ERROR; otherwise the explicit throw
                // sends control to the catch.
                result = RealWoWAPI.RealWoWKAP (ref srv, ref pc, alive_mode, keepalive_interval, kapdata, kapsize);
                if (result != RealWoWAPI.RealWoWReturnCode.RealWoW_NO_ERROR) {
                    Log("NG RealWoWKAP: " + result);
                    throw new System.Exception();
                }

                // The ack pattern is passed as empty: size 0 with a zeroed 64-byte buffer.
                RealWoWAPI.RealWoWAckPktInfo ackpkt = new RealWoWAPI.RealWoWAckPktInfo();
                ackpkt.ackLostCnt = 0;
                ackpkt.patterntSize = 0;
                ackpkt.pattern = new byte[64];
                for (int i = 0; i < ackpkt.pattern.Length; i++) {
                    ackpkt.pattern[i] = 0;
                }
                result = RealWoWAPI.RealWoWAckPkt(ref ackpkt);
                if (result != RealWoWAPI.RealWoWReturnCode.RealWoW_NO_ERROR) {
                    Log("NG RealWoWAckPkt: " + result);
                    throw new System.Exception();
                }

                RealWoWAPI.RealWoWWPInfo patinfo=new RealWoWAPI.RealWoWWPInfo();
                patinfo.patterntSize = (ushort)wp.UdpPacket.Length;
                // The buffer is fixed at 64 bytes, so a wake packet longer than that throws during
                // the copy and ends in the catch below.
                patinfo.pattern = new byte[64];
                for (int i = 0; i < patinfo.patterntSize; i++) {
                    patinfo.pattern[i] = wp.UdpPacket[i];
                }
                result = RealWoWAPI.RealWoWWP(ref patinfo);
                if (result != RealWoWAPI.RealWoWReturnCode.RealWoW_NO_ERROR) {
                    Log("NG RealWoWWP: " + result);
                    throw new System.Exception();
                }

                // Only DHCP addresses with a positive lease get a timeout; static ones (-1) skip
                // this call.
                if (rInfo.DhcpLeaseLifetime > 0) {
                    uint sec = (uint)rInfo.DhcpLeaseLifetime;
                    Log("DHCP time={0}", sec);
                    result = RealWoWAPI.RealWoWSetDHCPTimeout(sec);
                    if (result != RealWoWAPI.RealWoWReturnCode.RealWoW_NO_ERROR)
                    {
                        Log("NG RealWoWSetDHCPTimeout: " + result);
                        throw new System.Exception();
                    }
                }
            } catch (System.Exception ee) {
                // Every failure after the packets are built lands here, including DNS errors and
                // the explicit throws above, and disableWoL tears the driver state down.
                Log("enableWoL() RealWoWAPI {0}:{1}", ee, ee.Message);
                disableWoL();
                return false;
            }

            // The public state changes only on success, so a failed call keeps the values from an
            // earlier success or from checkResetWoL.
            LocalIP = localIP;
            RemoteIP = remoteIP;
            Key = regKey;
            return true;
        }

        /// <summary>
        /// Called by enableWoL on failure; it does not clear init_flg, so a later init does not run
        /// RealWoWInit again.
        /// </summary>
        public void disableWoL() {
            RealWoWAPI.DisableRealWoW();
        }

        /// <summary>
        /// Reloads creation date, addresses and key from TeltaNix.txt in the working directory; the
        /// result is always RESET.
        /// </summary>
        public RESET_TYPE checkResetWoL() {
            // Cleared first so that, when the file is missing, no stale date reaches
            // WriteResetFileRenriNia.
            createTime = null;
            if (File.Exists("TeltaNix.txt")) {
                try {
                    using (StreamReader sr = new StreamReader("TeltaNix.txt")) {
                        // Values are read in this fixed order from one reader; only the date, the
                        // address pair and the key are kept, and the rest are only logged.
                        string createDate = Program.ReadINFO(sr, "CREATEDATE");
                        Log(createDate);
                        Log(Program.ReadINFO(sr, "STATE"));
                        Log(Program.ReadINFO(sr, "RESETDATE"));
                        Log(Program.ReadINFO(sr, "GW-UDN"));
                        Log(Program.ReadINFO(sr, "PORT-FORWARD-ID"));
                        string enableipaddr = Program.ReadINFO(sr, "REALWOW-ENABLE-IP");
                        Log(enableipaddr);
                        string regstkey = Program.ReadINFO(sr, "REALWOW-REGIST-KEY");
                        Log(regstkey);

                        createTime = createDate;

                        Regex reg = new Regex("([0-9.]+)=>([0-9.]+)");

                        Match m = reg.Match(enableipaddr);
                        if (m.Success)
                        {
                            LocalIP = m.Groups[1].Value;
                            Log("LocalIP = {0}", LocalIP);
                            RemoteIP = m.Groups[2].Value;
                            Log("RemoteIP = {0}", RemoteIP);
                        }
                        // Key is set whether or not the address pair matched.
                        Key = regstkey;
                    };
                } catch (Exception ee) {
                    // An exception stops the reading, so values after the failing step are not
                    // updated, but the result is still RESET.
                    Log("checkResetWoL Exception {0}:{1}", ee, ee.Message);
                }
            }
            return RESET_TYPE.RESET;
        }

        /// <summary>
        /// Sends a registration request for id to the named host and port and returns the key from
        /// the first RealWoWRegRes reply that carries a non-empty key. Returns null after
        /// RealWoWSndCnt tries, when the request cannot be built, or when socket setup throws.
        /// </summary>
        public string registServer(string ipAdr, ushort port, string id) {
            PacketTLV reg = new PacketTLV();
            if (!reg.createRegReq(id)) {
                Log("NG createRegReq");
                return null;
            }

            string regKey = null;
            try {
                Log("UdpClient {0}:{1}", ipAdr, port);

                // Constructing UdpClient with a host and port connects the socket, so Send needs
                // no address and replies are expected from that peer.
                using (UdpClient udp = new UdpClient(ipAdr, port)) {
                    udp.Client.ReceiveTimeout = RealWoWRcvTimeout;
                    byte[] senddata = reg.UdpPacket;
                    for (int i = 0; i < RealWoWSndCnt; i++) {
                        udp.Send(senddata, senddata.Length);
                        byte[] rcvdata = null;
                        try {
                            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                            // A receive timeout throws and is caught just below, which leaves
                            // rcvdata null, so the loop sends again.
                            rcvdata = udp.Receive(ref remoteEP);
                        } catch (Exception ee) {
                            Log("registServer Exception {0}:{1}", ee, ee.Message);
                        }

                        if (rcvdata != null) {
                            PacketTLV rcvtlv = new PacketTLV(rcvdata);
                            // A reply of another type also uses up a try: the loop resends rather
                            // than waiting longer.
                            if (rcvtlv.getType() == PKT_TYPE.RealWoWRegRes) {
                                //RECIEVE
                                regKey = rcvtlv.getStringRealWoWData(TLS_TYPE.KEY);
                                // An empty key counts as no answer and triggers another send; if
                                // it happens on the last try, null is returned.
                                if (regKey.Length == 0) {
                                    regKey = null;
                                    continue;
                                }
                                Log("Rcv RealWoWRegRes id={0} key={1}", rcvtlv.getStringRealWoWData(TLS_TYPE.ID), regKey);
                                break;
                            } else {
                                Log("Rcv Unkown UDP");
                            }
                        } else {
                            Log("UDP TO?");
                        }
                    }
                }
            } catch (Exception ee) {
                Log("UdpClient Exception {0}:{1}", ee, ee.Message);
            }

            return regKey;
        }

        public bool WriteInfoFileRenriNia(string adapter, string type) {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("STATE:{0}\r\n", 1);
            sb.AppendFormat("MACADDR:{0}\r\n", MACADR_VALUE);
            sb.AppendFormat("WANIP:{0}\r\n", "0.0.0.0");
            sb.AppendFormat("PORTNUM:{0}\r\n", "0");
            sb.AppendFormat("ADAPTER:{0}\r\n", adapter);
            sb.AppendFormat("TYPE:{0}", type);

            Program.WriteInfoFileAsLog(sb.ToString());

            return true;
        }

        /// <summary>
        /// Keeps the creation date loaded by checkResetWoL unless reset_status is CREATE or no date
        /// was loaded, in which case today's short date in the current culture is used. The status
        /// is written as its number (RESET as "1", CREATE as "-1"), along with the current date and
        /// time and the three public values. Always returns true.
        /// </summary>
        public bool WriteResetFileRenriNia(RESET_TYPE reset_status) {
            if (reset_status == RESET_TYPE.CREATE || createTime == null) {
                createTime = DateTime.Now.ToShortDateString();
            }
            Program.WriteResetFileAsTypeB(createTime, ((int)reset_status).ToString(), DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString(), LocalIP, RemoteIP, Key);
            return true;
        }

        /// <summary>
        /// Returns true when any subkey under the network protocol class key has a Description
        /// matching the driver-name regex, which is unanchored, so a substring counts. Returns
        /// false if the key is missing, nothing matches, or an exception occurs.
        /// </summary>
        public bool CheckRealWoWProtocolDriver() {
            try {
                string name = @"SYSTEM\CurrentControlSet\Control\Network\{4d36e975-e325-11ce-bfc1-08002be10318}";
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(name)) {
                    if (regKey == null) {
                        Log("Not found - {0}", name);
                        return false;
                    }
                    Regex realtek = new Regex("Realtek RealWoW Driver");
                    foreach (string subKeyName in regKey.GetSubKeyNames()) {
                        Log("### NetworkProtocolRegistry = {0} ###", subKeyName);
                        using (RegistryKey subKey = regKey.OpenSubKey(subKeyName)) {
                            // A subkey without Description gives null and is skipped.
                            string desc = (string)subKey.GetValue("Description");
                            if (desc != null && realtek.Match(desc).Success) {
                                Log("Found - {0} \\ {1}", name, subKeyName);
                                return true;
                            }
                        }
                    }
                }
            } catch (Exception ee) {
                Log("Exception {0}:{1}", ee, ee.Message);
            }
            return false;
        }

        /// <summary>
        /// True whenever getRealtekNetworkAdapter returns an object, even one with isEnable false;
        /// false only when no registry adapter qualifies or the PC has no IPv4 address.
        /// </summary>
        public bool CheckRealWoWNetworkAdapter() {
            if (getRealtekNetworkAdapter() == null) {
                Log("RealWoW Not Supported");
                return false;
            } else {
                return true;
            }
        }

        /// <summary>
        /// Result of the adapter lookup; isEnable is true only when a match has filled nic and
        /// ipAdr.
        /// </summary>
        public class RealWoWInfo
        {
            public bool isEnable = false;
            public IPAddress ipAdr = null;
            public long DhcpLeaseLifetime = -1;
            public System.Net.NetworkInformation.NetworkInterface nic = null;
        }

        /// <summary>
        /// WriteResetFileRenriNia writes these numeric values as the state; checkResetWoL always
        /// returns RESET.
        /// </summary>
        public enum RESET_TYPE {
            CREATE = -1,
            NO_CHANGE = 0,
            RESET = 1,
            NOT_SET = 2
        }
    };
}
