// Stand-in for the RoDevicePortable.Driver.A3000 types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000
{
    public interface IReadObject
    {
    }

    public interface IWriteObject
    {
    }

    public interface ITestCommand
    {
    }

    public class DeviceMeasurement : IReadObject
    {
        public string Serialnumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public List<DeviceMeasurement.ProbeData> Probe { get; set; } = new();
        public List<DeviceMeasurement.DigitalInputData> DigitalInputs { get; set; } = new();
        public List<DeviceMeasurement.RelaisData> Relais { get; set; } = new();

        public class ProbeData
        {
            public DeviceMeasurement.ProbeData.ProbeType Type { get; set; }
            public string ProbeSerial { get; set; } = string.Empty;
            public byte AlarmByte { get; set; }
            public float Humi { get; set; }
            public float Temp { get; set; }
            public string HumiUnit { get; set; } = string.Empty;
            public string TempUnit { get; set; } = string.Empty;

            public enum ProbeType : int
            {
                A3000Device = 0,
                TemperatureProbe = 1,
                SurfaceTemperatureProbe = 2,
                PressureProbe = 3,
                WaterActivityProbe = 4,
                A3000WaterActivityDevice = 5,
                CTempProbe = 6,
            }
        }

        public class DigitalInputData
        {
            public string Description { get; set; } = string.Empty;
            public float Value { get; set; }
        }

        public class RelaisData
        {
            public string Description { get; set; } = string.Empty;
            public float Value { get; set; }
        }

        [Flags]
        public enum AlarmBits : byte
        {
            QualityAlarm = 1,
            CalibrationReminder = 2,
            CalibrationIssue = 4,
        }
    }

    public class DeviceAdjust : IWriteObject
    {
        public DeviceAdjust.eAdjAction Action { get; set; }
        public DeviceAdjust.eAdjParameter Parameter { get; set; }
        public byte ProbeNumber { get; set; }
        public float RefValue { get; set; }

        public enum eAdjParameter : byte
        {
            Humi = 0,
            Temp = 1,
        }

        public enum eAdjAction : byte
        {
            Acquire = 0,
            Adjust = 1,
            Delete = 2,
            SaveAcquiredValues = 3,
        }
    }
}
