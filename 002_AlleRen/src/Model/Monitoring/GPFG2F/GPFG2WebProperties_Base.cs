/*
 * Abstract shape for GPFG2 property sets under FirmwareID 1007: subclasses fill themselves from a
 * device IdentifyEntry, push values back and convert to and from byte payloads.
 */
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using JaldaTro.Model;

namespace AlleRen.Model.Monitoring.GPFG2F
{
    public abstract class GPFG2WebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        public const FirmwareID FirmwareId = (FirmwareID)1007;

        public string FirmwareVersion { get; set; }

        public abstract void DeserializeReadAnswer(byte[] data);
        public abstract byte[] SerializeWriteParameter();

        public abstract void TakeDeviceProperties(IdentifyEntry ident);
        public abstract void PutDeviceProperties();
    }
}
