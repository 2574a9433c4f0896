/*
 * Defines the common shape of the web-service property objects for HygroLog NT firmware.
 * Subclasses decode an incoming byte payload, encode themselves to bytes, fill themselves from
 * device property and status records, and copy their values back into a property record. Shared
 * helpers translate between the device's probe types and the coarser web input types.
 */
using RoDevicePortable.Driver.HygroLog.HygroLogNT;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.HygroLogNTF
{
    public abstract class HLNTWebProperties_Base : IDeserializeReadAnswer, ISerializeWriteParameter
    {
        /// <summary>
        /// WriteProperties compares the requested firmware id with this constant and refuses any
        /// other id.
        /// </summary>
        public const FirmwareID FirmwareId = FirmwareID.HygroLogNTF;
        
        public string FirmwareVersion { get; set; }

         public abstract void DeserializeReadAnswer(byte[] data);

        public abstract byte[] SerializeWriteParameter();

        public abstract void TakeDeviceProperties(HLNTProperties prop, HLNTStatus status);

        public abstract void PutDeviceProperties(HLNTProperties prop);

        /// <summary>
        /// Both analog kinds collapse to Analog and the pressure sensor maps to Pressure; any other
        /// probe type is reported as HygroClip.
        /// </summary>
        protected HLNTInputType_DigitalAnalog ConvertProbeType(RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType type)
        {
            switch (type)
            {
                case RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType.AnalogPt100:
                case RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType.AnalogVolt:
                    return HLNTInputType_DigitalAnalog.Analog;
                case RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType.PressureSensor:
                    return HLNTInputType_DigitalAnalog.Pressure;
                default:
                    return HLNTInputType_DigitalAnalog.HygroClip;
            }
        }
        /// <summary>
        /// An input whose type is unchanged keeps the device's own probe type. A changed input
        /// gets Analog back as AnalogPt100, so this is not the exact inverse of the method above.
        /// </summary>
        protected RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType ConvertProbeType(HLNTInputType_DigitalAnalog type, RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType current)
        {
            // Example: an AnalogVolt input sent back as Analog stays AnalogVolt, because the
            // forward mapping already gives Analog for it.
            if (ConvertProbeType(current) == type) return current;
            switch (type)
            {
                case HLNTInputType_DigitalAnalog.Analog:
                    return RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType.AnalogPt100;
                case HLNTInputType_DigitalAnalog.Pressure:
                    return RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType.PressureSensor;
                default:
                    return RoDevicePortable.Driver.HygroLog.HygroLogMeasurement.ProbeType.HygroclipDigital;
            }
        }
    }
}
