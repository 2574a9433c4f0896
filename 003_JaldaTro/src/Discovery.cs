/*
 * Finds devices on the local networks by sending a fixed UDP broadcast on port 3384 out of each
 * active Ethernet or Wi-Fi adapter that has an IPv4 address, then collecting replies for a time
 * window. Discover starts one thread per adapter and joins it before moving on, so adapters are
 * handled in turn. Each reply that passes the length and marker checks is decoded by fixed byte
 * offsets into a DiscoveryResult and added to a shared list under a lock. SerialFromMac derives a
 * number from a result's MAC.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using JaldaTro.Model;
using System.Text;

namespace JaldaTro
{
    public static class Discovery
    {
        /// <summary>
        /// Holds one decoded reply; a device that answers twice, or on two adapters, yields two
        /// instances, because nothing merges them.
        /// </summary>
        public class DiscoveryResult
        {
            public PhysicalAddress MAC { get; set; }
            public IPAddress IP { get; set; }
            public IPAddress Netmask { get; set; }
            public IPAddress Gateway { get; set; }
            public IPAddress DNS { get; set; }

            public int Socket { get; set; }
            public bool DHCP { get; set; }

            public string Name { get; set; }
            public int DeviceType { get; set; }
            public float HFVersion { get; set; } // Hardware version
            public string FirmwareVersion { get; set; } // Firmware version

            /// <summary>
            /// Takes the last three MAC bytes, formats them as hex and parses that as base 16, so
            /// 00-11-22-AA-BB-CC gives "AABBCC" = 11189196; the result stays below 16777216.
            /// </summary>
            public uint SerialFromMac()
            {
                byte[] mac = MAC.GetAddressBytes();
                byte[] subArray = new byte[3];
                Array.Copy(mac, 3, subArray, 0, 3);
                StringBuilder sb = new StringBuilder();
                sb.Append(subArray[0].ToString("X2"));
                sb.Append(subArray[1].ToString("X2"));
                sb.Append(subArray[2].ToString("X2"));
                return Convert.ToUInt32(sb.ToString(), 16);
            }
        }

        /// <summary>
        /// The returned list is empty when no adapter qualifies or nothing answers; an adapter
        /// whose port binding fails is skipped.
        /// </summary>
        public static List<DiscoveryResult> Discover()
        {
            List<DiscoveryResult> res = new List<DiscoveryResult>();

            // Loop over all adapters on the PC
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            for (int j = 0; j < networkInterfaces.Length; j++)
            {
                var currentInterface = networkInterfaces[j]; // Use a local variable for clarity and parametric-lambda use
                Thread adapterListen = new Thread(() => {
                    // Filtering runs inside the thread, so a skipped adapter just ends its thread
                    // early and Join returns at once.
                    if (currentInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                    && currentInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    {
                        return; // skip this adapter
                    }

                    if (currentInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        return; // skip this adapter
                    }

                    if (currentInterface.GetIPProperties().GetIPv4Properties() == null)
                    {
                        return; // skip this adapter
                    }

                    IPAddress ip = null;

                    // Only the first IPv4 unicast address is used, both as the bind address and to
                    // recognise our own echo below.
                    foreach (UnicastIPAddressInformation addr in currentInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = addr.Address;
                            break;
                        }
                    }

                    if (ip == null)
                    {
                        return; // skip this adapter
                    }

                    byte[] transmit = [83, 67, 43, 255, 255, 255, 255, 255, 255, 144, 10, 13];

                    // create the UDP object that is going to send on a special port
                    try
                    {
                    // Binding to the adapter's address makes the broadcast leave through that
                    // adapter; if port 3384 is taken, the SocketException reaches the outer catch
                    // and the adapter is skipped.
                    using (var conn = new UdpClient(new IPEndPoint(ip, 3384)))
                    {
                        conn.EnableBroadcast = true;
                        conn.Send(transmit, transmit.Length, new IPEndPoint(IPAddress.Broadcast, 3384));

                        // Listen to incoming packets with a short(ish) timeout
                        conn.Client.ReceiveTimeout = 500; // Timeout of 500 milliseconds

                        int timestamp = Environment.TickCount;
                        
                        do
                        {
                            IPEndPoint RemoteIp = new IPEndPoint(IPAddress.Any, 3384);
                            try
                            {
                                byte[] receive = conn.Receive(ref RemoteIp);

                                // Drops the copy of our own broadcast that arrives back on this
                                // socket.
                                if (RemoteIp.Address.Equals(ip))
                                {
                                    continue;
                                }

                                // 57 bytes covers index 56, the highest one read, so shorter
                                // packets can't make the reads below throw.
                                if (receive.Length < 57)
                                {
                                    continue;
                                }

                                if (receive[0] != 43
                                    || receive[55] != 10
                                    || receive[56] != 13)
                                {
                                    continue;
                                }

                                // Offsets: MAC 1–6, IP 8–11, netmask 12–15, gateway 16–19, DNS
                                // 20–23, name 24–39, socket 40–41, DHCP 42, type 43–44, hardware
                                // version 45–46, firmware 47–54; byte 7 is unread.
                                byte[] MACbyte = new byte[6];
                                byte[] IPbyte = new byte[4];
                                byte[] NMbyte = new byte[4];
                                byte[] GWbyte = new byte[4];
                                byte[] DNSbyte = new byte[4];
                                byte[] NAMEbyte = new byte[16];
                                byte[] SOCKETbyte = new byte[2];
                                byte[] TYPEbyte = new byte[2];
                                byte[] HFVERSIONbyte = new byte[2];
                                byte[] FIRMWAREbyte = new byte[8];
                                byte[] DHCPbyte = new byte[1];

                                Array.Copy(receive, 1, MACbyte, 0, 6);
                                Array.Copy(receive, 8, IPbyte, 0, 4);
                                Array.Copy(receive, 12, NMbyte, 0, 4);
                                Array.Copy(receive, 16, GWbyte, 0, 4);
                                Array.Copy(receive, 20, DNSbyte, 0, 4);
                                Array.Copy(receive, 24, NAMEbyte, 0, 16);
                                Array.Copy(receive, 40, SOCKETbyte, 0, 2);
                                Array.Copy(receive, 42, DHCPbyte, 0, 1);
                                Array.Copy(receive, 43, TYPEbyte, 0, 2);
                                Array.Copy(receive, 45, HFVERSIONbyte, 0, 2);
                                Array.Copy(receive, 47, FIRMWAREbyte, 0, 8);

                                // Text fields lose trailing NULs; type is two hex characters ("1A"
                                // gives 26) and hardware version two decimal characters over ten
                                // ("12" gives 1.2). A parse failure throws, the inner catch drops
                                // the packet, and listening continues.
                                DiscoveryResult device = new DiscoveryResult
                                {
                                    MAC = new PhysicalAddress(MACbyte),
                                    IP = new IPAddress(IPbyte),
                                    Netmask = new IPAddress(NMbyte),
                                    Gateway = new IPAddress(GWbyte),
                                    DNS = new IPAddress(DNSbyte),
                                    Name = Encoding.UTF8.GetString(NAMEbyte).TrimEnd('\0'),


                                    Socket = BitConverter.ToInt16(Tools.SubArray(SOCKETbyte, 0, 2, true), 0),
                                    DHCP = receive[42] != 0,
                                    DeviceType = Convert.ToInt32(Encoding.UTF8.GetString(TYPEbyte).TrimEnd('\0'), 16),
                                    HFVersion = int.Parse(Encoding.UTF8.GetString(HFVERSIONbyte).TrimEnd('\0')) / 10.0f,
                                    FirmwareVersion = Encoding.UTF8.GetString(FIRMWAREbyte).TrimEnd('\0'),
                                };

                                // res is shared by the closures of every adapter thread.
                                lock (res)
                                {
                                    res.Add(device);
                                }
                            }
                            catch (Exception e) { }
                        }
                        while (!Ticks.TimedOut(timestamp, 3000));
                    }
                    }
                    catch (SocketException) { }
                });

                // Join blocks until this adapter's thread ends, so one adapter thread runs at a
                // time and res is complete at return.
                adapterListen.Start();

                adapterListen.Join();
            }

            return res;
        }
    }
}
