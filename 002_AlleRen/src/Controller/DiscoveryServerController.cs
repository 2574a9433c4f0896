/*
 * Keeps a Linux device's eth0 settings in /etc/network/interfaces and /etc/resolv.conf and answers
 * UDP discovery datagrams on DiscoveryPort. Before the loop starts, CheckNetConfig reads the
 * current settings, rewrites them when the hostname does not match the serial-based name or a
 * static setup has no DNS, and reboots if it wrote anything. ControlLoop starts ReceiveLoop on its
 * own thread. ReceiveLoop binds a UdpClient, stores it in _server and passes each datagram to
 * CheckIncoming. A request datagram gets the current settings broadcast back, and a save datagram
 * addressed to this device's serial and type is written to disk, followed by a reboot. EthConfig
 * carries settings between the readers and the writers.
 */
using CliWrap;
using AlleRen.Controller.Base;
using AlleRen.Model.Database;
using AlleRen.Model;
using AlleRen.Tools;
using RoDevicePortable.Devices.wExtDriver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using wDevicePortable.Driver;
using static AlleRen.Controller.DiscoveryServerController;

namespace AlleRen.Controller
{
    public class DiscoveryServerController : BaseController
    {
        #region Needed

        /// <summary>
        /// Ensures the interfaces file carries the name "rms-conv" plus the serial and, in static
        /// mode, a DNS server. It reboots at most once at the end, even when both checks rewrote
        /// the files. Example: with serial 1234 and a file saying hostname rms-conv99, the file is
        /// rewritten and the device reboots.
        /// </summary>
        public void CheckNetConfig()
        {
            // Off the device nothing is read or written.
            if (Helper.IsRunningAsSoftware)
                return;

            bool NeedsRestart = false;

            String checkValue = String.Format("rms-conv{0}", Settings.Instance.DeviceSerial);
            EthConfig cfg = ReadLinuxNetConfig();

            // With no interfaces file, a DHCP default whose hostname can never equal checkValue
            // forces the rewrite below, so a fresh DHCP file is created.
            if (cfg == null)
            {
                cfg = new()
                {
                    Mode = EthConfig.EMode.DHCP,
                    Hostname = "forceNew"
                };
            }

            if (!checkValue.Equals(cfg.Hostname))
            {
                // WriteLinuxNetCfg takes the hostname from Settings, not from cfg, so passing the
                // parsed cfg corrects the name while keeping the mode and addresses that were
                // read.
                WriteLinuxNetCfg(cfg);
                CLog.Instance.Write("Network needs restart - Hostname wrong", "");
                NeedsRestart = true;
            }

            CLog.Instance.Write(String.Format("DNS-Mode <{0}>", cfg.Mode), LOG_CAT);

            // Under DHCP the writers leave resolv.conf empty, so only static mode needs a DNS
            // check.
            if (cfg.Mode == EthConfig.EMode.Static)
            {
                // DNS still holds the IPAddress.None default from the EthConfig constructor when
                // neither the interfaces file nor /etc/resolv.conf supplied a nameserver.
                if (cfg.DNS == IPAddress.None)
                {
                    // The fixed fallback address is written into both files by the following call.
                    cfg.DNS = IPAddress.Parse("8.8.8.8");
                    WriteLinuxNetCfg(cfg);
                    CLog.Instance.Write("Network needs restart - No DNS found, Google DNS added", "");
                    NeedsRestart = true;
                }

                CLog.Instance.Write(String.Format("DNS-Addr <{0}>", cfg.DNS), LOG_CAT);

                // The file is only created when missing. An existing one is never updated, even if
                // cfg.DNS changed.
                if (!File.Exists("/tmp/resolv.conf"))
                {
                    String s = String.Format("nameserver {0}", cfg.DNS);
                    File.WriteAllText("/tmp/resolv.conf", s);
                    CLog.Instance.Write("New resolv.conf created.", LOG_CAT);
                }
            }

            // A single reboot applies every rewrite made above.
            if (NeedsRestart)
            {
                Helper.StartProcessSilent("reboot", "now", false, 0, true);
            }
        }

        #endregion

        #region BaseController

        protected override string LOG_CAT => "DiscoveryServer";

        /// <summary>
        /// CheckNetConfig may reboot the device here, before the discovery socket is ever opened.
        /// </summary>
        protected override void OnBeforeStart()
        {
            CheckNetConfig();
        }

        protected override void OnAfterStop()
        {
            // NOP
        }

        #endregion

        /// <summary>
        /// Local port the listener binds. Replies go to the sender's port, which need not be this
        /// one.
        /// </summary>
        public static readonly Int32 DiscoveryPort = 502;

        /// <summary>
        /// ReceiveLoop replaces this on every bind attempt. OnRequestCurrentConfigCommand sends
        /// through it, and ControlLoop closes it on abort. It is null until the first bind.
        /// </summary>
        private UdpClient _server;

        #region ControlLoop

        /// <summary>
        /// The controller thread only waits for abort here, while the listener thread does the
        /// receiving.
        /// </summary>
        protected override void ControlLoop()
        {
            if (Helper.IsRunningAsSoftware)
                return;

            Thread NetServerListenerThread = new Thread(ReceiveLoop);
            NetServerListenerThread.Start();

            AbortEvent.Wait();

            try
            {
                // Closing the socket makes the blocked Receive throw. ReceiveLoop catches that,
                // sees AbortEvent set and leaves its loop, which lets Join return. Errors from
                // Close are swallowed so the Join still happens.
                _server?.Close();
            }
            catch
            {
            }

            NetServerListenerThread.Join();
        }

        /// <summary>
        /// The outer loop recreates the socket after any exception, waiting one second between
        /// attempts. Wait returns true once AbortEvent is set, which ends the loop.
        /// </summary>
        private void ReceiveLoop()
        {
            IPEndPoint remEP = new IPEndPoint(IPAddress.Any, DiscoveryPort);

            do
            {
                try
                {
                    // Restore deleted broadcast route
                    AddBroadcastIPToDev0Route();

                    // start server
                    using (UdpClient server = (_server = new UdpClient()))
                    {
                        // Address reuse and broadcast are set on both the UdpClient and its socket
                        // before Bind, because the reuse option only takes effect if set before
                        // binding.
                        _server.ExclusiveAddressUse = false;
                        _server.EnableBroadcast = true;
                        _server.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                        _server.Client.ExclusiveAddressUse = false;
                        _server.Client.EnableBroadcast = true;
                        _server.Client.Bind(remEP);

                        // Receive overwrites this with each sender's endpoint, which CheckIncoming
                        // then passes on.
                        IPEndPoint serverEP = new IPEndPoint(IPAddress.Any, DiscoveryPort);

                        do
                        {
                            // Receive blocks, and AbortEvent is only checked after a datagram
                            // arrives, so stopping depends on ControlLoop closing the socket.
                            byte[] data = server.Receive(ref serverEP);
                            CheckIncoming(data, serverEP);
                        }
                        while (!AbortEvent.IsSet);
                    }
                }
                catch
                {
                }
            }
            while (!AbortEvent.Wait(TimeSpan.FromSeconds(1)));
        }

        /// <summary>
        /// Dispatches on the exact length and the byte at index 10; anything else is ignored.
        /// Example: an 11-byte datagram with data[10] == 101 gets an answer, and a 37-byte one with
        /// data[10] == 103 is saved. The lengths differ, so at most one branch runs.
        /// </summary>
        private void CheckIncoming(Byte[] data, IPEndPoint remEp)
        {
            if (data.Length == 11 && data[10] == 101)
            {
                OnRequestCurrentConfigCommand(data, remEp);
            }
            if (data.Length == 37 && data[10] == 103)
            {
                OnSaveNewConfig(data, remEp);
            }
        }

        /// <summary>
        /// The answer is built from GetNetConfig, so on Linux it reflects the files plus live
        /// interface data, not the settings in memory.
        /// </summary>
        private void OnRequestCurrentConfigCommand(Byte[] data, IPEndPoint remEp)
        {
            EthConfig netCfg = GetNetConfig();
            var f_Cmd = new wDevicePortable.Driver.UdpDiscoveryAnswer()
            {
                DeviceID = wDevicePortable.Driver.Enums.DeviceType.CollectorII,
                Serial = Settings.Instance.DeviceSerial,
                DHCP = netCfg.Mode == EthConfig.EMode.DHCP,
                IP = netCfg.IPAddress.RMSIP(),
                SubnetMask = netCfg.Netmask.RMSIP(),
                Gateway = netCfg.Gateway.RMSIP(),
                PrimaryDNS = netCfg.DNS.RMSIP(),
                SecondaryDNS = netCfg.DNS2.RMSIP()
            };


            Byte[] t_ResponseBytes = null;

            using MemoryStream t_MemStream = new MemoryStream();

            // Eleven zero bytes precede the payload, matching the header length of the incoming
            // request.
            t_MemStream.Write(new byte[11]);
            t_MemStream.Write(f_Cmd.SerializeWriteParameter());
            t_ResponseBytes = t_MemStream.ToArray();


            // The answer is broadcast to the sender's port rather than sent to the sender. If
            // _server is null nothing is sent, but the log line is still written.
            _server?.Send(t_ResponseBytes, t_ResponseBytes.Length, new IPEndPoint(IPAddress.Broadcast, remEp.Port));
            CLog.Instance.Write("Discovery Command responded", LOG_CAT);
            Helper.FeedWatchdog("active");
        }

        /// <summary>
        /// Payload bytes 11 to 36 are decoded as a UdpDiscoveryAnswer and applied only when they
        /// name this device.
        /// </summary>
        private void OnSaveNewConfig(Byte[] data, IPEndPoint remEp)
        {
            // RMS Header (11) + rmsCfg (26) + resv. (0) = 37
            byte[] rmsCfgData = new byte[26];
            // CheckIncoming admits only 37-byte data, so copying 26 bytes from offset 11 ends
            // exactly at the last byte.
            Array.Copy(data, 11, rmsCfgData, 0, rmsCfgData.Length);
            var f_Cmd = new wDevicePortable.Driver.UdpDiscoveryAnswer();
            f_Cmd.DeserializeReadAnswer(rmsCfgData);


            // Both the serial and the device type must match. Other devices receiving the same
            // broadcast ignore it silently.
            if (Object.Equals(Settings.Instance.DeviceSerial, f_Cmd.Serial) && wDevicePortable.Driver.Enums.DeviceType.CollectorII.Equals(f_Cmd.DeviceID))
            {
                // Set config
                SetNetConfig(f_Cmd);
                Helper.FeedWatchdog("active");
            }
        }

        #endregion

        #region Network Configuration


        /// <summary>
        /// On Linux the interfaces file wins. ReadLinuxNetConfig returns null only when that file
        /// is missing, and the interface enumeration is used then.
        /// </summary>
        public EthConfig GetNetConfig()
        {
            if (Helper.IsLinux)
                return ReadLinuxNetConfig() ?? ReadWindowsNetConfig();

            return ReadWindowsNetConfig();
        }

        /// <summary>
        /// Writes the files and reboots so they take effect. When running as software it does
        /// nothing.
        /// </summary>
        public void SetNetConfig(EthConfig cfg)
        {
            if (Helper.IsRunningAsSoftware)
                return;

            WriteLinuxNetCfg(cfg);
            Helper.StartProcessSilent("reboot", "now", false, 0, true);
        }

        /// <summary>
        /// Same as the EthConfig overload, taking the settings straight from a decoded discovery
        /// message.
        /// </summary>
        public void SetNetConfig(UdpDiscoveryAnswer cfg)
        {
            if (Helper.IsRunningAsSoftware)
                return;

            WriteLinuxNetCfg(cfg);
            Helper.StartProcessSilent("reboot", "now", false, 0, true);
        }

        /// <summary>
        /// Parses the eth0 stanza, then fills DHCP addresses from the live interface and DNS from
        /// /etc/resolv.conf. Fields that no source supplied keep the constructor defaults.
        /// </summary>
        private static EthConfig ReadLinuxNetConfig()
        {
            if (!File.Exists("/etc/network/interfaces"))
                return null;


            var f_Result = new EthConfig();

            string[] f_NetInterfaceText = File.ReadAllLines("/etc/network/interfaces");

            for (int i = 0; i < f_NetInterfaceText.Length; i++)
            {
                string f_CurrectLine = f_NetInterfaceText[i];

                // Only lines whose first character is '#' are skipped. Indented comments inside
                // the stanza are still checked for keys.
                if (f_CurrectLine.StartsWith("#"))
                    continue;

                if (f_CurrectLine.StartsWith("iface eth0"))
                {
                    var f_Segments = f_CurrectLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: "iface eth0 inet static" splits into four tokens, and "static"
                    // parses case-insensitively to Static. An unknown method or another token
                    // count leaves Mode Undefined.
                    if (f_Segments.Length == 4 && Enum.TryParse(f_Segments[3].Trim(), true, out EthConfig.EMode f_Mode))
                    {
                        f_Result.Mode = f_Mode;
                    }

                    i++;

                    // This inner loop runs to the end of the file, so the outer loop ends with it,
                    // and every later line, including those of later stanzas, is checked for these
                    // keys.
                    for (; i < f_NetInterfaceText.Length; i++)
                    {
                        f_CurrectLine = f_NetInterfaceText[i];
                        if (f_CurrectLine.TrimStart().StartsWith("hostname"))
                        {
                            f_Segments = f_CurrectLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (f_Segments.Length == 2)
                            {
                                f_Result.Hostname = f_Segments[1].Trim();
                            }
                        }
                        if (f_CurrectLine.TrimStart().StartsWith("address"))
                        {
                            f_Segments = f_CurrectLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (f_Segments.Length == 2)
                            {
                                // IPAddress.Parse throws on a malformed value, and the exception
                                // reaches CheckNetConfig or GetNetConfig.
                                f_Result.IPAddress = IPAddress.Parse(f_Segments[1].Trim());
                            }
                        }
                        if (f_CurrectLine.TrimStart().StartsWith("netmask"))
                        {
                            f_Segments = f_CurrectLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (f_Segments.Length == 2)
                            {
                                f_Result.Netmask = IPAddress.Parse(f_Segments[1].Trim());
                            }
                        }
                        if (f_CurrectLine.TrimStart().StartsWith("gateway"))
                        {
                            f_Segments = f_CurrectLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (f_Segments.Length == 2)
                            {
                                f_Result.Gateway = IPAddress.Parse(f_Segments[1].Trim());
                            }
                        }
                        if (f_CurrectLine.TrimStart().StartsWith("dns-nameservers"))
                        {
                            f_Segments = f_CurrectLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (f_Segments.Length == 2 && f_Segments[0].Trim() == "dns-nameservers")
                            {
                                f_Result.DNS = IPAddress.Parse(f_Segments[1].Trim());
                            }
                            if (f_Segments.Length == 3 && f_Segments[0].Trim() == "dns-nameservers")
                            {
                                f_Result.DNS = IPAddress.Parse(f_Segments[1].Trim());
                                f_Result.DNS2 = IPAddress.Parse(f_Segments[2].Trim());
                            }
                        }
                    }
                }
            }

            // address, mask and gateway are preconfigured
            if (f_Result.Mode == EthConfig.EMode.DHCP)
            {
                // In DHCP mode the addresses come from the first Ethernet interface that is up. If
                // it has several IPv4 addresses or gateways, the last one listed wins. The netmask
                // is looked up by interface name.
                foreach (NetworkInterface card in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // set only the first up ethernet
                    if (card.NetworkInterfaceType == NetworkInterfaceType.Ethernet && card.OperationalStatus == OperationalStatus.Up)
                    {
                        var f_NetProperties = card.GetIPProperties();

                        foreach (var ip in f_NetProperties.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                f_Result.IPAddress = ip.Address;
                                f_Result.Netmask = IPAddress.Parse(LinuxIPInfoTools.GetIPv4Mask(card.Name));
                            }
                        }
                        foreach (var gw in f_NetProperties.GatewayAddresses)
                        {
                            if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                f_Result.Gateway = gw.Address;
                            }
                        }

                        break;
                    }
                }
            }

            // dns are always written into /etc/resolv.conf
            if (File.Exists("/etc/resolv.conf"))
            {
                // Valid nameserver lines here override any DNS taken from the interfaces file.
                // Read errors are swallowed and keep the values found so far.
                try
                {

                    Int32 dnsCount = 0;
                    f_NetInterfaceText = File.ReadAllLines("/etc/resolv.conf");
                    foreach (string f_Line in f_NetInterfaceText)
                    {
                        if (f_Line.StartsWith("nameserver"))
                        {
                            dnsCount++;
                            var f_Parts = f_Line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                            if (f_Parts.Length >= 2)
                            {
                                var f_RawAddr = f_Parts[1].Trim();
                                var f_TmpAddr = IPAddress.None;

                                if (IPAddress.TryParse(f_RawAddr, out f_TmpAddr))
                                {

                                    if (dnsCount == 1)
                                    {
                                        f_Result.DNS = f_TmpAddr;
                                        continue;
                                    }
                                    if (dnsCount == 2)
                                    {
                                        f_Result.DNS2 = f_TmpAddr;
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return f_Result;
        }

        /// <summary>
        /// Replaces the whole interfaces file with a loopback entry and one eth0 stanza. The
        /// hostname always comes from the device serial. Any mode other than DHCP, including
        /// Undefined, produces a static stanza.
        /// </summary>
        private static void WriteLinuxNetCfg(EthConfig cfg)
        {
            // Prepare temporary network interface file

            List<string> fileData = new List<string>() {
                "#interface file generated by brasatra collector app", string.Empty,
                "auto lo", "iface lo inet loopback", string.Empty,
                "auto eth0"
            };

            if (cfg.Mode == EthConfig.EMode.DHCP)
            {
                fileData.Add("iface eth0 inet dhcp");
                fileData.Add(String.Format("    hostname rms-conv{0}", Settings.Instance.DeviceSerial));
            }
            else
            {
                fileData.Add("iface eth0 inet static");
                fileData.Add(String.Format("    hostname rms-conv{0}", Settings.Instance.DeviceSerial));
                fileData.Add(String.Format("    address {0}", cfg.IPAddress));
                fileData.Add(String.Format("    netmask {0}", cfg.Netmask));
                fileData.Add(String.Format("    gateway {0}", cfg.Gateway));
                if (cfg.DNS2 != null && !cfg.DNS2.Equals(IPAddress.None))
                    fileData.Add(String.Format("    dns-nameservers {0} {1}", cfg.DNS, cfg.DNS2));
                else
                    fileData.Add(String.Format("    dns-nameservers {0}", cfg.DNS));
            }

            fileData.Add(String.Empty);

            // The trailing empty entry makes the file end with a line break.
            string t_Lines = String.Join(Environment.NewLine, fileData);

            File.WriteAllText("/etc/network/interfaces", t_Lines);


            // Only Static writes nameservers here. DHCP and Undefined both leave resolv.conf
            // empty.
            if (cfg.Mode == EthConfig.EMode.Static)
            {
                // force static dns into file
                List<string> resolvData = new List<string>() {
                    String.Format("nameserver {0}", cfg.DNS),
                };

                if (cfg.DNS2 != null && !cfg.DNS2.Equals(IPAddress.None))
                {
                    resolvData.Add(String.Format("nameserver {0}", cfg.DNS2));
                }

                string resolvData1 = String.Join(Environment.NewLine, resolvData);

                File.WriteAllText("/etc/resolv.conf", resolvData1);
            }
            else
            {
                File.WriteAllText("/etc/resolv.conf", "");
            }
        }

        /// <summary>
        /// Builds the same file layout from a decoded discovery message. Static mode always lists
        /// both DNS values on the dns-nameservers line.
        /// </summary>
        private static void WriteLinuxNetCfg(UdpDiscoveryAnswer cfg)
        {
            // Prepare temporary network interface file

            List<string> fileData = new List<string>() {
                "#interface file generated by brasatra collector app", string.Empty,
                "auto lo", "iface lo inet loopback", string.Empty,
                "auto eth0"
            };

            if (cfg.DHCP)
            {
                fileData.Add("iface eth0 inet dhcp");
                fileData.Add(String.Format("    hostname rms-conv{0}", Settings.Instance.DeviceSerial));
            }
            else
            {
                fileData.Add("iface eth0 inet static");
                fileData.Add(String.Format("    hostname rms-conv{0}", Settings.Instance.DeviceSerial));
                fileData.Add(String.Format("    address {0}", cfg.IP));
                fileData.Add(String.Format("    netmask {0}", cfg.SubnetMask));
                fileData.Add(String.Format("    gateway {0}", cfg.Gateway));
                fileData.Add(String.Format("    dns-nameservers {0} {1}", cfg.PrimaryDNS, cfg.SecondaryDNS));
            }

            fileData.Add(String.Empty);

            string t_Lines = String.Join(Environment.NewLine, fileData);

            File.WriteAllText("/etc/network/interfaces", t_Lines);


            if (!cfg.DHCP)
            {
                // force static dns into file
                List<string> resolvData = new List<string>() {
                    String.Format("nameserver {0}", cfg.PrimaryDNS),
                };

                // In resolv.conf the second server is skipped only when SecondaryDNS is null.
                if (cfg.SecondaryDNS != null)
                {
                    resolvData.Add(String.Format("nameserver {0}", cfg.SecondaryDNS));
                }

                string resolvData1 = String.Join(Environment.NewLine, resolvData);

                File.WriteAllText("/etc/resolv.conf", resolvData1);
            }
            else
            {
                File.WriteAllText("/etc/resolv.conf", "");
            }
        }

        /// <summary>
        /// Runs before every bind attempt in ReceiveLoop, so the route is added again after each
        /// socket failure. It does nothing off Linux.
        /// </summary>
        private static void AddBroadcastIPToDev0Route()
        {
            if (Helper.IsLinux)
            {
                Helper.StartProcessSilent("route", "add -net 255.255.255.255/32 dev eth0", false, 1000, true);
            }
        }

        /// <summary>
        /// Uses the first up Ethernet or wireless interface that has a gateway, and that
        /// interface's first IPv4 address and gateway. First throws InvalidOperationException when
        /// no interface or address qualifies. Mode is always reported as DHCP.
        /// </summary>
        private static EthConfig ReadWindowsNetConfig()
        {
            var card = NetworkInterface.GetAllNetworkInterfaces().
                Where(iface => iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).
                Where(iface => iface.OperationalStatus == OperationalStatus.Up).
                Where(iface => iface.GetIPProperties().GatewayAddresses.Count > 0).
                First();

            var addr = card.GetIPProperties().UnicastAddresses.
                Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork).
                First();

            var gw = card.GetIPProperties().GatewayAddresses.
                Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork).
                First();

            var dns = card.GetIPProperties().DnsAddresses.
                Where(addr => addr.AddressFamily == AddressFamily.InterNetwork).
                ToList();

            // Missing DNS entries become IPAddress.None rather than null, matching the EthConfig
            // defaults.
            var dns0 = dns.ElementAtOrDefault(0) ?? IPAddress.None;
            var dns1 = dns.ElementAtOrDefault(1) ?? IPAddress.None;

            return new EthConfig()
            {
                Mode = EthConfig.EMode.DHCP,
                IPAddress = addr.Address,
                Netmask = addr.IPv4Mask,
                Gateway = gw.Address,
                DNS = dns0,
                DNS2 = dns1,
                Hostname = String.Format("rms-conv{0}", Settings.Instance.DeviceSerial)
            };
        }

        /// <summary>
        /// Network settings shared by the file readers, the file writers and the discovery answer.
        /// </summary>
        public class EthConfig
        {
            public enum EMode { Undefined = 0, DHCP = 1, Static = 2 }
            public EMode Mode { get; set; }

            public IPAddress IPAddress { get; set; }
            public IPAddress Netmask { get; set; }
            public IPAddress Gateway { get; set; }
            public IPAddress DNS { get; set; }
            public IPAddress DNS2 { get; set; }
            public string Hostname { get; set; }

            /// <summary>
            /// Every address starts as IPAddress.None and the hostname as "?", so callers such as
            /// CheckNetConfig can tell which fields no source filled.
            /// </summary>
            public EthConfig()
            {
                Mode = EMode.Undefined;
                IPAddress = IPAddress.None;
                Netmask = IPAddress.None;
                Gateway = IPAddress.None;
                DNS = IPAddress.None;
                DNS2 = IPAddress.None;
                Hostname = "?";
            }

            /// <summary>
            /// Layout: one mode byte, then four bytes each of address, netmask and gateway, then
            /// the UTF-8 hostname and a zero byte. Example: hostname "rms-conv7" gives 1 + 12 + 9 +
            /// 1 = 23 bytes. DNS is not included.
            /// </summary>
            public Byte[] ToByteArray()
            {
                using var ms = new MemoryStream();

                ms.WriteByte((Byte)Mode);
                ms.Write(IPAddress.GetAddressBytes(), 0, 4);
                ms.Write(Netmask.GetAddressBytes(), 0, 4);
                ms.Write(Gateway.GetAddressBytes(), 0, 4);
                ms.Write(Encoding.UTF8.GetBytes(Hostname), 0, Encoding.UTF8.GetByteCount(Hostname));
                ms.WriteByte(0);

                return ms.ToArray();
            }

            /// <summary>
            /// Reverses ToByteArray. The hostname is read from offset 13 up to the first zero byte
            /// or the end of the data, and both DNS fields stay None.
            /// </summary>
            public static EthConfig ParseBytes(Byte[] data)
            {
                return new EthConfig()
                {
                    Mode = (EMode)data[0],
                    IPAddress = new IPAddress(data.Skip(1).Take(4).ToArray()),
                    Netmask = new IPAddress(data.Skip(5).Take(4).ToArray()),
                    Gateway = new IPAddress(data.Skip(9).Take(4).ToArray()),
                    Hostname = Encoding.UTF8.GetString(data.Skip(13).TakeWhile(b => b != 0).ToArray())
                };
            }

            /// <summary>
            /// Compares mode, address, netmask, gateway and hostname. DNS and DNS2 do not affect
            /// equality.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                EthConfig cfg = obj as EthConfig;

                // Without an operator overload, == here is a reference check, which short-cuts
                // comparing an object with itself.
                if (cfg == null)
                    return false;
                else if (cfg == this)
                    return true;

                return
                    Object.Equals(Mode, cfg.Mode) &&
                    Object.Equals(IPAddress, cfg.IPAddress) &&
                    Object.Equals(Netmask, cfg.Netmask) &&
                    Object.Equals(Gateway, cfg.Gateway) &&
                    Object.Equals(Hostname, cfg.Hostname);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        #endregion
    }
}
