/*
 * Holds one radio device reading with a single probe serial and its values;
 * ConvertRFUpdateDataToByteArray writes the fields in this order, with Paired stored as 1 or 0.
 */
using System;
using System.Collections.Generic;

namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'UpdateGateway'
    /// </summary>
    public class DeviceUpdateRFData
    {
        public DeviceUpdateRFData()
        {
            // Kept non-null so the value count can always be written.
            Values = new List<ValueUpdateRFData>();
        }

        public bool Paired { get; set; }

        public byte Address { get; set; }

        public byte RSSI { get; set; }

        public byte Type { get; set; }

        public uint Serial { get; set; }

        public uint TimeStamp { get; set; }

        public byte Flags { get; set; }

        public byte Battery { get; set; }

        public uint ProbeSerial { get; set; }

        public List<ValueUpdateRFData> Values { get; set; }
    }
}
