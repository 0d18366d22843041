/*
 * Adds, removes or checks a UPnP port mapping on a NAT router, or logs what can be discovered
 * about the router and other UPnP devices. Main takes the action from args[1], validates port,
 * protocol and address through ParseParam, then blocks on the matching async method and returns
 * its EXITCODE as the process exit code. Each action first finds the router through Open.Nat
 * discovery with a one-second timeout. Add and Check also run an Rssdp search from the given local
 * address to learn the router's UDN, then write the external address and that UDN to WANIP.txt and
 * GW_UDN.txt. Log output is written only when SetPortForward.log already exists in the working
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;

using Open.Nat;
using Rssdp;


namespace SetPortForwardTNG
{
    /// <summary>
    /// Everything is static; the only state shared between runs or methods is the files in the
    /// working directory.
    /// </summary>
    class Program
    {

        // 終了コード
        public enum EXITCODE : int {
            /// <summary>
            /// Main returns these values as the process exit code, and Usage also passes
            /// ERROR_PARAMETER to Environment.Exit; no member is defined for 1 or 2.
            /// </summary>
            SUCCESS = 0, // 正常終了
            // ERROR_* はエラー: 非0 であることが保証される.
            ERROR_UPNP = 3, // UPnP操作中に例外発生
            ERROR_CREATEFILE = 4, // 出力ファイルが作成できなかった
            // SetPortForwardTNG固有のエラー
            ERROR_PORTMAPPINGCOLLECTION_NULL = 5, // UPnP対応NATルータが見つからなかった
            ERROR_GETITEM = 6,  // 指定のStaticPortMappingが見つからなかった
            /// <summary>
            /// Check returns this when the mapping's private port or private IP differs, and it
            /// takes precedence over a description mismatch.
            /// </summary>
            ERROR_INTERNALCLIENTCHECK = 7, // 指定のStaticPortMappingはあったが、ポート番号かIPアドレスが異なっていた
            ERROR_DESCRIPTIONCHECK = 8, // 指定のStaticPortMappingはあったが、Descriptionが異なっていた
            ERROR_PARAMETER = 100, // 起動パラメータが正しくない
            ERROR_INTERNAL = 101, // 原因不明のエラー (プログラムのバグとかOSの不具合とか想定外の例外とか)
        }


        /// <summary>
        /// Main stays synchronous by calling Wait and Result on each action's task; any exception
        /// reaching the outer catch, including one from parsing or a task, yields ERROR_INTERNAL
        /// (101).
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than four arguments Usage ends the process with 100 before anything else
            // runs, so "info" still needs four arguments even though it reads nothing past
            // args[1].
            if (args.Length < 4) { Usage(); }

            try {
                int portnum;
                Protocol protocol;
                IPAddress ipaddr;

                // args[1] selects the action; args[0] is a placeholder that is never read.
                switch (args[1]) {
                    case "add":
                        // Parse 
                        //
                        //[exe] DUMMY add    PORTNUM PROTOCOL MYADDRESS DESCRIPTION  
                        //              <0>  <1>     <2>     <3>      <4>          <5>
                        //

                        // #2
                        if (args.Length < 6 || !ParseParam(out portnum, args[2], out protocol, args[3], out ipaddr, args[4])) { return Usage(); }

                        Task<EXITCODE> t1 = Add(protocol, portnum, ipaddr, args[5]); // #5
                        t1.Wait();
                        return (int)t1.Result;

                    case "remove":
                        //[exe] DUMMY remove PORTNUM PROTOCOL
                        //              <0>  <1>    <2>     <3>
                        //

                        // #2
                        if (args.Length < 4 || !ParseParam(out portnum, args[2], out protocol, args[3], out ipaddr, "0.0.0.0")) { return Usage(); }

                        Task<EXITCODE> t2 = Remove(protocol, portnum);
                        t2.Wait();
                        return (int)t2.Result;

                    // check uses the same six-argument layout as add.
                    case "check":
                        // #2
                        if (args.Length < 6 || !ParseParam(out portnum, args[2], out protocol, args[3], out ipaddr, args[4])) { return Usage(); }

                        Task<EXITCODE> t3 = Check(protocol, portnum, ipaddr, args[5]);
                        t3.Wait();
                        return (int)t3.Result;

                    // info needs no arguments beyond the four that Main's opening check requires.
                    case "info":
                        // info
                        Task<EXITCODE> t0 = Info();
                        t0.Wait();
                        return (int)t0.Result;
                    default:
                        // An unknown action logs the whole command line; Usage then exits the
                        // process with ERROR_PARAMETER.
                        Log("呼び出しエラー: {0} {1}\r\n", System.Environment.GetCommandLineArgs()[0], string.Join(" ", args));
                        return Usage();
                }

            } catch (Exception e) {
                Log("FATAL: Exception: {0}", e);
                return (int)EXITCODE.ERROR_INTERNAL;
            }
        }

        /// <summary>
        /// Prints usage and ends the process through Environment.Exit(100), so callers writing
        /// "return Usage()" never receive the value; the return exists only to satisfy the int
        /// signature.
        /// </summary>
        static int Usage()
        {
            Console.Write("usage: $ {0} DUMMY remove PORTNUM PROTOCOL\r\n           or\r\n         {0} DUMMY add    PORTNUM PROTOCOL MYADDRESS DESCRIPTION\r\n           or\r\n         {0} DUMMY check  PORTNUM PROTOCOL MYADDRESS DESCRIPTION\r\n", System.Environment.GetCommandLineArgs()[0]);
            Environment.Exit((int)EXITCODE.ERROR_PARAMETER);
            return (int)EXITCODE.ERROR_PARAMETER;
        }


        public static Boolean ParseParam(out int portnum, string portnum_text, out Protocol protocol, string protocol_text, out IPAddress ipaddr, string ipaddr_text) {
            // Out parameters must be assigned on every path, including the early false returns, so
            // placeholders are set first.
            protocol = Protocol.Udp; // DUMMY
            ipaddr = IPAddress.None; // DUMMY

            // Only a port number from 1 to 65535 is accepted.
            if (!int.TryParse(   portnum_text                , out portnum ) || portnum < 1 || portnum > 65535) { return false; }

            // ToLower makes the match case-insensitive, so "TCP", "tcp" and "Tcp" all select
            // Protocol.Tcp.
            if     ( protocol_text.ToLower() == "tcp") {
                protocol = Protocol.Tcp;
            } else if ( protocol_text.ToLower() == "udp") {
                protocol = Protocol.Udp;
            } else {
                return false;
            }

            // Any text that IPAddress.TryParse accepts passes here, IPv6 addresses included.
            if (!System.Net.IPAddress.TryParse( ipaddr_text, out ipaddr )) { return false; }

            return true;
        }


        /// <summary>
        /// Logging is opt-in: nothing is written unless SetPortForward.log already exists in the
        /// current directory, so creating an empty file turns it on. Each entry is a local
        /// timestamp, the formatted message and CRLF. Exceptions from AppendAllText or
        /// string.Format go back to the caller, where an IOException becomes ERROR_CREATEFILE.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            if (File.Exists("SetPortForward.log") == false ) {
                return;
            }

            File.AppendAllText("SetPortForward.log", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss ") + string.Format(format, args) + "\r\n");
            return;
        }



        /// <summary>
        /// Runs Open.Nat UPnP discovery with a token that cancels one second after creation and
        /// blocks until it ends. On success the router is returned through the out parameter; on
        /// AggregateException the out value is null and the result is false. Exceptions of any
        /// other type propagate to the caller.
        /// </summary>
        public static bool SetupNATRouterInstans(out NatDevice natrouter_instans1)
        {
            // SSDP discoveryに失敗する環境があるので、Task に渡すCancellationTokenSourceのコンストラクタにタイムアウト時間を渡す。
            // そうしないと、discovery完了せずにプログラムが終了しない。

            try {
                NatDiscoverer discoverer = new NatDiscoverer();
                CancellationTokenSource cts = new CancellationTokenSource(1000);
                Task<NatDevice> tnatrouter_instans1 = discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cts);
                // Wait wraps any failure from the discovery task, not-found and cancellation
                // included, in AggregateException, which is the only type caught here.
                tnatrouter_instans1.Wait();
                natrouter_instans1 = tnatrouter_instans1.Result;
                return true;
            } catch (AggregateException) {
                natrouter_instans1 = null;
                return false;
            }
        }


        /// <summary>
        /// Searches over SSDP for InternetGatewayDevice:1 and returns the first device found. The
        /// foreach only tests for a non-empty result, since its body returns on the first pass;
        /// with no results the out value is null and the result false. This search runs
        /// independently of the Open.Nat discovery, and exceptions are not caught here.
        /// </summary>
        public static bool SetupNATRouterInstans(System.Net.IPAddress src_ipaddr, out DiscoveredSsdpDevice natrouter_instans2)
        {
            // The locator is built from the address given as MYADDRESS, so the search is tied to
            // that local address rather than to every adapter.
            SsdpDeviceLocator locator = new SsdpDeviceLocator( src_ipaddr.ToString() );
            Task<IEnumerable<DiscoveredSsdpDevice>> tnatrouter_instans2 = locator.SearchAsync("urn:schemas-upnp-org:device:InternetGatewayDevice:1");
            tnatrouter_instans2.Wait();
            foreach (DiscoveredSsdpDevice n in tnatrouter_instans2.Result) {
                natrouter_instans2 = tnatrouter_instans2.Result.First();
                return true;
            }
            natrouter_instans2 = null;
            return false;
        }


        /// <summary>
        /// Sequence: find the router, log any existing mapping, create the mapping with lifetime 0
        /// (UPnP treats a zero lease as no expiry), log it again, read the external address, find
        /// the UDN over SSDP, and write both to files. The before and after lookups only log; their
        /// results do not change the flow.
        /// </summary>
        public static async Task<EXITCODE> Add(Protocol protocol, int portnum, IPAddress ipaddr, string description)
        {
            try {                
                Log("Add(protocol={0}, portnum={1}, ipaddr={2}, desc={3})================", protocol, portnum, ipaddr, description);

                // 周辺の機器を探索する
                NatDevice router;
                if (SetupNATRouterInstans(out router) == false) { // Task bの Wait() が正常終了できた == 発見した
                    Log("UPnP 対応 NATルータが見つかりません.");
                    return EXITCODE.ERROR_PORTMAPPINGCOLLECTION_NULL;
                }
                Log("UPnP 対応 NATルータを発見しました.");

                //
                // NATルータにより登録されている StaticPortMapping 情報
                //
                ExistsSpecificMapping(router, protocol, portnum);

                //
                // StaticPortMapping を追加する
                //
                await router.CreatePortMapAsync(new Mapping(protocol, ipaddr, portnum, portnum, 0, description));

                //
                // NATルータにより登録されている StaticPortMapping 情報
                //
                ExistsSpecificMapping(router, protocol, portnum);
    

                // NATルータの外側のIPアドレスを知る
                IPAddress myip = await router.GetExternalIPAsync();
                // The external address is read only after the mapping was created, so a failure
                // from here on returns an error code while the new mapping stays on the router.
                Log("NATルータの外側IPアドレスは {0} です.", myip);

                //
                // NATルータの内部同期用IP (本プログラムが起動時に指定するIP)
                //
                DiscoveredSsdpDevice router2;
                // This failure returns the same code 5 as the first discovery, so the exit code
                // does not show which search failed.
                if (SetupNATRouterInstans(ipaddr, out router2) == false) { // server.Wait() が正常終了できた == 発見した
                    Log("UPnP 対応 NATルータが見つかりません.");
                    return EXITCODE.ERROR_PORTMAPPINGCOLLECTION_NULL;
                }

                // NATルータのUSN / UUID を知る
                Regex reg = new Regex(@"^(uuid:[-0-9a-fA-F]+)");
                // The regex keeps only the leading "uuid:" plus hex digits and hyphens;
                // "uuid:ab12-cd34::urn:schemas-upnp-org:device:InternetGatewayDevice:1" gives
                // "uuid:ab12-cd34". If the USN does not start that way, Value is an empty string
                // and that is what gets written.
                string my_udn = reg.Match(router2.Usn.ToString()).Value;
                Log("NATルータのUSNは {0}, UDNは {1} です.", router2.Usn.ToString(), my_udn);
                

                // ファイル WANIP.txt, GW_UDN.txt に保存内容を出力する
                try {
                    // Each file is overwritten with no trailing newline; WANIP.txt is written
                    // first, so if the second write fails WANIP.txt has already been updated.
                    File.WriteAllText("WANIP.txt",  myip.ToString());
                    File.WriteAllText("GW_UDN.txt", my_udn);                    
                } catch (Exception) {
                    // Any exception from either write becomes ERROR_CREATEFILE here, before the
                    // outer handlers can see it.
                    Log("ファイル WANIP.txt, GW_UDN.txtの作成/書き込みに失敗しました.");
                    return EXITCODE.ERROR_CREATEFILE;
                }
                Log("StaticPortMapping の追加とファイル WANIP.txt, GW_UDN.txt の更新に成功しました.");

            } catch(IOException) {
                // IOException and UnauthorizedAccessException from elsewhere in the block, such as
                // Log's AppendAllText, also give ERROR_CREATEFILE.
                return EXITCODE.ERROR_CREATEFILE;
            } catch(UnauthorizedAccessException) {
                return EXITCODE.ERROR_CREATEFILE;
            } catch (AggregateException e) { // NatDevice.GetSpecificMappingAsync() でinnerexception があれば
                // An AggregateException comes from Wait calls in helpers that do not catch it,
                // such as the SSDP search; awaited calls throw their inner exception directly and
                // land in the general catch below.
                Log("UPnP操作中に例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            } catch (Exception e) {
                Log("UPnP操作中に不明な例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            }
            return EXITCODE.SUCCESS;

        }



        /// <summary>
        /// Changes no mapping. It returns 3 for a lookup exception, 6 when no mapping exists, 7 for
        /// a different private port or address, and 8 for a different description, checked in that
        /// order. Only on an exact match does it refresh WANIP.txt and GW_UDN.txt, in the same way
        /// Add does.
        /// </summary>
        public static async Task<EXITCODE> Check(Protocol protocol, int portnum, IPAddress ipaddr, string description)
        {
            try {                
                Log("Check(protocol={0}, portnum={1}, ipaddr={2}, desc={3})================", protocol, portnum, ipaddr, description);

                // 周辺の機器を探索する
                NatDevice natrouter;
                if (SetupNATRouterInstans(out natrouter) == false) { // Task bの Wait() が正常終了できた == 発見した
                    Log("UPnP 対応 NATルータが見つかりません.");
                    return EXITCODE.ERROR_PORTMAPPINGCOLLECTION_NULL;
                }
                Log("UPnP 対応 NATルータを発見しました.");
                Log("NATルータ情報: <<<{0}>>>", natrouter.ToString());
                Exception exception;
                bool    diff_addr, diff_desc;
                if ( !ExistsSpecificMappingDetail(natrouter, protocol, portnum, ipaddr.ToString(), description, out exception, out diff_addr, out diff_desc) ) {
                    // A false result means either no mapping or a failed lookup; only a non-null
                    // exception marks the failure case.
                    if (exception != null) {
                        Log("UPnP操作中に例外発生. exception={0}.", exception);
                        return EXITCODE.ERROR_UPNP;
                    }
                    Log("指定条件にマッチする StaticPortMapping が見つかりません.");
                    return EXITCODE.ERROR_GETITEM;
                }                
                if (diff_addr == true) {
                    Log("指定条件のうち、内部側アドレス・ポート番号の異なる StaticPortMapping を発見しました.");
                    return EXITCODE.ERROR_INTERNALCLIENTCHECK;
                }
                if (diff_desc == true) {
                    Log("指定条件のうち、Description の異なる StaticPortMapping を発見しました.");
                    return EXITCODE.ERROR_DESCRIPTIONCHECK;
                }

                Log("指定条件にマッチする StaticPortMapping を発見しました.");


                // NATルータの外側のIPアドレスを知る
                IPAddress myip = await natrouter.GetExternalIPAsync();
                Log("NATルータの外側IPアドレスは {0} です.", myip);   


                //
                // NATルータの内部同期用IP (本プログラムが起動時に指定するIP)
                //
                DiscoveredSsdpDevice natrouter2;
                // This runs only after the mapping check passed, so a code of 5 here means the
                // SSDP search from ipaddr found no gateway even though Open.Nat found one.
                if (SetupNATRouterInstans(ipaddr, out natrouter2) == false) { // Task bの Wait() が正常終了できた == 発見した
                    Log("UPnP 対応 NATルータが見つかりません.");
                    return EXITCODE.ERROR_PORTMAPPINGCOLLECTION_NULL;
                }

                // NATルータのUSN / UUID を知る
                Regex reg = new Regex(@"^(uuid:[-0-9a-fA-F]+)");
                string my_udn = reg.Match(natrouter2.Usn.ToString()).Value;
                Log("NATルータのUSNは {0}, UDNは {1} です.", natrouter2.Usn.ToString(), my_udn);
                

                // ファイル WANIP.txt, GW_UDN.txt に保存内容を出力する
                try {
                    // The files are written only after every check passed, so an older WANIP.txt
                    // or GW_UDN.txt is left untouched when Check fails.
                    File.WriteAllText("WANIP.txt",  myip.ToString());
                    File.WriteAllText("GW_UDN.txt", my_udn);                    
                } catch (Exception) {
                    Log("ファイル WANIP.txt, GW_UDN.txtの作成/書き込みに失敗しました.");
                    return EXITCODE.ERROR_CREATEFILE;
                }


            } catch(IOException) {
                return EXITCODE.ERROR_CREATEFILE;
            } catch(UnauthorizedAccessException) {
                return EXITCODE.ERROR_CREATEFILE;
            } catch (AggregateException e) { // NatDevice.GetSpecificMappingAsync() でinnerexception があれば
                Log("UPnP操作中に例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            } catch (Exception e) {
                Log("UPnP操作中に不明な例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            }
            return EXITCODE.SUCCESS;
        }




        /// <summary>
        /// Deletes by protocol and port only, using the same number as both public and private
        /// port. The lookups before and after only log, so a delete runs even when no mapping was
        /// found.
        /// </summary>
        public static async Task<EXITCODE> Remove(Protocol protocol, int portnum)
        {
            try {
                Log("Remove(protocol={0}, portnum={1})================", protocol, portnum);
                // 周辺の機器を探索する
                NatDevice router;
                if (SetupNATRouterInstans(out router) == false) { // Task bの Wait() が正常終了できた == 発見した
                    Log("UPnP 対応 NATルータが見つかりません.");
                    return EXITCODE.ERROR_PORTMAPPINGCOLLECTION_NULL;
                }
                Log("UPnP 対応 NATルータを発見しました.");

                //
                // NATルータにより登録されている StaticPortMapping 情報
                //
                ExistsSpecificMapping(router, protocol, portnum);

                //
                // StaticPortMapping を削除する
                //
                await router.DeletePortMapAsync(new Mapping(protocol, portnum, portnum));

                //
                // NATルータにより登録されている StaticPortMapping 情報
                //
                ExistsSpecificMapping(router, protocol, portnum);



                // This line runs only once DeletePortMapAsync has completed without throwing.
                Log("StaticPortMapping の削除に成功しました.");

            } catch(IOException) {
                // Remove writes no output files, so these codes can come only from Log's file
                // access.
                return EXITCODE.ERROR_CREATEFILE;
            } catch(UnauthorizedAccessException) {
                return EXITCODE.ERROR_CREATEFILE;
            } catch (AggregateException e) { // NatDevice.GetSpecificMappingAsync() でinnerexception があれば
                Log("UPnP操作中に例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            } catch (Exception e) {
                Log("UPnP操作中に不明な例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            }
            return EXITCODE.SUCCESS;
        }


        /// <summary>
        /// Logs diagnostics and almost always returns SUCCESS, even when nothing is found. If
        /// router discovery throws NatDeviceNotFoundException, the rest still runs; any other
        /// exception from the router step ends Info through the outer handlers.
        /// </summary>
        public static async Task<EXITCODE> Info()
        {
            try { 
                List<System.Net.IPAddress> ipaddrs   = new List<System.Net.IPAddress>();
                List<Rssdp.DiscoveredSsdpDevice> devices = new List<Rssdp.DiscoveredSsdpDevice>();

                Log("Info() START================");

                // NATルータ検索
                NatDiscoverer discoverer = new NatDiscoverer();
                // One-second token, as in the discovery helper, so a network that never answers
                // cannot hold discovery open.
                CancellationTokenSource cts = new CancellationTokenSource(1000);
                try {
                    NatDevice router = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cts);
                    IPAddress myip = await router.GetExternalIPAsync();
                    Log("UPnP 対応 NATルータを発見しました.");
                    Log("    NATルータ情報 : <<<{0}>>>", router.ToString());
                    Log("    外側IPアドレス: {0}", myip);
                    // A failure in Wait here raises AggregateException, which the inner catch does
                    // not handle, so Info returns ERROR_UPNP and skips the adapter scan.
                    Task<IEnumerable<Mapping>> a = router.GetAllMappingsAsync();
                    a.Wait();
                    foreach (Mapping p in a.Result) {
                        Log("    {1}:{2}/{0} -> {3}:{4}/{0} lifetime:{5}, expire:{6}, desc:{7}", p.Protocol, p.PublicIP, p.PublicPort, p.PrivateIP, p.PrivatePort, p.Lifetime, p.Expiration, p.Description);    
                    }
                } catch (NatDeviceNotFoundException) {
                    Log("UPnP 対応 NATルータが見つかりません.");
                }

                // 本プログラムを実行している環境で使用できるネットワークアダプタを探して
                // それが持つ IPアドレスを集める
                foreach (NetworkInterface devinfo in NetworkInterface.GetAllNetworkInterfaces()) {
                    // Only adapters whose OperationalStatus is Up contribute, and only their IPv4
                    // unicast addresses are kept.
                    if (devinfo.OperationalStatus == OperationalStatus.Up) {
                        foreach (UnicastIPAddressInformation ipv4 in devinfo.GetIPProperties().UnicastAddresses) {
                            if (ipv4.Address.AddressFamily == AddressFamily.InterNetwork) {
                                ipaddrs.Add(ipv4.Address);
                            }
                        }
                    }
                }

                // Each address gets its own locator, and a failure on one address is logged before
                // moving to the next. A device that answers on several addresses is added once per
                // address, so the list is not deduplicated.
                foreach (IPAddress a in ipaddrs) {            
                    Log("探索対象のIPアドレス: {0}", a.ToString());
                    try {
                        SsdpDeviceLocator locator = new SsdpDeviceLocator( a.ToString() );
                        foreach (DiscoveredSsdpDevice x in await locator.SearchAsync("upnp:rootdevice")) {
                            devices.Add(x);
                        }
                    } catch (Exception e) {
                        Log("SSDPの問い合わせに失敗しました: {0}", e);
                    }
                }

                foreach (DiscoveredSsdpDevice x in devices) {
                    Log("UPnP Device を発見しました.");
                    Log("    Usn             : {0}",  x.Usn);
                    Log("    Description     : {0}",  x.DescriptionLocation.ToString());
                    Log("    NotificationType: {0}",  x.NotificationType);
                    try {
                        // GetDeviceInfo fetches the device's description document; if it fails,
                        // the basic SSDP fields are already logged and the loop goes on.
                        SsdpDevice y = await x.GetDeviceInfo();
                        Log("    FriendlyName    : {0}",  y.FriendlyName);
                        Log("    Manufacturer    : {0}",  y.Manufacturer);
                        Log("    ManufacturerUrl : {0}",  y.ManufacturerUrl);
                        Log("    ModelName       : {0}",  y.ModelName);
                        Log("    ModelDescription: {0}",  y.ModelDescription);
                        Log("    Udn             : {0}",  y.Udn);
                        Log("    Upc             : {0}",  y.Upc);
                    } catch (Exception e) {
                        Log("詳細情報の取得に失敗しました: {0}", e);
                    }
                }
                Log("Info() END================");
            } catch (IOException) {
                return EXITCODE.ERROR_CREATEFILE;
            } catch (UnauthorizedAccessException) {
                return EXITCODE.ERROR_CREATEFILE;
            } catch (AggregateException e) {
                Log("UPnP操作中に例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            } catch (Exception e) {
                Log("UPnP操作中に不明な例外発生. exception={0}.", e);
                return EXITCODE.ERROR_UPNP;
            }

            return EXITCODE.SUCCESS;
        }



        /// <summary>
        /// Looks up the mapping for the protocol and port and returns true only when the lookup
        /// succeeds with a non-null mapping. A failed lookup is logged and returns false instead of
        /// throwing, so Add and Remove use it only to log before and after their changes.
        /// </summary>
        public static Boolean ExistsSpecificMapping(NatDevice router, Protocol protocol, int portnum)
        {            
            Log("  ExistsSpecificMapping: protocol={0}, portnum={1} が登録されているかどうか確認します.", protocol, portnum);
            Task<Mapping> t = router.GetSpecificMappingAsync(protocol, portnum);
            try {
                t.Wait();
                if (t.Result == null) {
                    Log("  ExistsSpecificMapping: false.");
                    return false;
                }
            } catch (AggregateException e) {
                Log("  ExistsSpecificMapping: false. exception={0}", e);
                return false;
            }
            Log("  ExistsSpecificMapping: true.");
            // The protocol ({0}) is printed on both sides of the arrow.
            Log("  {1}:{2}/{0} -> {3}:{4}/{0} lifetime={5}, expire={6}, desc={7}", t.Result.Protocol, t.Result.PublicIP, t.Result.PublicPort, t.Result.PrivateIP, t.Result.PrivatePort, t.Result.Lifetime, t.Result.Expiration, t.Result.Description);

            return true;
        }


        // ExistsSpecificMapping(NatDevice) を detail にしたもの
        public static Boolean ExistsSpecificMappingDetail(NatDevice router, Protocol protocol, int port, string ipaddr, string desc, 
                                                          out Exception exception,
                                                          out bool exists_different_addr, out bool exists_different_desc)
        {            
            // All three out values are set on every path. The result is true whenever any mapping
            // exists for protocol and port, even one that differs; the two flags then report the
            // differences, and Check decides what they mean.
            Log("  ExistsSpecificMappingDetail: protocol={0}, portnum={1}, desc={2} が登録されているかどうか確認します.", protocol, port, desc);
            Task<Mapping> t = router.GetSpecificMappingAsync(protocol, port);
            try {
                t.Wait();
                if (t.Result == null) {
                    Log("  ExistsSpecificMappingDetail: false.");
                    exception = null;
                    exists_different_addr = false;
                    exists_different_desc = false;
                    return false;
                }
            } catch (AggregateException e) {
                Log("  ExistsSpecificMappingDetail: false. exception={0}", e);
                exception = e;
                exists_different_addr = false;
                exists_different_desc = false;
                return false;
            }
            exception = null;
            Log("  ExistsSpecificMapping: true.");
            Log("  {1}:{2}/{0} -> {3}:{4}/{0} lifetime={5}, expire={6}, desc={7}", t.Result.Protocol, t.Result.PublicIP, t.Result.PublicPort, t.Result.PrivateIP, t.Result.PrivatePort, t.Result.Lifetime, t.Result.Expiration, t.Result.Description);

            // ポートが違う
            if (t.Result.PrivatePort != port) {
                exists_different_addr = true;
            } else if (t.Result.PrivateIP.ToString() != ipaddr) {
                // This is a string comparison; Check passes ipaddr.ToString(), so both sides use
                // IPAddress's text form.
                exists_different_addr = true;
            } else {
                exists_different_addr = false;
            }
            
            // Description が違う
            if (t.Result.Description != desc) {
                // The comparison is exact and case-sensitive, so "Web" against "web" sets this
                // flag.
                exists_different_desc = true;
            } else {
                exists_different_desc = false;
            }

            // Returns true even when one or both flags are set.
            return true;
        }



    }
}
