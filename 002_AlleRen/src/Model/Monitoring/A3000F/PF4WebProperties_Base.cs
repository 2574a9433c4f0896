/*
 * Base for PF4 property sets that move between PF4Properties and a byte form; subclasses implement
 * both serialization directions and the copying in each direction.
 */
using System;
using RoDevicePortable.Driver.A3000.PF4;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.A3000F
{
    public abstract class PF4WebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        /// <summary>
        /// Because this is a const, every subclass writes the same firmware identifier first.
        /// </summary>
        public const FirmwareID FirmwareId = FirmwareID.PF4;
        public string FirmwareVersion { get; set; }
        public byte RPCId { get; set; }
        public DateTime RPCDate { get; set; }
        public abstract void DeserializeReadAnswer(byte[] data);
        public abstract byte[] SerializeWriteParameter();
        public abstract void TakeDeviceProperties(PF4Properties prop, PF4MFG mfg, RoDevicePortable.Driver.A3000.DeviceMeasurement meas);
        public abstract void PutDeviceProperties(PF4Properties prop);
    }
}
