/*
 * Enumerates the outcomes a WOL check can report: OK for success and one value for each failure
 * condition, with NONE as zero. Members after OK have no explicit value, so each takes the
 * previous value plus one.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Win32;
using System.Management;
using System.Windows.Forms;

namespace DalraLix
{
    /// <summary>
    /// WOLCheckToolのチェック処理結果を定義する列挙型。
    /// </summary>
    public enum WOLCheckResult : int
    {
        /// <summary>
        /// NONE is 0, which is also the default value of an unassigned WOLCheckResult.
        /// </summary>
        NONE = 0,
        OK = 1,
        /// <summary>
        /// Implicit numbering starts here, so INVALID_PORT_PARAMETER is 2 and NO_REALWOW_ADAPTER is
        /// 3. Inserting a member shifts every later value.
        /// </summary>
        INVALID_PORT_PARAMETER,
        NO_REALWOW_ADAPTER,
        NO_REALWOW_DRIVER,
        PPPOE_FOUND,
        IPV4ADDR_NOT_FOUND,
        MULTIPLE_ADAPTERS_FOUND,
        ADAPTER_NOT_FOUND,
        INVALID_ADAPTER_TYPE,
        NETWORK_CATEGORY_IS_NOT_PRIVATE,
        WOL_PACKET_UNREACHABLE,
        REALWOW_PACKET_UNREACHABLE,
        UPNP_NOT_AVAILABLE,
        PNPDEVICEID_NOT_FOUND,
        WOL_REGISTRY_NOT_FOUND,
        WOL_WMI_INSTANCE_NOT_FOUND,
        WAKE_ON_MAGIC_PACKET_ONLY_WMI_INSTANCE_NOT_FOUND,
        CANNOT_REMOVE_PORTFORWARD,
    }
}
