// STAND-IN: a UPnP router (InternetGatewayDevice), seen through the members of the Open.Nat and
// Rssdp libraries that SetPortForwardTNG calls. Neither library is served here and the router
// is a device, so this keeps the router's port-mapping table, external address and device
// description in the state file that the environment variable NWCHECK_ROUTER names (stubs/netenv.sh
// points it at out/stubs/router.state). Each run reads and writes that file, so a mapping added in
// one run is seen by later runs. No variable or no file: no router answers on the network.
// State file lines: "udn uuid:...", "external ADDRESS", "name FRIENDLYNAME",
// "mapping PROTOCOL PUBLICPORT PRIVATEIP PRIVATEPORT LIFETIME DESCRIPTION".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
    public enum Protocol { Tcp, Udp }

    public enum PortMapper { Pmp = 1, Upnp = 2 }

    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException() : base("No NAT device found") { }
    }

    public class Mapping
    {
        public Protocol Protocol { get; private set; }
        public IPAddress PublicIP { get; internal set; }
        public int PublicPort { get; private set; }
        public IPAddress PrivateIP { get; private set; }
        public int PrivatePort { get; private set; }
        public int Lifetime { get; private set; }
        public DateTime Expiration { get; private set; }
        public string Description { get; private set; }

        public Mapping(Protocol protocol, IPAddress privateIP, int privatePort, int publicPort, int lifetime, string description)
        {
            Protocol = protocol;
            PrivateIP = privateIP;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Lifetime = lifetime;
            Expiration = lifetime == 0 ? DateTime.MaxValue : DateTime.Now.AddSeconds(lifetime);
            Description = description;
        }

        public Mapping(Protocol protocol, int privatePort, int publicPort)
            : this(protocol, IPAddress.None, privatePort, publicPort, 0, "")
        {
        }
    }

    public class NatDiscoverer
    {
        /// <summary>ルーターがなければ、タイムアウトまで探して NatDeviceNotFoundException</summary>
        public async Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            if (RouterState.Load() != null) {
                return new NatDevice();
            }
            try {
                await Task.Delay(Timeout.Infinite, cancellationTokenSource.Token);
            } catch (TaskCanceledException) {
            }
            throw new NatDeviceNotFoundException();
        }
    }

    public class NatDevice
    {
        public Task CreatePortMapAsync(Mapping mapping)
        {
            // The mapping is stored with the PrivateIP it carries. A mapping made with the
            // three-argument constructor is therefore kept and listed as IPAddress.None.
            // Open.Nat's device replaces IPAddress.None with the host's local address before
            // sending the request.
            return Answer.Of(() => RouterState.Change(s => {
                s.Mappings.RemoveAll(Entry(mapping.Protocol, mapping.PublicPort));
                s.Mappings.Add(mapping);
            }));
        }

        /// <summary>ない対応を消そうとするとルーターはエラー (NoSuchEntryInArray) を返す</summary>
        public Task DeletePortMapAsync(Mapping mapping)
        {
            return Answer.Of(() => RouterState.Change(s => {
                if (s.Mappings.RemoveAll(Entry(mapping.Protocol, mapping.PublicPort)) == 0) {
                    throw new InvalidOperationException("UPnP error 714: NoSuchEntryInArray");
                }
            }));
        }

        public Task<IPAddress> GetExternalIPAsync()
        {
            return Answer.Of(() => RouterState.Load().External);
        }

        /// <summary>その公開ポートの対応、なければ null</summary>
        public Task<Mapping> GetSpecificMappingAsync(Protocol protocol, int port)
        {
            return Answer.Of(() => RouterState.Load().Mappings.Find(Entry(protocol, port)));
        }

        /// <summary>ルーターの対応表はプロトコルと公開ポートで 1 件</summary>
        private static Predicate<Mapping> Entry(Protocol protocol, int publicPort)
        {
            return m => m.Protocol == protocol && m.PublicPort == publicPort;
        }

        public Task<IEnumerable<Mapping>> GetAllMappingsAsync()
        {
            return Answer.Of(() => (IEnumerable<Mapping>)RouterState.Load().Mappings);
        }

        public override string ToString()
        {
            RouterState s = RouterState.Load();
            return string.Format("{0} ({1}), external {2}, {3} mappings", s.Name, s.Udn, s.External, s.Mappings.Count);
        }
    }

    /// <summary>
    /// ルーターの答えを、その場で済ませた Task として返す (スレッドプールを使わない: Mono 6.8 では
    /// 終了間際に動き出したワーカーがプロセス終了を 40 秒ほど止めることがある)。
    /// </summary>
    internal static class Answer
    {
        public static Task<T> Of<T>(Func<T> answer)
        {
            var result = new TaskCompletionSource<T>();
            try {
                result.SetResult(answer());
            } catch (Exception e) {
                result.SetException(e);
            }
            return result.Task;
        }

        public static Task Of(Action answer)
        {
            return Of<object>(() => { answer(); return null; });
        }
    }

    /// <summary>ルーターの状態ファイルの読み書き</summary>
    internal class RouterState
    {
        public string Udn = "";
        public string Name = "";
        public IPAddress External = IPAddress.None;
        public List<Mapping> Mappings = new List<Mapping>();

        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("NWCHECK_ROUTER"); }
        }

        public static RouterState Load()
        {
            string path = FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return null;
            }
            var s = new RouterState();
            foreach (string line in File.ReadAllLines(path)) {
                string[] f = line.Split(new[] { ' ' }, 7);
                switch (f[0]) {
                    case "udn": s.Udn = f[1]; break;
                    case "name": s.Name = line.Substring(5); break;
                    case "external": s.External = IPAddress.Parse(f[1]); break;
                    case "mapping":
                        var m = new Mapping((Protocol)Enum.Parse(typeof(Protocol), f[1]), IPAddress.Parse(f[3]),
                                            int.Parse(f[4]), int.Parse(f[2]), int.Parse(f[5]), f.Length > 6 ? f[6] : "");
                        m.PublicIP = s.External;
                        s.Mappings.Add(m);
                        break;
                }
            }
            return s;
        }

        public static void Change(Action<RouterState> change)
        {
            RouterState s = Load();
            change(s);
            var lines = new List<string> { "udn " + s.Udn, "name " + s.Name, "external " + s.External };
            lines.AddRange(s.Mappings.Select(m => string.Join(" ", "mapping", m.Protocol, m.PublicPort, m.PrivateIP, m.PrivatePort, m.Lifetime, m.Description)));
            File.WriteAllLines(FilePath, lines);
        }
    }
}

namespace Rssdp
{
    using Open.Nat;

    public class SsdpDevice
    {
        public string FriendlyName { get; internal set; }
        public string Manufacturer { get; internal set; }
        public Uri ManufacturerUrl { get; internal set; }
        public string ModelName { get; internal set; }
        public string ModelDescription { get; internal set; }
        public string Udn { get; internal set; }
        public string Upc { get; internal set; }
    }

    public class DiscoveredSsdpDevice
    {
        public string Usn { get; internal set; }
        public Uri DescriptionLocation { get; internal set; }
        public string NotificationType { get; internal set; }

        /// <summary>
        /// The device information comes from the state file here, and DescriptionLocation is never
        /// fetched; Rssdp downloads and parses the description document from that URL.
        /// </summary>
        public Task<SsdpDevice> GetDeviceInfo()
        {
            return Answer.Of(() => {
                RouterState s = RouterState.Load();
                if (s == null) {
                    throw new WebException("The router does not answer");
                }
                return new SsdpDevice { FriendlyName = s.Name, Manufacturer = "stand-in", ManufacturerUrl = new Uri("http://router.invalid/"),
                                        ModelName = "InternetGatewayDevice", ModelDescription = "UPnP router stand-in", Udn = s.Udn, Upc = "" };
            });
        }
    }

    public class SsdpDeviceLocator
    {
        private readonly string localIp;

        public SsdpDeviceLocator(string localIp)
        {
            this.localIp = localIp;
        }

        /// <summary>
        /// 指定アドレスにバインドしたソケットから探す。このホストのアドレスでなければバインドが失敗する。
        /// ルーターがあれば、その機器が target ("upnp:rootdevice" か機器タイプ) として見つかる。
        /// </summary>
        public Task<IEnumerable<DiscoveredSsdpDevice>> SearchAsync(string target)
        {
            // The answer is returned at once, while Rssdp's SearchAsync waits out a search window
            // collecting responses. Only the two targets below find the router, so a search for
            // ssdp:all, which a UPnP root device answers, finds nothing here.
            return Answer.Of(() => {
                // このホストのアドレスでなければ、ここで SocketException
                new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), 0)).Close();
                var found = new List<DiscoveredSsdpDevice>();
                RouterState s = RouterState.Load();
                if (s != null && (target == "upnp:rootdevice" || target == "urn:schemas-upnp-org:device:InternetGatewayDevice:1")) {
                    found.Add(new DiscoveredSsdpDevice { Usn = s.Udn + "::" + target, NotificationType = target,
                                                         DescriptionLocation = new Uri("http://router.invalid/rootDesc.xml") });
                }
                return (IEnumerable<DiscoveredSsdpDevice>)found;
            });
        }
    }
}
