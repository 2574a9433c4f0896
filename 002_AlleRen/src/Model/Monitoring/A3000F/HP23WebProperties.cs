/*
 * Defines the property block exchanged with the web service for HP23 devices, in two layouts. One
 * layout covers four analog outputs plus two inputs; the other covers the two inputs only.
 * TakeDeviceProperties copies values from device objects, SerializeWriteParameter turns them into
 * bytes for the service, DeserializeReadAnswer fills them from service bytes, and
 * PutDeviceProperties copies them back onto HP23Properties before a device write. Serialized bytes
 * start with the firmware id and the layout's PropertyId and end with an eight-character firmware
 * version, the production id and the production date. The read path stops after the inputs.
 */
using RoDevicePortable.Driver.A3000.HP23;
using System;
using System.IO;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using AlleRen.Attributes;
using static RoDevicePortable.PortDriver.AsciiProtocoll;

namespace AlleRen.Model.Monitoring.A3000F
{
    /// <summary>
    /// FirmwareVersion, RPCId and RPCDate are filled only by TakeDeviceProperties and appended only
    /// by SerializeWriteParameter, so serializing needs a prior Take.
    /// </summary>
    public abstract class HP23WebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        /// <summary>
        /// The same value both subclasses write as the first ushort of their serialized form and
        /// that HP23Functions.WriteProperties checks before decoding.
        /// </summary>
        public const FirmwareID FirmwareId = (FirmwareID)0x03EB;

        public string FirmwareVersion { get; set; }
        public byte RPCId { get; set; }
        public DateTime RPCDate { get; set; }

        /// <summary>
        /// Protected, so only the subclasses are instantiated, either directly or through Activator
        /// in HP23Functions.
        /// </summary>
        protected HP23WebProperties_Base() { }
        
        public abstract void DeserializeReadAnswer(byte[] data);
        public abstract byte[] SerializeWriteParameter();

        public abstract void TakeDeviceProperties(HP23Properties prop, HP23MFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas);
        public abstract void PutDeviceProperties(HP23Properties prop);
    }
    
    /// <summary>
    /// The attribute arguments repeat the firmware id and this class's PropertyId.
    /// </summary>
    [ConverterDeviceIdentify((FirmwareID)0x03EB, 1)]
    public class HP23WebProperties_AnalogOut : HP23WebProperties_Base
    {
        /// <summary>
        /// HP23Functions finds this field by reflection to map an incoming property id to this
        /// class. It must stay a public static field. If two subclasses shared a value, the first
        /// one found would win.
        /// </summary>
        public const ushort PropertyId = 0x0001;

        /// <summary>
        /// Mirrors HP23Properties.Endstufe.
        /// </summary>
        public HP23Properties.eEndstufe OutputStage { get; set; }

        /// <summary>
        /// Outputs 1 to 4 map to DAC[0] through DAC[3], each taking that DAC's Out1Select, Out1Low
        /// and Out1Hi.
        /// </summary>
        public OutSettings.eDataSelect Out1Source { get; set; }
        public short Out1Low { get; set; }
        public short Out1High { get; set; }

        public OutSettings.eDataSelect Out2Source { get; set; }
        public short Out2Low { get; set; }
        public short Out2High { get; set; }

        public OutSettings.eDataSelect Out3Source { get; set; }
        public short Out3Low { get; set; }
        public short Out3High { get; set; }

        public OutSettings.eDataSelect Out4Source { get; set; }
        public short Out4Low { get; set; }
        public short Out4High { get; set; }

        /// <summary>
        /// Inputs map to Probes[0] and Probes[1]. RangeLow and RangeHigh hold the probe's ULow and
        /// UHigh, while ScaleLow and ScaleHigh hold its RangeLow and RangeHigh.
        /// </summary>
        public ProbeSettings.eProbeType Input1Type { get; set; }
        public short Input1RangeLow { get; set; }
        public short Input1RangeHigh { get; set; }
        public float Input1ScaleLow { get; set; }
        public float Input1ScaleHigh { get; set; }

        public ProbeSettings.eProbeType Input2Type { get; set; }
        public short Input2RangeLow { get; set; }
        public short Input2RangeHigh { get; set; }
        public float Input2ScaleLow { get; set; }
        public float Input2ScaleHigh { get; set; }

        /// <summary>
        /// Field order must match SerializeWriteParameter exactly. The read answer carries no
        /// firmware version, production id or date, so those keep whatever values they had before.
        /// </summary>
        public override void DeserializeReadAnswer(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                // The header is read only to advance the stream; neither value is compared with
                // this class.
                var firmid = ms.ReadUShort();
                var propid = ms.ReadUShort();

                OutputStage = (HP23Properties.eEndstufe)ms.ReadBYTE();

                Out1Source = (OutSettings.eDataSelect)ms.ReadBYTE();
                Out1Low = ms.ReadShort();
                Out1High = ms.ReadShort();

                Out2Source = (OutSettings.eDataSelect)ms.ReadBYTE();
                Out2Low = ms.ReadShort();
                Out2High = ms.ReadShort();

                Out3Source = (OutSettings.eDataSelect)ms.ReadBYTE();
                Out3Low = ms.ReadShort();
                Out3High = ms.ReadShort();

                Out4Source = (OutSettings.eDataSelect)ms.ReadBYTE();
                Out4Low = ms.ReadShort();
                Out4High = ms.ReadShort();

                Input1Type = (ProbeSettings.eProbeType)ms.ReadBYTE();
                Input1RangeLow = ms.ReadShort();
                Input1RangeHigh = ms.ReadShort();
                Input1ScaleLow = ms.ReadFloat();
                Input1ScaleHigh = ms.ReadFloat();

                Input2Type = (ProbeSettings.eProbeType)ms.ReadBYTE();
                Input2RangeLow = ms.ReadShort();
                Input2RangeHigh = ms.ReadShort();
                Input2ScaleLow = ms.ReadFloat();
                Input2ScaleHigh = ms.ReadFloat();
            }
        }
        /// <summary>
        /// Writes the firmware id and property id 0x0001, then the output stage. Next come four
        /// outputs as source byte, low and high, then two inputs as type byte, range low, range
        /// high, scale low and scale high. The version and production trailer goes last.
        /// </summary>
        public override byte[] SerializeWriteParameter()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                ms.Write((ushort)0x03EB);
                ms.Write((ushort)0x0001);

                ms.Write((byte)OutputStage);

                ms.Write((byte)Out1Source);
                ms.Write(Out1Low);
                ms.Write(Out1High);

                ms.Write((byte)Out2Source);
                ms.Write(Out2Low);
                ms.Write(Out2High);

                ms.Write((byte)Out3Source);
                ms.Write(Out3Low);
                ms.Write(Out3High);

                ms.Write((byte)Out4Source);
                ms.Write(Out4Low);
                ms.Write(Out4High);

                ms.Write((byte)Input1Type);
                ms.Write(Input1RangeLow);
                ms.Write(Input1RangeHigh);
                ms.Write(Input1ScaleLow);
                ms.Write(Input1ScaleHigh);

                ms.Write((byte)Input2Type);
                ms.Write(Input2RangeLow);
                ms.Write(Input2RangeHigh);
                ms.Write(Input2ScaleLow);
                ms.Write(Input2ScaleHigh);

                // The version is cut or space-padded to exactly eight characters, so "1.2" becomes
                // "1.2" plus five spaces and "V1.02.003b" becomes "V1.02.00". A null
                // FirmwareVersion throws here.
                var fwv = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);

                // ENC comes from the static import of AsciiProtocoll.
                var fwvb = ENC.GetBytes(fwv);
                ms.Write(fwvb, 0, fwvb.Length);

                ms.Write(RPCId);
                ms.Write(RPCDate);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Needs an HP23Properties with at least four DAC entries and two probes, or indexing
        /// throws. The version comes from the measurement, and the production id and date come from
        /// manufacturing data.
        /// </summary>
        public override void TakeDeviceProperties(HP23Properties prop, HP23MFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas)
        {
            OutputStage = prop.Endstufe;

            Out1Source = prop.DAC[0].Out1Select;
            Out1Low = prop.DAC[0].Out1Low;
            Out1High = prop.DAC[0].Out1Hi;

            Out2Source = prop.DAC[1].Out1Select;
            Out2Low = prop.DAC[1].Out1Low;
            Out2High = prop.DAC[1].Out1Hi;

            Out3Source = prop.DAC[2].Out1Select;
            Out3Low = prop.DAC[2].Out1Low;
            Out3High = prop.DAC[2].Out1Hi;

            Out4Source = prop.DAC[3].Out1Select;
            Out4Low = prop.DAC[3].Out1Low;
            Out4High = prop.DAC[3].Out1Hi;

            Input1Type = prop.Probes[0].Type;
            Input1RangeLow = prop.Probes[0].ULow;
            Input1RangeHigh = prop.Probes[0].UHigh;
            Input1ScaleLow = prop.Probes[0].RangeLow;
            Input1ScaleHigh = prop.Probes[0].RangeHigh;

            Input2Type = prop.Probes[1].Type;
            Input2RangeLow = prop.Probes[1].ULow;
            Input2RangeHigh = prop.Probes[1].UHigh;
            Input2ScaleLow = prop.Probes[1].RangeLow;
            Input2ScaleHigh = prop.Probes[1].RangeHigh;

            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// The inverse of TakeDeviceProperties for the configurable fields only. Firmware version
        /// and production data are never copied to the device.
        /// </summary>
        public override void PutDeviceProperties(HP23Properties prop)
        {
            prop.Endstufe = OutputStage;

            prop.DAC[0].Out1Select = Out1Source;
            prop.DAC[0].Out1Low = Out1Low;
            prop.DAC[0].Out1Hi = Out1High;

            prop.DAC[1].Out1Select = Out2Source;
            prop.DAC[1].Out1Low = Out2Low;
            prop.DAC[1].Out1Hi = Out2High;

            prop.DAC[2].Out1Select = Out3Source;
            prop.DAC[2].Out1Low = Out3Low;
            prop.DAC[2].Out1Hi = Out3High;

            prop.DAC[3].Out1Select = Out4Source;
            prop.DAC[3].Out1Low = Out4Low;
            prop.DAC[3].Out1Hi = Out4High;

            prop.Probes[0].Type = Input1Type;
            prop.Probes[0].ULow = Input1RangeLow;
            prop.Probes[0].UHigh = Input1RangeHigh;
            prop.Probes[0].RangeLow = Input1ScaleLow;
            prop.Probes[0].RangeHigh = Input1ScaleHigh;

            prop.Probes[1].Type = Input2Type;
            prop.Probes[1].ULow = Input2RangeLow;
            prop.Probes[1].UHigh = Input2RangeHigh;
            prop.Probes[1].RangeLow = Input2ScaleLow;
            prop.Probes[1].RangeHigh = Input2ScaleHigh;
        }
    }
    /// <summary>
    /// The attribute arguments repeat the firmware id and this class's PropertyId, 2.
    /// </summary>
    [ConverterDeviceIdentify((FirmwareID)0x03EB, 2)]
    public class HP23WebProperties_Digital : HP23WebProperties_Base
    {
        /// <summary>
        /// Matched by HP23Functions in the same way as the analog-out PropertyId, and chosen for
        /// devices lacking a usable DAC.
        /// </summary>
        public const ushort PropertyId = 0x0002;

        public ProbeSettings.eProbeType Input1Type { get; set; }
        public short Input1RangeLow { get; set; }
        public short Input1RangeHigh { get; set; }
        public float Input1ScaleLow { get; set; }
        public float Input1ScaleHigh { get; set; }

        public ProbeSettings.eProbeType Input2Type { get; set; }
        public short Input2RangeLow { get; set; }
        public short Input2RangeHigh { get; set; }
        public float Input2ScaleLow { get; set; }
        public float Input2ScaleHigh { get; set; }

        /// <summary>
        /// Uses the same layout as the analog-out read answer without the output stage and outputs.
        /// The header is consumed without any check.
        /// </summary>
        public override void DeserializeReadAnswer(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                var firmid = ms.ReadUShort();
                var propid = ms.ReadUShort();
                
                Input1Type = (ProbeSettings.eProbeType)ms.ReadBYTE();
                Input1RangeLow = ms.ReadShort();
                Input1RangeHigh = ms.ReadShort();
                Input1ScaleLow = ms.ReadFloat();
                Input1ScaleHigh = ms.ReadFloat();

                Input2Type = (ProbeSettings.eProbeType)ms.ReadBYTE();
                Input2RangeLow = ms.ReadShort();
                Input2RangeHigh = ms.ReadShort();
                Input2ScaleLow = ms.ReadFloat();
                Input2ScaleHigh = ms.ReadFloat();
            }
        }

        /// <summary>
        /// Writes the header with property id 0x0002, then the two input blocks, then the same
        /// version, production id and date trailer as the analog-out form.
        /// </summary>
        public override byte[] SerializeWriteParameter()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                ms.Write((ushort)0x03EB);
                ms.Write((ushort)0x0002);

                ms.Write((byte)Input1Type);
                ms.Write(Input1RangeLow);
                ms.Write(Input1RangeHigh);
                ms.Write(Input1ScaleLow);
                ms.Write(Input1ScaleHigh);

                ms.Write((byte)Input2Type);
                ms.Write(Input2RangeLow);
                ms.Write(Input2RangeHigh);
                ms.Write(Input2ScaleLow);
                ms.Write(Input2ScaleHigh);

                // Uses the same eight-character cut or pad as the analog-out form, and a null
                // FirmwareVersion throws here as well.
                var fwv = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);

                var fwvb = ENC.GetBytes(fwv);
                ms.Write(fwvb, 0, fwvb.Length);

                ms.Write(RPCId);
                ms.Write(RPCDate);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Takes only the two probes and ignores DAC data; mfg and meas supply nothing but the
        /// trailer fields.
        /// </summary>
        public override void TakeDeviceProperties(HP23Properties prop, HP23MFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas)
        {
            Input1Type = prop.Probes[0].Type;
            Input1RangeLow = prop.Probes[0].ULow;
            Input1RangeHigh = prop.Probes[0].UHigh;
            Input1ScaleLow = prop.Probes[0].RangeLow;
            Input1ScaleHigh = prop.Probes[0].RangeHigh;

            Input2Type = prop.Probes[1].Type;
            Input2RangeLow = prop.Probes[1].ULow;
            Input2RangeHigh = prop.Probes[1].UHigh;
            Input2ScaleLow = prop.Probes[1].RangeLow;
            Input2ScaleHigh = prop.Probes[1].RangeHigh;

            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Writes back only the two probe configurations, leaving every other HP23Properties field,
        /// DACs included, as it was read from the device.
        /// </summary>
        public override void PutDeviceProperties(HP23Properties prop)
        {
            prop.Probes[0].Type = Input1Type;
            prop.Probes[0].ULow = Input1RangeLow;
            prop.Probes[0].UHigh = Input1RangeHigh;
            prop.Probes[0].RangeLow = Input1ScaleLow;
            prop.Probes[0].RangeHigh = Input1ScaleHigh;

            prop.Probes[1].Type = Input2Type;
            prop.Probes[1].ULow = Input2RangeLow;
            prop.Probes[1].UHigh = Input2RangeHigh;
            prop.Probes[1].RangeLow = Input2ScaleLow;
            prop.Probes[1].RangeHigh = Input2ScaleHigh;
        }
    }
}
