/*
 * Converts PF5 transmitter settings between the driver's PF5Properties and a flat byte layout for
 * the web configurator. TakeDeviceProperties and PutDeviceProperties copy fields to and from the
 * driver objects, while SerializeWriteParameter and DeserializeReadAnswer handle the bytes. The
 * written form is a header of FirmwareId and PropertyId, then three output blocks, the
 * analog-input block, and finally firmware version, RPCId and RPCDate. The reader skips the header
 * and reads only the output and analog-input blocks.
 */
namespace AlleRen.Model.Monitoring.A3000F
{
    using System;
    using System.Collections.Frozen;
    using System.IO;
    using System.Text;

    using wDevicePortable.Driver.Enums;
    using wDevicePortable.Interfaces;

    using AlleRen.Attributes;

    using RoDevicePortable.Driver.A3000;
    using RoDevicePortable.Driver.A3000.PF5;
    using static RoDevicePortable.PortDriver.AsciiProtocoll;

    /// <summary>
    /// Property container for PF5 Transmitters, for use in the web configurator.
    /// </summary>
    public abstract class PF5WebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        /// <summary>
        /// Written as the first header ushort by SerializeWriteParameter and named in the class
        /// attribute.
        /// </summary>
        public const FirmwareID FirmwareId = FirmwareID.Pf5DiffP; 

        public abstract void DeserializeReadAnswer(byte[] data);
        public abstract byte[] SerializeWriteParameter();
        public string FirmwareVersion { get; set; }
        public byte RPCId { get; set; }
        public DateTime RPCDate { get; set; }
        public abstract void TakeDeviceProperties(PF5Properties prop, PF5MFG mfg, DeviceMeasurement meas);
        public abstract void PutDeviceProperties(PF5Properties prop);
    }

    /// <summary>
    /// The attribute pairs this class with FirmwareId and PropertyId, the same two values
    /// SerializeWriteParameter puts at the start of its output.
    /// </summary>
    [ConverterDeviceIdentify(FirmwareId, PropertyId)]
    public class PF5WebProperties : PF5WebProperties_Base
    {
        /// <summary>
        /// Changing PropertyId changes both the attribute key and the second header ushort.
        /// </summary>
        public const ushort PropertyId = 2;
        public PF5Properties.eDataSelect Out1Select { get; set; }
        public PF5Properties.eEndstufe Out1Range { get; set; }
        public float Out1Low { get; set; }
        public float Out1High { get; set; }
        public ushort Out1LoadResistor { get; set; }

        public PF5Properties.eDataSelect Out2Select { get; set; }
        public PF5Properties.eEndstufe Out2Range { get; set; }
        public float Out2Low { get; set; }
        public float Out2High { get; set; }
        public ushort Out2LoadResistor { get; set; }

        public PF5Properties.eDataSelect Out3Select { get; set; }
        public PF5Properties.eEndstufe Out3Range { get; set; }
        public float Out3Low { get; set; }
        public float Out3High { get; set; }
        public ushort Out3LoadResistor { get; set; }

        public PF5Properties.eAnalogIn AnalogInType { get; set; }
        public float AnalogInRangeLow { get; set; }
        public float AnalogInRangeHigh { get; set; }
        public float AnalogInScaleLow { get; set; }
        public float AnalogInScaleHigh { get; set; }

        public override void DeserializeReadAnswer(byte[] data)
        {
            using MemoryStream ms = new MemoryStream(data);
            // The two header ushorts are read but not compared with FirmwareId or PropertyId, so
            // data carrying other ids is parsed the same way.
            ms.ReadUShort();
            ms.ReadUShort();
            // Enum bytes are cast without range checks, so an unknown code becomes an undefined
            // enum value rather than an error.
            Out1Select = (PF5Properties.eDataSelect)ms.ReadBYTE();
            Out1Range = (PF5Properties.eEndstufe)ms.ReadBYTE();
            Out1Low = ms.ReadFloat();
            Out1High = ms.ReadFloat();
            Out1LoadResistor = ms.ReadUShort();
            Out2Select = (PF5Properties.eDataSelect)ms.ReadBYTE();
            Out2Range = (PF5Properties.eEndstufe)ms.ReadBYTE();
            Out2Low = ms.ReadFloat();
            Out2High = ms.ReadFloat();
            Out2LoadResistor = ms.ReadUShort();
            Out3Select = (PF5Properties.eDataSelect)ms.ReadBYTE();
            Out3Range = (PF5Properties.eEndstufe)ms.ReadBYTE();
            Out3Low = ms.ReadFloat();
            Out3High = ms.ReadFloat();
            Out3LoadResistor = ms.ReadUShort();
            AnalogInType = (PF5Properties.eAnalogIn)ms.ReadBYTE();
            AnalogInRangeLow = ms.ReadFloat();
            AnalogInRangeHigh = ms.ReadFloat();
            AnalogInScaleLow = ms.ReadFloat();
            // Reading stops here, so any firmware version, RPCId or RPCDate bytes that follow are
            // left unread, and those properties keep their current values.
            AnalogInScaleHigh = ms.ReadFloat();
        }

        public override byte[] SerializeWriteParameter()
        {
            using MemoryStream ms = new MemoryStream();
            ms.Write((ushort)FirmwareId);
            ms.Write(PropertyId);
            // Each output block is a select byte, a range byte, low and high floats, then a
            // load-resistor ushort, in the same order DeserializeReadAnswer reads it.
            ms.Write((byte)Out1Select);
            ms.Write((byte)Out1Range);
            ms.Write(Out1Low);
            ms.Write(Out1High);
            ms.Write(Out1LoadResistor);
            ms.Write((byte)Out2Select);
            ms.Write((byte)Out2Range);
            ms.Write(Out2Low);
            ms.Write(Out2High);
            ms.Write(Out2LoadResistor);
            ms.Write((byte)Out3Select);
            ms.Write((byte)Out3Range);
            ms.Write(Out3Low);
            ms.Write(Out3High);
            ms.Write(Out3LoadResistor);
            ms.Write((byte)AnalogInType);
            ms.Write(AnalogInRangeLow);
            ms.Write(AnalogInRangeHigh);
            ms.Write(AnalogInScaleLow);
            ms.Write(AnalogInScaleHigh);
            // FirmwareVersion must be non-null. It is cut or space-padded to exactly 8 characters,
            // e.g. "V10.20.300" becomes "V10.20.3" and "1.2" gains five trailing spaces.
            var fw = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
            var b = ENC.GetBytes(fw);
            ms.Write(b, 0, b.Length);
            ms.Write(RPCId);
            ms.Write(RPCDate);            
            return ms.ToArray();
        }

        /// <summary>
        /// The driver's Out1Hi, Out2Hi and Out3Hi feed the High properties. FirmwareVersion comes
        /// from the measurement's Version, and RPCId and RPCDate come from the manufacturing
        /// record's ProdID and ProdDate.
        /// </summary>
        public override void TakeDeviceProperties(PF5Properties prop, PF5MFG mfg, DeviceMeasurement meas)
        {
            Out1Select = prop.Out1Select;
            Out1Range = prop.Out1Range;
            Out1Low = prop.Out1Low;
            Out1High = prop.Out1Hi;
            Out1LoadResistor = prop.Out1LoadResistor;

            Out2Select = prop.Out2Select;
            Out2Range = prop.Out2Range;
            Out2Low = prop.Out2Low;
            Out2High = prop.Out2Hi;
            Out2LoadResistor = prop.Out2LoadResistor;

            Out3Select = prop.Out3Select;
            Out3Range = prop.Out3Range;
            Out3Low = prop.Out3Low;
            Out3High = prop.Out3Hi;
            Out3LoadResistor = prop.Out3LoadResistor;

            AnalogInType = prop.AnalogInType;
            AnalogInRangeLow = prop.AnalogInRangeLow;
            AnalogInRangeHigh = prop.AnalogInRangeHigh;
            AnalogInScaleLow = prop.AnalogInScaleLow;
            AnalogInScaleHigh = prop.AnalogInScaleHigh;

            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Only output and analog-input settings are copied back. FirmwareVersion, RPCId and
        /// RPCDate are never written to the driver through this method.
        /// </summary>
        public override void PutDeviceProperties(PF5Properties prop)
        {
            prop.Out1Select = Out1Select;
            prop.Out1Range = Out1Range;
            prop.Out1Low = Out1Low;
            prop.Out1Hi = Out1High;
            prop.Out1LoadResistor = Out1LoadResistor;

            prop.Out2Select = Out2Select;
            prop.Out2Range = Out2Range;
            prop.Out2Low = Out2Low;
            prop.Out2Hi = Out2High;
            prop.Out2LoadResistor = Out2LoadResistor;

            prop.Out3Select = Out3Select;
            prop.Out3Range = Out3Range;
            prop.Out3Low = Out3Low;
            prop.Out3Hi = Out3High;
            prop.Out3LoadResistor = Out3LoadResistor;

            prop.AnalogInType = AnalogInType;
            prop.AnalogInRangeLow = AnalogInRangeLow;
            prop.AnalogInRangeHigh = AnalogInRangeHigh;
            prop.AnalogInScaleLow = AnalogInScaleLow;
            prop.AnalogInScaleHigh = AnalogInScaleHigh;
        }
    }
}
