// Stand-in for the RoDevicePortable.Driver.HygroLog.HygroFlex types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.HygroLog.HygroFlex
{
    public class FlexProperties
    {
        public string FirmwareRelease { get; set; } = string.Empty;
        public int SysDACBits { get; set; }
        public FlexProperties.eOutputType Endstufe { get; set; }
        public FlexProperties.eDataChannel Out1DataChannel { get; set; }
        public short Out1ScaleLow { get; set; }
        public short Out1ScaleHigh { get; set; }
        public FlexProperties.eDataChannel Out2DataChannel { get; set; }
        public short Out2ScaleLow { get; set; }
        public short Out2ScaleHigh { get; set; }
        public FlexProperties.eDataChannel Out3DataChannel { get; set; }
        public short Out3ScaleLow { get; set; }
        public short Out3ScaleHigh { get; set; }
        public List<FlexProperties.FlexProbeSettings> ProbeSettings { get; set; } = new();

        public enum eDataChannel : byte
        {
        }

        public enum eOutputType : byte
        {
        }

        public class FlexProbeSettings
        {
            public HygroLogMeasurement.ProbeType Type { get; set; }
            public short LowVoltage { get; set; }
            public short HighVoltage { get; set; }
            public short LowRange { get; set; }
            public short HighRange { get; set; }
        }
    }
}
