// Stands in for the maker's wDevicePortable enum ProbeTyp, written from how the converter uses it: the kind of
// measuring point listed for a discovered GPFG2 device.
namespace wDevicePortable
{
    public enum ProbeTyp : uint
    {
        TempSens = 0,
        DewPoint = 1,
        TempExSens1 = 2,
    }
}
