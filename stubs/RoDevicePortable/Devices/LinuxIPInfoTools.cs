// Stand-in for the maker's RoDevicePortable network helper: the IPv4 netmask of a network interface.
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RoDevicePortable.Devices.wExtDriver
{
    public static class LinuxIPInfoTools
    {
        /// <summary>
        /// Dotted netmask of the interface's first IPv4 address, as the operating system reports it.
        /// </summary>
        public static string GetIPv4Mask(string interfaceName)
        {
            var card = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Name == interfaceName);
            return card.GetIPProperties().UnicastAddresses
                .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).IPv4Mask.ToString();
        }
    }
}
