/*
 * Reads four input channels through a Datexel8014 driver and exposes them as four thermometer
 * probes. A channel is set to NaN while the module reports a break on it. The per-channel input
 * types are held in a DatExcel8014Properties cache, which is filled from saved bytes in the
 * constructor. The cache is exchanged in a fixed binary layout: firmware and property identifiers,
 * then one type byte per channel. ReadProperties refreshes the cache from the module, and
 * WriteProperties pushes a received block into both the cache and the module.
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
    public class MeasureDeviceDatexel8014 : BaseDevice
    {
        /// <summary>
        /// Cache of the four input types. It is non-null once the constructor has run, because
        /// TakeSavedProperties creates it before any other member can be called.
        /// </summary>
        private DatExcel8014Properties _properties;
        private string _readName;
        public Datexel8014 Driver { get; }

        /// <summary>
        /// devAddr is narrowed to a byte, so only its low eight bits reach the driver; for example
        /// 257 becomes 1.
        /// </summary>
        public MeasureDeviceDatexel8014(int sqlid, int intervall, List<int> usedProbes, string portType, string portAddr, int devAddr, byte[] savedProps) : base(sqlid, intervall, usedProbes)
        {
            Type driverType = ParseDriverName(portType);

            Driver = new Datexel8014(driverType, portAddr, (byte)devAddr);
            // Saved properties are applied before the first Update, so the property methods have a
            // cache to work on even when the module has never answered.
            TakeSavedProperties(savedProps);
            Available = false;
        }

        public override void Update()
        {
            // The name is a constant, so availability in practice rests on ReadInputs returning a
            // value.
            _readName ??= "4RTD";
            var inputs = Driver.ReadInputs();

            Available = AllNotNull(_readName, inputs);
            if (Available)
            {
                Serial = "0";
                Description = _readName;
                // Four probes are created only on the first available read and reused afterwards.
                // Their serials are set to the channel numbers 1 to 4 on every update.
                if (Probes.Count == 0)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        MeasureProbe probe = new MeasureProbe();
                        probe.Values.Add(new MeasureValue
                        {
                            Type = MeasurePointType.Thermometer
                        });
                        Probes.Add(probe);
                    }
                }

                // Break states come from a second request after the inputs. If it yields null, the
                // raw inputs are used unchanged; otherwise a channel flagged as broken reads NaN.
                // For example, inputs 21.0, 22.5, 19.8, 20.1 with break flags false, true, false,
                // false give 21.0, NaN, 19.8, 20.1.
                bool[] inputStates = Driver.ReadInputBreakStates();
                for (int i = 0; i < 4; i++)
                {
                    Probes[i].Serial = (i + 1).ToString();
                    Probes[i].Values[0].Value = inputs[i];
                    Probes[i].Values[0].Value = inputStates != null && inputStates[i] ? float.NaN : inputs[i];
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

        public override PropertyCommandResult ReadProperties()
        {
            // Refreshes the cached input types from the module before serializing, so the answer
            // reflects the device. At least four types are expected; a failed read is an error.
            byte[] types = Driver.ReadInputTypes();
            if (types == null) return PropertyCommandResult.Error();
            _properties.Probes[0].inputType = types[0];
            _properties.Probes[1].inputType = types[1];
            _properties.Probes[2].inputType = types[2];
            _properties.Probes[3].inputType = types[3];

            return PropertyCommandResult.Success(_properties.SerializeWriteParameter());
        }

        public override PropertyCommandResult WriteProperties(byte[] data)
        {
            // The incoming block replaces the cached types first. The same four types are then
            // written to the module, and the answer is the re-serialized cache, or an error when
            // the module refused a type.
            _properties.DeserializeReadAnswer(data);

            byte input1 = _properties.Probes[0].inputType;
            byte input2 = _properties.Probes[1].inputType;
            byte input3 = _properties.Probes[2].inputType;
            byte input4 = _properties.Probes[3].inputType;
            byte[] types = { input1, input2, input3, input4 };

            if (!Driver.WriteInputTypes(types)) return PropertyCommandResult.Error();

            return PropertyCommandResult.Success(_properties.SerializeWriteParameter());
        }

        /// <summary>
        /// Starts from a fresh cache with all input types at 0, then overlays the saved block if
        /// one is given. A block that can't be parsed is ignored without an error. Any types read
        /// before the failure stay in the cache, and the rest keep their default.
        /// </summary>
        private void TakeSavedProperties(byte[] persistentProps)
        {
            _properties = new DatExcel8014Properties();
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

        /// <summary>
        /// Defines the property block: the firmware and property identifiers as two ushort values,
        /// then four input-type bytes in channel order.
        /// </summary>
        public class DatExcel8014Properties : IDeserializeReadAnswer, ISerializeWriteParameter
        {
            public const FirmwareID FirmwareId = FirmwareID.FWID_RT_8014D6;
            public const ushort PropertyId = 1;
            public ProbeSettings[] Probes { get; set; }

            /// <summary>
            /// Fills all four slots, so later indexing into Probes never meets null.
            /// </summary>
            public DatExcel8014Properties()
            {
                Probes = new ProbeSettings[4];
                for (var i = 0; i < Probes.Length; i++)
                {
                    Probes[i] = new ProbeSettings();
                }
            }

            /// <summary>
            /// The two header values are read and dropped without being compared with FirmwareId or
            /// PropertyId, so any header is accepted. The next four bytes become the channel types.
            /// </summary>
            public void DeserializeReadAnswer(byte[] data)
            {
                using var stream = new MemoryStream(data);
                stream.ReadUShort();
                stream.ReadUShort();

                for (int i = 0; i < 4; i++)
                {
                    Probes[i].inputType = stream.ReadBYTE();
                }
            }

            /// <summary>
            /// Writes the identifiers first and the four types after, in the order
            /// DeserializeReadAnswer expects. Serializing and then deserializing therefore gives
            /// back the same types.
            /// </summary>
            public byte[] SerializeWriteParameter()
            {
                using var stream = new MemoryStream();
                stream.Write((ushort)FirmwareId);
                stream.Write(PropertyId);

                for (int i = 0; i < 4; i++)
                {
                    stream.Write(Probes[i].inputType);
                }

                return stream.ToArray();
            }
        }

        public class ProbeSettings
        {
            public byte inputType { get; set; }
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
