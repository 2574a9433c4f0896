/*
 * Mutable record for one device: numeric keys, Intervall, driver type, IP and slave addressing,
 * probe indexes in use, and raw property bytes.
 */
using System.Collections.Generic;

namespace AlleRen.Model.Database
{
    public class Device
    {
        public int ID { get; set; }
        public int SQLID { get; set; }
		public int Serial { get; set; }
		public int Intervall { get; set; }
		public int DriverType  { get; set; }
        public string IpAddress { get; set; }
		public bool IsSlave { get; set; }
		public string SlaveAddress { get; set; }
		public List<int> UsedProbes { get; set; }
        public byte[] Properties { get; set; }

        /// <summary>
        /// UsedProbes starts as an empty list, not null.
        /// </summary>
        public Device() { UsedProbes = new List<int>(); }
    }
}
