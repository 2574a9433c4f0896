// Stand-in for the RoDevicePortable.Driver.A3000.HP23 types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000.HP23
{
    public class HP23Properties : IReadObject, IWriteObject
    {
        public HP23Properties.eEndstufe Endstufe { get; set; }
        public List<OutSettings> DAC { get; set; } = new();
        public List<ProbeSettings> Probes { get; set; } = new();
        public List<RelaisSettings> Relais { get; set; } = new();
        public HP23Properties.eUnit UnitHumi { get; set; }
        public HP23Properties.eUnit UnitTemp { get; set; }

        public enum eEndstufe : byte
        {
        }

        public enum eUnit : byte
        {
            Percent = 0,
            Celsius = 1,
        }
    }

    public class OutSettings
    {
        public OutSettings.eDataSelect Out1Select { get; set; }
        public short Out1Low { get; set; }
        public short Out1Hi { get; set; }

        public enum eDataSelect : byte
        {
        }
    }

    public class ProbeSettings
    {
        public ProbeSettings.eProbeType Type { get; set; }
        public short ULow { get; set; }
        public short UHigh { get; set; }
        public float RangeLow { get; set; }
        public float RangeHigh { get; set; }
        public bool FixValue1Enable { get; set; }
        public bool FixValue2Enable { get; set; }
        public bool FixValueIfNoProbe { get; set; }

        public enum eProbeType : byte
        {
        }
    }

    public class RelaisSettings
    {
        public bool OnHumiAlarm1 { get; set; }
        public bool OnTempAlarm1 { get; set; }
        public bool OnCalcAlarm1 { get; set; }
        public bool OnHumiAlarm2 { get; set; }
        public bool OnTempAlarm2 { get; set; }
        public bool OnCalcAlarm2 { get; set; }
    }

    public class HP23MFG : IReadObject
    {
        public byte ProdID { get; set; }
        public DateTime ProdDate { get; set; }
        public bool DAC { get; set; }
        public int DACCount { get; set; }
    }

    public class HP23Status : IReadObject
    {
        public DateTime DeviceTime { get; set; }
    }

    public class HP23WriteTime : IWriteObject
    {
        public DateTime Time { get; set; }
    }

    public class HP23Test : ITestCommand
    {
        public int Number { get; set; }
        public string Parameter { get; set; } = string.Empty;
    }

    public class HP23LogSettings : IReadObject, IWriteObject
    {
        public HP23LogSettings.eLogStatus Status { get; set; }
        public HP23LogSettings.eLogMode Mode { get; set; }
        public TimeSpan Intervall { get; set; }
        public bool Probe1Humi { get; set; }
        public bool Probe1Temp { get; set; }
        public bool Probe1Calc { get; set; }
        public bool Probe2Humi { get; set; }
        public bool Probe2Temp { get; set; }
        public bool Probe2Calc { get; set; }

        public enum eLogStatus : byte
        {
            Enable = 0,
        }

        public enum eLogMode : byte
        {
            Run = 0,
        }
    }

    public class HP23LogFile : IReadObject
    {
        public HP23Status Status { get; set; } = new();
        public HP23LogSettings LogSettings { get; set; } = new();
        public List<HP23LogFile.LogEntry> Entries { get; set; } = new();

        public class LogEntry
        {
            public DateTime Timestamp { get; set; }
            public List<float> Values { get; set; } = new();
        }
    }
}
