/*
 * Carries one collector reading: device header fields plus a list of probes, each holding its
 * measured values. BaseWebServiceImpl.ConvertUpdateDataToByteArray writes these fields in this
 * order, with the probe and value counts written as one byte each.
 */
using System;
using System.Collections.Generic;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'UpdateCollector'
    /// </summary>
    public class DeviceUpdateCollectorData
    {
        public DeviceUpdateCollectorData()
        {
            // Starts empty rather than null because the converter reads Probes.Count
            // unconditionally.
            Probes = new List<ProbeUpdateCollectorData>();
        }

        public byte FormatVersion { get; set; }

        public short RSSI { get; set; }

        public int ID { get; set; }

        public byte Type { get; set; }

        public uint Serial { get; set; }

        public uint TimeStamp { get; set; }

        public DeviceStatusFlags Flags { get; set; }

        public byte Battery { get; set; }

        public List<ProbeUpdateCollectorData> Probes { get; set; }

        #region Helper Classes

        public class ProbeUpdateCollectorData
        {
            public uint Serial { get; set; }

            /// <summary>
            /// Initialized for the same reason, since Values.Count is written for every probe.
            /// </summary>
            public List<ValueUpdateCollectorData> Values { get; set; } = new();
        }

        public class ValueUpdateCollectorData
        {
            public byte ValueType { get; set; }

            public MeasurePointFlags ValueFlags { get; set; }

            public float Value { get; set; }
        }

        #endregion
    }
}
