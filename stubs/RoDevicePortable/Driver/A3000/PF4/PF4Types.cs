// Stand-in for the RoDevicePortable.Driver.A3000.PF4 types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000.PF4
{
    public class PF4Properties : IReadObject, IWriteObject
    {
        public PF4Properties.eEndstufe Endstufe { get; set; }
        public PF4Properties.eDataSelect Out1Select { get; set; }
        public short Out1Low { get; set; }
        public short Out1Hi { get; set; }
        public PF4Properties.eDataSelect Out2Select { get; set; }
        public short Out2Low { get; set; }
        public short Out2Hi { get; set; }
        public bool ADCEnable { get; set; }
        public ushort ADCRangeLow { get; set; }
        public ushort ADCRangeHigh { get; set; }
        public float ADCScaleLow { get; set; }
        public float ADCScaleHigh { get; set; }
        public bool RelaisOnPressAlarm { get; set; }
        public bool RelaisOnPT100Alarm { get; set; }
        public bool RelaisOnHumiAlarm { get; set; }
        public bool RelaisOnTempAlarm { get; set; }
        public bool RelaisOnCalcAlarm { get; set; }
        public bool RelaisOnADCAlarm { get; set; }
        public bool FixValue1Enable { get; set; }
        public bool FixValue2Enable { get; set; }
        public bool FixValueADCEnable { get; set; }
        public bool FixValuePEnable { get; set; }
        public bool FixValueTEnable { get; set; }
        public bool FixValueIfNoProbe { get; set; }
        public PF4Properties.eUnit UnitHumi { get; set; }
        public PF4Properties.eUnit UnitTemp { get; set; }
        public PF4Properties.ePressureUnit DPressureUnit { get; set; }

        public enum eEndstufe : byte
        {
        }

        public enum eDataSelect : byte
        {
        }

        public enum eUnit : byte
        {
            GD_N0 = 0,
            GD_N2 = 1,
        }

        public enum ePressureUnit : byte
        {
            PU_MBAR = 0,
        }
    }

    public class PF4MFG : IReadObject
    {
        public byte ProdID { get; set; }
        public DateTime ProdDate { get; set; }
        public bool HC2Enable { get; set; }
    }

    public class PF4FDA : IReadObject, IWriteObject
    {
        public DateTime OriginalPressureAdjustDate { get; set; }
        public DateTime PressureAdjustDate { get; set; }
        public int PressureAdjustID { get; set; }
    }

    public class PF4InternalData : IReadObject
    {
    }

    public class PF4Test : ITestCommand
    {
        public int Number { get; set; }
        public string Parameter { get; set; } = string.Empty;
    }
}
