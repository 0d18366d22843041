/*
 * Declares the P/Invoke entry points of the native RealWoW library and the structures they take by
 * reference, so the native side receives pointers to sequentially laid-out copies.
 * createSOCKADDR_IN is the only managed logic: it builds the IPv4 address structure in network
 * byte order for RealWoWKAP's server and pc arguments. Each entry point returns the native int as
 * RealWoWReturnCode, so a value other than 0 or 1 arrives as an unnamed enum value.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DalraLix
{
    /// <summary>
    /// Realtek RealWoW ドライバライブラリ (RealWoW.dll / libRealWoW.so) の P/Invoke ラッパー。
    /// ポートとアドレスはネットワークバイトオーダーで渡す。
    /// </summary>
    public static class RealWoWAPI
    {
        /// <summary>
        /// The name has no extension, so at load time the runtime adds the platform's prefix and
        /// suffix itself.
        /// </summary>
        private const string DLL = "RealWoW";

        public enum RealWoWReturnCode : int
        {
            RealWoW_NO_ERROR = 0,
            RealWoW_FAIL = 1,
        }

        /// <summary>Winsock の sockaddr_in と同じ並び (16 バイト)</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SOCKADDR_IN
        {
            public short sin_family;
            public ushort sin_port;
            public uint sin_addr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] sin_zero;
        }

        /// <summary>ACK パケットの情報 (パターンは 64 バイト固定)</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RealWoWAckPktInfo
        {
            public byte ackLostCnt;
            /// <summary>
            /// Sequential layout aligns this ushort to 2, so one padding byte follows ackLostCnt:
            /// the offsets are 0, 2 and 4, and the struct is 68 bytes in all.
            /// </summary>
            public ushort patterntSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] pattern;
        }

        /// <summary>ウェイクパターンの情報 (パターンは 64 バイト固定)</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RealWoWWPInfo
        {
            public ushort patterntSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] pattern;
        }

        public static SOCKADDR_IN createSOCKADDR_IN(IPAddress address, ushort port)
        {
            SOCKADDR_IN sa = new SOCKADDR_IN();
            sa.sin_family = (short)AddressFamily.InterNetwork;
            // The cast through short keeps the bits, so ports above 32767 survive; on a
            // little-endian host, 3478 (0x0D96) is stored as 0x960D, whose bytes in memory are 0D
            // 96.
            sa.sin_port = (ushort)IPAddress.HostToNetworkOrder((short)port);
            sa.sin_addr = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            sa.sin_zero = new byte[8];
            return sa;
        }

        [DllImport(DLL)]
        public static extern RealWoWReturnCode RealWoWInit();

        [DllImport(DLL)]
        public static extern RealWoWReturnCode DisableRealWoWDbgLog();

        [DllImport(DLL)]
        public static extern RealWoWReturnCode RealWoWKAP(ref SOCKADDR_IN server, ref SOCKADDR_IN pc, byte aliveMode, byte keepAliveInterval, byte[] kapData, uint kapSize);

        [DllImport(DLL)]
        public static extern RealWoWReturnCode RealWoWAckPkt(ref RealWoWAckPktInfo info);

        [DllImport(DLL)]
        public static extern RealWoWReturnCode RealWoWWP(ref RealWoWWPInfo info);

        [DllImport(DLL)]
        public static extern RealWoWReturnCode RealWoWSetDHCPTimeout(uint seconds);

        [DllImport(DLL)]
        public static extern RealWoWReturnCode DisableRealWoW();
    }
}
