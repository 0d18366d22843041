/*
 * Searches the local network through the Windows UPnP COM API for devices that offer a WAN
 * connection service, and records their unique device names. getUpnpNw drives the search through
 * GetDevice and fills UdnList and Udn, which callers read afterwards; GetService is a separate
 * helper that looks up one service on a device.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalraLix
{
    public class UPnPControlPoint
    {
        private string udn;
        private List<string> udnList;

        public string Udn
        {
            get
            {
                return udn;
            }
            set
            {
                udn = value;
            }
        }
        /// <summary>
        /// Replaced by each getUpnpNw call and holds one name per device found.
        /// </summary>
        public List<string> UdnList
        {
            get
            {
                return udnList;
            }
            set
            {
                udnList = value;
            }
        }
        public UPnPControlPoint()
        {
        }

        /// <summary>
        /// Collects the non-null devices that FindByType returns for typeUri; an empty list means
        /// none answered.
        /// </summary>
        private List<UPNPLib.UPnPDevice> GetDevice(UPNPLib.IUPnPDeviceFinder finder, string typeUri)
        {
            List<UPNPLib.UPnPDevice> foundDevs = new List<UPNPLib.UPnPDevice>();

            foreach (UPNPLib.UPnPDevice dev in finder.FindByType(typeUri, 0))
            {
                if (dev != null)
                {
                    foundDevs.Add(dev);
                }
            }

            return foundDevs;
        }

        /// <summary>
        /// Returns null instead of throwing when the indexer lookup fails, for example when the
        /// device has no service with that id.
        /// </summary>
        private UPNPLib.UPnPService GetService(UPNPLib.UPnPDevice device, string serviceId)
        {
            try
            {
                return device.Services[serviceId];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the device finder from its COM class ID, looks for PPP connection services
        /// first, and tries IP connection services only if none answered. Udn ends up as the last
        /// device's name in search order. Returns true if at least one name was recorded.
        /// </summary>
        public bool getUpnpNw()
        {
            UPNPLib.IUPnPDeviceFinder devFinder = (UPNPLib.UPnPDeviceFinder)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02")));
            UdnList = new List<string>();

            List<UPNPLib.UPnPDevice> foundDevs = GetDevice(devFinder, "urn:schemas-upnp-org:service:WANPPPConnection:1");
            if (foundDevs.Count == 0)
            {
                foundDevs = GetDevice(devFinder, "urn:schemas-upnp-org:service:WANIPConnection:1");
            }
            if (foundDevs.Count == 0)
            {
                Console.WriteLine("devList.Count == 0");
                return false;
            }
            foreach (UPNPLib.UPnPDevice udev in foundDevs)
            {
                if (udev != null)
                {
                    UdnList.Add(udev.UniqueDeviceName);
                    Udn = udev.UniqueDeviceName;
                }
            }
            if (UdnList.Count == 0)
            {
                return false;
            }
            return true;
        }
    }
}
