// Stand-in for the maker's RF firmware-update payloads (wDevicePortable.Driver.FirmwareUpdate).
// A logger in update mode sends FW_UPDATE telegrams: [RfCommand.FW_UPDATE][RfFwUpdateCommand][payload]; the gateway answers
// [0xA9][status][payload]. Request and answer payloads share one little-endian layout:
//   UpdateInfo: u16 FirmwareId, u8 PartLength, u16 PartCount (the logger sends PartCount 0, the gateway fills it in)
//   DataPart:   u16 FirmwareId, u16 PartNr, u8 ModeFFFF, data bytes (the logger sends none; with ModeFFFF the gateway sends no data and
//               PartNr is the number of parts, from the asked one on, that are all 0xFF)
//   EndUpdate:  empty
// The radio stand-in (SimplewRfController) writes the requests and reads the answers with these same classes.
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace wDevicePortable.Driver.FirmwareUpdate
{
    public enum RfFwUpdateCommand : byte
    {
        RF_FWUPD_MODE = 0,
        RF_FWUPD_DATA = 1,
        RF_FWUPD_END = 2
    }

    public static class ByteArrayExtensions
    {
        public static bool IsAllFF(this byte[] data)
        {
            return data.All(b => b == 0xFF);
        }
    }

    public abstract class FirmwareUpdateData_Rf : ISerializeWriteParameter
    {
        public virtual byte[] SerializeWriteParameter()
        {
            return [];
        }
    }

    public class FirmwareUpdateData_Rf_UpdateInfo : FirmwareUpdateData_Rf, IDeserializeReadAnswer
    {
        public FirmwareID FirmwareId { get; set; }

        public byte PartLength { get; set; }

        public ushort PartCount { get; set; }

        public override byte[] SerializeWriteParameter()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write((ushort)FirmwareId);
            w.Write(PartLength);
            w.Write(PartCount);
            w.Flush();
            return ms.ToArray();
        }

        public void DeserializeReadAnswer(byte[] data)
        {
            FirmwareId = (FirmwareID)BitConverter.ToUInt16(data, 0);
            PartLength = data[2];
            PartCount = data.Length >= 5 ? BitConverter.ToUInt16(data, 3) : (ushort)0;
        }
    }

    public class FirmwareUpdateData_Rf_DataPart : FirmwareUpdateData_Rf, IDeserializeReadAnswer
    {
        public FirmwareID FirmwareId { get; set; }

        public ushort PartNr { get; set; }

        public bool ModeFFFF { get; set; }

        public byte[] Data { get; set; } = [];

        public override byte[] SerializeWriteParameter()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write((ushort)FirmwareId);
            w.Write(PartNr);
            w.Write(ModeFFFF);
            w.Write(ModeFFFF ? [] : Data);
            w.Flush();
            return ms.ToArray();
        }

        public void DeserializeReadAnswer(byte[] data)
        {
            FirmwareId = (FirmwareID)BitConverter.ToUInt16(data, 0);
            PartNr = BitConverter.ToUInt16(data, 2);
            ModeFFFF = data.Length > 4 && data[4] != 0;
            Data = data.Length > 5 ? data[5..] : [];
        }
    }

    public class FirmwareUpdateData_Rf_EndUpdate : FirmwareUpdateData_Rf
    {
    }
}
