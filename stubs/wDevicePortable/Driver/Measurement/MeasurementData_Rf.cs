// Stand-in for the maker's MeasurementData_Rf (wDevicePortable.Driver.Measurement): the payload of an RF logger's MEAS telegram.
// Layout (little-endian, after the RfCommand byte): u32 Serial, u16 DeviceType, u32 MeasureTime (UTC Unix seconds), u8 Flags,
// u8 Battery, u32 ProbeSerial, u8 ValueCount, ValueCount x { u8 ValueType, u8 ValueFlags, f32 Value }.
// The radio stand-in (SimplewRfController) writes it with Serialize(), the gateway reads it with DeserializeReadAnswer().
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace wDevicePortable.Driver.Measurement
{
    public class MeasurementData_Rf : IDeserializeReadAnswer
    {
        public class ValueData
        {
            public MeasurePointType ValueType { get; internal set; }

            public MeasurePointFlags ValueFlags { get; internal set; }

            public float Value { get; internal set; }
        }

        public uint Serial { get; private set; }

        public DateTime MeasureTime { get; private set; }

        public DeviceType DeviceType { get; private set; }

        public DeviceStatusFlags Flags { get; private set; }

        public byte Battery { get; private set; }

        public uint ProbeSerial { get; private set; }

        public ValueData[] Values { get; private set; } = [];

        public MeasurementData_Rf()
        {
        }

        internal MeasurementData_Rf(uint serial, DeviceType deviceType, DateTime measureTime, DeviceStatusFlags flags, byte battery, uint probeSerial, ValueData[] values)
        {
            Serial = serial;
            DeviceType = deviceType;
            MeasureTime = measureTime;
            Flags = flags;
            Battery = battery;
            ProbeSerial = probeSerial;
            Values = values;
        }

        internal byte[] Serialize()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(Serial);
            w.Write((ushort)DeviceType);
            w.Write((uint)new DateTimeOffset(DateTime.SpecifyKind(MeasureTime, DateTimeKind.Utc)).ToUnixTimeSeconds());
            w.Write((byte)Flags);
            w.Write(Battery);
            w.Write(ProbeSerial);
            w.Write((byte)Values.Length);
            foreach (var v in Values)
            {
                w.Write((byte)v.ValueType);
                w.Write((byte)v.ValueFlags);
                w.Write(v.Value);
            }
            w.Flush();
            return ms.ToArray();
        }

        public void DeserializeReadAnswer(byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            Serial = r.ReadUInt32();
            DeviceType = (DeviceType)r.ReadUInt16();
            MeasureTime = DateTimeOffset.FromUnixTimeSeconds(r.ReadUInt32()).UtcDateTime;
            Flags = (DeviceStatusFlags)r.ReadByte();
            Battery = r.ReadByte();
            ProbeSerial = r.ReadUInt32();
            var values = new ValueData[r.ReadByte()];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new ValueData()
                {
                    ValueType = (MeasurePointType)r.ReadByte(),
                    ValueFlags = (MeasurePointFlags)r.ReadByte(),
                    Value = r.ReadSingle()
                };
            }
            Values = values;
        }
    }
}
