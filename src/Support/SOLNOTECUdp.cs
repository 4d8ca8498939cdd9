/*
 * Finds this machine's IPv4 address as another host sees it. For a given address it connects a
 * UDP socket to that address, which sends no packet, and reads the local end the system chose.
 * For a blank address it takes the first non-loopback IPv4 address of an interface that is up.
 * Failures go to onException and answer an empty string.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECUdp
    {
        public static string localAddressFor(string address, Action<string> console, Action<string, Exception> onException)
        {
            console?.Invoke("SOLNOTECUdp.localAddressFor(" + address + ")");
            try
            {
                if (string.IsNullOrWhiteSpace(address))
                {
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                        foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) return a.Address.ToString();
                        }
                    }
                    return string.Empty;
                }
                IPAddress target;
                if (!IPAddress.TryParse(address.Trim(), out target))
                    target = Dns.GetHostAddresses(address.Trim()).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    udp.Connect(target, 9); // connecting a UDP socket only picks the route; nothing is sent
                    return ((IPEndPoint)udp.LocalEndPoint).Address.ToString();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECUdp.localAddressFor(" + address + ")", ex);
            }
            return string.Empty;
        }
    }
}
