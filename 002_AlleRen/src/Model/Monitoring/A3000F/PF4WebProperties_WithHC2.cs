/*
 * Maps PF4 property set 1 between PF4Properties and a byte form. It carries the same output
 * settings as the PT100 variant, plus the second input's type, raw range and scaling. Data goes
 * from device objects through TakeDeviceProperties into SerializeWriteParameter, and from a read
 * answer through DeserializeReadAnswer into PutDeviceProperties.
 */
using AlleRen.Attributes;
using RoDevicePortable.Driver.A3000.PF4;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.A3000F
{
    /// <summary>
    /// The attribute's second argument matches PropertyId 1.
    /// </summary>
    [ConverterDeviceIdentify(FirmwareID.PF4, 1)]
    public class PF4WebProperties_WithHC2 : PF4WebProperties_Base
    {
        public const ushort PropertyId = 1;
        public PF4Properties.eEndstufe OutputStage { get; set; }
        public PF4Properties.eDataSelect Out1Source { get; set; }
        public short Out1Low { get; set; }
        public short Out1High { get; set; }
        public PF4Properties.eDataSelect Out2Source { get; set; }
        public short Out2Low { get; set; }
        public short Out2High { get; set; }
        public PF4InputType Input2Type { get; set; }
        /// <summary>
        /// The range limits are unsigned and the scales are floats; both pass through unchanged
        /// between PF4Properties and the byte form.
        /// </summary>
        public ushort Input2RangeLow { get; set; }
        public ushort Input2RangeHigh { get; set; }
        public float Input2ScaleLow { get; set; }
        public float Input2ScaleHigh { get; set; }

        public override void DeserializeReadAnswer(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream(data))
            {
                // Skips the two identifiers without checking them, then follows the write order,
                // ending with the input-2 type byte, the two ushort range limits and the two
                // floats. The version and RPC data that follow are not parsed.
                ms.ReadUShort();
                ms.ReadUShort();
                OutputStage = (PF4Properties.eEndstufe)ms.ReadBYTE();
                Out1Source = (PF4Properties.eDataSelect)ms.ReadBYTE();
                Out1Low = ms.ReadShort();
                Out1High = ms.ReadShort();
                Out2Source = (PF4Properties.eDataSelect)ms.ReadBYTE();
                Out2Low = ms.ReadShort();
                Out2High = ms.ReadShort();
                Input2Type = (PF4InputType)ms.ReadBYTE();
                Input2RangeLow = ms.ReadUShort();
                Input2RangeHigh = ms.ReadUShort();
                Input2ScaleLow = ms.ReadFloat();
                Input2ScaleHigh = ms.ReadFloat();
            }
        }

        public override byte[] SerializeWriteParameter()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                ms.Write((ushort)FirmwareId);
                ms.Write(PropertyId);
                ms.Write((byte)OutputStage);
                ms.Write((byte)Out1Source);
                ms.Write(Out1Low);
                ms.Write(Out1High);
                ms.Write((byte)Out2Source);
                ms.Write(Out2Low);
                ms.Write(Out2High);
                // The input-2 block sits between the output settings and the version string.
                // Everything after it is therefore offset from the PT100 layout by the size of
                // this block.
                ms.Write((byte)Input2Type);
                ms.Write(Input2RangeLow);
                ms.Write(Input2RangeHigh);
                ms.Write(Input2ScaleLow);
                ms.Write(Input2ScaleHigh);
                // Truncates or pads the version to exactly 8 characters, so "V1.23-beta" becomes
                // "V1.23-be"; a null version throws NullReferenceException.
                string sFwVers = FirmwareVersion.Substring(0, System.Math.Min(8, FirmwareVersion.Length)).PadRight(8);
                var aVersion = RoDevicePortable.PortDriver.AsciiProtocoll.ENC.GetBytes(sFwVers);
                ms.Write(aVersion, 0, aVersion.Length);
                ms.Write(RPCId);
                ms.Write(RPCDate);
                return ms.ToArray();
            }
        }

        public override void TakeDeviceProperties(PF4Properties prop, PF4MFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas)
        {
            OutputStage = prop.Endstufe;
            Out1Source = prop.Out1Select;
            Out1Low = prop.Out1Low;
            Out1High = prop.Out1Hi;
            Out2Source = prop.Out2Select;
            Out2Low = prop.Out2Low;
            Out2High = prop.Out2Hi;
            // ADCEnable true maps to Analog, and false maps to Digital.
            Input2Type = prop.ADCEnable ? PF4InputType.Analog : PF4InputType.Digital;
            Input2RangeLow = prop.ADCRangeLow;
            Input2RangeHigh = prop.ADCRangeHigh;
            Input2ScaleLow = prop.ADCScaleLow;
            Input2ScaleHigh = prop.ADCScaleHigh;
            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Writes the output and input-2 settings to prop and leaves out the version and RPC data.
        /// </summary>
        public override void PutDeviceProperties(PF4Properties prop)
        {
            prop.Endstufe = OutputStage;
            prop.Out1Select = Out1Source;
            prop.Out1Low = Out1Low;
            prop.Out1Hi = Out1High;
            prop.Out2Select = Out2Source;
            prop.Out2Low = Out2Low;
            prop.Out2Hi = Out2High;
            // Any type other than Analog clears ADCEnable, so only Analog keeps the ADC switched
            // on.
            prop.ADCEnable = Input2Type == PF4InputType.Analog;
            prop.ADCRangeLow = Input2RangeLow;
            prop.ADCRangeHigh = Input2RangeHigh;
            prop.ADCScaleLow = Input2ScaleLow;
            prop.ADCScaleHigh = Input2ScaleHigh;
        }


    }
}
