/*
 * Converts HygroClip device settings to and from the byte payloads exchanged as web properties,
 * with one concrete class per property id tagged by ConverterDeviceIdentify. TakeDeviceProperties
 * fills an instance from the device's properties, manufacturing and measurement objects.
 * SerializeWriteParameter then emits the firmware id, the property id, the settings, and a
 * firmware-version and RPC tail. In the other direction, DeserializeReadAnswer followed by
 * PutDeviceProperties copies received settings back into a HygroClipProperties. The analog-output
 * variant carries seven settings; the digital variant carries none.
 */
using RoDevicePortable.Driver.A3000.HygroClip;
using RoDevicePortable.PortDriver;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using AlleRen.Attributes;

namespace AlleRen.Model.Monitoring.A3000F
{
    public abstract class HygroClipWebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        public const FirmwareID FirmwareId = FirmwareID.AHH;
        /// <summary>
        /// Must be non-null before SerializeWriteParameter, which takes a substring of it.
        /// TakeDeviceProperties sets it from the measurement's Version.
        /// </summary>
        public string FirmwareVersion { get; set; } = default!;
        public byte RPCId { get; set; } = default!;
        public DateTime RPCDate { get; set; } = default!;

        public abstract void DeserializeReadAnswer(byte[] data);

        public abstract byte[] SerializeWriteParameter();

        public abstract void TakeDeviceProperties(HygroClipProperties prop, HygroClipMFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas);
        public abstract void PutDeviceProperties(HygroClipProperties prop);
    }

    [ConverterDeviceIdentify(FirmwareId, PropertyId)]
    public class HygroClipWebProperties_AnalogOut : HygroClipWebProperties_Base
    {
        public const ushort PropertyId = 1;
        public HygroClipProperties.eEndstufe OutputStage { get; set; } = default!;
        public HygroClipProperties.eDataSelect Out1Source { get; set; } = default!;
        public short Out1Low { get; set; } = default!;
        public short Out1High { get; set; } = default!;
        public HygroClipProperties.eDataSelect Out2Source { get; set; } = default!;
        public short Out2Low { get; set; } = default!;
        public short Out2High { get; set; } = default!;

        public override void DeserializeReadAnswer(byte[] data)
        {
            using var stream = new MemoryStream(data);

            // The two header ushorts are read and discarded, so the payload's id is never checked
            // against PropertyId here.
            _ = stream.ReadUShort();    // PropertiesID
            _ = stream.ReadUShort();    // PropertieVersion
            // The field order must match the settings section of SerializeWriteParameter. The
            // version and RPC tail written there is not read back.
            OutputStage = (HygroClipProperties.eEndstufe)stream.ReadBYTE();
            Out1Source = (HygroClipProperties.eDataSelect)stream.ReadBYTE();
            Out1Low = stream.ReadShort();
            Out1High = stream.ReadShort();
            Out2Source = (HygroClipProperties.eDataSelect)stream.ReadBYTE();
            Out2Low = stream.ReadShort();
            Out2High = stream.ReadShort();
        }

        public override byte[] SerializeWriteParameter()
        {
            using var stream = new MemoryStream();

            stream.Write((ushort)FirmwareId);
            stream.Write(PropertyId);
            stream.Write((byte)OutputStage);
            stream.Write((byte)Out1Source);
            stream.Write(Out1Low);
            stream.Write(Out1High);
            stream.Write((byte)Out2Source);
            stream.Write(Out2Low);
            stream.Write(Out2High);

            // Truncates or pads to exactly 8 characters: "1.2" becomes "1.2" plus five spaces, and
            // "V1.23.456" becomes "V1.23.45". This keeps RPCId and RPCDate at a fixed offset.
            var version = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8); // 8 char fix
            var versionData = AsciiProtocoll.ENC.GetBytes(version);
            stream.Write(versionData, 0, versionData.Length);
            stream.Write(RPCId);
            stream.Write(RPCDate);

            return stream.ToArray();
        }

        public override void TakeDeviceProperties(HygroClipProperties prop, HygroClipMFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas)
        {
            OutputStage = prop.Endstufe;
            Out1Source = prop.Out1Select;
            Out1Low = prop.Out1Low;
            Out1High = prop.Out1Hi;
            Out2Source = prop.Out2Select;
            Out2Low = prop.Out2Low;
            Out2High = prop.Out2Hi;
            // The firmware and RPC fields are only taken in here. PutDeviceProperties does not
            // copy them back, so a write cannot change them.
            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }

        /// <summary>
        /// Copies only the seven output settings into prop; nothing reaches the device until the
        /// caller writes prop.
        /// </summary>
        public override void PutDeviceProperties(HygroClipProperties prop)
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

    [ConverterDeviceIdentify(FirmwareId, PropertyId)]
    public class HygroClipWebProperties_Digital : HygroClipWebProperties_Base
    {
        public const ushort PropertyId = 2;

        /// <summary>
        /// Consumes only the two header ushorts, because this variant has no settings to restore.
        /// </summary>
        public override void DeserializeReadAnswer(byte[] data)
        {
            using var stream = new MemoryStream(data);

            _ = stream.ReadUShort();    // PropertiesID
            _ = stream.ReadUShort();    // PropertieVersion
        }

        public override byte[] SerializeWriteParameter()
        {
            using var stream = new MemoryStream();

            stream.Write((ushort)FirmwareId);
            // The payload has no settings section, so the version and RPC tail follow directly
            // after the two ids.
            stream.Write(PropertyId);   // no Data

            var version = FirmwareVersion.Substring(0, Math.Min(8, FirmwareVersion.Length)).PadRight(8); // 8 char fix
            var versionData = AsciiProtocoll.ENC.GetBytes(version);
            stream.Write(versionData, 0, versionData.Length);
            stream.Write(RPCId);
            stream.Write(RPCDate);

            return stream.ToArray();
        }

        public override void TakeDeviceProperties(HygroClipProperties prop, HygroClipMFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas)
        {
            FirmwareVersion = meas.Version;
            RPCId = mfg.ProdID;
            RPCDate = mfg.ProdDate;
        }
        
        /// <summary>
        /// Leaves prop untouched, since there are no settings to apply.
        /// </summary>
        public override void PutDeviceProperties(HygroClipProperties prop)
        {
        }
    }
}
