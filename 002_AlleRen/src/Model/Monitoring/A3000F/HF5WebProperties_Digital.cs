/*
 * Maps an HF5 device without enabled DAC outputs to a layout that holds no configuration, only the
 * header, the eight-character firmware text, RPCId and RPCDate. HF5Functions picks this view when
 * neither DAC1Enable nor DAC2Enable is set.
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
    [ConverterDeviceIdentify(FirmwareID.HF5, HF5WebProperties_Digital.PropertyId)]
    public class HF5WebProperties_Digital : HF5WebProperties_Base
    {
        public const ushort PropertyId = 0x2;

        /// <summary>
        /// Only moves past the header; this layout has no settings, so nothing is assigned.
        /// </summary>
        public override void DeserializeReadAnswer(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                ushort firmwareId = ms.ReadUShort();
                ushort propertieVersion = ms.ReadUShort();
            }
        }

        public override byte[] SerializeWriteParameter()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write((ushort)FirmwareId);
                ms.Write(PropertyId);

                // Uses the same eight-character cut and space padding as the other views.
                // FirmwareVersion must be set first, or reading its Length throws.
                string fwVersion = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
                byte[] fwData = AsciiProtocoll.ENC.GetBytes(fwVersion);
                ms.Write(fwData, 0, fwData.Length);

                ms.Write(RPCId);
                ms.Write(RPCDate);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only the identification fields are taken, because this layout carries nothing from prop.
        /// </summary>
        public override void TakeDeviceProperties(HF5Properties prop, HF5MFG mfg, DeviceMeasurement meas)
        {
            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        public override void PutDeviceProperties(HF5Properties prop)
        {
            // Nichts weiter zu tun was nicht bereits eingetragen wurde.
        }
    }
}
