/*
 * Describes how a monitored device is reached: driver type, IP and slave addressing, Modbus file
 * and driver id. The driver type is stored as a WebServiceDriverType under the XML element Mode
 * and is exposed as a ConverterDriverType through DriverType.
 */
using System.Xml.Serialization;

namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'CmdGetMonConfig'
    /// </summary>
    public class MonitoringAddress
    {
        /// <summary>
        /// The numbers are not contiguous, and each one must match the WebServiceDriverType member
        /// of the same number, because conversion goes by value.
        /// </summary>
        public enum ConverterDriverType
        {
            none = 0,
            RoAscii = 1,
            HLNT = 2,
            GeoPrecision = 3,
            OEM_ApexR5 = 6,
            OEM_DatExel8017A = 7,
            OEM_DatExel8017V = 10,
            OEM_DatExel8014 = 11,
            OEM_RedLion16TC = 12,
            ALMO6 = 13,
            ModbusDevice = 21,
            OpcUaDevice = 23,
        }

        /// <summary>
        /// Casts by underlying number in both directions; e.g. OpcUaDevice (23) is stored as
        /// Item23, and Item4 reads back as an unnamed ConverterDriverType value 4.
        /// </summary>
        [XmlIgnore]
        public ConverterDriverType DriverType
        {
            get { return (ConverterDriverType)WebServiceDriverTypeProperty; }
            set { WebServiceDriverTypeProperty = (WebServiceDriverType)value; }
        }

        /// <summary>
        /// Names every number from 0 to 30, so each ConverterDriverType value has a named
        /// counterpart.
        /// </summary>
        public enum WebServiceDriverType
        {
            none = 0,
            RoAscii = 1,
            HLNT = 2,
            GeoPrecision = 3,
            Item4 = 4,
            Item5 = 5,
            Item6 = 6,
            Item7 = 7,
            Item8 = 8,
            Item9 = 9,
            Item10 = 10,
            Item11 = 11,
            Item12 = 12,
            Item13 = 13,
            Item14 = 14,
            Item15 = 15,
            Item16 = 16,
            Item17 = 17,
            Item18 = 18,
            Item19 = 19,
            Item20 = 20,
            Item21 = 21,
            Item22 = 22,
            Item23 = 23,
            Item24 = 24,
            Item25 = 25,
            Item26 = 26,
            Item27 = 27,
            Item28 = 28,
            Item29 = 29,
            Item30 = 30
        }

        [XmlElement("Mode")]
        public WebServiceDriverType WebServiceDriverTypeProperty { get; set; }

        public string IpAddress { get; set; }

        public string SlaveAddress { get; set; }

        public bool IsSlave { get; set; }

        public bool UseAc300x { get; set; }

        public string ModbusFileName { get; set; }

        public int DriverId { get; set; }
    }
}
