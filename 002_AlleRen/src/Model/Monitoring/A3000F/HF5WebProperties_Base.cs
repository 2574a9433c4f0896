/*
 * Defines the shared contract for HF5 property views. Subclasses convert between HF5Properties,
 * HF5MFG and DeviceMeasurement on one side and a byte layout on the other. They share the firmware
 * text, RPCId and RPCDate, which TakeDeviceProperties fills and SerializeWriteParameter appends.
 */
using RoDevicePortable.Driver.A3000;
using RoDevicePortable.Driver.A3000.HF5;
using System;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;
using wDevicePortable.PortDriver.AsciiProtocol;

namespace AlleRen.Model.Monitoring.A3000F
{
    public abstract class HF5WebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        public const FirmwareID FirmwareId = FirmwareID.HF5;

        public abstract void DeserializeReadAnswer(byte[] data);
        public abstract byte[] SerializeWriteParameter();

        public abstract void TakeDeviceProperties(HF5Properties prop, HF5MFG mfg, DeviceMeasurement meas);
        public abstract void PutDeviceProperties(HF5Properties prop);

        public string FirmwareVersion { get; set; }
        public byte RPCId { get; set; }
        public DateTime RPCDate { get; set; }
    }
}
