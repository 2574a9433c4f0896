/*
 * Reads eight analog inputs through a Datexel8017I driver and publishes each as a temperature
 * probe after linear scaling. Each channel's input range and output scale live in a
 * DatExcel8017IProperties cache, which is loaded from saved bytes at construction. Update applies
 * the cached scales to every fresh reading. The property requests only read or replace that cache
 * and never talk to the module, so a written scaling takes effect at the next Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using wExtDriverPortable.InputModule;

namespace AlleRen.Model.Monitoring.OEMDevices
{
    public class MeasureDeviceDatexel8017 : BaseDevice
    {
        private string _readName;
        /// <summary>
        /// Non-null once the constructor has run; Update and both property methods rely on it.
        /// </summary>
        private DatExcel8017IProperties _properties;
        public Datexel8017I Driver { get; }

        public MeasureDeviceDatexel8017(int sqlid, int intervall, List<int> usedProbes, string portType, string portAddr, int devAddr, byte[] savedProps) : base(sqlid, intervall, usedProbes)
        {
            Type driverType = ParseDriverName(portType);
            Driver = new Datexel8017I(driverType, portAddr, (byte)devAddr);
            TakeSavedProperties(savedProps);
            Available = false;
        }

        public override void Update()
        {
            // The module name is cached once read and is requested on every Update until then.
            // Both the name and the inputs must be present for the device to count as available.
            _readName ??= Driver.ReadName();
            var inputs = Driver.ReadInputs();
            
            Available = AllNotNull(_readName, inputs);
            if (Available)
            {
                Serial = "0";
                Description = _readName;
                // Eight probes are built on the first available read only; their serials are set
                // to the channel numbers 1 to 8 on every update.
                if (Probes.Count == 0)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        MeasureProbe probe = new MeasureProbe();
                        probe.Values.Add(new MeasureValue
                        {
                            Type = MeasurePointType.Temperature
                        });
                        Probes.Add(probe);
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    Probes[i].Serial = (i + 1).ToString();
                    // Expects at least eight input values, matched by index to the eight cached
                    // scales.
                    Probes[i].Values[0].Value = RangeScaleValue(_properties.RangeScales[i], inputs[i]);
                }
            }

            OnUpdateDone(new UpdateDoneEventArgs
            {
                Result = Available,
                TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
                StatusMsg = Available ? "OK" : "Communication failed"
            });
        }

        public override void Check()
        {
            if (!Available)
            {
                return;
            }
        }

        /// <summary>
        /// Answers from the cache alone, without a device request.
        /// </summary>
        public override PropertyCommandResult ReadProperties()
        {
            return PropertyCommandResult.Success(_properties.SerializeWriteParameter());
        }

        /// <summary>
        /// Replaces the cached scales and echoes them back. Nothing is sent to the module, so the
        /// new values act on the next Update.
        /// </summary>
        public override PropertyCommandResult WriteProperties(byte[] data)
        {
            _properties.DeserializeReadAnswer(data);
            return PropertyCommandResult.Success(_properties.SerializeWriteParameter());
        }

        /// <summary>
        /// Maps the value linearly from RangeLow..RangeHigh onto ScaleLow..ScaleHigh. With range 4
        /// to 20 and scale 0 to 100, an input of 12 gives (12 - 4) / 16 * 100 + 0 = 50. Values
        /// outside the range extrapolate rather than clamp, so 24 gives 125. A zero-width range
        /// would divide by zero, so it yields NaN instead.
        /// </summary>
        private static float RangeScaleValue(RangeScale rangeScale, float value)
        {
            if (rangeScale.RangeHigh - rangeScale.RangeLow == 0)
            {
                return float.NaN;
            }

            return (value - rangeScale.RangeLow) / (rangeScale.RangeHigh - rangeScale.RangeLow) * (rangeScale.ScaleHigh - rangeScale.ScaleLow)
                   + rangeScale.ScaleLow;
        }

        /// <summary>
        /// Begins with pass-through scales and overlays the saved block when one is given. A parse
        /// failure is swallowed. Channels read before the failure keep their saved values, and the
        /// rest keep the defaults.
        /// </summary>
        private void TakeSavedProperties(byte[] persistentProps)
        {
            _properties = new DatExcel8017IProperties();
            if (persistentProps != null)
            {
                try
                {
                    _properties.DeserializeReadAnswer(persistentProps);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// No log data is read from the module, so any time range yields an empty list.
        /// </summary>
        public override List<Value> GetLogData(DateTime from, DateTime to) => new List<Value>();

        public class DatExcel8017IProperties : IDeserializeReadAnswer, ISerializeWriteParameter
        {
            public const FirmwareID FirmwareId = FirmwareID.FWID_RT_8017;
            public const ushort PropertyId = 1;
            
            public RangeScale[] RangeScales { get; set; }

            /// <summary>
            /// Each channel defaults to range 0 to 100 mapped onto 0 to 100, which passes inputs
            /// through unchanged; 37.2 stays 37.2.
            /// </summary>
            public DatExcel8017IProperties()
            {
                RangeScales = new RangeScale[8];
                for (int i = 0; i < 8; i++)
                {
                    RangeScales[i] = new RangeScale
                    {
                        RangeLow = 0.0f,
                        RangeHigh = 100.0f,
                        ScaleLow = 0.0f,
                        ScaleHigh = 100.0f
                    };
                }
            }

            /// <summary>
            /// The two header values and the leading byte of each channel record are read and
            /// discarded without checks. Only the four floats per channel are kept.
            /// </summary>
            public void DeserializeReadAnswer(byte[] data)
            {
                using var stream = new MemoryStream(data);
                stream.ReadUShort();
                stream.ReadUShort();
                for (int i = 0; i < 8; i++)
                {
                    stream.ReadBYTE();
                    RangeScales[i].RangeLow = stream.ReadFloat();
                    RangeScales[i].RangeHigh = stream.ReadFloat();
                    RangeScales[i].ScaleLow = stream.ReadFloat();
                    RangeScales[i].ScaleHigh = stream.ReadFloat();
                }
            }

            /// <summary>
            /// Mirrors DeserializeReadAnswer: the header, then for each channel a zero byte and the
            /// four floats. A serialized block therefore reads back into the same scales.
            /// </summary>
            public byte[] SerializeWriteParameter()
            {
                using var stream = new MemoryStream();
                stream.Write((ushort)FirmwareId);
                stream.Write(PropertyId);
                for (int i = 0; i < 8; i++)
                {
                    stream.Write((byte)0);
                    stream.Write(RangeScales[i].RangeLow);
                    stream.Write(RangeScales[i].RangeHigh);
                    stream.Write(RangeScales[i].ScaleLow);
                    stream.Write(RangeScales[i].ScaleHigh);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// One channel's linear map: the raw input span and the output span it is stretched onto.
        /// </summary>
        public class RangeScale
        {
            public float RangeLow { get; set; }
            public float RangeHigh { get; set; }
            public float ScaleLow { get; set; }
            public float ScaleHigh { get; set; }
        }

        /// <summary>
        /// Adjust info is an empty record for the given type, and every command that would change
        /// an adjustment is refused with InvalidArguments.
        /// </summary>
        public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type) =>
            AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());

        public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos) =>
            AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx, bool returnInfos) =>
            AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate) =>
            AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate) =>
            AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.InvalidArguments);

        public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate) =>
            AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.InvalidArguments);

        /// <summary>
        /// The module has no relays, so switching reports false.
        /// </summary>
        public override bool SwitchRelais(int probeIndex, int value) => false;
    }
}
