/*
 * Holds the settings of a CRP device's four outputs and two analog inputs as a flat view that
 * moves between the driver's CRPProperties and a byte layout. TakeDeviceProperties fills it from
 * the device objects, and SerializeWriteParameter turns it into bytes. DeserializeReadAnswer reads
 * incoming bytes of the same layout, and PutDeviceProperties copies the values back onto a
 * CRPProperties for writing. The read and write methods must list the fields in the same order,
 * because the layout carries no field tags.
 */
using AlleRen.Attributes;
using AlleRen.DeviceHandlers;
using RoDevicePortable.Driver.A3000.CRP;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.PortDriver;
using System;
using System.IO;
using System.Linq;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using wDevicePortable.PortDriver.AsciiProtocol;

namespace AlleRen.Model.Monitoring.A3000F
{
    [ConverterDeviceIdentify(FirmwareID.CRP, CRPWebProperties.PropertyId)]
    public class CRPWebProperties : CRPWebProperties_Base
    {
        /// <summary>
        /// Identifies this layout next to the firmware id; SerializeWriteParameter writes it as the
        /// second header field, and the class attribute carries it too.
        /// </summary>
        public const ushort PropertyId = 0x01;
        /// <summary>
        /// Each output is four values in a fixed order: stage, data source, low and high. Outputs 2
        /// to 4 repeat the same pattern.
        /// </summary>
        public CRPProperties.eEndstufe Out1Stage { get; set; }
        public CRPProperties.eDataSelect Out1Source { get; set; }
        public short Out1Low { get; set; }
        public short Out1High { get; set; }

        public CRPProperties.eEndstufe Out2Stage { get; set; }
        public CRPProperties.eDataSelect Out2Source { get; set; }
        public short Out2Low { get; set; }
        public short Out2High { get; set; }

        public CRPProperties.eEndstufe Out3Stage { get; set; }
        public CRPProperties.eDataSelect Out3Source { get; set; }
        public short Out3Low { get; set; }
        public short Out3High { get; set; }

        public CRPProperties.eEndstufe Out4Stage { get; set; }
        public CRPProperties.eDataSelect Out4Source { get; set; }
        public short Out4Low { get; set; }
        public short Out4High { get; set; }

        /// <summary>
        /// Each analog input is a type followed by a range pair and a scale pair, and input 2
        /// repeats the pattern.
        /// </summary>
        public CRPProperties.eAnalogIn AnalogInput1Type { get; set; }
        public short AnalogInput1RangeLow { get; set; }
        public short AnalogInput1RangeHigh { get; set; }
        public short AnalogInput1ScaleLow { get; set; }
        public short AnalogInput1ScaleHigh { get; set; }

        public CRPProperties.eAnalogIn AnalogInput2Type { get; set; }
        public short AnalogInput2RangeLow { get; set; }
        public short AnalogInput2RangeHigh { get; set; }
        public short AnalogInput2ScaleLow { get; set; }
        public short AnalogInput2ScaleHigh { get; set; }



        /// <summary>
        /// Reads the fields in exactly the order SerializeWriteParameter writes them. Properties
        /// are assigned as they are read, so if a read throws, the ones set before it keep their
        /// new values. The firmware text, RPCId and RPCDate that SerializeWriteParameter appends
        /// are not read here, so those properties keep their prior values.
        /// </summary>
        public override void DeserializeReadAnswer(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                // The header firmware id and version are read only to move past them; their values
                // are not compared with this class's ids.
                ushort firmwareId = ms.ReadUShort();
                ushort propertieVersion = ms.ReadUShort();

                Out1Stage = (CRPProperties.eEndstufe)ms.ReadBYTE();
                Out1Source = (CRPProperties.eDataSelect)ms.ReadBYTE();
                Out1Low = ms.ReadShort();
                Out1High = ms.ReadShort();

                Out2Stage = (CRPProperties.eEndstufe)ms.ReadBYTE();
                Out2Source = (CRPProperties.eDataSelect)ms.ReadBYTE();
                Out2Low = ms.ReadShort();
                Out2High = ms.ReadShort();

                Out3Stage = (CRPProperties.eEndstufe)ms.ReadBYTE();
                Out3Source = (CRPProperties.eDataSelect)ms.ReadBYTE();
                Out3Low = ms.ReadShort();
                Out3High = ms.ReadShort();

                Out4Stage = (CRPProperties.eEndstufe)ms.ReadBYTE();
                Out4Source = (CRPProperties.eDataSelect)ms.ReadBYTE();
                Out4Low = ms.ReadShort();
                Out4High = ms.ReadShort();

                AnalogInput1Type = (CRPProperties.eAnalogIn)ms.ReadBYTE();
                AnalogInput1RangeLow = ms.ReadShort();
                AnalogInput1RangeHigh = ms.ReadShort();
                AnalogInput1ScaleLow = ms.ReadShort();
                AnalogInput1ScaleHigh = ms.ReadShort();

                AnalogInput2Type = (CRPProperties.eAnalogIn)ms.ReadBYTE();
                AnalogInput2RangeLow = ms.ReadShort();
                AnalogInput2RangeHigh = ms.ReadShort();
                AnalogInput2ScaleLow = ms.ReadShort();
                AnalogInput2ScaleHigh = ms.ReadShort();
            }
        }

        /// <summary>
        /// Builds the layout in this order: the firmware id and PropertyId header, the four output
        /// groups, the two analog input groups, then the firmware text, RPCId and RPCDate.
        /// FirmwareVersion must be set before this call, for example by TakeDeviceProperties,
        /// because a null value throws at Length.
        /// </summary>
        public override byte[] SerializeWriteParameter()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write((ushort)FirmwareId, 2);
                ms.Write(PropertyId, 2);

                // Each enum is narrowed to one byte, so only its low byte is written;
                // DeserializeReadAnswer casts that byte back to the enum.
                ms.Write((byte)Out1Stage);
                ms.Write((byte)Out1Source);
                ms.Write(Out1Low, 2);
                ms.Write(Out1High, 2);

                ms.Write((byte)Out2Stage);
                ms.Write((byte)Out2Source);
                ms.Write(Out2Low, 2);
                ms.Write(Out2High, 2);

                ms.Write((byte)Out3Stage);
                ms.Write((byte)Out3Source);
                ms.Write(Out3Low, 2);
                ms.Write(Out3High, 2);

                ms.Write((byte)Out4Stage);
                ms.Write((byte)Out4Source);
                ms.Write(Out4Low, 2);
                ms.Write(Out4High, 2);

                ms.Write((byte)AnalogInput1Type);
                ms.Write(AnalogInput1RangeLow, 2);
                ms.Write(AnalogInput1RangeHigh, 2);
                ms.Write(AnalogInput1ScaleLow, 2);
                ms.Write(AnalogInput1ScaleHigh, 2);

                ms.Write((byte)AnalogInput2Type);
                ms.Write(AnalogInput2RangeLow, 2);
                ms.Write(AnalogInput2RangeHigh, 2);
                ms.Write(AnalogInput2ScaleLow, 2);
                ms.Write(AnalogInput2ScaleHigh, 2);

                // Fixes the version text at eight characters: longer text is cut and shorter text
                // is padded with spaces. For example, "1.2.3" becomes "1.2.3   " and "V1.23.456"
                // becomes "V1.23.45".
                string fwVersion = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
                // The resulting byte count depends on AsciiProtocoll.ENC; it is eight only if that
                // encoding uses one byte per character.
                byte[] fwData = AsciiProtocoll.ENC.GetBytes(fwVersion);
                ms.Write(fwData, 0, fwData.Length);

                ms.Write(RPCId);
                ms.Write(RPCDate);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Copies the device's current output and analog input settings field by field, mapping the
        /// driver's names (such as Out1Range and Out1Hi) onto this class's names (Out1Stage and
        /// Out1High). The version text comes from the measurement, and the production id and date
        /// come from the manufacturing data.
        /// </summary>
        public override void TakeDeviceProperties(CRPProperties prop, CRPMFG mfg, DeviceMeasurement meas)
        {
            Out1Stage = prop.Out1Range;
            Out1Source = prop.Out1Select;
            Out1Low = prop.Out1Low;
            Out1High = prop.Out1Hi;

            Out2Stage = prop.Out2Range;
            Out2Source = prop.Out2Select;
            Out2Low = prop.Out2Low;
            Out2High = prop.Out2Hi;

            Out3Stage = prop.Out3Range;
            Out3Source = prop.Out3Select;
            Out3Low = prop.Out3Low;
            Out3High = prop.Out3Hi;

            Out4Stage = prop.Out4Range;
            Out4Source = prop.Out4Select;
            Out4Low = prop.Out4Low;
            Out4High = prop.Out4Hi;

            AnalogInput1Type = prop.AnalogIn1Type;
            AnalogInput1RangeLow = prop.AnalogIn1RangeLow;
            AnalogInput1RangeHigh = prop.AnalogIn1RangeHigh;
            AnalogInput1ScaleLow = prop.AnalogIn1ScaleLow;
            AnalogInput1ScaleHigh = prop.AnalogIn1ScaleHigh;

            AnalogInput2Type = prop.AnalogIn2Type;
            AnalogInput2RangeLow = prop.AnalogIn2RangeLow;
            AnalogInput2RangeHigh = prop.AnalogIn2RangeHigh;
            AnalogInput2ScaleLow = prop.AnalogIn2ScaleLow;
            AnalogInput2ScaleHigh = prop.AnalogIn2ScaleHigh;

            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Writes only the output and analog input settings back onto prop; the firmware text,
        /// RPCId and RPCDate are not copied. Any other members of prop keep the values they already
        /// had.
        /// </summary>
        public override void PutDeviceProperties(CRPProperties prop)
        {
            prop.Out1Range = Out1Stage;
            prop.Out1Select = Out1Source;
            prop.Out1Low = Out1Low;
            prop.Out1Hi = Out1High;

            prop.Out2Range = Out2Stage;
            prop.Out2Select = Out2Source;
            prop.Out2Low = Out2Low;
            prop.Out2Hi = Out2High;

            prop.Out3Range = Out3Stage;
            prop.Out3Select = Out3Source;
            prop.Out3Low = Out3Low;
            prop.Out3Hi = Out3High;

            prop.Out4Range = Out4Stage;
            prop.Out4Select = Out4Source;
            prop.Out4Low = Out4Low;
            prop.Out4Hi = Out4High;

            prop.AnalogIn1Type = AnalogInput1Type;
            prop.AnalogIn1RangeLow = AnalogInput1RangeLow;
            prop.AnalogIn1RangeHigh = AnalogInput1RangeHigh;
            prop.AnalogIn1ScaleLow = AnalogInput1ScaleLow;
            prop.AnalogIn1ScaleHigh = AnalogInput1ScaleHigh;

            prop.AnalogIn2Type = AnalogInput2Type;
            prop.AnalogIn2RangeLow = AnalogInput2RangeLow;
            prop.AnalogIn2RangeHigh = AnalogInput2RangeHigh;
            prop.AnalogIn2ScaleLow = AnalogInput2ScaleLow;
            prop.AnalogIn2ScaleHigh = AnalogInput2ScaleHigh;
        }
    }
}
