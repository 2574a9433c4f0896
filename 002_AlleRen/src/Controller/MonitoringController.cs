/*
 * Runs the configured monitoring devices. It builds one driver per database device record, then
 * polls them on each device's interval and stores and forwards every successful measurement. Every
 * device operation is wrapped in an unstarted Task and handed to an IPExecutor keyed by the
 * device's host address, so all device traffic goes through that executor. The synchronous command
 * methods block on the task's Result, while log-data reads report back through a callback.
 * OnBeforeStart must load the drivers and create the executor before ControlLoop runs, and
 * OnAfterStop tears both down again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlleRen.Controller.Base;
using AlleRen.Model;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.GPFG2F;
using AlleRen.Model.Monitoring.OEMDevices;
using AlleRen.Model.Monitoring.OpcUa;
using AlleRen.Model.WebCam;
using AlleRen.Model.WebService;
using static AlleRen.Model.WebService.RequestCommand;
using AlleRen.Tools;
using RoDevicePortable.Driver.HygroLog;
using wDevicePortable.Driver.Enums;
using wExtDriverPortable.Modbus;
using static AlleRen.Model.WebService.MonitoringAddress;
using JaldaTro.Model;


namespace AlleRen.Controller
{
    
    public class MonitoringController : BaseController
    {
        /// <summary>
        /// Poll period of the control loop: device due times are checked and the watchdog is fed
        /// once per 100 ms, unless abort is signalled first.
        /// </summary>
        private static readonly TimeSpan IntervalStartMeasure = TimeSpan.FromMilliseconds(100);

        private readonly MainController _main;
        /// <summary>
        /// Filled by LoadDevices in OnBeforeStart and emptied in OnAfterStop; every lookup by
        /// device ID searches this list.
        /// </summary>
        private readonly List<BaseDevice> _devices;
        /// <summary>
        /// Created in OnBeforeStart and set to null in OnAfterStop, so tasks can be scheduled only
        /// while the controller is started.
        /// </summary>
        private IPExecutor _executor;

        protected override string LOG_CAT => "Monitoring";

        /// <summary>
        /// ID and display name pair returned by GetSupportedDevices; for Modbus entries the ID is a
        /// consecutive number counted from ConverterDriverType.ModbusDevice.
        /// </summary>
        public class IdName
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }


        public MonitoringController(MainController mainCont)
        {
            this._main = mainCont;
            this._devices = new List<BaseDevice>();
        }


        /// <summary>
        /// Drivers are loaded before the executor is created, and both exist before ControlLoop
        /// starts scheduling tasks.
        /// </summary>
        protected override void OnBeforeStart()
        {
            LoadDevices();
            _executor = new IPExecutor(20);
        }


        /// <summary>
        /// Shared GPFG2 and OPC UA state is cleared so that a restart builds fresh interfaces and
        /// clients. The executor is disposed before the GPFG2 interfaces are cleared: that runs its
        /// queued device tasks to the end, so none of them creates an interface again afterwards.
        /// </summary>
        protected override void OnAfterStop()
        {
            _devices.Clear();
            OpcUaMonitoring.Instance.ClearClients();
            _executor.Dispose();
            _executor = null;
            GPFG2Monitoring.ClearInterfaces();
        }

        /// <summary>
        /// Runs until AbortEvent is set. It subscribes to each device's UpdateDone, waits for the
        /// web service, then every 100 ms starts an update for each device that is due and not
        /// still busy.
        /// </summary>
        protected override void ControlLoop()
        {
            //Events registrieren
            //========================================================
            foreach (var dev in _devices)
            {
                dev.UpdateDone += OnDeviceUpdateDone;
            }

            foreach (var dev in _devices)
            {
                // Seeds the start time one interval before the rounded current time, so the first
                // due check lines up with the interval grid: with a one-minute interval and a
                // rounded now of 10:00, the start time becomes 9:59 and the first update is due
                // from 10:00 on.
                dev.LastUpdateStartTime = DateTime.UtcNow.RoundToNearest(dev.Interval).Subtract(dev.Interval);
            }

            //Auf den WebService warten
            //------------------------------------------------
            int tickStart = Environment.TickCount;
            // Waits at most 15 seconds for the web service, checking every 100 ms; the loop goes
            // on after the timeout even if the service never becomes enabled.
            do
            {
                if (_main.WebServiceIsEnabled())
                    break;

                Thread.Sleep(100);
            } while (!Ticks.TimedOut(tickStart, 15 * 1000));


            do
            {
                var now = DateTime.UtcNow;
                
                //Check all devices if update should start
                //========================================================
                foreach (var dev in _devices)
                {
                    // Due time is the last rounded start time plus the device interval.
                    var nextUpdateTime = dev.LastUpdateStartTime.Add(dev.Interval);

                    //Ungültige Fehlbestimmung korrigieren
                    //--------------------------------------------------
                    if ((nextUpdateTime - DateTime.UtcNow).TotalMinutes > (dev.Interval.TotalMinutes * 3.0))
                    {
                        CLog.Instance.Write($"Correcting wrong \"next measure time\" for device {dev.SQLID}", LOG_CAT);
                        nextUpdateTime = DateTime.MinValue;
                    }

                    // Updated acts as a busy gate: a device that is due but still running its
                    // previous update is skipped on this pass and checked again 100 ms later.
                    if ((nextUpdateTime <= now) && dev.Updated.IsSet)
                    {
                        //Update starten
                        //--------------------------------------------------
                        var task = new Task(() => UpdateMeasurement(dev));
                        // The continuation opens the gate again however the update ends, including
                        // when it throws, so one failing update does not stop the device for good.
                        task.ContinueWith(ut => dev.Updated.Set());

                        // The gate is closed before the task is scheduled, so the next 100 ms pass
                        // cannot start a second update for the same device.
                        dev.Updated.Reset();
                        // The start time is stored rounded to the interval, so due times stay on
                        // the interval grid instead of drifting by the 100 ms polling delay.
                        dev.LastUpdateStartTime = now.RoundToNearest(dev.Interval);
                        ScheduleDeviceTask(dev, task);
                    }
                }

                //Watchdog aktualisieren
                //--------------------------------------------------
                _main.HandleWatchdogUpdate(nameof(MonitoringController));
            } while (!AbortEvent.Wait(IntervalStartMeasure));

            //Event wieder abmelden
            //========================================================
            foreach (var dev in _devices)
            {
                // Handlers are removed on the way out, so a later start's subscriptions are not
                // added on top of these.
                dev.UpdateDone -= OnDeviceUpdateDone;
            }
        }


        /// <summary>
        /// Returns null for an unknown device ID. Otherwise it blocks the caller until the executor
        /// has run the read; an exception inside the driver call comes back out of Result as an
        /// AggregateException.
        /// </summary>
        public PropertyCommandResult ReadProperties(uint devId)
        {
            //Daten einlesen
            //---------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Eigenschaften auslesen
            //---------------------------------
            var task = new Task<PropertyCommandResult>(() => dev.ReadProperties());
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        /// <summary>
        /// Führt ein Update des Ziel-Monitoring-Gerätes durch.
        /// Wird direkt innerhalb des Gerätethreads aufgerufen
        /// </summary>
        private void UpdateMeasurement(BaseDevice dev)
        {
            // Abort is checked only once, at the start, so an update already retrying still
            // finishes its retries and Check.
            if (AbortEvent.IsSet)
                return;

            dev.Update();

            //Retry??
            //------------------------------------------------
            if (!dev.Available)
            {
                // At most two retries, three seconds apart, each time the device is still
                // unavailable after an Update. In the worst case that is three Update calls and
                // six seconds of sleep, all spent inside the device's executor task.
                for (int retryNum = 1; retryNum <= 2; retryNum++)
                {
                    Thread.Sleep(3 * 1000);
                    dev.Update();

                    if (dev.Available)
                    {
                        CLog.Instance.Write($"Number of update retries: {retryNum} for device {dev.Description}", LOG_CAT);
                        break;
                    }
                }
            }

            // Check runs after the last attempt whether or not the device became available.
            dev.Check();
        }


        /// <summary>
        /// Same pattern as ReadProperties: null for an unknown ID, otherwise the caller waits for
        /// the executor to run the write with the given bytes.
        /// </summary>
        public PropertyCommandResult WriteProperties(uint devId, byte[] data)
        {
            //Daten einlesen
            //---------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Eigenschaften schreiben
            //---------------------------------
            var task = new Task<PropertyCommandResult>(() => dev.WriteProperties(data));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }


        /// <summary>
        /// Hands the new configuration to every Modbus driver without filtering; each
        /// MeasureDeviceModbus.UpdateConfig decides whether it applies to that device. This runs on
        /// the caller's thread, not through the executor.
        /// </summary>
        public void UpdateModbusDeviceConfig(ModbusDeviceConfig config)
        {
            //passende Modbus-Geräte zum Update markieren
            //-----------------------------------------------
            foreach (var dev in _devices)
            {
                if (dev is MeasureDeviceModbus modbusDev)
                {
                    modbusDev.UpdateConfig(config);
                }
            }
        }

        /// <summary>
        /// The adjust and relay commands below share one shape: find the device by ID (null, or
        /// false for SwitchRelais, when it is unknown), wrap the single driver call in a task,
        /// route it through the device's host and block until it is done.
        /// </summary>
        public AdjustCommandResult ReadAdjustInfos(uint devId, byte prbIdx, MeasurePointType mpType)
        {
            //Daten einlesen
            //-------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Adjust auslesen
            //--------------------
            var task = new Task<AdjustCommandResult>(() => dev.ReadAdjustInfo(prbIdx, mpType));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        public AdjustCommandResult AcquireDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, float refValue)
        {
            //Daten einlesen
            //-------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Adjust aufnehmen
            //--------------------
            var task = new Task<AdjustCommandResult>(() => dev.Acquire(prbIdx, mpType, refValue, returnInfos));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        public AdjustCommandResult DeleteAcquiredDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, byte ptIdx)
        {
            //Daten einlesen
            //-------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //nicht "adjusted" Aufnahme löschen
            //------------------------------------
            var task = new Task<AdjustCommandResult>(() => dev.DeleteAcquired(prbIdx, mpType, ptIdx, returnInfos));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        public AdjustCommandResult AdjustDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, bool delPoints, DateTime adjDate)
        {
            //Daten einlesen
            //-------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Adjust starten
            //--------------------
            var task = new Task<AdjustCommandResult>(() => dev.Adjust(prbIdx, mpType, returnInfos, delPoints, adjDate));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }


        public AdjustCommandResult AcquireAdjustDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, float refValue, bool delPoints, DateTime adjDate)
        {
            //Daten einlesen
            //-------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Acquire + Adjust starten
            //----------------------------
            var task = new Task<AdjustCommandResult>(() => dev.AcquireAdjust(prbIdx, mpType, refValue, returnInfos, delPoints, adjDate));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        public AdjustCommandResult DeleteAdjustDevice(uint devId, byte prbIdx, MeasurePointType mpType, bool returnInfos, DateTime delDate)
        {
            //Daten einlesen
            //---------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return null;


            //Adjust löschen
            //--------------------------
            var task = new Task<AdjustCommandResult>(() => dev.DeleteUserAdjust(prbIdx, mpType, returnInfos, delDate));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        public bool SwitchRelais(uint devId, int relIdx, int relSet)
        {
            //Daten einlesen
            //----------------------------
            var dev = GetDeviceById(devId);
            if (dev == null)
                return false;


            //Schaltvorgang starten
            //----------------------------
            var task = new Task<bool>(() => dev.SwitchRelais(relIdx, relSet));
            ScheduleDeviceTask(dev, task);
            return task.Result;
        }

        /// <summary>
        /// Discovery gets ScheduleIPTask as its scheduler, so probing an address goes through the
        /// same per-host executor as the regular device traffic.
        /// </summary>
        public List<DiscoverResult> DiscoveryDevices(MonitoringAddress discoveryAddr)
        {
            return DeviceDiscovery.Discover(discoveryAddr, ScheduleIPTask, _main);
        }


        /// <summary>
        /// Reports its result only through the callback, with null on failure. The callback runs on
        /// the calling thread when the request is answered early or from the database, and on the
        /// continuation's thread when the device has to be asked.
        /// </summary>
        public void ReadLogDataAsync(RequestCommandEntry cmd, DateTime from, DateTime to, Action<RequestCommandEntry, List<Value>> callback)
        {
            var dev = GetDeviceById(cmd.DeviceId);
            if (dev == null)
            {
                callback?.Invoke(cmd, null);
                return;
            }

            // A device that currently has fewer probes than its configured used probes is answered
            // with null at once, without touching the database or the device.
            if (dev.Probes.Count < dev.UsedProbes.Count)
            {
                callback?.Invoke(cmd, null);
                return;
            }


            //Daten für den Datenbankbereich holen
            //----------------------------------------------------
            var dbFrom = from.AddSeconds(1);
            var dbTo = to.AddSeconds(-1);
            var dbLogData = _main.GetAllDbValues(dev.SQLID, dbFrom, dbTo);
            if (dbLogData.Count > 0)
            {
                //Prüfen, ob die Daten zumindestens bei bis zum Anfang lückenlos vorhanden sind
                //----------------------------------------------------
                var minLogDbTime = dbLogData[0].Timestamp;
                // Local data is used only if it starts no later than 1.25 intervals after the
                // requested start; with a 60 s interval and a start of 10:00:00, the first stored
                // timestamp must be 10:01:15 or earlier.
                if (minLogDbTime <= from.AddSeconds(dev.Interval.TotalSeconds * 1.25))
                {
                    //Prüfen, ob die Daten bis zu irgendwann lückenlos vorhanden sind
                    //----------------------------------------------------
                    var validUntil = minLogDbTime;
                    var maxSpace = dev.Interval.TotalSeconds * 1.25;

                    // Timestamps are made distinct and sorted, so several values sharing one
                    // timestamp count as a single point when gaps are measured.
                    var timestamps = dbLogData.Select(ld => ld.Timestamp).Distinct().ToList();
                    timestamps.Sort();

                    // Walks forward until the first gap larger than 1.25 intervals. With a 60 s
                    // interval, points at 10:00:30, 10:01:30, 10:02:30 and 10:05:00 give gaps of
                    // 60, 60 and 150 s, so validUntil stops at 10:02:30.
                    for (int idx = 1; idx < timestamps.Count; idx++)
                    {
                        if (!((timestamps[idx] - timestamps[idx - 1]).TotalSeconds <= maxSpace))
                            break;

                        validUntil = timestamps[idx];
                    }


                    //Wenn die DB-Daten plausibel sind, diese verwenden
                    //----------------------------------------------------
                    if (validUntil >= minLogDbTime)
                    {
                        CLog.Instance.Write($"Data restored from local db [DeviceID: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
                        // Only rows up to the end of the gap-free run are returned; the device is
                        // not asked for the part after the gap.
                        var restLogData = dbLogData.Where(ld => ld.Timestamp <= validUntil).ToList();
                        callback?.Invoke(cmd, restLogData);
                        return;
                    }
                }
            }


            //Daten neu vom Gerät laden
            //------------------------------
            var getTask = new Task<List<Value>>(() => dev.GetLogData(dbFrom, dbTo));
            // A faulted or cancelled read gives null. A successful read is first saved locally
            // with SaveRemoteLogValues and then passed to the callback.
            getTask.ContinueWith(resT =>
            {
                var monLog = resT.Status == TaskStatus.RanToCompletion ? resT.Result : null;
                if (monLog != null)
                {
                    _main.SaveRemoteLogValues(monLog);
                    CLog.Instance.Write($"Data restored from remote device [DeviceID: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
                    callback?.Invoke(cmd, monLog);
                }
                else
                {
                    callback?.Invoke(cmd, null);
                }
            });

            ScheduleDeviceTask(dev, getTask);
        }


        public byte[] GetWebCamImage(WebCamConfig config)
        {
            // If the address cannot be parsed from the URL, the image request is scheduled under
            // the empty host key.
            var ip = string.Empty;
            try { ip = Helper.GetIPFromURL(config.Url); } catch { }

            // The async image fetch is blocked on inside the task, so it occupies its executor
            // slot until the image has arrived, and the caller blocks again on Result.
            var task = new Task<byte[]>(() => SimpleWebCamDevice.GetImage(config.Url, config.Username, config.Password).GetAwaiter().GetResult());
            ScheduleIPTask(ip, task);
            return task.Result;
        }


        /// <summary>
        /// Gibt eine Info zurück, ob aktuell ein Monitoring-Gerät angeschlossen ist.
        /// Dies wird anhand der Anzahl der erfolgreichen Updates geprüft.
        /// </summary>
        /// <returns></returns>
        public bool IsDeviceConnected()
        {
            // True as soon as at least one device reported itself available after its last update;
            // an empty device list gives false.
            int countAvail = 0;
            foreach (var dev in _devices)
            {
                if (dev.Available)
                    countAvail++;
            }

            return countAvail > 0;
        }

        public bool IsNoDeviceConfigured()
        {
            return _devices.Count == 0;
        }

        public List<IdName> GetSupportedDevices()
        {
            var items = new List<IdName>();

            // Lists every driver type except none and ModbusDevice; Modbus devices are added one
            // by one from the main controller below.
            foreach (ConverterDriverType drvType in Enum.GetValues(typeof(ConverterDriverType)).Cast<ConverterDriverType>().Where(dt => dt != ConverterDriverType.none).Where(dt => dt != ConverterDriverType.ModbusDevice))
            {
                var item = new IdName() { Id = (int)drvType, Name = GetDriverName(drvType) };
                items.Add(item);
            }


            //Dynamisch erkannte Modbus-Geräte hinzufügen
            //------------------------------------------------
            var modbusDevices = _main.GetModbusDevices();
            // Modbus entries get consecutive IDs starting at the ModbusDevice value; with three
            // names they get ModbusDevice, ModbusDevice+1 and ModbusDevice+2. CreateDeviceDriver's
            // default branch accepts any driver type at or above that value.
            int modbusDevId = (int)ConverterDriverType.ModbusDevice;
            foreach (var modbusDevice in modbusDevices)
            {
                items.Add(new IdName() { Id = modbusDevId, Name = modbusDevice });
                modbusDevId++;
            }


            //HW Only: Treiber-Id 23 rausfiltern
            //------------------------------------------------
            if (!Helper.IsRunningAsSoftware)
                items = items.Where(d => d.Id != 23).ToList();

            return items;
        }

        /// <summary>
        /// A record whose driver cannot be created is logged and left out, and the remaining
        /// records still load; a null driver is skipped silently.
        /// </summary>
        private void LoadDevices()
        {
            _devices.Clear();

            foreach (var dbdev in _main.LoadDevices())
            {
                try
                {
                    var monDev = CreateDeviceDriver(dbdev);
                    if (monDev != null)
                        _devices.Add(monDev);
                }
                catch (Exception ex)
                {
                    CLog.Instance.Write($"Error creating device driver: {ex.Message}", LOG_CAT);
                }
            }
        }


        private BaseDevice CreateDeviceDriver(Device dbdev)
        {
            BaseDevice monDev = null;

            // The stored integer driver type is cast straight to the enum, so a value without a
            // named member falls into the default branch.
            var devType = (ConverterDriverType)dbdev.DriverType;
            switch (devType)
            {
                case ConverterDriverType.RoAscii:
                    // A blank slave address falls back to 99 here and to 255 for HLNT below; a
                    // non-numeric one makes int.Parse throw, which LoadDevices catches and logs.
                    monDev = new MeasureDeviceA3000(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, 19200, string.IsNullOrWhiteSpace(dbdev.SlaveAddress) ? 99 : int.Parse(dbdev.SlaveAddress), " ", dbdev.IsSlave, dbdev.Serial.ToString());
                    break;

                case ConverterDriverType.HLNT:
                    monDev = new MeasureDeviceHLNT(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, 19200, string.IsNullOrWhiteSpace(dbdev.SlaveAddress) ? 255 : int.Parse(dbdev.SlaveAddress), " ", dbdev.IsSlave, dbdev.Serial.ToString());
                    break;

                case ConverterDriverType.GeoPrecision:
                    monDev = new MeasureDeviceGPFG2(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, dbdev.Serial, dbdev.IpAddress);
                    break;

                case ConverterDriverType.OEM_DatExel8017A:
                case ConverterDriverType.OEM_DatExel8017V:
                    // Unlike the cases above, the Modbus-based drivers use TryParse, so a blank or
                    // non-numeric slave address quietly becomes slave ID 1.
                    monDev = new MeasureDeviceDatexel8017(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, int.TryParse(dbdev.SlaveAddress, out int modbusSlaveId) ? modbusSlaveId : 1, dbdev.Properties);
                    break;

                case ConverterDriverType.OEM_DatExel8014:
                    monDev = new MeasureDeviceDatexel8014(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, int.TryParse(dbdev.SlaveAddress, out int modbusSlaveId2) ? modbusSlaveId2 : 1, dbdev.Properties);
                    break;

                case ConverterDriverType.OEM_RedLion16TC:
                    monDev = new MeasureDeviceRedLion16TC(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, int.TryParse(dbdev.SlaveAddress, out int modbusSlaveId4) ? modbusSlaveId4 : 1);
                    break;

                case ConverterDriverType.OEM_ApexR5:
                    monDev = new MeasureDeviceApexR5(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress);
                    break;

                case ConverterDriverType.ALMO6:
                    monDev = new MeasureDeviceAlmo6(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, byte.TryParse(dbdev.SlaveAddress, out byte modbusSlaveId5) ? modbusSlaveId5 : (byte)1);
                    break;

                case ConverterDriverType.OpcUaDevice:
                    monDev = new MeasureDeviceOpcUa(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, dbdev.Serial, OpcUaMonitoring.Instance);
                    break;

                default:
                    // Dynamic Modbus devices, and records of type none, become drivers only when a
                    // slave address is set; otherwise null is returned and the record is skipped.
                    if ((int)devType >= (int)ConverterDriverType.ModbusDevice || devType == ConverterDriverType.none)
                    {
                        if (!string.IsNullOrEmpty(dbdev.SlaveAddress))
                            monDev = LoadModbusDevice(dbdev);
                    }
                    break;
            }

            return monDev;
        }


        /// <summary>
        /// The record's SlaveAddress is used here as the key for looking up the Modbus device
        /// configuration, not as a bus address.
        /// </summary>
        private BaseDevice LoadModbusDevice(Device dbdev)
        {
            //die Modbus-Konfiguration einlesen
            //-------------------------------------------
            var conf = _main.GetModbusDeviceConfig(dbdev.SlaveAddress);


            //Device Driver erzeugen
            //-------------------------------------------
            return new MeasureDeviceModbus(dbdev.SQLID, dbdev.Intervall, dbdev.UsedProbes, "TCP", dbdev.IpAddress, conf);
        }


        /// <summary>
        /// Works out the host key for each driver type from its port or interface address. Types
        /// not listed, such as the Datexel, RedLion and ApexR5 drivers, keep the empty string, so
        /// all of their tasks share one empty key.
        /// </summary>
        private void ScheduleDeviceTask(BaseDevice dev, Task task)
        {
            var ip = string.Empty;

            if (dev is MeasureDeviceA3000 measDevA)
                ip = measDevA.Driver.PortAddress;
            else if (dev is MeasureDeviceHLNT measDevHlnt)
                ip = ((HygroLogBase)measDevHlnt.Driver).PortAddress;
            else if (dev is MeasureDeviceGPFG2 measDevGpfg2)
                ip = measDevGpfg2.InterfaceAddress;
            else if (dev is MeasureDeviceModbus measDevModbus)
                ip = ((ModbusTCPClient)measDevModbus.Driver).PortAddress;
            else if (dev is MeasureDeviceAlmo6 measDevAlmo6)
                ip = ((ModbusTCPClient)measDevAlmo6.Driver).PortAddress;
            else if (dev is MeasureDeviceOpcUa measDevOpcUa)
                ip = measDevOpcUa.GetHostAddress();

            ScheduleIPTask(ip, task);
        }


        /// <summary>
        /// Only the part before the first colon is kept, so "host:502" and "host" map to the same
        /// executor key.
        /// </summary>
        private void ScheduleIPTask(string ip, Task task)
        {
            //Portadresse richtigstellen, da ggf. mit Port angegeben
            //------------------------------------------------------
            ip = ip.Split(':')[0];

            //Task an Executor schicken
            //-------------------------------
            _executor.RunIPTask(ip, task);
        }


        /// <summary>
        /// Successful updates are saved to the database first and then sent through the web
        /// service, both on the thread that raised the event; failed updates are only logged with
        /// their status message.
        /// </summary>
        private void OnDeviceUpdateDone(object sender, BaseDevice.UpdateDoneEventArgs e)
        {
            var dev = sender as BaseDevice;

            if (e.Result)
            {
                //Werte in der Datenbank hinterlegen
                //-----------------------------------
                _main.SaveDeviceValues(dev, e.TimeStamp);

                //Send data via WebService
                //-----------------------------------
                var updateData = CreateWebServiceData(dev, e.TimeStamp);
                _main.SendUpdateDeviceData(updateData);
            }
            else
            {
                CLog.Instance.Write($"Device failed {dev.SQLID} {e.StatusMsg}", LOG_CAT);
            }
        }

        /// <summary>
        /// Builds the web-service payload from the device's current probe values. A missing signal
        /// strength is sent as short.MaxValue and a missing battery level as 0xff.
        /// </summary>
        private static DeviceUpdateCollectorData CreateWebServiceData(BaseDevice dev, DateTime timeStamp)
        {
            var retval = new DeviceUpdateCollectorData()
            {
                FormatVersion = 1,
                RSSI = dev.Signal ?? short.MaxValue,
                ID = dev.SQLID,
                Type = 0,
                Serial = dev.GetNumericSerial(),
                TimeStamp = timeStamp.GetUInt(),
                Flags = DeviceStatusFlags.Normal,
                Battery = dev.Battery ?? 0xff
            };

            // Probes and values keep the device's own order; each value carries its type as a byte
            // plus its flags and reading.
            foreach (var probe in dev.Probes)
            {
                var prbData = new DeviceUpdateCollectorData.ProbeUpdateCollectorData()
                {
                    Serial = probe.GetNumericSerial()
                };

                foreach (var val in probe.Values)
                {
                    var valData = new DeviceUpdateCollectorData.ValueUpdateCollectorData()
                    {
                        ValueType = (byte)val.Type,
                        ValueFlags = val.Flags,
                        Value = val.Value
                    };

                    prbData.Values.Add(valData);
                }

                retval.Probes.Add(prbData);
            }

            return retval;
        }


        /// <summary>
        /// Linear search that returns the first device with a matching ID, or null when there is
        /// none.
        /// </summary>
        private BaseDevice GetDeviceById(uint devId)
        {
            foreach (var dev in _devices)
            {
                if (dev.SQLID == devId)
                    return dev;
            }
            return null;
        }

        /// <summary>
        /// Display names for the supported-devices list; any type not listed here, including none,
        /// is shown as "?".
        /// </summary>
        private static string GetDriverName(ConverterDriverType item)
        {
            switch (item)
            {
                case ConverterDriverType.RoAscii: return "AirChip 3000 (HFx, CRP5, etc.)";
                case ConverterDriverType.HLNT: return "HL-NT / HygroLogNT";
                case ConverterDriverType.GeoPrecision: return "HL-RC";
                case ConverterDriverType.OEM_DatExel8017A: return "RMS-8ADC-L-R-A";
                case ConverterDriverType.OEM_DatExel8017V: return "RMS-8ADC-L-R-V";
                case ConverterDriverType.OEM_DatExel8014: return "RMS-4RTD-L-R";
                case ConverterDriverType.OEM_RedLion16TC: return "RedLion E3-16ISOTC";
                case ConverterDriverType.ALMO6: return "ALMO 6";
                case ConverterDriverType.OEM_ApexR5: return "Lighthouse ApexR5";
                case ConverterDriverType.ModbusDevice: return "Modbus Device";
                case ConverterDriverType.OpcUaDevice: return "OPC UA Node";
                default: return "?";
            }
        }
    }
}
