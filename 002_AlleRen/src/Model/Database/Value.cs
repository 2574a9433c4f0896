/*
 * One timestamped float reading linked by DeviceSQLID and further identified by probe index, value
 * index and type code.
 */
using System;

namespace AlleRen.Model.Database
{
    public class Value
    {
        public int ID { get; set; }
		public int DeviceSQLID { get; set; }  
		public DateTime Timestamp { get; set; }
        public int ProbeIdx { get; set; }
        public int ValueIdx { get; set; }
		public int ValueType { get; set; }
		public float Val { get; set; }
	}
}
