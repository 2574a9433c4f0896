/*
 * Holds one timestamped float reading tied to a device serial, tagged by value index and type
 * code.
 */
namespace AlleRen.Model.Database
{
    using System;

    public class RFValue
    {
        public int ID { get; set; }
        public int DeviceSerial { get; set; }
        public DateTime Timestamp { get; set; }
        public int ValueIdx { get; set; }
        public int ValueType { get; set; }
        public float Val { get; set; }
    }
}
