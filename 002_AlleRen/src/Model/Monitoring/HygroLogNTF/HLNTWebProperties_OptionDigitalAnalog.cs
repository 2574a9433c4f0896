/*
 * Holds the settings of inputs 4 to 7 of an HLNT device and moves them between the device's probe
 * settings and a byte payload. TakeDeviceProperties copies from HLNTProperties and the status
 * firmware release. SerializeWriteParameter encodes a firmware/property header, the input values
 * and an eight-character firmware version, and DeserializeReadAnswer decodes a payload.
 * PutDeviceProperties writes the values back into HLNTProperties. The field order in the
 * serializer and deserializer must stay identical, since the payload carries no field tags.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AlleRen.Attributes;
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using static AlleRen.Model.Monitoring.HygroLogNTF.HLNTWebProperties_Base;

namespace AlleRen.Model.Monitoring.HygroLogNTF
{
    /// <summary>
    /// The attribute gets the inherited FirmwareId and PropertyId 1, the same pair written at the
    /// start of every payload.
    /// </summary>
    [ConverterDeviceIdentify(FirmwareId, PropertyId)]
    public class HLNTWebProperties_OptionDigitalAnalog : HLNTWebProperties_Base
    {
        public const ushort PropertyId = 1;

        /// <summary>
        /// Range fields hold the input voltage limits and Scale fields the value range they map to,
        /// matching LowVoltage/HighVoltage and LowRange/HighRange in TakeDeviceProperties.
        /// </summary>
        public HLNTInputType_DigitalAnalog Input4Type { get; set; }
        public float Input4RangeLow { get; set; }
        public float Input4RangeHigh { get; set; }
        public float Input4ScaleLow { get; set; }
        public float Input4ScaleHigh { get; set; }

        public HLNTInputType_DigitalAnalog Input5Type { get; set; }
        public float Input5RangeLow { get; set; }
        public float Input5RangeHigh { get; set; }
        public float Input5ScaleLow { get; set; }
        public float Input5ScaleHigh { get; set; }

        public HLNTInputType_DigitalAnalog Input6Type { get; set; }
        public float Input6RangeLow { get; set; }
        public float Input6RangeHigh { get; set; }
        public float Input6ScaleLow { get; set; }
        public float Input6ScaleHigh { get; set; }

        public HLNTInputType_DigitalAnalog Input7Type { get; set; }
        public float Input7RangeLow { get; set; }
        public float Input7RangeHigh { get; set; }
        public float Input7ScaleLow { get; set; }
        public float Input7ScaleHigh { get; set; }

        public override void DeserializeReadAnswer(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                //Skip FirmwareId and PropertyId
                ms.ReadUShort();
                ms.ReadUShort();

                // Each input is one type byte followed by range low, range high, scale low and
                // scale high, in the order the serializer writes them.
                Input4Type = (HLNTInputType_DigitalAnalog)ms.ReadBYTE();
                Input4RangeLow = ms.ReadFloat();
                Input4RangeHigh = ms.ReadFloat();
                Input4ScaleLow = ms.ReadFloat();
                Input4ScaleHigh = ms.ReadFloat();

                Input5Type = (HLNTInputType_DigitalAnalog)ms.ReadBYTE();
                Input5RangeLow = ms.ReadFloat();
                Input5RangeHigh = ms.ReadFloat();
                Input5ScaleLow = ms.ReadFloat();
                Input5ScaleHigh = ms.ReadFloat();

                Input6Type = (HLNTInputType_DigitalAnalog)ms.ReadBYTE();
                Input6RangeLow = ms.ReadFloat();
                Input6RangeHigh = ms.ReadFloat();
                Input6ScaleLow = ms.ReadFloat();
                Input6ScaleHigh = ms.ReadFloat();

                // Reading stops after input 7; the firmware version the serializer appends is not
                // read back, so FirmwareVersion keeps whatever value it had.
                Input7Type = (HLNTInputType_DigitalAnalog)ms.ReadBYTE();
                Input7RangeLow = ms.ReadFloat();
                Input7RangeHigh = ms.ReadFloat();
                Input7ScaleLow = ms.ReadFloat();
                Input7ScaleHigh = ms.ReadFloat();
            }
        }

        public override byte[] SerializeWriteParameter()
        {
            using (var ms = new MemoryStream())
            {
                // The header repeats FirmwareId and PropertyId so the reader can skip exactly
                // these two values.
                ms.Write((ushort)FirmwareId);
                ms.Write(PropertyId);

                ms.Write((byte)Input4Type);
                ms.Write(Input4RangeLow);
                ms.Write(Input4RangeHigh);
                ms.Write(Input4ScaleLow);
                ms.Write(Input4ScaleHigh);

                ms.Write((byte)Input5Type);
                ms.Write(Input5RangeLow);
                ms.Write(Input5RangeHigh);
                ms.Write(Input5ScaleLow);
                ms.Write(Input5ScaleHigh);

                ms.Write((byte)Input6Type);
                ms.Write(Input6RangeLow);
                ms.Write(Input6RangeHigh);
                ms.Write(Input6ScaleLow);
                ms.Write(Input6ScaleHigh);

                ms.Write((byte)Input7Type);
                ms.Write(Input7RangeLow);
                ms.Write(Input7RangeHigh);
                ms.Write(Input7ScaleLow);
                ms.Write(Input7ScaleHigh);

                // FirmwareVersion must be set first, normally by TakeDeviceProperties, or
                // Substring throws on null. The text is cut or space-padded to exactly 8
                // characters: "1.2" becomes "1.2     " and "V10.20.300" becomes "V10.20.3".
                var strFw = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
                var FwBytes = RoDevicePortable.PortDriver.AsciiProtocoll.ENC.GetBytes(strFw);
                ms.Write(FwBytes, 0, FwBytes.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// ProbeSettings needs at least seven entries; types go through the base class's
        /// ConvertProbeType, while voltages and ranges are copied as they are.
        /// </summary>
        public override void TakeDeviceProperties(HLNTProperties prop, HLNTStatus status)
        {
            FirmwareVersion = status.FirmwareRelease;

            // Map input 4 (index 3 in probe settings)
            Input4Type = ConvertProbeType(prop.ProbeSettings[3].Type);
            Input4RangeLow = prop.ProbeSettings[3].LowVoltage;
            Input4RangeHigh = prop.ProbeSettings[3].HighVoltage;
            Input4ScaleLow = prop.ProbeSettings[3].LowRange;
            Input4ScaleHigh = prop.ProbeSettings[3].HighRange;

            // Map input 5 (index 4 in probe settings)
            Input5Type = ConvertProbeType(prop.ProbeSettings[4].Type);
            Input5RangeLow = prop.ProbeSettings[4].LowVoltage;
            Input5RangeHigh = prop.ProbeSettings[4].HighVoltage;
            Input5ScaleLow = prop.ProbeSettings[4].LowRange;
            Input5ScaleHigh = prop.ProbeSettings[4].HighRange;

            // Map input 6 (index 5 in probe settings)
            Input6Type = ConvertProbeType(prop.ProbeSettings[5].Type);
            Input6RangeLow = prop.ProbeSettings[5].LowVoltage;
            Input6RangeHigh = prop.ProbeSettings[5].HighVoltage;
            Input6ScaleLow = prop.ProbeSettings[5].LowRange;
            Input6ScaleHigh = prop.ProbeSettings[5].HighRange;

            // Map input 7 (index 6 in probe settings)
            Input7Type = ConvertProbeType(prop.ProbeSettings[6].Type);
            Input7RangeLow = prop.ProbeSettings[6].LowVoltage;
            Input7RangeHigh = prop.ProbeSettings[6].HighVoltage;
            Input7ScaleLow = prop.ProbeSettings[6].LowRange;
            Input7ScaleHigh = prop.ProbeSettings[6].HighRange;
        }

        /// <summary>
        /// Only indices 3 to 6 are written, leaving the other probe settings untouched; the type
        /// conversion is also given the current probe type.
        /// </summary>
        public override void PutDeviceProperties(HLNTProperties prop)
        {
            // Write input 4 (index 3)
            prop.ProbeSettings[3].Type = ConvertProbeType(Input4Type, prop.ProbeSettings[3].Type);
            prop.ProbeSettings[3].LowVoltage = Input4RangeLow;
            prop.ProbeSettings[3].HighVoltage = Input4RangeHigh;
            prop.ProbeSettings[3].LowRange = Input4ScaleLow;
            prop.ProbeSettings[3].HighRange = Input4ScaleHigh;

            // Write input 5 (index 4)
            prop.ProbeSettings[4].Type = ConvertProbeType(Input5Type, prop.ProbeSettings[4].Type);
            prop.ProbeSettings[4].LowVoltage = Input5RangeLow;
            prop.ProbeSettings[4].HighVoltage = Input5RangeHigh;
            prop.ProbeSettings[4].LowRange = Input5ScaleLow;
            prop.ProbeSettings[4].HighRange = Input5ScaleHigh;

            // Write input 6 (index 5)
            prop.ProbeSettings[5].Type = ConvertProbeType(Input6Type, prop.ProbeSettings[5].Type);
            prop.ProbeSettings[5].LowVoltage = Input6RangeLow;
            prop.ProbeSettings[5].HighVoltage = Input6RangeHigh;
            prop.ProbeSettings[5].LowRange = Input6ScaleLow;
            prop.ProbeSettings[5].HighRange = Input6ScaleHigh;

            // Write input 7 (index 6)
            prop.ProbeSettings[6].Type = ConvertProbeType(Input7Type, prop.ProbeSettings[6].Type);
            prop.ProbeSettings[6].LowVoltage = Input7RangeLow;
            prop.ProbeSettings[6].HighVoltage = Input7RangeHigh;
            prop.ProbeSettings[6].LowRange = Input7ScaleLow;
            prop.ProbeSettings[6].HighRange = Input7ScaleHigh;
        }
    }
}
