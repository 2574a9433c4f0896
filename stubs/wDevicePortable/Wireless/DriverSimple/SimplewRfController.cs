// Stand-in for the maker's SimplewRfController (wDevicePortable.Wireless.DriverSimple): the radio module on the USB dongle and the
// RF loggers it hears. The dongle and the loggers come from the file described in RfDongleFile (environment variable RF_DONGLE_FILE).
// Once started, each logger sends MEAS at its interval, between two measurements SYNC (assigned) or INIT (not assigned yet), and
// answers the commands the gateway hands it. A logger put into update mode asks for the firmware with FW_UPDATE telegrams on the
// update channel until it has every part, then ends the update. Telegrams reach the gateway only on the channel/net it is set to.
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.FirmwareUpdate;
using wDevicePortable.Driver.Measurement;
using wDevicePortable.Driver.RfInit;
using wDevicePortable.Driver.SyncRequest;
using wDevicePortable.Wireless.PortDriver;

namespace wDevicePortable.Wireless.DriverSimple
{
    public class SimplewRfController
    {
        public enum CommandStatus
        {
            Ok = 0,
            NoAnswer = 1
        }

        private const byte UpdateChannel = (byte)Amb8626Channel.ch50Hz;
        private const byte UpdateNetId = 1;
        private const byte AnswerPrefix = 0xA9;
        private const byte FirmwarePartLength = 64;
        private static readonly TimeSpan TickTime = TimeSpan.FromMilliseconds(20);
        private static readonly TimeSpan UpdateRetry = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan UpdateGiveUp = TimeSpan.FromMinutes(2);

        private enum UpdateStage { None, Info, Data, End }

        private class Logger
        {
            public RfLoggerEntry Entry = new();
            public byte Address;
            public TimeSpan Interval;
            public bool InitAcked;
            public DateTime NextMeasure;
            public DateTime? NextBetween;
            public FirmwareID FirmwareId;
            public readonly List<(DateTime Time, float[] Values)> Records = [];

            public UpdateStage Stage;
            public FirmwareID UpdateFirmwareId;
            public byte PartLength;
            public ushort PartCount;
            public ushort NextPart;
            public readonly MemoryStream Image = new();
            public DateTime NextUpdateTx;
            public DateTime UpdateDeadline;
        }

        private readonly object _lock = new();
        private readonly string _portAddress;
        private readonly byte _channel;
        private readonly byte _netId;
        private byte _curAddress;
        private byte _curChannel;
        private byte _curNetId;
        private readonly List<Logger> _loggers = [];
        private readonly ManualResetEventSlim _stop = new(false);
        private Thread? _thread;
        private volatile bool _running;
        private TimeSpan _syncTimeDelta = TimeSpan.Zero;

        public event EventHandler<Amb8626RxTelegram>? SyncRxEvent;

        public bool Running => _running;

        /// <summary>Milliseconds the sync clock of this channel runs ahead of the time source.</summary>
        public long SyncOffset { get; set; }

        public SimplewRfController(Type portType, string portAddress, Amb8626Channel channel, byte address, byte netId)
        {
            _portAddress = portAddress;
            _channel = (byte)channel;
            _netId = netId;
            _curAddress = address;
            _curChannel = _channel;
            _curNetId = netId;
        }

        /// <summary>Opens the dongle: true when the described dongle sits at the given port; the loggers start sending.</summary>
        public bool Start()
        {
            if (_running)
                return true;
            var file = RfDongleFile.Load();
            if (file == null || string.IsNullOrEmpty(_portAddress) || file.Port != _portAddress)
                return false;

            var now = DateTime.UtcNow;
            lock (_lock)
            {
                _loggers.Clear();
                foreach (var e in file.Loggers)
                {
                    _loggers.Add(new Logger()
                    {
                        Entry = e,
                        Address = e.Address,
                        Interval = TimeSpan.FromSeconds(Math.Max(1, e.Interval)),
                        FirmwareId = e.FirmwareId,
                        NextMeasure = now.AddMilliseconds(500 + 300 * _loggers.Count)
                    });
                }
            }
            _stop.Reset();
            _running = true;
            _thread = new Thread(RadioLoop) { IsBackground = true, Name = "RF stand-in" };
            _thread.Start();
            return true;
        }

        public void Stop()
        {
            _running = false;
            _stop.Set();
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join();
            _thread = null;
        }

        public void SetSyncTimeSource(DateTime now)
        {
            _syncTimeDelta = now - DateTime.UtcNow;
        }

        public void RestartWithOtherConfig(byte address, byte channel, byte netId)
        {
            lock (_lock)
            {
                _curAddress = address;
                _curChannel = channel;
                _curNetId = netId;
            }
        }

        public bool TranceiveDeviceInitData(uint serial, byte address, ushort interval, byte waitBeforeListen, byte receiveDuration)
        {
            lock (_lock)
            {
                var l = _loggers.FirstOrDefault(x => x.Entry.Serial == serial && x.Stage == UpdateStage.None);
                if (l == null || !OnLoggerNet(false))
                    return false;
                l.Address = address;
                if (interval > 0)
                    l.Interval = TimeSpan.FromSeconds(interval);
                l.InitAcked = false;
                return true;
            }
        }

        public void SendInitRequestAck(uint serial)
        {
            lock (_lock)
            {
                var l = _loggers.FirstOrDefault(x => x.Entry.Serial == serial);
                if (l != null && OnLoggerNet(false))
                    l.InitAcked = true; //it now waits for its init data and stops asking
            }
        }

        public void SendSync(byte address)
        {
            //A sync only keeps the logger in its time slot; it has nothing to answer.
        }

        public void SendRFCommandWithoutSync(byte address, SimplePendingCommand cmd)
        {
            TranceiveRFCommandWithoutSync(address, cmd);
        }

        public CommandStatus TranceiveRFCommandWithoutSync(byte address, SimplePendingCommand cmd)
        {
            return TranceiveRFCommandWithSync(address, cmd);
        }

        public CommandStatus TranceiveRFCommandWithSync(byte address, SimplePendingCommand cmd)
        {
            lock (_lock)
            {
                var l = _loggers.FirstOrDefault(x => x.Address != 0 && x.Address == address && x.Stage == UpdateStage.None);
                if (l == null || !OnLoggerNet(false))
                    return CommandStatus.NoAnswer;
                cmd.AnswerData = Execute(l, cmd);
                return CommandStatus.Ok;
            }
        }

        public void SendTelegram(Amb8626TxTelegram telegram)
        {
            lock (_lock)
            {
                if (telegram.Data.Length < 2 || telegram.Data[0] != AnswerPrefix || !OnLoggerNet(true))
                    return;
                if (telegram.TargetChannel != UpdateChannel || telegram.TargetNetId != UpdateNetId)
                    return;
                var l = _loggers.FirstOrDefault(x => x.Address == telegram.TargetAddress && x.Stage != UpdateStage.None);
                if (l != null)
                    OnUpdateAnswer(l, telegram.Data[2..]);
            }
        }

        #region Simulated loggers
        private bool OnLoggerNet(bool update)
        {
            return update
                ? _curChannel == UpdateChannel && _curNetId == UpdateNetId
                : _curChannel == _channel && _curNetId == _netId;
        }

        private DateTime SyncNow()
        {
            return DateTime.UtcNow + _syncTimeDelta + TimeSpan.FromMilliseconds(SyncOffset);
        }

        private void RadioLoop()
        {
            while (!_stop.Wait(TickTime))
            {
                var heard = new List<Amb8626RxTelegram>();
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    foreach (var l in _loggers)
                    {
                        var tx = l.Stage == UpdateStage.None ? NormalTick(l, now) : UpdateTick(l, now);
                        if (tx != null && OnLoggerNet(l.Stage != UpdateStage.None))
                            heard.Add(new Amb8626RxTelegram() { Data = tx, SourceAddress = l.Address, Rssi = l.Entry.Rssi });
                    }
                }
                foreach (var rx in heard)
                {
                    if (!_running)
                        break;
                    SyncRxEvent?.Invoke(this, rx);
                }
            }
        }

        private byte[]? NormalTick(Logger l, DateTime now)
        {
            if (now >= l.NextMeasure)
            {
                l.NextMeasure = l.NextMeasure.Add(l.Interval) > now ? l.NextMeasure.Add(l.Interval) : now.Add(l.Interval);
                l.NextBetween = now.Add(l.Interval / 2);

                var time = SyncNow();
                time = new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
                var values = l.Entry.Values.Select(v => v.Value).ToArray();
                l.Records.Add((time, values));
                var meas = new MeasurementData_Rf(l.Entry.Serial, l.Entry.DeviceType, time, DeviceStatusFlags.Normal, l.Entry.Battery, l.Entry.ProbeSerial,
                    l.Entry.Values.Select(v => new MeasurementData_Rf.ValueData() { ValueType = v.Type, Value = v.Value }).ToArray());
                return [(byte)RfCommand.MEAS, .. meas.Serialize()];
            }
            if (l.NextBetween.HasValue && now >= l.NextBetween.Value)
            {
                l.NextBetween = null;
                if (l.Address != 0)
                    return [(byte)RfCommand.SYNC, .. new SyncRequestData_Rf(l.Entry.Serial).Serialize()];
                if (!l.InitAcked)
                    return [(byte)RfCommand.INIT, .. new RfInitRequestData(l.Entry.Serial, l.Entry.DeviceType, l.Entry.Values.Select(v => v.Type).ToArray()).Serialize()];
            }
            return null;
        }

        private byte[] Execute(Logger l, SimplePendingCommand cmd)
        {
            switch ((RfCommand)cmd.Command)
            {
                case RfCommand.LOGDATA:
                    return LogData(l, cmd.ParameterData);
                case RfCommand.FW_UPDATE:
                    //[u8 mode][u16 firmware id]: the logger switches to the update channel and asks for that firmware
                    l.UpdateFirmwareId = cmd.ParameterData.Length >= 3 ? (FirmwareID)BitConverter.ToUInt16(cmd.ParameterData, 1) : l.FirmwareId;
                    l.Stage = UpdateStage.Info;
                    l.Image.SetLength(0);
                    l.NextUpdateTx = DateTime.UtcNow;
                    l.UpdateDeadline = DateTime.UtcNow.Add(UpdateGiveUp);
                    return [];
                default:
                    return [];
            }
        }

        /// <summary>Asked range [u32 from][u32 to] (UTC Unix seconds) → the recorded values in the converter's log-data layout:
        /// u8 6, u8 value count, count x { u8 probe index 0, u8 value type }, then per record u32 time + one f32 per value.</summary>
        private static byte[] LogData(Logger l, byte[] parameter)
        {
            var from = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(parameter, 0)).UtcDateTime;
            var to = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(parameter, 4)).UtcDateTime;
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write((byte)6);
            w.Write((byte)l.Entry.Values.Count);
            foreach (var v in l.Entry.Values)
            {
                w.Write((byte)0);
                w.Write((byte)v.Type);
            }
            foreach (var r in l.Records.Where(r => r.Time >= from && r.Time <= to))
            {
                w.Write((uint)new DateTimeOffset(r.Time).ToUnixTimeSeconds());
                foreach (var f in r.Values)
                    w.Write(f);
            }
            w.Flush();
            return ms.ToArray();
        }

        private static byte[]? UpdateTick(Logger l, DateTime now)
        {
            if (now > l.UpdateDeadline)
            {
                l.Stage = UpdateStage.None; //gave up, back to normal work
                return null;
            }
            if (now < l.NextUpdateTx)
                return null;
            l.NextUpdateTx = now.Add(UpdateRetry);

            switch (l.Stage)
            {
                case UpdateStage.Info:
                    var info = new FirmwareUpdateData_Rf_UpdateInfo() { FirmwareId = l.UpdateFirmwareId, PartLength = FirmwarePartLength };
                    return [(byte)RfCommand.FW_UPDATE, (byte)RfFwUpdateCommand.RF_FWUPD_MODE, .. info.SerializeWriteParameter()];
                case UpdateStage.Data:
                    var part = new FirmwareUpdateData_Rf_DataPart() { FirmwareId = l.UpdateFirmwareId, PartNr = l.NextPart };
                    return [(byte)RfCommand.FW_UPDATE, (byte)RfFwUpdateCommand.RF_FWUPD_DATA, .. part.SerializeWriteParameter()];
                default:
                    return [(byte)RfCommand.FW_UPDATE, (byte)RfFwUpdateCommand.RF_FWUPD_END];
            }
        }

        private static void OnUpdateAnswer(Logger l, byte[] payload)
        {
            switch (l.Stage)
            {
                case UpdateStage.Info:
                    var info = new FirmwareUpdateData_Rf_UpdateInfo();
                    info.DeserializeReadAnswer(payload);
                    l.PartLength = info.PartLength;
                    l.PartCount = info.PartCount;
                    l.NextPart = 0;
                    l.Stage = l.PartCount > 0 ? UpdateStage.Data : UpdateStage.End;
                    break;
                case UpdateStage.Data:
                    var part = new FirmwareUpdateData_Rf_DataPart();
                    part.DeserializeReadAnswer(payload);
                    if (part.ModeFFFF)
                    {
                        l.Image.Write(Enumerable.Repeat((byte)0xFF, part.PartNr * l.PartLength).ToArray());
                        l.NextPart += part.PartNr;
                    }
                    else if (part.PartNr == l.NextPart)
                    {
                        l.Image.Write(part.Data);
                        l.NextPart++;
                    }
                    if (l.NextPart >= l.PartCount)
                        l.Stage = UpdateStage.End;
                    break;
                case UpdateStage.End:
                    //The image ends with [u16 id][u16 ~id]: the logger now runs that firmware
                    var image = l.Image.ToArray();
                    if (image.Length >= 4 && BitConverter.ToUInt16(image, image.Length - 4) == (ushort)~BitConverter.ToUInt16(image, image.Length - 2))
                        l.FirmwareId = (FirmwareID)BitConverter.ToUInt16(image, image.Length - 4);
                    l.Stage = UpdateStage.None;
                    l.NextMeasure = DateTime.UtcNow.Add(l.Interval);
                    break;
            }
            l.NextUpdateTx = DateTime.UtcNow;
        }
        #endregion
    }
}
