/*
 * Represents a GPFG2 sensor reached through an interface address and fed by the shared
 * GPFG2Monitoring registry instead of by polling. Update only registers this object's callback on
 * the registry entry for its interface and serial. Measurements then arrive through
 * OnMeasureUpdate, which copies signal, battery and channel values into the first probe and raises
 * OnUpdateDone. Check, ReadProperties, WriteProperties and GetLogData hand their work to
 * GPFG2Functions, passing this device and, for cleanup and time checks, the timestamps it keeps
 * between calls.
 */
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.GPFG2F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using JaldaTro.Model;
using static JaldaTro.Model.DeviceParameters;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring
{
    public class MeasureDeviceGPFG2 : BaseDevice
    {
        /// <summary>
        /// Same serial as the constructor argument, kept as uint for GetNumericSerial and the
        /// registry lookup, while Serial holds its decimal text.
        /// </summary>
        private readonly uint _serial;

        public string InterfaceAddress { get; }

        public MeasureDeviceGPFG2(int sqlid, int intervall, List<int> usedProbes, int serial, string interfaceIp) : base(sqlid, intervall, usedProbes)
        {
            InterfaceAddress = interfaceIp;

            Serial = serial.ToString();
            _serial = (uint)serial;

            // MaxValue marks that no measurement has arrived yet, and the first OnMeasureUpdate
            // replaces it with the current UTC time. MinValue puts the last time check as far in
            // the past as possible.
            _lastCleanup = DateTime.MaxValue;
            _lastTimeCheck = DateTime.MinValue;
        }

        public override uint GetNumericSerial()
        {
            return _serial;
        }

        private DateTime _lastCleanup;
        private DateTime _lastTimeCheck;

        public override void Update()
        {
            // Registers the callback only when the registry reports OK and the entry has none yet,
            // so repeated Update calls leave an existing callback in place.
            if (GPFG2Monitoring.GetAddDevice(InterfaceAddress, _serial, out GPFG2Monitoring.FG2Device? dev) == GPFG2Monitoring.Status.OK && dev!.OnUpdateCallback == null)
            {
                dev.OnUpdateCallback = OnMeasureUpdate;
            }
        }

        public override void Check()
        {
            GPFG2Functions.CheckDeviceSettings(this);
            GPFG2Functions.CheckCleanUp(this, ref _lastCleanup);
            GPFG2Functions.CheckTime(this, ref _lastTimeCheck);
        }

        public override PropertyCommandResult ReadProperties()
        {
            return GPFG2Functions.ReadProperties(this);
        }

        public override PropertyCommandResult WriteProperties(byte[] data)
        {
            // The first four bytes are read as two UInt16 values in machine byte order: the
            // firmware ID, then the interval. Data shorter than four bytes makes BitConverter
            // throw. The full buffer is still passed on.
            FirmwareID deviceID = (FirmwareID)BitConverter.ToUInt16(data, 0);
            ushort interval = BitConverter.ToUInt16(data, 2);

            return GPFG2Functions.WriteProperties(this, deviceID, interval, data);
        }

        public override List<Model.Database.Value> GetLogData(DateTime from, DateTime to)
        {
            return GPFG2Functions.GetLogData(this, from, to);
        }

        private void OnMeasureUpdate(GPFG2Monitoring.FG2Device dev)
        {
            UpdateAll(dev);
            // This class raises OnUpdateDone only here, always with Result true.
            OnUpdateDone(new UpdateDoneEventArgs()
            {
                Result = true,
                TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
                StatusMsg = "OK",
            });

            if (_lastCleanup == DateTime.MaxValue)
                _lastCleanup = DateTime.UtcNow;
        }

        private void UpdateAll(GPFG2Monitoring.FG2Device dev)
        {
            // 0 and 255 are treated as no reading. Other values become signal/2 - 139 dBm: 100
            // gives -89, and 101 gives -88.5, which Convert.ToInt16 rounds to the even -88.
            if (dev.Signal > 0 && dev.Signal < 255)
                Signal = ConvertSignalTodBm(dev.Signal);

            if (!dev.BatteryUsed.nDef())
            {
                // BatteryUsed is turned into remaining charge and clamped to 0..100 before the
                // byte cast drops any fraction. For example, 30 used gives 70 and 120 used gives
                // 0.
                float reversedUsed = 100 - dev.BatteryUsed;
                reversedUsed = Math.Max(0, reversedUsed);
                reversedUsed = Math.Min(100, reversedUsed);
                Battery = (byte)reversedUsed;
            }

            if (Probes.Count == 0)
                Probes.Add(new MeasureProbe());

            // Only the first probe is filled, and every device channel becomes a value of that one
            // probe.
            for (int index = 0; index < 1; index++)
            {
                MeasureProbe p = Probes[index];
                p.Serial = Serial;

                // Without channel parameters, the probe keeps its previous values.
                if (dev.Parameters == null || dev.Parameters.Channels.Count == 0)
                    continue;

                // Resizes the value list to exactly one entry per configured channel, so value m
                // lines up with channel m.
                while (p.Values.Count < dev.Parameters.Channels.Count)
                    p.Values.Add(new MeasureValue());

                while (p.Values.Count > dev.Parameters.Channels.Count)
                    p.Values.RemoveAt(p.Values.Count - 1);

                for (int m = 0; m < dev.Parameters.Channels.Count; m++)
                {
                    ChannelParameter devChannel = dev.Parameters.Channels[m];
                    MeasureValue pChannel = p.Values[m];

                    // Channels that are not humidity, temperature or CO2 keep whatever type and
                    // value their entry already had.
                    if (devChannel.IsHumi())
                    {
                        pChannel.Type = MeasurePointType.Humidity;
                        pChannel.Value = GetDevValueOrNaN(dev, m);
                    }
                    else if (devChannel.IsTemp())
                    {
                        pChannel.Type = MeasurePointType.Temperature;
                        pChannel.Value = GetDevValueOrNaN(dev, m);
                    }
                    else if (devChannel.IsCO2())
                    {
                        pChannel.Type = MeasurePointType.CO2;
                        pChannel.Value = GetDevValueOrNaN(dev, m);
                    }
                }
            }
        }

        private static short? ConvertSignalTodBm(uint signal)
        {
            return Convert.ToInt16((double)signal / 2 - 139);
        }

        private static float GetDevValueOrNaN(GPFG2Monitoring.FG2Device dev, int channel)
        {
            // Only channels 0 to 2 have device fields, so any higher channel index yields NaN.
            return channel switch
            {
                0 => dev.Value0,
                1 => dev.Value1,
                2 => dev.Value2,
                _ => float.NaN,
            };
        }

        public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type)
        {
            return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
        }

        public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue,
            bool returnAdjustInfos)
        {
            return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.NotSupported);
        }

        public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx,
            bool returnInfos)
        {
            return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.NotSupported);
        }

        public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos,
            bool deleteAcquiredPoints, DateTime adjustDate)
        {
            return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.NotSupported);
        }

        public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue,
            bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
        {
            return AdjustCommandResult.Error(
                RfAdjustCommand.Acquire,
                AdjustStatus.NotSupported);
        }

        public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type,
            bool returnAdjustInfos, DateTime deleteDate)
        {
            return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.NotSupported);
        }

        public override bool SwitchRelais(int probeIndex, int value)
        {
            return false;
        }
    }
}
