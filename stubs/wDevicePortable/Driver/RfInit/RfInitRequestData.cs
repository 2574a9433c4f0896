// Stand-in for the maker's RfInitRequestData (wDevicePortable.Driver.RfInit): the payload of an unassigned RF logger's INIT telegram.
// Layout (little-endian, after the RfCommand byte): u32 Serial, u16 DeviceType, u8 ValueCount, ValueCount x u8 ValueType.
// The radio stand-in (SimplewRfController) writes it with Serialize(), the gateway reads it with DeserializeReadAnswer().
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace wDevicePortable.Driver.RfInit
{
    public class RfInitRequestData : IDeserializeReadAnswer
    {
        public DeviceType DeviceType { get; private set; }

        public uint Serial { get; private set; }

        public byte ValueCount { get; private set; }

        public MeasurePointType[] ValueTypes { get; private set; } = [];

        public RfInitRequestData()
        {
        }

        internal RfInitRequestData(uint serial, DeviceType deviceType, MeasurePointType[] valueTypes)
        {
            Serial = serial;
            DeviceType = deviceType;
            ValueCount = (byte)valueTypes.Length;
            ValueTypes = valueTypes;
        }

        internal byte[] Serialize()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(Serial);
            w.Write((ushort)DeviceType);
            w.Write(ValueCount);
            foreach (var vt in ValueTypes)
                w.Write((byte)vt);
            w.Flush();
            return ms.ToArray();
        }

        public void DeserializeReadAnswer(byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data));
            Serial = r.ReadUInt32();
            DeviceType = (DeviceType)r.ReadUInt16();
            ValueCount = r.ReadByte();
            var types = new MeasurePointType[ValueCount];
            for (int i = 0; i < types.Length; i++)
                types[i] = (MeasurePointType)r.ReadByte();
            ValueTypes = types;
        }
    }
}
