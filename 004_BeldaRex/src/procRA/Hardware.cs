using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace procRA
{
    public static class Hardware
    {
        /// <summary>
        /// Identifies this machine for its licence: the lowest hardware (MAC) address of its
        /// network adapters in hex, or the machine name when it has none.
        /// </summary>
        public static string GetHardwareID()
        {
            string mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(s => s.Length > 0 && s.Trim('0').Length > 0)
                .OrderBy(s => s, StringComparer.Ordinal)
                .FirstOrDefault();
            return mac ?? Environment.MachineName;
        }
    }
}
