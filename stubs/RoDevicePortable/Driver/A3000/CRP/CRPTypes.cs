// Stand-in for the RoDevicePortable.Driver.A3000.CRP types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000.CRP
{
    public class CRPProperties : IReadObject, IWriteObject
    {
        public CRPProperties.eEndstufe Out1Range { get; set; }
        public CRPProperties.eDataSelect Out1Select { get; set; }
        public short Out1Low { get; set; }
        public short Out1Hi { get; set; }
        public CRPProperties.eEndstufe Out2Range { get; set; }
        public CRPProperties.eDataSelect Out2Select { get; set; }
        public short Out2Low { get; set; }
        public short Out2Hi { get; set; }
        public CRPProperties.eEndstufe Out3Range { get; set; }
        public CRPProperties.eDataSelect Out3Select { get; set; }
        public short Out3Low { get; set; }
        public short Out3Hi { get; set; }
        public CRPProperties.eEndstufe Out4Range { get; set; }
        public CRPProperties.eDataSelect Out4Select { get; set; }
        public short Out4Low { get; set; }
        public short Out4Hi { get; set; }
        public CRPProperties.eAnalogIn AnalogIn1Type { get; set; }
        public short AnalogIn1RangeLow { get; set; }
        public short AnalogIn1RangeHigh { get; set; }
        public short AnalogIn1ScaleLow { get; set; }
        public short AnalogIn1ScaleHigh { get; set; }
        public CRPProperties.eAnalogIn AnalogIn2Type { get; set; }
        public short AnalogIn2RangeLow { get; set; }
        public short AnalogIn2RangeHigh { get; set; }
        public short AnalogIn2ScaleLow { get; set; }
        public short AnalogIn2ScaleHigh { get; set; }
        public CRPProperties.eRelaisSource Relais1AlarmSource { get; set; }
        public CRPProperties.eRelaisSource Relais2AlarmSource { get; set; }
        public CRPProperties.eRelaisSource Relais3AlarmSource { get; set; }
        public CRPProperties.eRelaisSource Relais4AlarmSource { get; set; }
        public CRPProperties.eRelaisSource Relais5AlarmSource { get; set; }
        public CRPProperties.eRelaisSource Relais6AlarmSource { get; set; }
        public CRPProperties.eHumiUnit UnitHumi { get; set; }
        public CRPProperties.eTempUnit UnitTemp { get; set; }
        public CRPProperties.eDiffPressUnit UnitDiffPressure { get; set; }
        public CRPProperties.eAmbiPressUnit UnitAmbiPressure { get; set; }
        public bool FixValueHumiEnable { get; set; }
        public bool FixValueDPEnable { get; set; }
        public bool FixValueTempEnable { get; set; }
        public bool FixValueCalcEnable { get; set; }
        public bool FixValueAnalogIn1Enable { get; set; }
        public bool FixValueAnalogIn2Enable { get; set; }
        public bool FixValueDigitalIn1Enable { get; set; }
        public bool FixValueDigitalIn2Enable { get; set; }

        public enum eEndstufe : byte
        {
        }

        public enum eDataSelect : byte
        {
        }

        public enum eAnalogIn : byte
        {
        }

        public enum eRelaisSource : byte
        {
            Undefined = 0,
        }

        public enum eHumiUnit : byte
        {
            None = 0,
        }

        public enum eTempUnit : byte
        {
            None = 0,
        }

        public enum eDiffPressUnit : byte
        {
            None = 0,
        }

        public enum eAmbiPressUnit : byte
        {
            None = 0,
        }
    }

    public class CRPMFG : IReadObject
    {
        public byte ProdID { get; set; }
        public DateTime ProdDate { get; set; }
    }

    public class CRPFDA : IReadObject, IWriteObject
    {
        public DateTime OriginalPressureAdjustDate { get; set; }
        public DateTime PressureAdjustDate { get; set; }
        public int PressureAdjustID { get; set; }
    }

    public class CRPInternalData : IReadObject
    {
    }

    public class CRPTest : ITestCommand
    {
        public int Number { get; set; }
        public string Parameter { get; set; } = string.Empty;
    }
}
