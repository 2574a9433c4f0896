/*
 * Runs an RF gateway: it keeps one SimplewRfController radio session built from a GatewayRfConfig,
 * tracks the devices assigned to it by serial, and passes commands between MainController and
 * those devices. Queued commands wait per device and are sent one at a time whenever that device's
 * measurement or sync telegram arrives. "At once" commands go through a separate thread that
 * transmits only in this gateway's own time slot. Firmware updates download and check an image,
 * switch the radio to a fixed update configuration and then serve the image in parts on request. A
 * periodic control loop expires stale work and restarts the radio, and the shared state is guarded
 * by _sync.
 */
using System.Collections.Concurrent;
using System.Text;

using AlleRen.Model;
using AlleRen.Model.Database;
using AlleRen.Model.WebService;
using static AlleRen.Model.WebService.RequestCommand;
using AlleRen.Tools;

using wDeviceWin.PortDrivers;

using wDevicePortable.Driver;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.FirmwareUpdate;
using wDevicePortable.Driver.Measurement;
using wDevicePortable.Driver.RfInit;
using wDevicePortable.Driver.SyncRequest;
using wDevicePortable.PortDriver;
using wDevicePortable.Wireless.DriverSimple;
using wDevicePortable.Wireless.PortDriver;

using WebServiceCommand = AlleRen.Model.WebService.WebServiceCommand;

namespace AlleRen.Controller
{
    public class RFGatewayController : Base.BaseController
    {
        #region CONSTANTS
        /// <summary>
        /// Period of ControlLoop. Expiry checks, controller restart attempts and watchdog updates
        /// happen at most this often, so a timed-out command may stay queued up to ten seconds past
        /// its TimeOutAt.
        /// </summary>
        private static readonly TimeSpan IntervalCheck = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Grace added to the update deadline after each update-mode switch and after each info or
        /// data request from the device. The first deadline comes from the command's own timeout
        /// instead.
        /// </summary>
        private static readonly TimeSpan FwUpdateAddTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Radio address, channel and net id used while a firmware update runs.
        /// RestartWithOtherConfig switches to them, SendFwUpdateResponse always addresses them, and
        /// EndFwUpdateMode returns to _rFCfg.
        /// </summary>
        private static readonly byte RfUpdateAddress = 254;
        private static readonly Amb8626Channel RfUpdateChannel = Amb8626Channel.ch50Hz;
        private static readonly byte RfUpdateNetId = 1;

        /// <summary>
        /// Raw codes cast to ResponseStatus in answers: 255 when the target serial has no
        /// assignment and 128 when a firmware update is refused. Progress answers reuse the same
        /// field with values from 10 to 100.
        /// </summary>
        private const byte StatusNotAssigned = 255;
        private const byte StatusFwUpdateRejected = 128;
        #endregion

        #region INTERNAL TYPES
        /// <summary>
        /// Radio settings for one gateway. Index and Count split the sync second into slots for
        /// at-once commands: with Count 3 and Index 1, this gateway sends only in seconds where
        /// second % 3 is 1.
        /// </summary>
        public class GatewayRfConfig
        {
            public byte Address
            {
                get; set;
            }

            public Amb8626Channel Channel
            {
                get; set;
            }

            public byte NetId
            {
                get; set;
            }

            public byte Index
            {
                get; set;
            }

            public byte Count
            {
                get; set;
            }

            /// <summary>
            /// Compares field by field. Two nulls count as equal, and null versus non-null counts
            /// as different. SetRFConfig uses this to skip a restart when the same settings arrive
            /// again.
            /// </summary>
            public static bool Ident(GatewayRfConfig? cfg1, GatewayRfConfig? cfg2)
            {
                if (cfg1 == null && cfg2 == null)
                    return true;
                if (cfg1 == null && cfg2 != null)
                    return false;
                if (cfg1 != null && cfg2 == null)
                    return false;
                if (cfg1!.Address != cfg2!.Address)
                    return false;
                if (cfg1.Channel != cfg2.Channel)
                    return false;
                if (cfg1.NetId != cfg2.NetId)
                    return false;
                if (cfg1.Index != cfg2.Index)
                    return false;
                if (cfg1.Count != cfg2.Count)
                    return false;
                return true;
            }

            /// <summary>
            /// Requires a non-zero Address, Channel and NetId. Index and Count are not checked, so
            /// a config can be valid with any slot values.
            /// </summary>
            public bool Valid()
            {
                if (Address == 0)
                    return false;
                if (Channel == 0)
                    return false;
                if (NetId == 0)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Runtime state for one assigned serial. Commands holds pending commands, served one per
        /// received measurement or sync telegram. Measure keeps the last measurement so that resent
        /// values can be recognised.
        /// </summary>
        public class AssignedDevice
        {
            public byte Address
            {
                get; set;
            }

            public uint Serial
            {
                get; set;
            }

            public TimeSpan Interval
            {
                get; set;
            }

            public sbyte RSSI
            {
                get; set;
            }

            public ConcurrentQueue<SimplePendingCommand> Commands
            {
                get; set;
            }

            public MeasurementData_Rf? Measure
            {
                get; set;
            }

            public AssignedDevice()
            {
                Commands = new();
            }
        }
        #endregion
        #region Members     
        /// <summary>
        /// _sync guards the controller, the config, the init window and the firmware-update fields.
        /// _assignedDevices is a concurrent dictionary so it can also be read from the receive
        /// handlers, which take no lock.
        /// </summary>
        private readonly MainController _main;
        private readonly object _sync = new();
        private readonly ConcurrentDictionary<uint, AssignedDevice> _assignedDevices = new();

        /// <summary>
        /// Feeds ProcessAtOnceCommands. It is created in StartRFController and completed, joined
        /// and disposed in StopRFController, so it is null whenever no controller runs.
        /// </summary>
        private BlockingCollection<RequestCommandEntry>? _atOnceCommandQueue;

        private SimplewRfController? _rFCont;
        private GatewayRfConfig? _rFCfg;

        private Thread? _atOnceCommandThread;

        /// <summary>
        /// Open device-init window. A non-zero id means incoming INIT telegrams are acknowledged
        /// and reported under that command id. The end is an Environment.TickCount value in
        /// milliseconds, checked by ControlLoop.
        /// </summary>
        private uint _openInitCommandId;
        private int _openInitCommandEndTicks;

        /// <summary>
        /// State of the single firmware update allowed at a time. It is set in
        /// ProcessFirmwareUpdateCommand, read by the update telegram handlers, and reset together
        /// by EndFwUpdateMode and StopRFController.
        /// </summary>
        private uint _openFwUpdateDeviceSerial = 0;
        private uint _openFwUpdateCommandId = 0;
        private ushort _openFwUpdateFirmwareId = 0;
        private byte[]? _openFwUpdateFirmwareData = null;
        private byte _openFwUpdateFirmwarePartLength = 0;
        private DateTime _fwUpdateTimeoutTime = DateTime.MinValue;
        private bool _inFwUpdateMode = false;
        private int _lastFwUpdateProgressSent = 0;
        #endregion

        #region Properties
        protected override string LOG_CAT
        {
            get
            {
                return "RFGateway";
            }
        }

        /// <summary>
        /// False when no controller exists, including after a failed start.
        /// </summary>
        public bool RfControllerRunning
        {
            get
            {
                return _rFCont?.Running ?? false;
            }
        }
        #endregion

        #region Constructors/Destructors
        public RFGatewayController(MainController main)
        {
            _main = main;
            _assignedDevices = new();
        }
        #endregion

        #region Base Overrides
        protected override void OnBeforeStart()
        {
        }

        /// <summary>
        /// Stops the radio under the lock. This also ends the at-once thread and clears the
        /// assignments and the update state.
        /// </summary>
        protected override void OnAfterStop()
        {
            lock (_sync)
            {
                StopRFController();
            }
        }

        /// <summary>
        /// Each pass runs under _sync, then updates the watchdog outside the lock. The loop ends
        /// when AbortEvent is set, because Wait then returns true.
        /// </summary>
        protected override void ControlLoop()
        {

            do
            {
                lock (_sync)
                {
                    if (_rFCont is not null)
                    {

                        // Closes the init window once its tick deadline passes. An end value of
                        // zero means no window is open.
                        if (_openInitCommandEndTicks != 0)
                        {
                            if (Environment.TickCount > _openInitCommandEndTicks)
                            {
                                _openInitCommandId = 0;
                                _openInitCommandEndTicks = 0;
                            }
                        }
                        //Remove timed out commands
                        foreach (AssignedDevice d in _assignedDevices.Values)
                        {
                            // Only the head of each queue is examined. Expired heads are dropped
                            // one after another, and the scan stops at the first head that is
                            // still valid, so an expired command behind a valid one keeps waiting.
                            // Dropped commands get no response.
                            do
                            {
                                if (d.Commands.TryPeek(out SimplePendingCommand? c))
                                {
                                    if (DateTime.UtcNow > c.TimeOutAt)
                                    {
                                        if (d.Commands.TryDequeue(out c))
                                        {
                                            CLog.Instance.Write($"RF Command dequeued do to timeout: {(RfCommand)c.Command} [ID:{c.CommandId}]", LOG_CAT);
                                        }
                                    }
                                    else { break; }
                                }
                            } while (d.Commands.Count > 0);
                        }
                        // When an update's deadline passes, the normal radio config is restored
                        // without answering the update command.
                        if (_inFwUpdateMode)
                        {
                            if (DateTime.UtcNow > _fwUpdateTimeoutTime)
                            {
                                //Module config resetted by timeout 
                                EndFwUpdateMode(false, WebServiceCommand.ResponseStatus.Error);
                            }
                        }
                    }
                    // Also runs after a failed start, so a valid config is retried on every pass
                    // until the controller starts.
                    if (_rFCont == null)
                    {
                        if (_rFCfg?.Valid() ?? false)
                        {
                            StartRFController();
                        }
                    }
                }

                // The watchdog is updated on every pass, whether or not a controller is running.
                _main.HandleWatchdogUpdate("RFGatewayController");
            }
            while (!AbortEvent.Wait(IntervalCheck));

        }
        #endregion

        #region Public functions
        /// <summary>
        /// A valid config that differs from the current one restarts the radio, while an identical
        /// one changes nothing. Null or invalid input stops the radio and forgets the config.
        /// Because StopRFController clears every assignment, each restart is followed by passing
        /// true to SetRequestRFAssignments.
        /// </summary>
        public void SetRFConfig(GatewayRfConfig? cfg)
        {
            lock (_sync)
            {
                if (cfg?.Valid() == true)
                {
                    if (_rFCfg == null || !GatewayRfConfig.Ident(cfg, _rFCfg))
                    {
                        StopRFController();
                        _rFCfg = cfg;
                        StartRFController();
                        _main.SetRequestRFAssignments(true);
                    }
                }
                else
                {
                    StopRFController();
                    _rFCfg = null;
                    _main.SetRequestRFAssignments(false);
                }
            }
        }

        /// <summary>
        /// Adds or updates an assignment keyed by serial; interval is in seconds. An update keeps
        /// the existing queue, RSSI and last measurement. Disabling removes the entry and answers
        /// each of its queued commands with ErrorNotAssigned. Disabling an unknown serial only
        /// logs.
        /// </summary>
        public void SetAssigment(byte address, uint serial, bool enabled, ushort interval)
        {
            lock (_sync)
            {
                if (enabled)
                {
                    if (!_assignedDevices.ContainsKey(serial))
                    {
                        _assignedDevices[serial] = new AssignedDevice()
                        {
                            Address = address,
                            Serial = serial,
                            Interval = TimeSpan.FromSeconds(interval)
                        };
                    }
                    else
                    {
                        _assignedDevices[serial].Address = address;
                        _assignedDevices[serial].Interval = TimeSpan.FromSeconds(interval);
                    }
                    CLog.Instance.Write($"Device assigned <{serial}>", LOG_CAT);
                }
                else
                {
                    AssignedDevice? dev = null;
                    if (_assignedDevices.ContainsKey(serial))
                    {
                        _assignedDevices.TryRemove(serial, out dev);
                    }
                    CLog.Instance.Write($"Device un-assigned <{serial}>", LOG_CAT);

                    if (dev != null)
                    {
                        AnswerOpenUnassignedDevCommands(dev);
                    }
                }
            }
        }

        /// <summary>
        /// Opens or closes the init window. endTimeTicks is compared directly with
        /// Environment.TickCount, so it is an absolute tick value, not a duration.
        /// </summary>
        public void StartDeviceInit(uint commandId, bool enabled, int endTimeTicks)
        {
            lock (_sync)
            {
                _openInitCommandId = enabled ? commandId : 0;
                _openInitCommandEndTicks = enabled ? endTimeTicks : 0;
            }
        }

        /// <summary>
        /// Transmits the init data at most twice. The device is assigned, with the same address and
        /// interval, only after a send succeeds. Requires a running controller.
        /// </summary>
        public bool SendRFDeviceInitData(uint serial, byte addr, ushort interval, byte waitBeforeListen, byte receiveDuration)
        {
            lock (_sync)
            {
                var send = _rFCont!.TranceiveDeviceInitData(serial, addr, interval, waitBeforeListen, receiveDuration);
                if (!send)
                {
                    //Retry once
                    CLog.Instance.Write("Send init failed, retry...", LOG_CAT);
                    send = _rFCont!.TranceiveDeviceInitData(serial, addr, interval, waitBeforeListen, receiveDuration);
                }
                if (send)
                {
                    SetAssigment(addr, serial, true, interval);
                }
                return send;
            }
        }

        /// <summary>
        /// LOGDATA may be answered from the local database, and FW_UPDATE starts the update flow.
        /// Every other command waits in the device queue until the device next transmits. Unknown
        /// serials are answered with status 255.
        /// </summary>
        public void SendDeviceCommand(RequestCommandEntry cmd)
        {
            lock (_sync)
            {
                var dev = GetAssignedDevice(cmd.DeviceId);
                if (dev != null)
                {
                    switch (cmd.CommandType)
                    {
                        case RfCommand.LOGDATA:
                            ProcessLogDataCommand(dev, cmd);
                            break;
                        case RfCommand.FW_UPDATE:
                            ProcessFirmwareUpdateCommand(dev, cmd);
                            break;
                        default:
                            AddCommandForDeviceToQueue(dev, cmd);
                            break;
                    }
                }
                else
                {
                    _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusNotAssigned, new SimplePendingCommand()
                    {
                        CommandId = cmd.CommandId,
                        Command = cmd.Command
                    });

                }
            }
        }

        /// <summary>
        /// Hands the command to the at-once thread without taking the lock. With no controller
        /// running the queue is null, and the command is neither sent nor answered.
        /// </summary>
        public void SendDeviceCommandAtOnce(RequestCommandEntry cmd)
        {
            _atOnceCommandQueue?.Add(cmd);
        }

        /// <summary>
        /// Builds a snapshot for diagnostics under the lock. Returns null when no controller runs.
        /// </summary>
        public object? GetDebugObject()
        {
            lock (_sync)
            {
                if (_rFCont == null)
                    return null;

                return new
                {
                    _rFCfg!.Channel,
                    _rFCfg.NetId,
                    _rFCfg.Address,
                    Assigned = _assignedDevices.Select(d => new
                    {
                        SerialNumber = d.Key,
                        DoCollectInterval = d.Value.Interval,
                        RSSI = d.Value.RSSI,
                        Payload = d.Value.Measure,
                        Commands = d.Value.Commands.Select(c => new
                        {
                            CommandId = c.CommandId,
                            Command = ((RfCommand)c.Command).ToString(),
                            TimeoutAt = c.TimeOutAt
                        }).ToList()
                    }).ToList()
                };
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns null when the serial is not assigned.
        /// </summary>
        private AssignedDevice? GetAssignedDevice(uint serial)
        {
            if (_assignedDevices.TryGetValue(serial, out var dev))
            {
                return dev;
            }
            return null;
        }

        /// <summary>
        /// Maps a measurement to the web-service shape. The RSSI is reinterpreted as a byte, so -70
        /// becomes 186. Type and Flags are narrowed to bytes, and each measured value becomes one
        /// ValueUpdateRFData.
        /// </summary>
        private static DeviceUpdateRFData CreateWebServiceData(MeasurementData_Rf meas, byte addr, sbyte rssi, bool paired)
        {
            DeviceUpdateRFData data = new DeviceUpdateRFData()
            {
                Paired = paired,
                Address = addr,
                RSSI = (byte)rssi,
                Type = (byte)meas.DeviceType,
                Serial = meas.Serial,
                TimeStamp = meas.MeasureTime.GetUInt(),
                Flags = (byte)meas.Flags,
                Battery = meas.Battery,
                ProbeSerial = meas.ProbeSerial
            };
            foreach (var value in meas.Values)
            {
                ValueUpdateRFData wupl = new ValueUpdateRFData()
                {
                    ValueType = (byte)value.ValueType,
                    ValueFlags = (byte)value.ValueFlags,
                    Value = value.Value
                };
                data.Values.Add(wupl);
            }
            return data;
        }

        /// <summary>
        /// Derives a sync offset in milliseconds from the channel number: 100 ms less for each
        /// channel above 106 and 100 ms more for each channel below. For example, channel 110 gives
        /// -400 and channel 100 gives 600.
        /// </summary>
        private static long CalcChannelSyncOffset(Amb8626Channel channel)
        {
            var chNr = (int)channel;
            var offsetAdd = (chNr - 106) * -100; //the real timing may be a little different (see wDeviceRfGatewayController.SyncOffset)

            return offsetAdd;
        }

        /// <summary>
        /// Empties the queue, answering every pending command with ErrorNotAssigned.
        /// </summary>
        private void AnswerOpenUnassignedDevCommands(AssignedDevice dev)
        {
            do
            {
                if (!dev.Commands.TryDequeue(out var c)) break;
                _main.SendRFCommandResponse(WebServiceCommand.ResponseStatus.ErrorNotAssigned, c);
            } while (true);
        }

        /// <summary>
        /// Fire-and-forget: runs a on the thread pool and, if cb is given, runs cb after a
        /// finishes, whether or not a threw. Nothing awaits the task.
        /// </summary>
        private static void Async(Action a, Action? cb = null)
        {
            var t = Task.Run(a);
            if (cb != null)
                t.ContinueWith(_ => cb());
        }

        /// <summary>
        /// Body of the at-once thread. GetConsumingEnumerable blocks until a command arrives and
        /// ends once adding is completed. Commands still queued when StopRFController completes the
        /// queue are skipped by the first check.
        /// </summary>
        private void ProcessAtOnceCommands()
        {
            foreach (var cmd in _atOnceCommandQueue!.GetConsumingEnumerable())
            {
                if (_atOnceCommandQueue.IsAddingCompleted)
                    return;
                if (AbortEvent.IsSet)
                    return;

                AssignedDevice? dev = null;
                // The lock is polled in 50 ms steps instead of waited on, because StopRFController
                // holds _sync while joining this thread. Checking IsAddingCompleted lets the
                // thread leave so the join can finish.
                while (!Monitor.TryEnter(_sync, 50))
                {
                    if (_atOnceCommandQueue.IsAddingCompleted)
                        return;
                }
                try
                {
                    dev = GetAssignedDevice(cmd.DeviceId);
                }
                finally
                {
                    Monitor.Exit(_sync);
                }

                if (dev != null)
                {
                    // TimeOutAt stays MinValue because this command never enters a device queue.
                    // Its lifetime is bounded by cmd.Timeout in the loop below.
                    SimplePendingCommand pcmd = new SimplePendingCommand()
                    {
                        CommandId = cmd.CommandId,
                        Command = cmd.Command,
                        ParameterData = cmd.CommandData,
                        TimeOutAt = DateTime.MinValue
                    };
                    int startTicks = Environment.TickCount;
                    // Retries about every 5 ms until the send succeeds, cmd.Timeout seconds pass,
                    // the gateway aborts or the queue is completed. A command that times out gets
                    // no response.
                    do
                    {
                        //Wait for the send window of this gateway within the sync second
                        var rfCont = _rFCont;
                        if (rfCont == null)
                            break;
                        // Sends only in this gateway's slot and only in the 850–950 ms part of
                        // that second, measured on the clock shifted by SyncOffset. Example: with
                        // Count 2 and Index 0, a shifted time of 12.900 s is inside the window and
                        // 13.900 s is not.
                        var syncNow = DateTime.UtcNow.AddMilliseconds(rfCont.SyncOffset);
                        bool inSlot = syncNow.Second % _rFCfg!.Count == _rFCfg.Index;
                        bool inWindow = syncNow.Millisecond >= 850 && syncNow.Millisecond <= 950;
                        if (inSlot && inWindow)
                        {
                            CLog.Instance.Write("RF OUT ASYNC", "");
                            // No-answer mode sends once in the first window and finishes without
                            // any response. Otherwise a failed transceive is retried in later
                            // windows.
                            if (cmd.GatewayModeType == RequestCommandEntry.EGatewayModeType.ForwardRFAtOnceNoAns)
                            {
                                rfCont.SendRFCommandWithoutSync(dev.Address, pcmd);
                                break;
                            }
                            if (rfCont.TranceiveRFCommandWithoutSync(dev.Address, pcmd) == SimplewRfController.CommandStatus.Ok)
                            {
                                _main.SendRFCommandResponse(WebServiceCommand.ResponseStatus.OK, pcmd);
                                break;
                            }
                        }
                        if (Ticks.TimedOut(startTicks, cmd.Timeout * 1000) || AbortEvent.Wait(5))
                            break;
                    } while (!_atOnceCommandQueue.IsAddingCompleted);
                }
                else
                {
                    // Unknown serials get status 255, the same as in SendDeviceCommand.
                    _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusNotAssigned, new SimplePendingCommand()
                    {
                        CommandId = cmd.CommandId,
                        Command = cmd.Command
                    });
                }
            }
        }
        #endregion

        #region RF Gateway control
        /// <summary>
        /// Opens the radio on the platform port and keeps only a controller that starts and reports
        /// Running. On success it applies the channel offset, seeds the sync clock from UTC,
        /// subscribes to received telegrams and starts a fresh at-once queue and thread. On failure
        /// _rFCont stays null and ControlLoop tries again.
        /// </summary>
        private void StartRFController()
        {
            var portType = GetAmber8665PortType();

            var cont = new SimplewRfController(portType, GetAmber8665PortAddress(), _rFCfg!.Channel, _rFCfg!.Address, _rFCfg!.NetId);
            if (cont.Start() && cont.Running)
            {
                _rFCont = cont;
                _rFCont.SyncOffset = CalcChannelSyncOffset(_rFCfg.Channel);
                _rFCont.SetSyncTimeSource(DateTime.UtcNow);
                _rFCont.SyncRxEvent += OnSyncRxEvent;
                _atOnceCommandQueue = [];
                _atOnceCommandThread = new Thread(ProcessAtOnceCommands);
                _atOnceCommandThread.Start();
                CLog.Instance.Write($"RfGateway started: Channel <{_rFCfg!.Channel}> NetId <{_rFCfg!.NetId}>", LOG_CAT);
            }
            else
            {
                cont.Stop();
                cont = null;
            }
        }

        /// <summary>
        /// Stops and unsubscribes the controller and clears all assignments. The at-once queue is
        /// completed before its thread is joined, so the thread's loop can exit. Update state is
        /// then reset as in EndFwUpdateMode, but without changing the radio config or sending a
        /// response. Queued device commands are dropped without answers.
        /// </summary>
        private void StopRFController()
        {
            if (_rFCont != null)
            {
                _rFCont.Stop();
                _rFCont.SyncRxEvent -= OnSyncRxEvent;
                _rFCont = null;
                _assignedDevices.Clear();
                _atOnceCommandQueue!.CompleteAdding();
                _atOnceCommandThread?.Join();
                _atOnceCommandQueue.Dispose();
                _atOnceCommandQueue = null;
                _atOnceCommandThread = null;
                _openFwUpdateDeviceSerial = 0;
                _openFwUpdateCommandId = 0;
                _openFwUpdateFirmwareId = 0;
                _openFwUpdateFirmwareData = null;
                _openFwUpdateFirmwarePartLength = 0;
                _fwUpdateTimeoutTime = DateTime.MinValue;
                _inFwUpdateMode = false;
                _lastFwUpdateProgressSent = 0;

                CLog.Instance.Write($"RfGateway stopped", LOG_CAT);
            }
        }

        /// <summary>
        /// RS232 on Linux, an FTDI USB port on other platforms.
        /// </summary>
        private static Type GetAmber8665PortType()
        {
            if (Helper.IsLinux)
                return typeof(RS232);

            return typeof(USB_FTDI);
        }

        private static string GetAmber8665PortAddress()
        {
            return MainController.GetAmber8665PortAddress();
        }
        #endregion

        #region FW Update
        /// <summary>
        /// Joins the arrays in order into one new array. For example, [0xA9, status] followed by a
        /// 5-byte payload gives 7 bytes.
        /// </summary>
        private static byte[] Concat(params byte[][] inArr)
        {
            int outLength = 0, i = 0;
            foreach (var x in inArr)
                outLength += x.Length;
            var output = new byte[outLength];
            foreach (var x in inArr)
            {
                x.CopyTo(output, i);
                i += x.Length;
            }
            return output;
        }

        /// <summary>
        /// Restores the radio to _rFCfg and, if asked, sends the final status under the open update
        /// command id. It then resets every update field so a new update can start. Requires a
        /// running controller.
        /// </summary>
        private void EndFwUpdateMode(bool sendResult, WebServiceCommand.ResponseStatus status)
        {
            _rFCont!.RestartWithOtherConfig(_rFCfg!.Address, (byte)_rFCfg!.Channel, _rFCfg.NetId);
            Async(
                () => CLog.Instance.Write("Module config resetted from FW UPDATE", LOG_CAT)
            );
            if (sendResult)
            {
                _main.SendRFCommandResponse(status, new SimplePendingCommand()
                {
                    CommandId = _openFwUpdateCommandId,
                    Command = (byte)RfCommand.FW_UPDATE
                });
            }
            _openFwUpdateDeviceSerial = 0;
            _openFwUpdateCommandId = 0;
            _openFwUpdateFirmwareId = 0;
            _openFwUpdateFirmwareData = null;
            _openFwUpdateFirmwarePartLength = 0;
            _fwUpdateTimeoutTime = DateTime.MinValue;
            _inFwUpdateMode = false;
            _lastFwUpdateProgressSent = 0;
        }

        /// <summary>
        /// Clamps to 10..100 and rounds to whole tens using Math.Round's default round-to-even
        /// rule, so 54 gives 50 and 45 gives 40. The tens value itself is sent as the status code,
        /// and only when it differs from the last one sent, so repeated requests do not repeat
        /// answers.
        /// </summary>
        private void SendRfUpdateProgress(double percent)
        {
            percent = Math.Max(percent, 10);
            percent = Math.Min(percent, 100);

            int realProgress = (int)Math.Round(percent / 10) * 10;

            if (!object.Equals(realProgress, _lastFwUpdateProgressSent))
            {
                _lastFwUpdateProgressSent = realProgress;
                WebServiceCommand.ResponseStatus status = (WebServiceCommand.ResponseStatus)(byte)realProgress;
                _main.SendRFCommandResponse(status, new SimplePendingCommand()
                {
                    CommandId = _openFwUpdateCommandId,
                    Command = (byte)RfCommand.FW_UPDATE
                });
            }
        }

        /// <summary>
        /// Applied to the id requested in the command. The result is the id that later device
        /// requests must match, and the id that mode 0 sends to the device.
        /// </summary>
        private static ushort CheckReplaceMiniLoggerFwId(ushort cmdFwId)
        {
            ushort useFwId = cmdFwId;

            FirmwareID fwId = (FirmwareID)cmdFwId;
            switch (fwId)
            {
                //Replace mini-logger firmware with normal logger firmware
                case FirmwareID.MINILOGGER_V230mini:
                case FirmwareID.MINILOGGER_F230:
                case FirmwareID.MINILOGGER_RFIDF230:
                    useFwId = (ushort)FirmwareID.RFLOGGERIII_V230;
                    break;
                default:
                    break;
            }
            return useFwId;
        }

        /// <summary>
        /// Answers a log-data request from local storage when the database covers its start without
        /// gaps. Otherwise the request is queued for the device.
        /// </summary>
        private void ProcessLogDataCommand(AssignedDevice dev, RequestCommandEntry cmd)
        {
            //Get the time window to retrieve from local database
            var from = DateTime.MinValue;
            var to = DateTime.MinValue;
            using (var ms = new MemoryStream(cmd.CommandData))
            {
                from = ms.ReadDateTime();
                to = ms.ReadDateTime();
            }
            // The search window is narrowed by one second at each end, so values stamped exactly
            // at from or to are excluded.
            var timeSearchFrom = from.AddSeconds(1);
            var timeSearchTo = to.AddSeconds(-1);

            var locDbValues = _main.GetAllRfDbValues(cmd.DeviceId, timeSearchFrom, timeSearchTo);
            if (locDbValues.Count > 0)
            {
                //Check value time backlog
                var timesCheck = locDbValues.Select(ld => ld.Timestamp).Distinct().Order().ToList();

                var addrInterval = dev.Interval;
                var loggedFirst = locDbValues[0].Timestamp;
                // Local data is used only if its first value lies within one device interval after
                // from. The distinct sorted timestamps are then walked while each gap is at most
                // the interval. Example: interval 60 s and values at from+30, +90, +150 and +300 s
                // give gaps of 60, 60 and 150. validUntil is therefore from+150, and only the
                // first three values are sent.
                if (loggedFirst <= from.Add(addrInterval))
                {
                    DateTime validUntil = loggedFirst;
                    for (int i = 1; i < timesCheck.Count; i++)
                    {
                        if (timesCheck[i] - timesCheck[i - 1] <= addrInterval)
                        {
                            validUntil = timesCheck[i];
                        }
                        else { break; }
                    }

                    if (validUntil >= loggedFirst)
                    {
                        CLog.Instance.Write($"RF Data restored from local db [DeviceSerial: <{cmd.DeviceId}>, CommandID: <{cmd.CommandId}>]", LOG_CAT);
                        
                        var usevalues = locDbValues.Where(ld => ld.Timestamp <= validUntil).ToList();
                        //send the reponse
                        _main.SendLocalLoggedRFData(cmd, usevalues);
                        return;
                    }
                }
            }
            //Forward to device
            AddCommandForDeviceToQueue(dev, cmd);
        }

        /// <summary>
        /// Validates a downloaded image and arms the update. It runs under _sync from
        /// SendDeviceCommand, and the download is waited for synchronously, so the lock stays held
        /// until the download finishes. Any failed check answers status 128 and leaves update mode
        /// off.
        /// </summary>
        private void ProcessFirmwareUpdateCommand(AssignedDevice dev, RequestCommandEntry cmd)
        {
            //If an firmware update is in progress, we got to stop here and return the current state
            if (_inFwUpdateMode)
            {
                _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusFwUpdateRejected, new SimplePendingCommand()
                {
                    CommandId = cmd.CommandId,
                    Command = cmd.Command
                });
                return;
            }
            //We will get a firmware-url and an document-id and optional a timeout for the overall update.
            var parPart = new byte[cmd.CommandData.Length - 3];//size of date of param system data
            Array.Copy(cmd.CommandData, 0, parPart, 0, parPart.Length);
            var strParts = Encoding.UTF8.GetString(parPart).Split('\0');
            var fileUrl = FirmwareDownloadUrlBuilder.GetDownloadAddressFromPathAndDocumentId(strParts[0], strParts[1]);
            //with the url and document-id, convert it to: path + file

            //Donwload firmware from web
            var dlData = _main.DownloadFile(fileUrl).GetAwaiter().GetResult();

            if (dlData == null)
            {
                _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusFwUpdateRejected, new SimplePendingCommand()
                {
                    CommandId = cmd.CommandId,
                    Command = cmd.Command
                });
                return;
            }

            // Layout of the downloaded image: firmware bytes, a two-byte id, the bitwise
            // complement of that id, then a CRC16 over everything before it. Example: 1006 bytes
            // give 1000 firmware bytes, with the id at 1000, the complement at 1002 and the CRC at
            // 1004.
            var fwData = new byte[dlData.Length - 6];
            Array.Copy(dlData, 0, fwData, 0, fwData.Length);
            var crc16Cmp = BitConverter.ToUInt16(dlData, fwData.Length + 4);

            var crc16 = CRC16.CalcCRC16(dlData, 0, fwData.Length + 4);
            if (crc16Cmp != crc16)
            {
                _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusFwUpdateRejected, new SimplePendingCommand()
                {
                    CommandId = cmd.CommandId,
                    Command = cmd.Command
                });
                return;
            }

            // The id must match its stored complement. It must also equal the id in the command,
            // unless the image is the bootloader.
            var fw_id = BitConverter.ToUInt16(dlData, fwData.Length);
            var fw_id_cmp = (ushort)~BitConverter.ToUInt16(dlData, fwData.Length + 2);
            var fw_id_cmd = BitConverter.ToUInt16(cmd.CommandData, parPart.Length);

            if (fw_id != fw_id_cmp)
            {
                _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusFwUpdateRejected, new SimplePendingCommand()
                {
                    CommandId = cmd.CommandId,
                    Command = cmd.Command
                });
                return;
            }

            if (fw_id_cmd != fw_id)
            {
                if (fw_id != (ushort)FirmwareID.BOOTLOADER) //allow BootLoader without checking ID
                {
                    _main.SendRFCommandResponse((WebServiceCommand.ResponseStatus)StatusFwUpdateRejected, new SimplePendingCommand()
                    {
                        CommandId = cmd.CommandId,
                        Command = cmd.Command
                    });
                    return;
                }
            }

            _openFwUpdateDeviceSerial = cmd.DeviceId;
            _openFwUpdateCommandId = cmd.CommandId;
            _openFwUpdateFirmwareId = CheckReplaceMiniLoggerFwId(fw_id_cmd);
            _openFwUpdateFirmwarePartLength = 0;
            // Kept for serving parts: the firmware plus the id and its complement, without the
            // CRC. That is 1004 bytes in the example above.
            _openFwUpdateFirmwareData = new byte[dlData.Length - 2];
            Array.Copy(dlData, 0, _openFwUpdateFirmwareData, 0, _openFwUpdateFirmwareData.Length);
            // The first deadline comes from the command timeout in seconds. Each later step moves
            // it to now plus FwUpdateAddTimeout.
            _fwUpdateTimeoutTime = DateTime.UtcNow.AddSeconds(cmd.Timeout);
            _inFwUpdateMode = true;
            _lastFwUpdateProgressSent = 0;
            /*
             * Build command: [ Mode: 0..NetConfig, 1..Automatic ] byte + [ FirmwareID: Word (only for mode 1) ]
             */
            if (cmd.CommandData[cmd.CommandData.Length - 1] == 0)
            {
                //Mode 0
                using (var ms = new MemoryStream())
                {
                    // Mode 0 rewrites the parameters as automatic mode plus the chosen id and
                    // queues the command to the device. The device's successful answer reaches
                    // HandleFwUpdateCommandAnswer, which then switches the radio.
                    ms.Write((byte)1); //Automatic
                    ms.Write(_openFwUpdateFirmwareId); //FW id
                    cmd.CommandData = ms.ToArray();
                }
                //Set module to update mode
                AddCommandForDeviceToQueue(dev, cmd);
            }
            else
            {
                //Mode 1

                //Set module to update mode
                _rFCont!.RestartWithOtherConfig(RfUpdateAddress, (byte)RfUpdateChannel, RfUpdateNetId);
                // Any other mode byte switches the radio right away without queuing anything to
                // the device, and reports 10 as the first progress.
                SendRfUpdateProgress(10);
                CLog.Instance.Write("Module config changed to FW UPDATE", LOG_CAT);
            }
        }

        /// <summary>
        /// The command expires cmd.Timeout seconds from now; ControlLoop and HandleCommandAnswer
        /// both check this TimeOutAt.
        /// </summary>
        private static void AddCommandForDeviceToQueue(AssignedDevice dev, RequestCommandEntry cmd)
        {
            SimplePendingCommand scmd = new SimplePendingCommand()
            {
                CommandId = cmd.CommandId,
                Command = cmd.Command,
                ParameterData = cmd.CommandData,
                TimeOutAt = DateTime.UtcNow.AddSeconds(cmd.Timeout)
            };
            dev.Commands.Enqueue(scmd);
        }
        #endregion

        #region Incoming RF telegrams
        /// <summary>
        /// Dispatches a received telegram: the first data byte selects the command, and the
        /// remaining bytes are passed on.
        /// </summary>
        private void OnSyncRxEvent(object? sender, Amb8626RxTelegram rx)
        {
            var rfCmd = (RfCommand)rx.Data[0];

            int startOffset = 1;

            var rfData = new byte[rx.Data.Length - 1];
            Array.Copy(rx.Data, startOffset, rfData, 0, rfData.Length);

            switch (rfCmd)
            {
                case RfCommand.INIT:
                    ProcessIncomingInitRequest(rfData);
                    break;
                case RfCommand.MEAS:
                    ProcessIncomingMeasurement(rx, rfData);
                    break;
                case RfCommand.SYNC:
                    ProcessIncomingSyncRequest(rx, rfData);
                    break;
                case RfCommand.FW_UPDATE:
                    ProcessIncomingFirwareUpdate(rx, rfData);
                    break;
                default:
                    Async(
                        () => CLog.Instance.Write($"Unkown incoming RF command: {rfCmd}", LOG_CAT)
                    );
                    break;
            }
        }

        /// <summary>
        /// Acts only while an init window is open. The request is acknowledged at once by serial,
        /// then reported to MainController under the window's command id on the thread pool, and
        /// the window is closed afterwards. Outside a window, requests are only logged.
        /// </summary>
        private void ProcessIncomingInitRequest(byte[] rfData)
        {
            if (_openInitCommandId != 0)
            {
                var req = new RfInitRequestData();
                req.DeserializeReadAnswer(rfData);
                _rFCont!.SendInitRequestAck(req.Serial);

                Async(
                    () => _main.OnRfDeviceInitRequestReceived(_openInitCommandId, req),
                    () =>
                    {
                        _openInitCommandId = 0;
                        _openInitCommandEndTicks = 0;
                    }
                );
            }
            else
            {
                Async(
                    () => CLog.Instance.Write("Not-responeded incoming init request", LOG_CAT)
                );
            }
        }

        /// <summary>
        /// Every new measurement is stored and forwarded, with paired showing whether the serial is
        /// assigned. For an assigned device, its command queue is served first, before storage and
        /// forwarding run on the thread pool. A measurement with the same MeasureTime as the last
        /// one is treated as a resend and only logged.
        /// </summary>
        private void ProcessIncomingMeasurement(Amb8626RxTelegram rx, byte[] rfData)
        {
            //Create MeassureData from received payload for device (assigned or not)
            var meas = new MeasurementData_Rf();
            meas.DeserializeReadAnswer(rfData);

            bool doUseData = true;

            //Check assigned or not
            var dev = GetAssignedDevice(meas.Serial);

            if (dev != null)
            {
                //Assigned, find pending commands for this device serial and target address

                ProcessDeviceCommands(rx, dev);//and sends back them if any and start a new tranceive window, if not,
                //send a blank answer back.
                doUseData = ((dev.Measure == null) || (dev.Measure.MeasureTime != meas.MeasureTime));

                dev.Measure = meas;
                dev.RSSI = rx.Rssi;

            }

            //Handle measure data
            Async(
                 () =>
                 {
                     if (doUseData)
                     {
                         _main.SaveRFDeviceValues(meas);
                         // The telegram's source address is reported, not the address stored in
                         // the assignment.
                         var data = CreateWebServiceData(meas, rx.SourceAddress, rx.Rssi, dev != null);
                         _main.SendUpdateRFDeviceData(data);
                     }
                     else
                     {
                         CLog.Instance.Write($"Ignoring resent measure values for <{meas.Serial}>", LOG_CAT);
                     }
                 }
            );
        }

        /// <summary>
        /// Sync requests from unassigned serials get no reply.
        /// </summary>
        private void ProcessIncomingSyncRequest(Amb8626RxTelegram rx, byte[] rfData)
        {
            var req = new SyncRequestData_Rf();
            req.DeserializeReadAnswer(rfData);
            var dev = GetAssignedDevice(req.Serial);
            if (dev != null)
            {
                ProcessDeviceCommands(rx, dev);
            }
        }

        /// <summary>
        /// Sends at most one queued command per received telegram, to the sender's address. With an
        /// empty queue, a plain sync is sent instead. The command's answer is handled on the thread
        /// pool.
        /// </summary>
        private void ProcessDeviceCommands(Amb8626RxTelegram rx, AssignedDevice dev)
        {
            if (dev.Commands.TryDequeue(out var pcmd))
            {
                //Do 1 command
                SimplewRfController.CommandStatus result = _rFCont!.TranceiveRFCommandWithSync(rx.SourceAddress, pcmd);

                Async(
                    () => HandleCommandAnswer(result, dev, pcmd)
                );
            }
            else
            {
                //Do sync
                _rFCont!.SendSync(rx.SourceAddress);
            }
        }

        /// <summary>
        /// Update telegrams carry a subcommand byte followed by its payload. Requests for another
        /// firmware id, or requests arriving before the image or part length is known, are ignored
        /// without reply.
        /// </summary>
        private void ProcessIncomingFirwareUpdate(Amb8626RxTelegram rx, byte[] rfData)
        {
            var updCmd = (RfFwUpdateCommand)rfData[0];
            var data = new byte[rfData.Length - 1];
            Array.Copy(rfData, 1, data, 0, data.Length);

            switch (updCmd)
            {
                case RfFwUpdateCommand.RF_FWUPD_MODE:
                    var fwInfoReq = new FirmwareUpdateData_Rf_UpdateInfo();
                    fwInfoReq.DeserializeReadAnswer(data);

                    if (object.Equals((ushort)fwInfoReq.FirmwareId, _openFwUpdateFirmwareId)
                        && _openFwUpdateFirmwareData != null
                        && fwInfoReq.PartLength > 0)
                    {
                        _openFwUpdateFirmwarePartLength = fwInfoReq.PartLength;

                        // The part count is filled in from the stored image. For example, 1004
                        // bytes in 64-byte parts give 16 parts, the last holding 44 bytes.
                        fwInfoReq.PartCount = (ushort)Math.Ceiling((double)_openFwUpdateFirmwareData!.Length / _openFwUpdateFirmwarePartLength);
                        //send firmware version/id + the firmware part length + the firmware i overall checksum?
                        SendFwUpdateResponse(rx.SourceAddress, 0x80, fwInfoReq);
                        _fwUpdateTimeoutTime = DateTime.UtcNow.Add(FwUpdateAddTimeout);

                        Async(
                            () =>
                            {
                                SendRfUpdateProgress(20);
                                CLog.Instance.Write($"FW Update Info Request ID: {fwInfoReq.FirmwareId}", LOG_CAT);
                            }
                        );
                    }
                    break;
                case RfFwUpdateCommand.RF_FWUPD_DATA:
                    var fwDataReq = new FirmwareUpdateData_Rf_DataPart();
                    fwDataReq.DeserializeReadAnswer(data);

                    if (object.Equals((ushort)fwDataReq.FirmwareId, _openFwUpdateFirmwareId)
                        && _openFwUpdateFirmwareData != null
                        && _openFwUpdateFirmwarePartLength > 0
                        && fwDataReq.PartNr * _openFwUpdateFirmwarePartLength < _openFwUpdateFirmwareData.Length)
                    {
                        //Data part
                        int length = Math.Min(_openFwUpdateFirmwarePartLength, _openFwUpdateFirmwareData!.Length - fwDataReq.PartNr * _openFwUpdateFirmwarePartLength);
                        // The requested part starts at PartNr times the part length, and the last
                        // part may be shorter. For example, part 15 of a 1004-byte image in
                        // 64-byte parts is 44 bytes.
                        var part = new byte[length];
                        Array.Copy(_openFwUpdateFirmwareData!, fwDataReq.PartNr * _openFwUpdateFirmwarePartLength, part, 0, length);

                        //Check part for FF mode
                        int ffCount = 0;
                        // When the requested part is all 0xFF, the following full parts that are
                        // also all 0xFF are counted too, so one reply can cover a run of blank
                        // parts. The scan stops at the first non-blank part and never includes the
                        // final part.
                        if (part.IsAllFF())
                        {
                            ffCount++;
                            while (_openFwUpdateFirmwareData!.Length - (fwDataReq.PartNr + ffCount) * _openFwUpdateFirmwarePartLength > _openFwUpdateFirmwarePartLength)
                            {
                                var full_part = new byte[_openFwUpdateFirmwarePartLength];
                                Array.Copy(_openFwUpdateFirmwareData!, (fwDataReq.PartNr + ffCount) * _openFwUpdateFirmwarePartLength, full_part, 0, _openFwUpdateFirmwarePartLength);
                                if (full_part.IsAllFF())
                                {
                                    ffCount++;
                                }
                                else { break; }
                            }
                        }
                        // A normal reply carries the data. A blank-run reply sets ModeFFFF and
                        // replaces PartNr with the run length. Example with 64-byte parts: a run
                        // of three blank parts starting at part 3 sends PartNr 3 and counts
                        // progress up to (3 + 3) * 64 = 384 bytes.
                        int max = 0, count = 0;
                        if (ffCount == 0)
                        {
                            fwDataReq.ModeFFFF = false;
                            fwDataReq.Data = part;
                            SendFwUpdateResponse(rx.SourceAddress, 0x80, fwDataReq);

                            max = _openFwUpdateFirmwareData!.Length;
                            count = Math.Min(max, (fwDataReq.PartNr + 1) * _openFwUpdateFirmwarePartLength);
                        }
                        else
                        {
                            ushort partNrAddOld = fwDataReq.PartNr;
                            fwDataReq.ModeFFFF = true;
                            fwDataReq.PartNr = (ushort)ffCount;

                            SendFwUpdateResponse(rx.SourceAddress, 0x80, fwDataReq);

                            max = _openFwUpdateFirmwareData!.Length;
                            count = Math.Min(max, (partNrAddOld + fwDataReq.PartNr) * _openFwUpdateFirmwarePartLength);
                        }
                        _fwUpdateTimeoutTime = DateTime.UtcNow.Add(FwUpdateAddTimeout);

                        Async(
                            () =>
                            {
                                /*
                                 * Set progress here from 30% to 90%
                                 * max: 100% count: ?
                                 * 
                                 * formula: (count/max*100)*0.6+30          
                                 * progress relative: ((count/max*100) / 100 ) * (90-30) + 30 
                                 */
                                double progress = (((double)count / (double)max) *100*0.6)+30;

                                // Example: 5000 of 20000 bytes gives 45, which
                                // SendRfUpdateProgress reports as 40.
                                SendRfUpdateProgress(progress);
                                CLog.Instance.Write($"FW Update Data Request {count}/{max}", LOG_CAT);
                            }
                        );
                    }
                    break;
                // Acknowledged with an empty end object. Progress 100 and the final OK answer then
                // follow on the thread pool, and the radio returns to its normal config.
                case RfFwUpdateCommand.RF_FWUPD_END:
                    //Affirm with firmware version

                    var endUpdCmd = new FirmwareUpdateData_Rf_EndUpdate();
                    SendFwUpdateResponse(rx.SourceAddress, 0x80, endUpdCmd);

                    Async(
                        () =>
                        {
                            SendRfUpdateProgress(100);
                            CLog.Instance.Write("FW Update End", LOG_CAT);
                            EndFwUpdateMode(true, WebServiceCommand.ResponseStatus.OK);
                        }
                    );
                    break;
            }
        }

        /// <summary>
        /// Update replies always go out on the update channel and net id, framed as 0xA9 and the
        /// status byte ahead of the serialized payload.
        /// </summary>
        private void SendFwUpdateResponse(byte addr, byte status, FirmwareUpdateData_Rf cmd)
        {
            var tel = new Amb8626TxTelegram();
            tel.TargetAddress = addr;
            tel.TargetChannel = (byte)RfUpdateChannel;
            tel.TargetNetId = RfUpdateNetId;
            tel.Data = Concat([0xA9, status], cmd.SerializeWriteParameter());

            _rFCont!.SendTelegram(tel);
        }

        /// <summary>
        /// Runs on the thread pool after a queued command's transceive. Success answers OK, except
        /// for FW_UPDATE, whose final answer comes from the update flow. On failure, the command is
        /// re-queued at the tail for the device's next transmission while its TimeOutAt still lies
        /// ahead; an expired command is dropped without an answer.
        /// </summary>
        private void HandleCommandAnswer(SimplewRfController.CommandStatus result, AssignedDevice dev, SimplePendingCommand pcmd)
        {

            CLog.Instance.Write($"{((RfCommand)pcmd.Command)}: {result.ToString()}", LOG_CAT);

            if (result == SimplewRfController.CommandStatus.Ok)
            {
                if (pcmd.Command == (byte)RfCommand.FW_UPDATE)
                {
                    HandleFwUpdateCommandAnswer(dev, pcmd);
                }
                else
                {
                    _main.SendRFCommandResponse(WebServiceCommand.ResponseStatus.OK, pcmd);
                }
            }
            else
            {
                //Try next "Round" if timout time is not reached yet
                if (DateTime.UtcNow < pcmd.TimeOutAt)
                {
                    dev.Commands.Enqueue(pcmd);
                }
            }
        }

        /// <summary>
        /// Acts only for the open update's serial and command id. The device has accepted update
        /// mode, so the radio switches to the update config, the deadline is extended and progress
        /// 10 is reported.
        /// </summary>
        private void HandleFwUpdateCommandAnswer(AssignedDevice dev, SimplePendingCommand pcmd)
        {
            bool fwSourceEq = object.Equals(dev.Serial, _openFwUpdateDeviceSerial);
            bool fwCmdIdEq = object.Equals(pcmd.CommandId, _openFwUpdateCommandId);

            if (fwSourceEq && fwCmdIdEq)
            {
                //The Update-Mode command answer is received here
                //Set module to update mode
                _rFCont!.RestartWithOtherConfig(RfUpdateAddress, (byte)RfUpdateChannel, RfUpdateNetId);
                _fwUpdateTimeoutTime = DateTime.UtcNow.Add(FwUpdateAddTimeout);
                SendRfUpdateProgress(10); //prepared
                CLog.Instance.Write("Module config changed to FW UPDATE", LOG_CAT);
            }
        }
        #endregion

    }
}
