/*
 * Property set for an HLNT device with no input option: besides the FirmwareId/PropertyId header
 * it carries only the firmware version, and PutDeviceProperties changes nothing.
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
    [ConverterDeviceIdentify(FirmwareId, PropertyId)]
    public class HLNTWebProperties_OptionNone : HLNTWebProperties_Base
    {
        /// <summary>
        /// PropertyId 2 sets this layout apart from the digital/analog option (1) and is written as
        /// the second header value.
        /// </summary>
        public const ushort PropertyId = 2;

        public override void DeserializeReadAnswer(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                //Skip FirmwareId and PropertyId
                ms.ReadUShort();
                ms.ReadUShort();
            }
        }

        public override byte[] SerializeWriteParameter()
        {
            using (var ms = new MemoryStream())
            {
                ms.Write((ushort)FirmwareId);
                ms.Write(PropertyId);

                // As in the digital/analog option, FirmwareVersion must be set first and is cut or
                // padded to 8 characters.
                var strFw = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8);
                var FwBytes = RoDevicePortable.PortDriver.AsciiProtocoll.ENC.GetBytes(strFw);
                ms.Write(FwBytes, 0, FwBytes.Length);

                return ms.ToArray();
            }
        }

        public override void TakeDeviceProperties(HLNTProperties prop, HLNTStatus status)
        {
            FirmwareVersion = status.FirmwareRelease;
        }

        public override void PutDeviceProperties(HLNTProperties prop)
        {
        }
    }
}
