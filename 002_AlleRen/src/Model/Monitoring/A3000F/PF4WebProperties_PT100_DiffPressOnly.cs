/*
 * Carries a PF4's output-stage setting and its two output settings, each a source with low and
 * high limits. TakeDeviceProperties fills the object from device data, and SerializeWriteParameter
 * writes it out tagged with firmware and property identifiers. DeserializeReadAnswer reads the
 * settings back, and PutDeviceProperties copies them into a PF4Properties.
 */
using AlleRen.Attributes;
using RoDevicePortable.Driver.A3000.PF4;
using System.IO;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.A3000F
{
    /// <summary>
    /// The attribute's second argument matches PropertyId 2.
    /// </summary>
    [ConverterDeviceIdentify(FirmwareID.PF4, 2)]
    public class PF4WebProperties_PT100_DiffPressOnly : PF4WebProperties_Base
    {
        public const ushort PropertyId = 2;
        public PF4Properties.eEndstufe OutputStage { get; set; }
        public PF4Properties.eDataSelect Out1Source { get; set; }
        public short Out1Low { get; set; }
        public short Out1High { get; set; }
        public PF4Properties.eDataSelect Out2Source { get; set; }
        public short Out2Low { get; set; }
        public short Out2High { get; set; }

        public override void DeserializeReadAnswer(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream(data))
            {
                // Skips the firmware and property identifiers without checking them, then reads
                // the fields in write order. Reading stops after Out2High, so the version and RPC
                // data are not parsed.
                ms.ReadUShort();
                ms.ReadUShort();
                OutputStage = (PF4Properties.eEndstufe)ms.ReadBYTE();
                Out1Source = (PF4Properties.eDataSelect)ms.ReadBYTE();
                Out1Low = ms.ReadShort();
                Out1High = ms.ReadShort();
                Out2Source = (PF4Properties.eDataSelect)ms.ReadBYTE();
                Out2Low = ms.ReadShort();
                Out2High = ms.ReadShort();
            }
        }

        public override byte[] SerializeWriteParameter()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // Layout: two ushort identifiers, the output stage byte, then each output's source
                // byte with low and high shorts, then the 8-character version and the RPC fields.
                ms.Write((ushort)FirmwareId);
                ms.Write(PropertyId);
                ms.Write((byte)OutputStage);
                ms.Write((byte)Out1Source);
                ms.Write(Out1Low);
                ms.Write(Out1High);
                ms.Write((byte)Out2Source);
                ms.Write(Out2Low);
                ms.Write(Out2High);
                // Cuts or pads the version to 8 characters, so "1.2" gains five trailing spaces; a
                // null FirmwareVersion throws NullReferenceException.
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
            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Copies only the output settings back; the version and RPC values stay on this object.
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
        }
    }
}
