// Stand-in for the RoDevicePortable.Driver.HygroLog types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.HygroLog
{
    public class HygroLogMeasurement
    {
        public string SerialNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<HygroLogMeasurement.HygroLogProbeMeasurement> Probes { get; set; } = new();
        public List<HygroLogMeasurement.HygroLogRelaisStatus> Relais { get; set; } = new();

        public enum ProbeType : byte
        {
            Analog = 0,
            AnalogInput = 1,
            AnalogNew = 2,
            AnalogPt100 = 3,
            AnalogVolt = 4,
            CTemp = 5,
            EP_AP = 6,
            FlexProbe = 7,
            HortHumi = 8,
            HortHumiTemp = 9,
            Humi10_100 = 10,
            Humi10_100_vuln_sensor = 11,
            HumiTempSensor = 12,
            HygroClip = 13,
            HygroclipDigital = 14,
            IRT = 15,
            PT100 = 16,
            Pressure = 17,
            PressureSensor = 18,
        }

        public enum ValueStatus : byte
        {
            Valid = 0,
            NotAvailable = 1,
            RangeNotChecked = 2,
            TooBig = 3,
            TooSmall = 4,
        }

        public enum OptionType : byte
        {
            Undefined = 0,
            None = 1,
            DigitalAnalog = 2,
        }

        public class HygroLogValueMeasurementStatus
        {
            public HygroLogMeasurement.ValueStatus Value { get; set; }
        }

        public class HygroLogProbeMeasurement
        {
            public HygroLogMeasurement.ProbeType Type { get; set; }
            public string Description { get; set; } = string.Empty;
            public float Value1 { get; set; }
            public float Value2 { get; set; }
            public HygroLogMeasurement.HygroLogValueMeasurementStatus Value1Status { get; set; } = new();
            public HygroLogMeasurement.HygroLogValueMeasurementStatus Value2Status { get; set; } = new();
            public bool SensorQualityAlarm { get; set; }
            public bool HumiSimulator { get; set; }
            public bool TempSimulator { get; set; }
        }

        public class HygroLogRelaisStatus
        {
            public string Name { get; set; } = string.Empty;
            public float Value { get; set; }
        }
    }
}
