/*
 * Holds humidity adjustment data for an HC2 probe and flattens it into a read reply. Index and
 * Factor return fixed values, and their setters discard whatever is assigned. The three arrays
 * start as null and must be assigned before SerializeReadParameter runs, because it iterates each
 * one. Every reference and measured float is multiplied by Factor and stored as a 16-bit integer.
 */
using wDevicePortable.Driver;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Driver.AdjustInfo;
using wDevicePortable.Interfaces;

namespace AlleRen.Model.Monitoring.A3000F
{
    public class AdjustInfoDataHC2Humi : AdjustInfoData, ISerializeReadParameter
    {
        /// <summary>
        /// Reported through MaxAcquireCount; the temperature variant reports 2 instead.
        /// </summary>
        public static readonly byte MAXACQ = 10;

        public override MeasurePointType ValueType => MeasurePointType.Humidity;

        /// <summary>
        /// The getter always returns 0, so a value assigned through the base type is silently
        /// dropped.
        /// </summary>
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
                // Scales by 100 and rounds to the nearest integer, so 45.678 becomes 4567.8 and
                // then 4568. Convert.ToInt16 throws OverflowException for inputs above 327.67 or
                // below -327.68.
                short v = Convert.ToInt16(fAdjRef * Factor);
                stream.Write(v);
            }
            stream.Write(UserAdjustCount);
            // This zero byte takes the slot that Factor holds in the factory block, so both blocks
            // have the same count, byte, date shape.
            stream.WriteByte(0);
            stream.Write(UserAdjustDate);
            foreach (var uAdjRef in UserAdjustRefs)
            {
                short v = Convert.ToInt16(uAdjRef * Factor);
                stream.Write(v);
            }

            stream.Write(AcquiredCount);
            stream.WriteByte(0);
            // Every element of Acquired is written, whatever AcquiredCount says. Each item is its
            // time followed by the scaled reference and measured values.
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
