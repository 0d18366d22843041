/*
 * Runs the library's checks once against this host. It takes the host name's first IPv4 address
 * and the two lowest free UDP ports in MIN_PORT..MAX_PORT, and loads Message.xml. It then runs a
 * firewall check and a NAT check over UDP, then over TCP, and ends with a TCP connect to the MQTT
 * host. Print matches each result's NATType against the message settings' keys.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using com.pelvitia.mc.tool.common;
using com.pelvitia.mc.tool.core;
using com.pelvitia.mc.tool.network;

namespace com.pelvitia.mc.tool.example
{
    /// <summary>
    /// ライブラリの使用例。作業フォルダ (Message.xml のあるところ) で実行する。
    /// 使い方: LibraryExample.exe [MQTTホスト [ポート]]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // このホストのアドレス
            IPAddress self = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            // 使っていないローカルポートを MIN_PORT..MAX_PORT から 2 つ
            ConnectionManager ports = new ConnectionManager();
            // The range holds MAX-MIN+1 ports, so MAX_PORT is tried too. If fewer than two ports
            // are free, free[1] throws IndexOutOfRangeException; if the host has no IPv4 address,
            // First above throws InvalidOperationException.
            int[] free = Enumerable.Range(Const.MIN_PORT, Const.MAX_PORT - Const.MIN_PORT + 1).Where(ports.isAvailableUdpSocketPortNo).Take(2).ToArray();
            Console.WriteLine("NetworkIP: {0}, LocalPortA: {1}, LocalPortB: {2}", self, free[0], free[1]);
            MessageData messages = new FileManager().GetMessageXml();

            // CheckData holds intermediate results as well as input, so each protocol starts from
            // a fresh one.
            CheckData udp = new CheckData { NetworkIP = self.ToString() };
            NetworkConnection udpConnection = new NetworkConnection();
            Print("UDP firewall", udpConnection.NetworkConnectionFirewallCheck(udp, free[0]), messages);
            Print("UDP", udpConnection.NetworkConnectionCheck(udp, free[0], free[1]), messages);

            CheckData tcp = new CheckData { NetworkIP = self.ToString() };
            TcpNetworkConnection tcpConnection = new TcpNetworkConnection();
            Print("TCP firewall", tcpConnection.NetworkConnectionFirewallCheck(tcp, free[0]), messages);
            Print("TCP", tcpConnection.NetworkConnectionCheck(tcp, free[0], free[1]), messages);

            string mqttHost = args.Length > 0 ? args[0] : "mqtt.service.example";
            // ushort.Parse throws FormatException on non-numeric text and OverflowException above
            // 65535.
            ushort mqttPort = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)1883;
            Console.WriteLine("checkConnect({0}, {1}): {2}", mqttHost, mqttPort, new TcpConnectionCheck().checkConnect(mqttHost, mqttPort));
        }

        static void Print(string name, NetworkConnectionCheckResponse res, MessageData messages)
        {
            // m stays null when messages is null or no setting's Key equals the NATType; the line
            // then shows the placeholder.
            MessageSetting m = messages == null ? null : messages.MessageSettings.FirstOrDefault(s => s.Key == res.NATType);
            Console.WriteLine("{0}: NATType {1}, ResultCode {2}, {3}", name, res.NATType, res.ResultCode,
                              m == null ? "(no Message.xml entry)" : m.NATType + " " + m.MessageType + " " + m.Message);
        }
    }
}
