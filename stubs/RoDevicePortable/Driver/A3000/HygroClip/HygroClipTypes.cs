// Stand-in for the RoDevicePortable.Driver.A3000.HygroClip types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000.HygroClip
{
    public class HygroClipProperties : IReadObject, IWriteObject
    {
        public HygroClipProperties.eEndstufe Endstufe { get; set; }
        public HygroClipProperties.eDataSelect Out1Select { get; set; }
        public short Out1Low { get; set; }
        public short Out1Hi { get; set; }
        public HygroClipProperties.eDataSelect Out2Select { get; set; }
        public short Out2Low { get; set; }
        public short Out2Hi { get; set; }
        public bool FixValue1Enable { get; set; }
        public bool FixValue2Enable { get; set; }
        public HygroClipProperties.eTempUnit UnitTemp { get; set; }

        public enum eEndstufe : byte
        {
        }

        public enum eDataSelect : byte
        {
        }

        public enum eTempUnit : byte
        {
            Celsius = 0,
        }
    }

    public class HygroClipMFG : IReadObject
    {
        public byte ProdID { get; set; }
        public DateTime ProdDate { get; set; }
        public bool AnalogOut1 { get; set; }
        public bool AnalogOut2 { get; set; }
    }

    public partial class HygroClipSensorData : IReadObject
    {
        public byte AquireCount { get; set; }
        public ushort[] NominalValues { get; set; } = new ushort[10];
        public ushort[] RawValues { get; set; } = new ushort[10];
        public short[] TemperatureValues { get; set; } = new short[10];
    }

    public class HygroClipSensorData_AcquiredOnly : IReadObject, IWriteObject
    {
        public byte AquireCount { get; set; }
        public ushort[] NominalValues { get; set; } = new ushort[10];
        public ushort[] RawValues { get; set; } = new ushort[10];
        public short[] TemperatureValues { get; set; } = new short[10];
    }

    public class HygroClipSensorData_TempOnly : IReadObject, IWriteObject
    {
        public float[] PT100Koefficients { get; set; } = HygroClipSensorData.GetDefaultPT100Coefficients();
        public float TempImportance { get; set; } = 1f;
        public float TempOffset { get; set; }
    }

    public class HygroClipTempAcquire : IReadObject, IWriteObject
    {
        public byte AquireCount { get; set; }
        public float NominalValue1 { get; set; }
        public float NominalValue2 { get; set; }
        public float RefValue1 { get; set; }
        public float RefValue2 { get; set; }
    }

    public class HygroClipFDA : IReadObject
    {
        public byte OriginalHumiCount { get; set; }
        public DateTime OriginalHumiDate { get; set; }
        public float[] OriginalHumiPoints { get; set; } = new float[10];
        public byte HumiAdjustCount { get; set; }
        public DateTime HumiAdjustDate { get; set; }
        public float[] HumiAdjustPoints { get; set; } = new float[10];
        public byte OriginalTempCount { get; set; }
        public DateTime OriginalTempDate { get; set; }
        public float[] OriginalTempPoints { get; set; } = new float[10];
        public byte TempAdjustCount { get; set; }
        public DateTime TempAdjustDate { get; set; }
        public float[] TempAdjustPoints { get; set; } = new float[10];
    }

    public class HygroClipFDA_UserOnly_Humi : IReadObject, IWriteObject
    {
        public byte HumiAdjustCount { get; set; }
        public DateTime HumiAdjustDate { get; set; }
        public float[] HumiAdjustPoints { get; set; } = new float[10];
        public int HumiAdjustID { get; set; }
    }

    public class HygroClipFDA_UserOnly_Temp : IReadObject, IWriteObject
    {
        public byte TempAdjustCount { get; set; }
        public DateTime TempAdjustDate { get; set; }
        public float[] TempAdjustPoints { get; set; } = new float[10];
        public int TempAdjustID { get; set; }
    }
}
