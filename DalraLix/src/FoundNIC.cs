/*
 * Plain holder for one network adapter's name, description, type, MAC address as text and bytes,
 * ID and IPv4 addresses.
 */
namespace DalraLix
{
    public class FoundNIC
    {
        /// <summary>
        /// Strings start empty rather than null, except GatewayIPv4, which stays null, and the MAC
        /// byte array is null until set.
        /// </summary>
        public FoundNIC()
        {
            AdapterName = string.Empty;
            AdapterDesc = string.Empty;
            AdapterType = string.Empty;
            AdapterMacAddress = string.Empty;
            AdapterMacAddressBytes = null;
            AdapterID = string.Empty;
            AdapterIPv4 = string.Empty;
        }
        public string AdapterName { get; set; }
        public string AdapterDesc { get; set; }
        public string AdapterType { get; set; }
        public string AdapterMacAddress { get; set; }
        public byte[] AdapterMacAddressBytes { get; set; }
        public string AdapterID { get; set; }
        public string AdapterIPv4 { get; set; }
        public string GatewayIPv4 { get; set; }
    }
}
