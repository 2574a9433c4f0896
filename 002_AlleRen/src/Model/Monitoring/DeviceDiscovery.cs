/*
 * Finds measuring devices for one monitoring address and describes each one it finds. Discover
 * builds a list of candidate IPs: the given IP, or a local scan for RoAscii, HLNT and
 * GeoPrecision. It picks the slave addresses to try, either the parsed address or a default per
 * driver, and then hands off to the search routine for the address's driver type. Each routine
 * creates one unstarted task per IP and passes it to the caller's scheduling action, waits for all
 * of them, and merges the lists from tasks that ran to completion. A per-IP search builds a
 * temporary device object, listens for UpdateDone, calls Update, and on success turns the device's
 * description, serial and probe value types into a DiscoverResult.
 */
using CliWrap;
using Newtonsoft.Json.Linq;
using AlleRen.Controller;
using AlleRen.Model.Monitoring.GPFG2F;
using AlleRen.Model.Monitoring.OEMDevices;
using AlleRen.Model.Monitoring.OpcUa;
using AlleRen.Model.Monitoring.Values;
using AlleRen.Model.WebService;
using AlleRen.Tools;
using RoDevicePortable.Driver.HygroLog;
using JaldaTro;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using wDevicePortable;
using wDeviceWin.PortDrivers;
using wExtDriverPortable;
using wExtDriverPortable.Modbus;
using DeviceType = JaldaTro.Model.IdentifyEntry.DeviceType;

namespace AlleRen.Model.Monitoring
{
    internal static class DeviceDiscovery
    {
        /// <summary>
        /// Set at the start of every Discover call and read by each DiscoverX routine to schedule
        /// its per-IP tasks. Because the field is static, a later Discover call replaces the action
        /// that all routines use from then on.
        /// </summary>
        private static Action<string, Task> _taskScheduleAction;

        /// <summary>
        /// Category string passed with every CLog.Instance.Write call in this class.
        /// </summary>
        static string LOG_CAT = $"DeviceDiscovery";
        /// <summary>
        /// Returns one DiscoverResult per device that answered, or an empty list when no IP is
        /// known or the driver type has no search routine. It also writes dAddr.IsSlave: parsing a
        /// slave address sets it to true, and UseAc300x clears it again before the search runs.
        /// </summary>
        internal static List<DiscoverResult> Discover(MonitoringAddress dAddr, Action<string, Task> taskScheduleFunction, MainController main)
        {
            _taskScheduleAction = taskScheduleFunction;
            List<string> searchIPs = [];
            List<string> rsAddrs;
            //IP-Adresse nicht angegeben
            if (string.IsNullOrWhiteSpace(dAddr.IpAddress))
            {
                // Only these three driver types have a scan. For any other type with no IP,
                // searchIPs stays empty and Discover returns an empty list before any device is
                // contacted.
                switch (dAddr.DriverType)
                {
                    case MonitoringAddress.ConverterDriverType.RoAscii:
                    case MonitoringAddress.ConverterDriverType.HLNT:
                        //scan lokales netz nach geräteen
                        searchIPs.AddRange(TCP.GetDigiInterfaceAddresses(3000).Select(di => di.ToString()));
                        break;
                    case MonitoringAddress.ConverterDriverType.GeoPrecision:
                        //get all devices on any fg2
                        searchIPs.AddRange(JaldaTro.Discovery.Discover().Select(dr => dr.IP.ToString()));
                        break;
                }
            }
            else //ip-Adresse angegeben
            {
                // A whitespace-only IP counts as missing because of the IsNullOrWhiteSpace check
                // above. A real IP is used as written, with no scan and no trimming.
                searchIPs.Add(dAddr.IpAddress);
            }

            //Slave-Adresse auslesen
            rsAddrs = [];
            // A parsed address is stored in normalised form: "007" becomes "7", and surrounding
            // spaces are accepted by int.TryParse. Text that is not a number, such as "abc",
            // leaves rsAddrs empty and IsSlave unchanged, so the default below applies.
            if (!string.IsNullOrWhiteSpace(dAddr.SlaveAddress) && int.TryParse(dAddr.SlaveAddress, out var sa))
            {
                rsAddrs.Add(sa.ToString());
                dAddr.IsSlave = true;
            }

            //keine slave-Adresse -> default wert setzen
            if (rsAddrs.Count == 0)
            {
                // After this switch rsAddrs always holds exactly one entry. The "dummy" entry only
                // keeps the list non-empty for driver types whose routines do not take rsAddrs at
                // all (GeoPrecision, RedLion, ApexR5, OPC UA and generic Modbus), so it is never
                // parsed as a number.
                switch(dAddr.DriverType)
                {
                    case MonitoringAddress.ConverterDriverType.RoAscii: rsAddrs.Add("99"); break;
                    case MonitoringAddress.ConverterDriverType.HLNT: rsAddrs.Add("255"); break;
                    case MonitoringAddress.ConverterDriverType.OEM_DatExel8014: rsAddrs.Add("1"); break;
                    case MonitoringAddress.ConverterDriverType.OEM_DatExel8017A: rsAddrs.Add("1"); break;
                    case MonitoringAddress.ConverterDriverType.OEM_DatExel8017V: rsAddrs.Add("1"); break;
                    case MonitoringAddress.ConverterDriverType.ALMO6: rsAddrs.Add("1"); break;
                    default:
                        rsAddrs.Add("dummy");
                        break;
                }
            }

            // This must come after the slave-address parsing above, which may have set IsSlave to
            // true. With UseAc300x the ObteTra and HLNT searches always probe as master.
            if (dAddr.UseAc300x && dAddr.IsSlave) dAddr.IsSlave = false;

            //testloop über alle zu testende ips und alle mögl. slave-adressen
            if (searchIPs.Count == 0) return [];
            if (rsAddrs.Count == 0) return [];
            // OEM_DatExel8017A and OEM_DatExel8017V share one search routine, and only ObteTra and
            // HLNT receive the IsSlave flag.
            switch (dAddr.DriverType)
            {
                case MonitoringAddress.ConverterDriverType.RoAscii: return DiscoverObteTra(searchIPs, rsAddrs, dAddr.IsSlave);
                case MonitoringAddress.ConverterDriverType.HLNT: return DiscoverHLNT(searchIPs, rsAddrs, dAddr.IsSlave);
                case MonitoringAddress.ConverterDriverType.GeoPrecision: return DiscoverGeoPrecision(searchIPs);
                case MonitoringAddress.ConverterDriverType.OEM_DatExel8014: return DiscoverDatexel8014(searchIPs, rsAddrs);
                case MonitoringAddress.ConverterDriverType.OEM_DatExel8017A: return DiscoverDatexel8017IV(searchIPs, rsAddrs);
                case MonitoringAddress.ConverterDriverType.OEM_DatExel8017V: return DiscoverDatexel8017IV(searchIPs, rsAddrs);
                case MonitoringAddress.ConverterDriverType.OEM_RedLion16TC: return DiscoverRedLion16TC(searchIPs);
                case MonitoringAddress.ConverterDriverType.OEM_ApexR5: return DiscoverApexR5(searchIPs);
                case MonitoringAddress.ConverterDriverType.ALMO6: return DiscoverAlmo6(searchIPs, rsAddrs);
                case MonitoringAddress.ConverterDriverType.OpcUaDevice: return DiscoverOpcUa(searchIPs);
                default:
                    // Any other driver type is sent to the generic Modbus search when its numeric
                    // value is 21 or higher, or when a Modbus file name is set. For example, a
                    // value of 23 goes to the Modbus search, and the config lookup there subtracts
                    // 21 from WebServiceDriverTypeProperty. Everything else gets an empty list.
                    if((int)dAddr.DriverType >= 21 || !string.IsNullOrEmpty(dAddr.ModbusFileName)) return DiscoverModbusDevice(searchIPs, dAddr, main);
                    return [];
            }
        }

        #region ObteTra
        /// <summary>
        /// Fans the search out with one task per IP, so the IPs can be probed concurrently, and
        /// joins the results. The HLNT, GeoPrecision, Datexel, RedLion, ApexR5, ALMO 6, Modbus and
        /// OPC UA routines below follow the same pattern.
        /// </summary>
        private static List<DiscoverResult> DiscoverObteTra(List<string> searchIPs, List<string> rsAddrs, bool slave)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                // The foreach variable is a new variable on each pass, so each lambda captures its
                // own IP. The rsAddrs list and the slave flag are shared by all tasks.
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForObteTra(ip, rsAddrs, slave));
                // The task is created unstarted. The scheduling action receives the IP together
                // with the task and must start it, because WaitAll below waits until every task
                // has finished.
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            // WaitAll throws AggregateException when any task faults or is cancelled. Swallowing
            // it keeps one unreachable IP from discarding the devices found on the others.
            try { Task.WaitAll(all); } catch (AggregateException) { }
            // Only completed tasks are read, because reading Result on a faulted task would throw
            // again. A faulted IP therefore adds nothing.
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        private static List<DiscoverResult> SearchIPForObteTra(string ip, List<string> rsAddrs, bool slave)
        {
            // One device object serves every slave address on this IP. Only the driver's
            // DeviceAddress changes on each pass. Port 19200 and the slave flag go into the
            // constructor together with "TCP" and the IP.
            var device = new MeasureDeviceA3000(0, 0, [], "TCP", ip, 19200, 0, " ", slave, string.Empty);
            List<DiscoverResult> list = [];
            foreach (var rsaddr in rsAddrs)
            {
                CLog.Instance.Write($"Discover ObteTra @{ip}/{rsaddr}/S:{slave}", LOG_CAT);
                BaseDevice.UpdateDoneEventArgs? res = null;
                // int.Parse succeeds here because Discover only supplies a parsed integer or the
                // default "99".
                device.Driver.DeviceAddress = int.Parse(rsaddr);
                // Each pass declares a fresh res, so the handler added on this pass writes only
                // this pass's variable. Handlers added on earlier passes stay attached to the same
                // device and write their own variables.
                device.UpdateDone += (sender, eventargs) =>
                {
                    res = eventargs;
                };
                // The check below reads res right after Update returns, so it depends on
                // UpdateDone having been raised before then.
                device.Update();
                if (res.Result)
                {
                    DiscoverResult dr = new()
                    {
                        Address = new()
                        {
                            DriverType = MonitoringAddress.ConverterDriverType.RoAscii,
                            IpAddress = device.Driver.PortAddress.Replace(":2101", string.Empty),
                            SlaveAddress = device.Driver.ReceiveAddress.ToString(),
                            IsSlave = device.Driver.Slave,
                        },
                        Name = device.Description,
                        Serial = (int)device.GetNumericSerial()
                    };
                    // Each value of each probe becomes one (probe index, value type) pair. Probe 0
                    // with two values and probe 1 with one value give three entries: (0,a), (0,b)
                    // and (1,c).
                    for (int i = 0; i < device.Probes.Count; i++)
                        foreach (MeasureValue value in device.Probes[i].Values)
                        {
                            DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                            dr.Mps.Add(p);
                        }
                    list.Add(dr);
                }
                // Logged on every pass, whether the device answered or not, together with the
                // address and the master/slave mode that were tried.
                CLog.Instance.Write($"ObteTra Device @{ip}/{rsaddr}/{(slave ? "Slave" : "Master")} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            }
            return list;
        }
        #endregion

        #region HLNT
        /// <summary>
        /// Same fan-out and join as the ObteTra search, with SearchIPForHLNT as the per-IP work.
        /// </summary>
        private static List<DiscoverResult> DiscoverHLNT(List<string> searchIPs, List<string> rsAddrs, bool slave)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForHLNT(ip, rsAddrs, slave));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Works like the ObteTra search, but the driver must be cast to HygroLogBase to set the
        /// device address and to read the port, receive address and slave flag.
        /// </summary>
        private static List<DiscoverResult> SearchIPForHLNT(string ip, List<string> rsAddrs, bool slave)
        {
            // One device object per IP, reused for every slave address, where "255" is the
            // default.
            var device = new MeasureDeviceHLNT(0, 0, [], "TCP", ip, 19200, 0, " ", slave, string.Empty);
            List<DiscoverResult> list = [];
            foreach (var rsaddr in rsAddrs)
            {
                CLog.Instance.Write($"Discover HLNT @{ip}/{rsaddr}/S:{slave}", LOG_CAT);
                BaseDevice.UpdateDoneEventArgs? res = null;
                ((HygroLogBase)device.Driver).DeviceAddress = int.Parse(rsaddr);
                device.UpdateDone += (sender, eventargs) =>
                {
                    res = eventargs;
                };
                device.Update();
                if (res.Result)
                {
                    // As in the ObteTra search, ":2101" is removed from the port address and the
                    // slave address is read back from the driver.
                    DiscoverResult dr = new()
                    {
                        Address = new()
                        {
                            DriverType = MonitoringAddress.ConverterDriverType.HLNT,
                            IpAddress = ((HygroLogBase)device.Driver).PortAddress.Replace(":2101", string.Empty),
                            SlaveAddress = ((HygroLogBase)device.Driver).ReceiveAddress.ToString(),
                            IsSlave = ((HygroLogBase)device.Driver).Slave,
                        },
                        Name = device.Description,
                        Serial = (int)device.GetNumericSerial()
                    };
                    for (int i = 0; i < device.Probes.Count; i++)
                        foreach (MeasureValue value in device.Probes[i].Values)
                        {
                            DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                            dr.Mps.Add(p);
                        }
                    list.Add(dr);
                }
                CLog.Instance.Write($"HLNT Device @{ip}/{rsaddr}/{(slave ? "Slave" : "Master")} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            }
            return list;
        }
        #endregion

        #region GeoPrecision
        /// <summary>
        /// Takes no slave addresses, because each IP is a GeoPrecision interface that lists its own
        /// devices by serial.
        /// </summary>
        private static List<DiscoverResult> DiscoverGeoPrecision(List<string> searchIPs)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForGeoPrecision(ip));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Does not use a device object or UpdateDone. It asks the interface at this IP for device
        /// serials and turns each serial into a result whose name and measuring points depend on
        /// the device type derived from that serial.
        /// </summary>
        private static List<DiscoverResult> SearchIPForGeoPrecision(string ip)
        {
            List<DiscoverResult> list = [];
            // Only an interface reported as OK is asked for devices. Any other state, a null
            // serial list or an empty one yields no results for this IP.
            if (GPFG2Monitoring.GetAddInterface(ip, out GPFG2Monitoring.FG2InterfaceHolder holder) == GPFG2Monitoring.Status.OK)
            {
                List<uint> serials = holder.DiscoveryDevices();
                if (serials != null && serials.Count > 0)
                {
                    foreach (uint serial in serials)
                    {
                        // "HL-RC-?" is only a starting value, because every known type in the
                        // switch below replaces it. The slave address stays null, since the serial
                        // identifies the device.
                        DiscoverResult dr = new()
                        {
                            Address = new()
                            {
                                DriverType = MonitoringAddress.ConverterDriverType.GeoPrecision,
                                IpAddress = ip,
                                SlaveAddress = null,
                                IsSlave = false,
                            },
                            Name = "HL-RC-?",
                            Serial = (int)serial
                        };

                        // Every measuring point added in this switch uses probe index 0. The
                        // device types differ only in how many value types they list: one, two or
                        // three.
                        switch (GPFG2Monitoring.FG2Device.GetDeviceTypeBySerial(serial))
                        {
                            case DeviceType.HLRCB:
                                dr.Name = "HL-RC-B";
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.TempSens });
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.DewPoint });
                                break;
                            case DeviceType.HLRCT:
                                dr.Name = "HL-RC-T";
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.DewPoint });
                                break;
                            case DeviceType.NEO_MINI_RHT:
                                dr.Name = "NeoCloud Mini";
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.TempSens });
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.DewPoint });
                                break;
                            case DeviceType.NEO_MINI_T:
                                dr.Name = "NeoCloud Mini";
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.DewPoint });
                                break;
                            case DeviceType.NEO_PROBOX:
                                dr.Name = "NeoCloud ProBox";
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.TempSens });
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.DewPoint });
                                break;
                            case DeviceType.NEO_MIDI:
                                dr.Name = "NeoCloud Midi";
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.TempSens });
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.DewPoint });
                                dr.Mps.Add(new() { Index = 0, Typ = (uint)ProbeTyp.TempExSens1 });
                                break;
                            // Continue skips the list.Add and the log line below, so a serial of
                            // an unrecognised type is left out of the results.
                            default:
                                dr.Name = "Unkown";
                                dr.Mps.Clear();
                                continue;
                        }
                        list.Add(dr);
                        // Logged only for devices that were added.
                        CLog.Instance.Write($"Discovered GeoPrecision @{ip}: {dr.Serial}", LOG_CAT);
                    }
                }
            }
            return list;
        }
        #endregion

        #region Datexel8017A
        /// <summary>
        /// Handles both the OEM_DatExel8017A and the OEM_DatExel8017V driver types that Discover
        /// sends here.
        /// </summary>
        private static List<DiscoverResult> DiscoverDatexel8017IV(List<string> searchIPs, List<string> rsAddrs)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForDatexel8017IV(ip, rsAddrs));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Speaks Modbus TCP and tries each slave address in turn on one device object. byte.Parse
        /// throws OverflowException for an address above 255, such as "300", which faults this IP's
        /// task, so the status filter in the caller drops it.
        /// </summary>
        private static List<DiscoverResult> SearchIPForDatexel8017IV(string ip, List<string> rsAddrs)
        {
            var device = new MeasureDeviceDatexel8017(0, 0, new List<int>(), "TCP", ip, 0, null);
            List<DiscoverResult> list = new();
            foreach (var rsaddr in rsAddrs)
            {
                CLog.Instance.Write($"Discover Datexel 8017 @{ip}/{rsaddr}", LOG_CAT);
                BaseDevice.UpdateDoneEventArgs? res = null;
                ((ModbusTCPClient)device.Driver).ModbusAddress = byte.Parse(rsaddr);
                device.UpdateDone += (sender, eventargs) =>
                {
                    res = eventargs;
                };
                device.Update();
                if (res.Result)
                {
                    // The slave address is recorded as the input string itself, and ":502" is
                    // removed from the port address. Every hit from this routine is given the
                    // driver type OEM_DatExel8017A.
                    DiscoverResult dr = new()
                    {
                        Address = new()
                        {
                            DriverType = MonitoringAddress.ConverterDriverType.OEM_DatExel8017A,
                            IpAddress = ((ModbusTCPClient)device.Driver).PortAddress.Replace(":502", string.Empty),
                            SlaveAddress = rsaddr,
                            IsSlave = false,
                        },
                        Name = device.Description,
                        Serial = (int)device.GetNumericSerial()
                    };
                    for (int i = 0; i < device.Probes.Count; i++)
                        foreach (MeasureValue value in device.Probes[i].Values)
                        {
                            DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                            dr.Mps.Add(p);
                        }
                    list.Add(dr);
                }
                CLog.Instance.Write($"Datexel 8017 Device @{ip}/{rsaddr} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            }
            return list;
        }
        #endregion

        #region Datexel8014
        /// <summary>
        /// Same fan-out and join as the other routines, with each task running
        /// SearchIPForDatexel8014.
        /// </summary>
        private static List<DiscoverResult> DiscoverDatexel8014(List<string> searchIPs, List<string> rsAddrs)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForDatexel8014(ip, rsAddrs));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Same steps as the Datexel 8017 search, with its own device class and the default slave
        /// address "1". Addresses that do not fit in a byte fault the task in the same way.
        /// </summary>
        private static List<DiscoverResult> SearchIPForDatexel8014(string ip, List<string> rsAddrs)
        {
            var device = new MeasureDeviceDatexel8014(0, 0, new List<int>(), "TCP", ip, 0, null);
            List<DiscoverResult> list = new();
            foreach (var rsaddr in rsAddrs)
            {
                CLog.Instance.Write($"Discover Datexel 8014 @{ip}/{rsaddr}", LOG_CAT);
                BaseDevice.UpdateDoneEventArgs? res = null;
                ((ModbusTCPClient)device.Driver).ModbusAddress = byte.Parse(rsaddr);
                device.UpdateDone += (sender, eventargs) =>
                {
                    res = eventargs;
                };
                device.Update();
                if (res.Result)
                {
                    // Stamped as OEM_DatExel8014, with the input slave string and the IP with
                    // ":502" removed.
                    DiscoverResult dr = new()
                    {
                        Address = new()
                        {
                            DriverType = MonitoringAddress.ConverterDriverType.OEM_DatExel8014,
                            IpAddress = ((ModbusTCPClient)device.Driver).PortAddress.Replace(":502", string.Empty),
                            SlaveAddress = rsaddr,
                            IsSlave = false,
                        },
                        Name = device.Description,
                        Serial = (int)device.GetNumericSerial()
                    };
                    for (int i = 0; i < device.Probes.Count; i++)
                        foreach (MeasureValue value in device.Probes[i].Values)
                        {
                            DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                            dr.Mps.Add(p);
                        }
                    list.Add(dr);
                }
                CLog.Instance.Write($"Datexel 8014 Device @{ip}/{rsaddr} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            }
            return list;
        }
        #endregion

        #region RedLion16TC
        /// <summary>
        /// Takes no slave addresses, so each IP is probed once.
        /// </summary>
        private static List<DiscoverResult> DiscoverRedLion16TC(List<string> searchIPs)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForRedLion16TC(ip));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }
        
        /// <summary>
        /// Probes a single device per IP at the fixed Modbus address 1, with no loop over
        /// addresses.
        /// </summary>
        private static List<DiscoverResult> SearchIPForRedLion16TC(string ip)
        {
            var device = new MeasureDeviceRedLion16TC(0, 0, new List<int>(), "TCP", ip, 0);
            List<DiscoverResult> list = new();
            CLog.Instance.Write($"Discover RedLion16TC @{ip}", LOG_CAT);
            BaseDevice.UpdateDoneEventArgs? res = null;
            ((ModbusTCPClient)device.Driver).ModbusAddress = 1;
            device.UpdateDone += (sender, eventargs) =>
            {
                res = eventargs;
            };
            device.Update();
            if (res.Result)
            {
                // The slave address is stored as "1" to match the Modbus address set above.
                DiscoverResult dr = new()
                {
                    Address = new()
                    {
                        DriverType = MonitoringAddress.ConverterDriverType.OEM_RedLion16TC,
                        IpAddress = ((ModbusTCPClient)device.Driver).PortAddress.Replace(":502", string.Empty),
                        SlaveAddress = "1",
                        IsSlave = false,
                    },
                    Name = device.Description,
                    Serial = (int)device.GetNumericSerial()
                };
                for (int i = 0; i < device.Probes.Count; i++)
                    foreach (MeasureValue value in device.Probes[i].Values)
                    {
                        DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                        dr.Mps.Add(p);
                    }
                list.Add(dr);
            }
            CLog.Instance.Write($"RedLion16TC Device @{ip} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            return list;
        }
        #endregion

        #region ApexR5
        /// <summary>
        /// One task per IP, with no slave addresses.
        /// </summary>
        private static List<DiscoverResult> DiscoverApexR5(List<string> searchIPs)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForApexR5(ip));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// No Modbus address is set here, so the probe uses whatever address the device object was
        /// built with. The result stores a null slave address.
        /// </summary>
        private static List<DiscoverResult> SearchIPForApexR5(string ip)
        {
            var device = new MeasureDeviceApexR5(0, 0, new List<int>(), "TCP", ip);
            List<DiscoverResult> list = new();
            CLog.Instance.Write($"Discover ApexR5 @{ip}", LOG_CAT);
            BaseDevice.UpdateDoneEventArgs? res = null;
            device.UpdateDone += (sender, eventargs) =>
            {
                res = eventargs;
            };
            device.Update();
            if (res.Result)
            {
                DiscoverResult dr = new()
                {
                    Address = new()
                    {
                        DriverType = MonitoringAddress.ConverterDriverType.OEM_ApexR5,
                        IpAddress = ((ModbusTCPClient)device.Driver).PortAddress.Replace(":502", string.Empty),
                        SlaveAddress = null,
                        IsSlave = false,
                    },
                    Name = device.Description,
                    Serial = (int)device.GetNumericSerial()
                };
                for (int i = 0; i < device.Probes.Count; i++)
                    foreach (MeasureValue value in device.Probes[i].Values)
                    {
                        DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                        dr.Mps.Add(p);
                    }
                list.Add(dr); 
            }
            CLog.Instance.Write($"ApexR5 Device @{ip} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            return list;
        }
        #endregion

        #region Alm06
        /// <summary>
        /// Same fan-out and join as the other routines, with SearchIPForAlmo6 as the per-IP work.
        /// </summary>
        private static List<DiscoverResult> DiscoverAlmo6(List<string> searchIPs, List<string> rsAddrs)
        {
            List<Task<List<DiscoverResult>>> tasks = [];
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForAlmo6(ip, rsAddrs));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }
        
        /// <summary>
        /// Unlike the Datexel searches, it uses byte.TryParse, so an address outside 0–255, such as
        /// "300", is skipped silently without a probe or a log line instead of faulting the task.
        /// </summary>
        private static List<DiscoverResult> SearchIPForAlmo6(string ip, List<string> rsAddrs)
        {
            var device = new MeasureDeviceAlmo6(0, 0, new List<int>(), "TCP", ip, 0);
            List<DiscoverResult> list = new();
            foreach (var rsaddr in rsAddrs)
            {
                if (byte.TryParse(rsaddr, out var slaveAddr))
                {

                    // The log line names only the IP, so several passes on one IP produce
                    // identical entries.
                    CLog.Instance.Write($"Discover ALMO 6 @{ip}", LOG_CAT);
                    ((ModbusTCPClient)device.Driver).ModbusAddress = slaveAddr;
                    BaseDevice.UpdateDoneEventArgs? res = null;
                    device.UpdateDone += (sender, eventargs) =>
                    {
                        res = eventargs;
                    };
                    device.Update();
                    if (res.Result)
                    {
                        DiscoverResult dr = new()
                        {
                            Address = new()
                            {
                                DriverType = MonitoringAddress.ConverterDriverType.ALMO6,
                                IpAddress = ((ModbusTCPClient)device.Driver).PortAddress.Replace(":502", string.Empty),
                                SlaveAddress = slaveAddr.ToString(),
                                IsSlave = false,
                            },
                            Name = device.Description,
                            Serial = (int)device.GetNumericSerial()
                        };
                        for (int i = 0; i < device.Probes.Count; i++)
                            foreach (MeasureValue value in device.Probes[i].Values)
                            {
                                DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                                dr.Mps.Add(p);
                            }
                        list.Add(dr);
                    }
                    CLog.Instance.Write($"ALMO 6 Device @{ip} = {(res.Result ? "Found" : "-")}", LOG_CAT);
                }
            }
            return list;
        }
        #endregion

        #region ModbusDevice
        /// <summary>
        /// Every task shares the same dAddr and MainController objects. Only the IP differs between
        /// tasks.
        /// </summary>
        private static List<DiscoverResult> DiscoverModbusDevice(List<string> searchIPs, MonitoringAddress dAddr, MainController main)
        {
            List<Task<List<DiscoverResult>>> tasks = new();
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForModbusDevice(ip, dAddr, main));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Chooses the register configuration before probing. With no file name, the index is
        /// WebServiceDriverTypeProperty minus 21, so a value of 23 selects config 2. Otherwise the
        /// config is looked up by file name.
        /// </summary>
        private static List<DiscoverResult> SearchIPForModbusDevice(string ip, MonitoringAddress dAddr, MainController main)
        {
            ModbusDeviceConfig? mdc;
            if (string.IsNullOrEmpty(dAddr.ModbusFileName))
            {
                int idd = ((int)dAddr.WebServiceDriverTypeProperty) - 21;
                mdc = main.GetModbusDeviceConfig(idd);
            }
            else
            {
                mdc = main.GetModbusDeviceConfig(dAddr.ModbusFileName); 
            }

            // The device is built from the IP and the chosen config only. dAddr.SlaveAddress is
            // not applied to the device and appears only in the two log lines.
            var device = new MeasureDeviceModbus(0, 0, new List<int>(), "TCP", ip, mdc);
            List<DiscoverResult> list = new();
            CLog.Instance.Write($"Discover ModbusDevice {dAddr.SlaveAddress} @{ip}", LOG_CAT);
            BaseDevice.UpdateDoneEventArgs? res = null;
            device.UpdateDone += (sender, eventargs) =>
            {
                res = eventargs;
            };
            device.Update();
            if (res.Result)
            {
                // The config's file name is stored as the slave address, the Modbus file name and
                // the display name, so a later Discover call with this address takes the file-name
                // path above.
                DiscoverResult dr = new()
                {
                    Address = new()
                    {
                        DriverType = MonitoringAddress.ConverterDriverType.ModbusDevice,
                        IpAddress = ((ModbusTCPClient)device.Driver).PortAddress.Replace(":502", string.Empty),
                        SlaveAddress = mdc.FileName,
                        ModbusFileName = mdc.FileName,
                        IsSlave = false,
                    },
                    Name = mdc.FileName,
                    Serial = (int)device.GetNumericSerial()
                };
                for (int i = 0; i < device.Probes.Count; i++)
                    foreach (MeasureValue value in device.Probes[i].Values)
                    {
                        DiscoverResult.IndexTyp p = new() { Index = i, Typ = (byte)value.Type };
                        dr.Mps.Add(p);
                    }
                list.Add(dr); 
            }
            CLog.Instance.Write($"ModbusDevice Device {dAddr.SlaveAddress} @{ip} = {(res.Result ? "Found" : "-")}", LOG_CAT);
            return list;
        }
        #endregion

#region OpcUA
        /// <summary>
        /// One task per IP. Each task reads configured OPC UA entries rather than scanning the
        /// network.
        /// </summary>
        private static List<DiscoverResult> DiscoverOpcUa(List<string> searchIPs)
        {
            var tasks = new List<Task<List<DiscoverResult>>>();
            foreach (var ip in searchIPs)
            {
                var newTask = new Task<List<DiscoverResult>>(() => SearchIPForOpcUA(ip));
                _taskScheduleAction(ip, newTask);
                tasks.Add(newTask);
            }
            var all = tasks.ToArray();
            try { Task.WaitAll(all); } catch (AggregateException) { }
            return tasks.Where(t => t.Status == TaskStatus.RanToCompletion).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// The trimmed IP is used only as a host key for entries already configured in the
        /// OpcUaMonitoring instance. Node entries are named by their node id, and event entries by
        /// field and value joined with "|". For example, field "Source" with value "Pump1" gives
        /// "Source|Pump1".
        /// </summary>
        private static List<DiscoverResult> SearchIPForOpcUA(string ip)
        {
            CLog.Instance.Write($"Discover OPC UA @{ip}", LOG_CAT);
            var discoveredResults = new List<DiscoverResult>();

            foreach (var configEntry in OpcUaMonitoring.Instance.GetConfigurationsForHost(ip.Trim()))
            {
                if (TryDiscoverOpcUaDevice(configEntry.Serial, configEntry.OpcUaNodeId, out var discoverResult))
                {
                    discoveredResults.Add(discoverResult);
                }
            }

            foreach(var configEntry in OpcUaMonitoring.Instance.GetEventConfigurationsForHost(ip.Trim()))
            {
                if (TryDiscoverOpcUaDevice(configEntry.Serial, configEntry.MatchField + "|" + configEntry.MatchValue, out var discoverResult))
                {
                    discoveredResults.Add(discoverResult);
                }
            }

            // Reports the number of entries that answered, which may be zero.
            CLog.Instance.Write($"OPC UA @{ip} = {$"Found {discoveredResults.Count} nodes"}", LOG_CAT);
            return discoveredResults;
        }

        /// <summary>
        /// Follows the Try pattern: it returns true with a filled result, or false with
        /// discoverResult set to null. The device is built from the serial and the shared
        /// monitoring instance, not from an IP.
        /// </summary>
        private static bool TryDiscoverOpcUaDevice(int serial, string name, out DiscoverResult discoverResult)
        {
            var device = new MeasureDeviceOpcUa(0, 0, [], serial, OpcUaMonitoring.Instance);
            BaseDevice.UpdateDoneEventArgs? res = null;
            device.UpdateDone += (sender, eventargs) =>
            {
                res = eventargs;
            };
            device.Update();
            if (res.Result)
            {
                // Only DriverType is set in the address, so the result carries no IP or slave
                // address. The serial is read back from the device rather than copied from the
                // input.
                discoverResult = new()
                {
                    Address = new()
                    {
                        DriverType = MonitoringAddress.ConverterDriverType.OpcUaDevice
                    },
                    Name = name,
                    Serial = device.SerialNr
                };
                // Each probe value becomes one (index, type) pair, in the same way as for the
                // other device kinds.
                for (int i = 0; i < device.Probes.Count; i++)
                {
                    foreach (MeasureValue value in device.Probes[i].Values)
                    {
                        DiscoverResult.IndexTyp indexTyp = new() { Index = i, Typ = (byte)value.Type };
                        discoverResult.Mps.Add(indexTyp);
                    }
                }
                return true;
            }

            discoverResult = null;
            return false;
        }
#endregion
    }
}
