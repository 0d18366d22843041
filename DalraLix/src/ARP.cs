/*
 * Resolves an IPv4 address string to its hardware address through the Windows SendARP call. It
 * returns the address as dash-separated hex, or null on null input, a malformed address or a
 * failed lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;

namespace DalraLix
{
    public class ARP
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int dstIp, int srcIp, byte[] mac, ref int macLen);
        public static string Request(string ipaddr)
        {
            if (ipaddr != null)
            {
                byte[] macinfo = new byte[6];
                int macSize = macinfo.Length;

                try
                {
                    // SendARP returns zero on success and fills macinfo. The source address 0 lets
                    // the system choose the interface.
                    if (SendARP((int)IPAddress.Parse(ipaddr).Address, 0, macinfo, ref macSize) != 0)
                    {
                        return null;
                    }
                }
                catch (FormatException) {
                    return null;
                }

                return BitConverter.ToString(macinfo);
            }
            return null;
        }
    }
}
