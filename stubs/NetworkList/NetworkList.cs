// STAND-IN: the Windows network list service, seen through the members of
// Microsoft.WindowsAPICodePack.Net that getNetworkCategoryTNG calls (the library is not served
// here and wraps a Windows service). The connected networks are this host's up, non-loopback
// adapters, one network each. Each network's category is kept in the state file that the
// environment variable NWCHECK_NETWORKS names (stubs/netenv.sh points it at out/stubs/networks.state),
// one "ADAPTER CATEGORY" line per network that was set, so a set in one run is what the next run
// gets; a network never set is Public, as Windows makes a new network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Microsoft.WindowsAPICodePack.Net
{
    public enum NetworkCategory { Public = 0, Private = 1, Authenticated = 2 }

    [Flags]
    public enum NetworkConnectivityLevels { Connected = 1, Disconnected = 2, All = 3 }

    public class Network
    {
        private readonly string adapter;

        internal Network(string adapter)
        {
            this.adapter = adapter;
        }

        public NetworkCategory Category
        {
            get
            {
                string value;
                return Load().TryGetValue(adapter, out value)
                    ? (NetworkCategory)Enum.Parse(typeof(NetworkCategory), value)
                    : NetworkCategory.Public;
            }
            set
            {
                Dictionary<string, string> state = Load();
                state[adapter] = value.ToString();
                File.WriteAllLines(StatePath, state.Select(p => p.Key + " " + p.Value));
            }
        }

        private static string StatePath
        {
            get { return Environment.GetEnvironmentVariable("NWCHECK_NETWORKS") ?? "networks.state"; }
        }

        private static Dictionary<string, string> Load()
        {
            if (!File.Exists(StatePath)) {
                return new Dictionary<string, string>();
            }
            return File.ReadAllLines(StatePath).Select(l => l.Split(' ')).Where(f => f.Length == 2)
                       .ToDictionary(f => f[0], f => f[1]);
        }
    }

    public class NetworkCollection : IEnumerable<Network>
    {
        private readonly List<Network> networks;

        internal NetworkCollection(IEnumerable<Network> networks)
        {
            this.networks = networks.ToList();
        }

        public IEnumerator<Network> GetEnumerator() { return networks.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class NetworkListManager
    {
        public static NetworkCollection GetNetworks(NetworkConnectivityLevels level)
        {
            return new NetworkCollection(NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(n => ((n.OperationalStatus == OperationalStatus.Up
                              ? NetworkConnectivityLevels.Connected : NetworkConnectivityLevels.Disconnected) & level) != 0)
                .Select(n => new Network(n.Name)));
        }
    }
}
