// Stand-in for the maker's wDevicePortable adjustment record: one acquired reference/measured pair.
namespace wDevicePortable.Driver.AdjustInfo
{
    public class AcquiredItem
    {
        public DateTime Time { get; set; }
        public float Reference { get; set; }
        public float Measured { get; set; }
    }
}
