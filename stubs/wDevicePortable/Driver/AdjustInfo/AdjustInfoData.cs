// Stand-in for the maker's wDevicePortable adjustment-info base: the fields every device family's adjustment record carries.
using wDevicePortable.Driver.Enums;

namespace wDevicePortable.Driver.AdjustInfo
{
    public abstract class AdjustInfoData
    {
        public abstract MeasurePointType ValueType { get; }
        public abstract byte Index { get; set; }
        public abstract AdjustStatus Status { get; set; }
        public abstract byte MaxAcquireCount { get; set; }

        public abstract byte FactoryAdjustCount { get; set; }
        public abstract byte Factor { get; set; }
        public abstract DateTime FactoryAdjustDate { get; set; }
        public abstract float[] FactoryAdjustRefs { get; set; }

        public abstract byte UserAdjustCount { get; set; }
        public abstract DateTime UserAdjustDate { get; set; }
        public abstract float[] UserAdjustRefs { get; set; }

        public abstract byte AcquiredCount { get; set; }
        public abstract AcquiredItem[] Acquired { get; set; }
    }
}
