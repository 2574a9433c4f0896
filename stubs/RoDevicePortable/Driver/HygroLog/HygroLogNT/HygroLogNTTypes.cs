// Stand-in for the RoDevicePortable.Driver.HygroLog.HygroLogNT types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.HygroLog.HygroLogNT
{
    public class HLNTStatus
    {
        public byte? Battery { get; set; }
        public bool DeviceLock { get; set; }
        public string FirmwareRelease { get; set; } = string.Empty;
        public HygroLogMeasurement.OptionType OptionType { get; set; }
        public DateTime Time { get; set; }
        public List<HLNTStatus.HLNTProbeStatus> Probes { get; set; } = new();

        public class HLNTProbeStatus
        {
            public string Serial { get; set; } = string.Empty;
        }
    }

    public class HLNTProperties
    {
        public HLNTProperties.FileMode LogFileMode { get; set; }
        public int DeleteOldFiles { get; set; }
        public string DeviceLockPassword { get; set; } = string.Empty;
        public List<HLNTProperties.HLNTRelaisSettings> RelaisSettings { get; set; } = new();
        public List<HLNTProperties.HLNTProbeSettings> ProbeSettings { get; set; } = new();

        public enum FileMode : byte
        {
            MeasurementFilesOnly = 0,
        }

        public class HLNTRelaisSettings
        {
            public int OffConfig { get; set; }
            public int OnDigitalInput { get; set; }
            public int OnHardware { get; set; }
            public int OnProbe1 { get; set; }
            public int OnProbe2 { get; set; }
            public int OnProbe3 { get; set; }
        }

        public class HLNTProbeSettings
        {
            public HygroLogMeasurement.ProbeType Type { get; set; }
            public float LowVoltage { get; set; }
            public float HighVoltage { get; set; }
            public float LowRange { get; set; }
            public float HighRange { get; set; }
        }
    }

    public class HLNTLogConfig
    {
        public List<HLNTLogConfig.HLNTInputLogConfig> InputLogSettings { get; set; } = new();

        public enum NewFileIntervall : byte
        {
            Week = 0,
        }

        public class HLNTInputLogConfig
        {
            public DateTime ConfigDate { get; set; }
            public TimeSpan Interval { get; set; }
            public HLNTLogConfig.NewFileIntervall NewFileType { get; set; }
            public DateTime NextFile { get; set; }
            public bool SaveCalc { get; set; }
            public bool SaveHumi { get; set; }
            public bool SaveTemp { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime StopTime { get; set; }
        }
    }

    public class HLNTDirectoryEntry
    {
        public string FileName { get; set; } = string.Empty;
        public DateTime CreationTime { get; set; }
        public DateTime WriteTime { get; set; }
        public int Length { get; set; }
        public int ProbeNr { get; set; }
    }

    public partial class HLNTLogFile
    {
        public string FileName { get; set; } = string.Empty;
        public int FileSize { get; set; }

        public class HLNTLogFileContent
        {
            public List<HLNTLogFile.HLNTLogFileContent.DataEntry> Data { get; set; } = new();

            public class DataEntry
            {
                public DateTime TimeStamp { get; set; }
                public float[] Values { get; set; } = new float[10];
            }
        }
    }
}
