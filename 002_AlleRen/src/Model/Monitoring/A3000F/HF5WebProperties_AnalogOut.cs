/*
 * Maps an HF5 device with analog outputs to a byte layout. The layout holds one output stage
 * shared by both outputs, then a source, low and high value for each output, followed by the
 * firmware text, RPCId and RPCDate. TakeDeviceProperties and PutDeviceProperties copy these values
 * between HF5Properties and the view, and the two byte methods must keep the same field order.
 */
using AlleRen.Attributes;
using AlleRen.DeviceHandlers;
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.HF5;
using RoDevicePortable.PortDriver;
using System;
using System.IO;
using System.Linq;
using System.Text;
using wDevicePortable.Driver.Enums;
using wDevicePortable.PortDriver.AsciiProtocol;

namespace AlleRen.Model.Monitoring.A3000F
{
    [ConverterDeviceIdentify(FirmwareID.HF5, HF5WebProperties_AnalogOut.PropertyId)]
    public class HF5WebProperties_AnalogOut : HF5WebProperties_Base
    {
        /// <summary>
        /// HF5Functions selects this view when DAC1Enable or DAC2Enable is set, and it matches this
        /// value by reflection against the id sent with a write.
        /// </summary>
        public const ushort PropertyId = 0x1;

        public HF5Properties.eEndstufe OutputStage { get; set; }
        public HF5Properties.eDataSelect Out1Source { get; set; }
        public short Out1Low { get; set; }
        public short Out1High { get; set; }

        public HF5Properties.eDataSelect Out2Source { get; set; }
        public short Out2Low { get; set; }
        public short Out2High { get; set; }


        /// <summary>
        /// Reads the header and output fields in the order SerializeWriteParameter writes them. The
        /// header values are skipped without being checked, and the trailing firmware text, RPCId
        /// and RPCDate are not read.
        /// </summary>
        public override void DeserializeReadAnswer(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                ushort firmwareId = ms.ReadUShort();
                ushort propertieVersion = ms.ReadUShort();

                OutputStage = (HF5Properties.eEndstufe)ms.ReadBYTE();
                Out1Source = (HF5Properties.eDataSelect)ms.ReadBYTE();
                Out1Low = ms.ReadShort();
                Out1High = ms.ReadShort();

                Out2Source = (HF5Properties.eDataSelect)ms.ReadBYTE();
                Out2Low = ms.ReadShort();
                Out2High = ms.ReadShort();
            }
        }

        public override byte[] SerializeWriteParameter()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write((ushort)FirmwareId, 2);
                ms.Write(PropertyId, 2);

                ms.Write((byte)OutputStage);

                ms.Write((byte)Out1Source);
                ms.Write(Out1Low, 2);
                ms.Write(Out1High, 2);

                ms.Write((byte)Out2Source);
                ms.Write(Out2Low, 2);
                ms.Write(Out2High, 2);

                // The text is cut or space-padded to eight characters, so "2.10" becomes "2.10
                // ". A null FirmwareVersion throws here.
                string fwVersion = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
                byte[] fwData = AsciiProtocoll.ENC.GetBytes(fwVersion);
                ms.Write(fwData, 0, fwData.Length);

                ms.Write(RPCId);
                ms.Write(RPCDate);

                return ms.ToArray();


            }
        }

        /// <summary>
        /// Takes only the output settings from prop; the version comes from meas and the production
        /// id and date come from mfg.
        /// </summary>
        public override void TakeDeviceProperties(HF5Properties prop, HF5MFG mfg, DeviceMeasurement meas)
        {
            OutputStage = prop.Endstufe;

            Out1Source = prop.Out1Select;
            Out1Low = prop.Out1Low;
            Out1High = prop.Out1Hi;

            Out2Source = prop.Out2Select;
            Out2Low = prop.Out2Low;
            Out2High = prop.Out2Hi;

            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Only the stage and output fields are copied back; all other members of prop keep the
        /// values they were read with.
        /// </summary>
        public override void PutDeviceProperties(HF5Properties prop)
        {
            prop.Endstufe = OutputStage;

            prop.Out1Select = Out1Source;
            prop.Out1Low = Out1Low;
            prop.Out1Hi = Out1High;

            prop.Out2Select = Out2Source;
            prop.Out2Low = Out2Low;
            prop.Out2Hi = Out2High;
        }



    }
}
