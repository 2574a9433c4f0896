// Stand-in for the RoDevicePortable.Driver.A3000.HF5 types of the maker's driver library RoDevicePortable (not available):
// plain classes with the members the converter uses; the stand-in device (StandIn/StandInDevice.cs) fills and stores them.
namespace RoDevicePortable.Driver.A3000.HF5
{
    public class HF5Properties : IReadObject, IWriteObject
    {
        public HF5Properties.eEndstufe Endstufe { get; set; }
        public HF5Properties.eDataSelect Out1Select { get; set; }
        public short Out1Low { get; set; }
        public short Out1Hi { get; set; }
        public HF5Properties.eDataSelect Out2Select { get; set; }
        public short Out2Low { get; set; }
        public short Out2Hi { get; set; }
        public bool FixValue1Enable { get; set; }
        public bool FixValue2Enable { get; set; }
        public bool FixValueIfNoProbe { get; set; }
        public HF5Properties.eUnit UnitHumi { get; set; }
        public HF5Properties.eUnit UnitTemp { get; set; }

        public enum eEndstufe : byte
        {
        }

        public enum eDataSelect : byte
        {
        }

        public enum eUnit : byte
        {
            percent = 0,
            degC = 1,
        }
    }

    public class HF5MFG : IReadObject
    {
        public byte ProdID { get; set; }
        public DateTime ProdDate { get; set; }
        public bool DAC1Enable { get; set; }
        public bool DAC2Enable { get; set; }
    }
}
