/*
 * Keeps one connection holder per interface IP in a static dictionary. Each holder runs a thread
 * that, every 10 seconds, syncs the interface clock, reads the live device list, loads missing
 * identify and parameter data, and writes pending parameter, clear-flash and time requests.
 * GetAddDevice registers serials with NetId 0, and the live list later assigns the NetId. Callers
 * see a device as OK only after the thread has loaded both Identify and Parameters. The Monitor
 * lock on each holder's _abortEvent makes the update loop and on-demand reads take turns on the
 * single connection.
 */
using JaldaTro;
using JaldaTro.Model;
using static JaldaTro.Model.Decode;
using AlleRen.Tools;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;

namespace AlleRen.Model.Monitoring.GPFG2F
{
    public static class GPFG2Monitoring
    {
        /// <summary>
        /// GetAddDevice returns Timeout while the background thread has not yet loaded a device's
        /// Identify or Parameters.
        /// </summary>
        public enum Status
        {
            OK = 0,
            InterfaceError = 100,
            DevNotFound = 101,
            Timeout = 102,
            UnknownError = 103,
        }

        /// <summary>
        /// Keyed by IP string and guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, FG2InterfaceHolder> _interfaces = new Dictionary<string, FG2InterfaceHolder>();

        /// <summary>
        /// Stops each update thread, waiting for any running pass to finish, before dropping the
        /// holders; a later GetAddInterface reconnects from scratch.
        /// </summary>
        public static void ClearInterfaces()
        {
            lock (_interfaces)
            {
                foreach (var iface in _interfaces.Values)
                { 
                    iface.Stop();
                }
                _interfaces.Clear();
            }
        }

        public static Status GetAddInterface(string ip, out FG2InterfaceHolder iface)
        {
            lock (_interfaces)
            {
                // Construction connects and reads interface info while the dictionary lock is
                // held, so other lookups wait for it. A holder whose info could not be read is not
                // stored, so later calls retry the connection and return InterfaceError until one
                // succeeds.
                if (!_interfaces.ContainsKey(ip))
                {
                    var inst = new FG2InterfaceHolder(ip);
                    if (inst.Info != null)
                    {
                        inst.Start();

                        _interfaces.Add(ip, inst);
                    }
                }

                if (!_interfaces.TryGetValue(ip, out iface))
                {
                    return Status.InterfaceError;
                } else
                {
                    return Status.OK;
                }
            }
        }

        public static Status GetAddDevice(string ip, uint devserial, out FG2Device device)
        {
            device = null; 

            var status = GetAddInterface(ip, out var iface);
            if (status != Status.OK)
                return status;

            // Devices is locked here and in GetDevicesSnapshot because the update thread iterates
            // it while callers add serials.
            lock (iface.Devices)
            {
                if (!iface.Devices.ContainsKey(devserial))
                {
                    // A new device has NetId 0, which the update loop skips until UpdateLiveList
                    // sees the serial in the live list.
                    iface.Devices.Add(devserial, new FG2Device { Serial = devserial });
                }

                device = iface.Devices[devserial];
            }

            // The device stays registered when Timeout is returned, so repeating the call after a
            // few loop passes returns OK once Identify and Parameters are loaded.
            if (device.Identify == null) return Status.Timeout;

            if (device.Parameters == null) return Status.Timeout;

            return Status.OK;
        }

        /// <summary>
        /// Owns one FG2 connection object; _abortEvent is both the stop signal for the update
        /// thread and the lock object that serializes use of the connection.
        /// </summary>
        public class FG2InterfaceHolder
        {
            private readonly FG2 _interface;
            private readonly ManualResetEventSlim _abortEvent;
            private Thread _updateThread;

            internal InterfaceEntry Info { get; }
            internal Dictionary<uint, FG2Device> Devices { get; }

            public FG2InterfaceHolder (string ip)
            {
                _interface = new FG2(ip);
                _abortEvent = new ManualResetEventSlim();
                Devices = new Dictionary<uint, FG2Device>();

                // Connects only long enough to read the interface info; Info stays null when the
                // connect or read fails, which GetAddInterface uses to reject the holder.
                if (_interface.Connect())
                {
                    Info = _interface.ReadInterfaceInfos();
                    _interface.Disconnect();
                }
            }

            public void Start()
            {
                // Repeated calls while the thread is alive do nothing; a stopped holder can be
                // restarted because the event is reset first.
                if (_updateThread?.IsAlive != true)
                {
                    _abortEvent.Reset();
                    _updateThread = new Thread(UpdateLoop);
                    _updateThread.Start();
                }
            }

            public void Stop()
            {
                if (_updateThread?.IsAlive == true)
                {
                    // Setting the event wakes the loop from its 10 s wait and makes the settings
                    // passes return at their next check; Join then blocks until the thread exits.
                    _abortEvent.Set();
                    _updateThread.Join();
                }
            }

            public List<uint> DiscoveryDevices()
            {
                // Waits up to 60 s for the update loop or another reader to release the
                // connection. Returns null when that wait times out, the connect fails or no hello
                // list is read; entries without a serial are left out.
                if (System.Threading.Monitor.TryEnter(_abortEvent, TimeSpan.FromSeconds(60)))
                {
                    try
                    {
                        if (_interface.Connect())
                        {
                            var hlList = _interface.ReadHelloList();
                            if (hlList != null)
                            {
                                return hlList.Where(he => he.Serial != null).Select(he => he.Serial.Value).ToList();
                            }
                        }
                    }
                    finally
                    {
                        // Disconnect runs even when Connect failed, and the lock is released on
                        // every path once it was taken.
                        _interface.Disconnect();
                        System.Threading.Monitor.Exit(_abortEvent);
                    }
                }

                return null;
            }

            /// <summary>
            /// Only serials already registered through GetAddDevice can be read, since the NetId
            /// comes from the device entry.
            /// </summary>
            public bool GetLogData(uint serial, out LogFile lf)
            {
                if (Devices.TryGetValue(serial, out var inst))
                { 
                    if (System.Threading.Monitor.TryEnter(_abortEvent, TimeSpan.FromSeconds(60)))
                {
                    try
                    {
                        if (_interface.Connect())
                        {
                            return _interface.ReadLogFile(inst.Serial, inst.NetId, out lf);

                        }
                    }
                    finally
                    {
                        _interface.Disconnect();
                        System.Threading.Monitor.Exit(_abortEvent);
                    }
                    }
                   
                }

                lf = null;

                return false;
            }

            /// <summary>
            /// Same locking and failure handling as GetLogData, but uses the incremental read.
            /// </summary>
            public bool GetLogDataIncrementalModel(uint serial, out LogFile lf)
            {
                if (Devices.TryGetValue(serial, out var inst))
                {
                    if (System.Threading.Monitor.TryEnter(_abortEvent, TimeSpan.FromSeconds(60)))
                    {
                        try
                        {
                            if (_interface.Connect())
                            {
                                return _interface.ReadLogFileIncrementalMode(inst.Serial, inst.NetId, out lf);

                            }
                        }
                        finally
                        {
                            _interface.Disconnect();
                            System.Threading.Monitor.Exit(_abortEvent);
                        }
                    }

                }

                lf = null;

                return false;
            }

            private void UpdateLoop()
            {
                // The first pass runs at once on Start; after each pass the loop waits 10 s and
                // exits when the abort event is set. An exception from any step ends only that
                // pass.
                do
                {
                    // TryEnter without a timeout: if a log read or discovery holds the connection,
                    // this pass is skipped and tried again after the next wait.
                    if (System.Threading.Monitor.TryEnter(_abortEvent))
                    {
                        try
                        {
                            if (_interface.Connect())
                            {
                                // Each step runs only if the previous one returned true, so a
                                // failed clock sync or live-list read skips all device reads and
                                // writes in this pass.
                                var a = CheckUpdateInterfaceTime();

                                if(a)
                                {
                                    var b = UpdateLiveList();
                                    if (b)
                                    {
                                        var c = UpdateDevicesSettings();

                                        if (c)
                                        {
                                            var d = WriteDevicesSettings();
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            
                        }
                        finally
                        {
                            _interface.Disconnect();
                            System.Threading.Monitor.Exit(_abortEvent);
                        }
                    }
                }
                while (!_abortEvent.Wait(TimeSpan.FromSeconds(10)));
            }

            private bool UpdateLiveList()
            {
                var liveList = _interface.ReadHelloLiveList();
                if (liveList == null)
                {
                    return false;
                }

                foreach (var item in liveList)
                {
                    // Ignore results without serial number
                    if (!item.Serial.HasValue)
                        continue;

                    // Try to find corresponding device
                    if (Devices.TryGetValue(item.Serial.Value, out FG2Device dev))
                    {
                        // NetId defaults to 1 when the live-list entry has none; a device absent
                        // from the live list keeps its previous NetId.
                        dev.NetId = item.NetId.GetValueOrDefault(1);

                        // Assign values
                        if (item.HasValue())
                        {
                            // Missing battery and measured values become NaN, a missing signal 0
                            // and a missing date DateTime.MinValue.
                            dev.BatteryUsed = item.BatteryUsed ?? Single.NaN;
                            dev.Signal = item.Signal.GetValueOrDefault();
                            dev.Value0 = CheckGetGPFloat(item.Value0);
                            dev.Value1 = CheckGetGPFloat(item.Value1);
                            dev.Value2 = CheckGetGPFloat(item.Value2);
                            dev.LastUpdate = item.UpdateDate ?? DateTime.MinValue;

                            // The callback runs on the update thread while the connection lock is
                            // held, so a slow handler delays the rest of the pass and makes log
                            // reads wait.
                            dev.OnUpdateCallback?.Invoke(dev);
                        }
                    }
                }

                return true;
            }

            private bool CheckUpdateInterfaceTime()
            {
                // Returns false, ending the pass, when the interface time is DateTime.MinValue.
                // Otherwise the clock is rewritten when the live interface time drifts more than
                // 15 s from UtcNow: 20 s of drift triggers a write whose result decides the pass,
                // while 10 s returns true without writing.
                if(_interface.InterfaceInfos?.InterfaceTime != DateTime.MinValue)
                {
                    if(Math.Abs((DateTime.UtcNow - _interface.InterfaceInfos.SWInterfaceTimeLive).TotalSeconds) > 15)
                    {
                        var wt = _interface.WriteInterfaceTime(DateTime.UtcNow);
                        if (wt)
                        {
                            _interface.InterfaceInfos.SWInterfaceTimeDiff = TimeSpan.Zero;
                        }

                        return wt;
                    } else
                    {
                        return true;
                    }
                }

                return false;
            }

            private bool UpdateDevicesSettings()
            {
                // Iterates a copy so GetAddDevice can add serials meanwhile without breaking the
                // enumeration.
                foreach(var iDev in GetDevicesSnapshot())
                {
                    // Devices not yet seen in the live list (NetId 0) are skipped.
                    if (iDev.NetId > 0)
                    {
                        if(_abortEvent.IsSet)
                        {
                            return false;
                        }

                        if (iDev.Identify == null)
                        {
                            //Update Identify when not present
                            iDev.Identify = _interface.ReadIdentifyDevice(iDev.Serial, iDev.NetId);
                        }

                        if (_abortEvent.IsSet)
                        {
                            return false;
                        }

                        // Parameters are read only after Identify is present; each is read only
                        // while missing, so a failed read is retried on the next pass.
                        if (iDev.Parameters == null && iDev.Identify != null)
                        {
                            iDev.Parameters = _interface.ReadDeviceParameters(iDev.Serial, iDev.NetId);
                        }
                    }
                }

                return true;
            }

            private bool WriteDevicesSettings()
            {
                foreach (var iDev in GetDevicesSnapshot())
                {
                    if (iDev.NetId > 0)
                    {
                        if (_abortEvent.IsSet)
                        {
                            return false;
                        }

                        // The whole Parameters object is written with Cookie set to 0;
                        // ParamsChanged stays set when the write fails, so it is retried every
                        // pass until it succeeds.
                        if (iDev.Parameters != null && iDev.ParamsChanged)
                        {
                            iDev.Parameters.Cookie = 0;
                            if (_interface.WriteParameters(iDev.Serial, iDev.NetId, iDev.Parameters))
                            {
                                iDev.ParamsChanged = false;
                            }
                        }

                        if (_abortEvent.IsSet)
                        {
                            return false;
                        }

                        // The clear-flash request likewise stays pending until ClearFlash
                        // succeeds.
                        if (iDev.ClearFlashRequest)
                        {
                            if(_interface.ClearFlash(iDev.Serial, iDev.NetId))
                            {
                                iDev.ClearFlashRequest = false;
                            }
                        }

                        if (_abortEvent.IsSet)
                        {
                            return false;
                        }

                        if (iDev.CheckUpdateTimeRequest)
                        {
                            // Update Identify
                            iDev.Identify = _interface.ReadIdentifyDevice(iDev.Serial, iDev.NetId);

                            // The request is cleared once a device time was read, whether or not
                            // the clock was off; without a device time it stays pending. Example:
                            // a device 90 s off is rewritten, one 30 s off is left alone.
                            if (iDev.Identify?.DeviceTime != null)
                            {
                                // Check for Time
                                if (Math.Abs((DateTime.UtcNow - iDev.Identify.DeviceTime.Value).TotalSeconds) > 60.0)
                                {
                                    _interface.WriteDeviceTime(iDev.Serial, iDev.NetId, DateTime.UtcNow);
                                    CLog.Instance.Write($"Updated FG2 device [{iDev.Serial}] Time", "GPFG2");
                                }

                                iDev.CheckUpdateTimeRequest = false;
                            }
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// The list is copied under the lock so the slow device I/O in the callers runs without
            /// holding it.
            /// </summary>
            private List<FG2Device> GetDevicesSnapshot()
            {
                lock (Devices)
                {
                    return Devices.Values.ToList();
                }
            }

            /// <summary>
            /// Converts a live-list reading to a float, mapping a missing value or either undefined
            /// marker to NaN.
            /// </summary>
            private static float CheckGetGPFloat(float? inFloat)
            {
                if (inFloat == null)
                    return Single.NaN;

                var f = inFloat.Value;

                if (FloatExtensions.nDef(f))
                    return Single.NaN;

                // BitConverter uses the host byte order, so b[3] is the most significant byte on
                // little-endian machines.
                var b = BitConverter.GetBytes(f);

                // Check if most significant byte is equal to 0xFD, this would be undefined.
                if (b[3] == 0xfd) //GP-FM Undefined
                    return Single.NaN;

                return f;
            }
        }

        /// <summary>
        /// State shared between the update thread, which fills NetId, Identify, Parameters and the
        /// live readings, and callers, which set the change and request flags; the thread clears
        /// those flags after successful writes.
        /// </summary>
        public class FG2Device
        {
            public IdentifyEntry Identify { get; set; }
            public uint NetId { get; set; }
            public DeviceParameters Parameters { get; set; }
            public bool ParamsChanged { get;set;}
            public bool ClearFlashRequest { get; set;}
            public bool CheckUpdateTimeRequest { get; set;}
            public uint Serial { get; set; }

            public uint Signal { get; set; }

            public Action<FG2Device> OnUpdateCallback { get; set; }

            public DateTime LastUpdate { get; set; }
            public float BatteryUsed { get; set; }

            public float Value0 { get; set; }
            public float Value1 { get; set; }
            public float Value2 { get; set; }

            /// <summary>
            /// Prefers the type from the device's identify data and falls back to the serial prefix
            /// while Identify is not loaded or has no type.
            /// </summary>
            public IdentifyEntry.DeviceType GetBestDeviceType()
            {
                if (this.Identify?.Type != null) return this.Identify.Type.Value;

                return GetDeviceTypeBySerial(this.Serial);
            }

            public static IdentifyEntry.DeviceType GetDeviceTypeBySerial(uint serial)
            {
                // Uses the first two upper-case hex digits of the serial: 0xC3001234 formats as
                // "C3001234" and gives GPFG2_EXT, while 5 formats as "05" and gives Unkown. The
                // "X2" format pads to at least two digits, so Substring never runs short.
                switch(serial.ToString("X2").Substring(0,2))
                {
                    case "C1":
                    case "C2":
                        return IdentifyEntry.DeviceType.GPFG2_AMB;
                    case "C3":
                    case "C4":
                    case "C5":
                    case "C6":
                        return IdentifyEntry.DeviceType.GPFG2_EXT;
                    case "CA":
                    case "CD":
                    case "CF":
                        return IdentifyEntry.DeviceType.GPFG2_INT;
                    case "DA":
                        return IdentifyEntry.DeviceType.GPFG2_PM;
                    case "FA":
                        return IdentifyEntry.DeviceType.GPFG2_Socket;
                    case "FB":
                        return IdentifyEntry.DeviceType.GPFG2_Converter;
                    default:
                        return IdentifyEntry.DeviceType.Unkown;
                }
            }
        }
    }
}
