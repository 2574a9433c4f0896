/*
 * Stands in for a missing adjustment record of one measurement type. Apart from ValueType, which
 * comes from the constructor, every getter returns a constant: zero, default, an empty array, or
 * the date from DateTimeExtensions.FromUInt(uint.MaxValue). Every setter discards its value.
 * SerializeReadParameter writes the same header as the HC2 classes, with no reference or
 * acquisition entries.
 */
using wDevicePortable.Driver;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.A3000F
{
    public class AdjustInfoEmpty : AdjustInfoData, ISerializeReadParameter
    {
        private readonly MeasurePointType _valueType = default!;
        public override MeasurePointType ValueType => _valueType;

        public override byte Index { get => 0; set { } }
        public override AdjustStatus Status { get => default; set { } }
        public override byte MaxAcquireCount { get => 0; set { } }

        public override byte FactoryAdjustCount { get => 0; set { } }
        public override byte Factor { get => 0; set { } }
        public override DateTime FactoryAdjustDate { get => DateTimeExtensions.FromUInt(uint.MaxValue); set { } }
        public override float[] FactoryAdjustRefs { get => Array.Empty<float>(); set { } }

        public override byte UserAdjustCount { get => 0; set { } }
        public override DateTime UserAdjustDate { get => DateTimeExtensions.FromUInt(uint.MaxValue); set { } }
        public override float[] UserAdjustRefs { get => Array.Empty<float>(); set { } }

        public override byte AcquiredCount { get => 0; set { } }
        public override AcquiredItem[] Acquired { get => Array.Empty<AcquiredItem>(); set { } }

        /// <summary>
        /// The type is the only state that varies between instances, and ValueType returns it
        /// unchanged.
        /// </summary>
        public AdjustInfoEmpty(MeasurePointType type)
        {
            _valueType = type;
        }

        /// <summary>
        /// The output follows the HC2 header order with zero counts and a zero Factor. Both padding
        /// bytes are kept, so the dates stay at the same offsets as in the HC2 layout.
        /// </summary>
        public byte[] SerializeReadParameter()
        {
            using var stream = new MemoryStream();

            stream.Write(MaxAcquireCount);
            stream.Write(FactoryAdjustCount);
            stream.Write(Factor);
            stream.Write(FactoryAdjustDate);

            stream.Write(UserAdjustCount);
            stream.WriteByte(0);
            stream.Write(UserAdjustDate);

            stream.Write(AcquiredCount);
            stream.WriteByte(0);

            return stream.ToArray();
        }
    }
}
