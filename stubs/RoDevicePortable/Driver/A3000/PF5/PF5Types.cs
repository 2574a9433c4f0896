// Stand-in for the RoDevicePortable.Driver.A3000.PF5 types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000.PF5
{
    public class PF5Properties : IReadObject, IWriteObject
    {
        public PF5Properties.eDataSelect Out1Select { get; set; }
        public PF5Properties.eEndstufe Out1Range { get; set; }
        public float Out1Low { get; set; }
        public float Out1Hi { get; set; }
        public ushort Out1LoadResistor { get; set; }
        public PF5Properties.eDataSelect Out2Select { get; set; }
        public PF5Properties.eEndstufe Out2Range { get; set; }
        public float Out2Low { get; set; }
        public float Out2Hi { get; set; }
        public ushort Out2LoadResistor { get; set; }
        public PF5Properties.eDataSelect Out3Select { get; set; }
        public PF5Properties.eEndstufe Out3Range { get; set; }
        public float Out3Low { get; set; }
        public float Out3Hi { get; set; }
        public ushort Out3LoadResistor { get; set; }
        public PF5Properties.eAnalogIn AnalogInType { get; set; }
        public float AnalogInRangeLow { get; set; }
        public float AnalogInRangeHigh { get; set; }
        public float AnalogInScaleLow { get; set; }
        public float AnalogInScaleHigh { get; set; }
        public bool AlarmAnalogInEnable { get; set; }
        public bool AlarmCalcEnable { get; set; }
        public bool AlarmDPEnable { get; set; }
        public bool AlarmFlowEnable { get; set; }
        public bool AlarmHumiEnable { get; set; }
        public bool AlarmTempEnable { get; set; }
        public bool AlarmVFlowEnable { get; set; }
        public int RelaisAlarmOnDelay { get; set; }
        public bool RelaisOffAfterMaxTime { get; set; }
        public bool RelaisMute { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisAnalogInAlarm { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisCalcAlarm { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisDiffPressureAlarm { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisFlowAlarm { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisHumiAlarm { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisTempAlarm { get; set; }
        public PF5Properties.eRelaisAlarmMode RelaisVFlowAlarm { get; set; }
        public bool FixValueAmbientPressureEnable { get; set; }
        public bool FixValueAnalogInEnable { get; set; }
        public bool FixValueCalcEnable { get; set; }
        public bool FixValueDPEnable { get; set; }
        public bool FixValueFlowEnable { get; set; }
        public bool FixValueHumiEnable { get; set; }
        public bool FixValueTempEnable { get; set; }
        public PF5Properties.eHumiUnit UnitHumi { get; set; }
        public PF5Properties.eTempUnit UnitTemp { get; set; }
        public PF5Properties.eFlowUnit UnitFlow { get; set; }
        public PF5Properties.eAmbiPressUnit UnitAmbiPressure { get; set; }
        public PF5Properties.eConcVolUnit UnitConcentration1 { get; set; }
        public PF5Properties.eConcWeightUnit UnitConcentration2 { get; set; }
        public PF5Properties.eEnthalpyUnit UnitEnthalpy { get; set; }
        public PF5Properties.eDiffPressUnit UnitDiffPressure { get; set; }

        public enum eEndstufe : byte
        {
        }

        public enum eDataSelect : byte
        {
        }

        public enum eAnalogIn : byte
        {
        }

        public enum eRelaisAlarmMode : byte
        {
            Off = 0,
        }

        public enum eHumiUnit : byte
        {
            PercentageRh = 0,
        }

        public enum eTempUnit : byte
        {
            C = 0,
        }

        public enum eFlowUnit : byte
        {
            M3perH = 0,
        }

        public enum eAmbiPressUnit : byte
        {
            MbarAmbiPress = 0,
        }

        public enum eConcVolUnit : byte
        {
            PpmByVolume = 0,
        }

        public enum eConcWeightUnit : byte
        {
            PpmByWeight = 0,
        }

        public enum eEnthalpyUnit : byte
        {
            KJperKg = 0,
        }

        public enum eDiffPressUnit : byte
        {
            Pa = 0,
        }
    }

    public class PF5MFG : IReadObject
    {
        public byte ProdID { get; set; }
        public DateTime ProdDate { get; set; }
    }

    public class PF5FDA : IReadObject, IWriteObject
    {
        public DateTime OriginalPressureAdjustDate { get; set; }
        public DateTime PressureAdjustDate { get; set; }
        public int PressureAdjustID { get; set; }
    }

    public class PF5LookUpOrigAdjust : IReadObject
    {
        public List<LookUpEntry> Entries { get; set; } = new();
    }

    public class PF5LookUpUserAdjust : IReadObject
    {
        public List<LookUpEntry> Entries { get; set; } = new();
    }

    public class LookUpEntry
    {
        public float Value { get; set; }
    }

    public class PF5AcquiredDataUser : IReadObject
    {
        public List<AcquiredPoint> AcquiredPoints { get; set; } = new();
    }

    public class AcquiredPoint
    {
        public float ReferenceValue { get; set; }
        public float MeasuredValue { get; set; }
    }

    public class PF5Test : ITestCommand
    {
        public int Number { get; set; }
        public string Parameter { get; set; } = string.Empty;
    }
}
