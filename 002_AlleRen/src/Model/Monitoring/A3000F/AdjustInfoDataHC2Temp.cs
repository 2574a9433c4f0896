/*
 * Holds temperature adjustment data for an HC2 probe and serializes it in the same byte layout as
 * the humidity class. Index is fixed at 0 and Factor at 100; their setters ignore assignments.
 * FactoryAdjustRefs, UserAdjustRefs and Acquired have to be set before serializing, because each
 * is enumerated. Floats are scaled by Factor into 16-bit integers.
 */
using wDevicePortable.Driver;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.A3000F
{
    public class AdjustInfoDataHC2Temp : AdjustInfoData, ISerializeReadParameter
    {
        /// <summary>
        /// Reported through MaxAcquireCount; the humidity variant reports 10.
        /// </summary>
        public static readonly byte MAXACQ = 2;

        public override MeasurePointType ValueType => MeasurePointType.Temperature;

        public override byte Index { get => 0; set { } }
        public override AdjustStatus Status { get; set; }
        public override byte MaxAcquireCount { get => MAXACQ; set { } }

        public override byte FactoryAdjustCount { get; set; }
        public override byte Factor { get => 100; set { } }
        public override DateTime FactoryAdjustDate { get; set; }
        public override float[] FactoryAdjustRefs { get; set; } = default!;

        public override byte UserAdjustCount { get; set; }
        public override DateTime UserAdjustDate { get; set; }
        public override float[] UserAdjustRefs { get; set; } = default!;

        public override byte AcquiredCount { get; set; } = 0;
        public override AcquiredItem[] Acquired { get; set; } = default!;

        public byte[] SerializeReadParameter()
        {
            using var stream = new MemoryStream();

            stream.Write(MaxAcquireCount);
            stream.Write(FactoryAdjustCount);
            stream.Write(Factor);
            stream.Write(FactoryAdjustDate);
            foreach (var fAdjRef in FactoryAdjustRefs)
            {
                // A reference of 23.456 gives 2345.6, which rounds to 2346. Convert.ToInt16 throws
                // OverflowException once the scaled value leaves the short range, which means
                // above 327.67.
                short v = Convert.ToInt16(fAdjRef * Factor);
                stream.Write(v);    
            }
            stream.Write(UserAdjustCount);
            // This padding byte sits where Factor sits in the factory block, which keeps the user
            // block the same shape.
            stream.WriteByte(0);
            stream.Write(UserAdjustDate);
            foreach (var uAdjRef in UserAdjustRefs)
            {
                short v = Convert.ToInt16(uAdjRef * Factor);
                stream.Write(v);
            }

            // The count written here is the property, not Acquired.Length. The loop below emits
            // every element, so the two can disagree.
            stream.Write(AcquiredCount);
            stream.WriteByte(0);
            foreach (var acq in Acquired)
            {
                stream.Write(acq.Time);
                short vr = Convert.ToInt16(acq.Reference * Factor);
                stream.Write(vr);
                short vm = Convert.ToInt16(acq.Measured * Factor);
                stream.Write(vm);
            }

            return stream.ToArray();
        }
    }
}
