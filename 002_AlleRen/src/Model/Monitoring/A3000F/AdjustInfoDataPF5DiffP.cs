/*
 * Holds the adjustment record of a differential-pressure point and packs it into bytes. ValueType,
 * Index, MaxAcquireCount and Factor are fixed by their getters and ignore assigned values. Callers
 * set the remaining fields before SerializeReadParameter writes everything in a fixed order,
 * turning each float into a 16-bit integer scaled by Factor.
 */
namespace AlleRen.Model.Monitoring.A3000F
{
    using System;
    using System.Linq;

    using wDevicePortable.Driver.AdjustInfo;
    using wDevicePortable.Interfaces;

    using RoDevicePortable.Driver.A3000.PF5;
    using wDevicePortable.Driver.Enums;

    public class AdjustInfoDataPF5DiffP : AdjustInfoData, ISerializeReadParameter
    {
        public static readonly byte MAXACQ = 30;

        #region AdjustInfoData
        public override MeasurePointType ValueType { get => MeasurePointType.DifferentialPressure; }
        public override byte Index { get => 0; set { } }
        public override AdjustStatus Status { get; set; }

        public override byte MaxAcquireCount { get => MAXACQ; set { } }
        public override byte FactoryAdjustCount { get; set; }
        /// <summary>
        /// A Factor of 100 means a reference of 1.23 is stored as the short 123, which keeps two
        /// decimal places.
        /// </summary>
        public override byte Factor { get => 100; set { } }
        public override DateTime FactoryAdjustDate { get; set; }
        public override Single[] FactoryAdjustRefs { get; set; }
        public override byte UserAdjustCount { get; set; }
        public override DateTime UserAdjustDate { get; set; }
        public override Single[] UserAdjustRefs { get; set; }
        public override byte AcquiredCount { get; set; }
        public override AcquiredItem[] Acquired { get; set; }
        #endregion

        #region ISerializeReadParameter
        public byte[] SerializeReadParameter()
        {
            using System.IO.MemoryStream ms = new System.IO.MemoryStream();
            ms.Write(MaxAcquireCount);
            ms.Write(FactoryAdjustCount);
            ms.Write(Factor);
            ms.Write(FactoryAdjustDate);
            short sh;
            // Each array must be non-null. The array lengths, not FactoryAdjustCount,
            // UserAdjustCount or AcquiredCount, decide how many values are written.
            foreach (var _ref in FactoryAdjustRefs)
            {
                // Convert.ToInt16 rounds to the nearest integer, with ties going to even. It
                // throws OverflowException when the scaled value leaves the short range, i.e.
                // inputs beyond about ±327.67.
                sh = Convert.ToInt16(_ref * Factor);
                ms.Write(sh);
            }
            ms.Write(UserAdjustCount);
            ms.WriteByte(0);
            ms.Write(UserAdjustDate);
            foreach (var _ref in UserAdjustRefs)
            {
                sh = Convert.ToInt16(_ref * Factor);
                ms.Write(sh);
            }
            ms.Write(AcquiredCount);
            ms.WriteByte(0);
            short _value_ref = 0;
            short _value_act = 0;
            foreach (var item in Acquired)
            {
                ms.Write(item.Time);
                // A NaN reference reuses the previous item's scaled value, or 0 for the first
                // item, because Convert.ToInt16 would throw on NaN. Measured values are handled
                // the same way.
                if (!Single.IsNaN(item.Reference))
                    _value_ref = Convert.ToInt16(item.Reference * Factor);
                ms.Write(_value_ref);
                if (!Single.IsNaN(item.Measured))
                    _value_act = Convert.ToInt16(item.Measured * Factor);
                ms.Write(_value_act);
            }
            return ms.ToArray();
        }
        #endregion
    }
}
