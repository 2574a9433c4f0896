/*
 * Holds converter properties and writes them as one flat byte block: firmware id 5, property id 2,
 * measure-point limit, firmware version, IP address bytes and MAC bytes. Deserialize checks both
 * ids and then reads back only MeasurepointLimit, leaving the other properties unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace AlleRen.Model
{
    public class ConverterPropertiesV2
    {
        public byte MeasurepointLimit { get; set; }
        public ushort FirmwareVersion { get; set; }
        public IPAddress IP { get; set; }
        public PhysicalAddress MAC { get; set; }

        public virtual byte[] Serialize()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(FirmwareId);
                ms.Write(PropertyId);
                ms.Write(MeasurepointLimit);
                ms.Write(FirmwareVersion);

                // IP and MAC must be set or this throws. An IPv4 address adds 4 bytes and an IPv6
                // one 16, so the block length varies.
                ms.Write(IP.GetAddressBytes());
                ms.Write(MAC.GetAddressBytes());

                return ms.ToArray();
            }
        }

        public virtual void Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                ushort firmwareId = ms.ReadUShort();
                ushort propertyId = ms.ReadUShort();

                if (firmwareId != FirmwareId || propertyId != PropertyId)
                {
                    throw new Exception("Wrong firmware or property id");
                }


                MeasurepointLimit = ms.ReadBYTE();
            }
        }

        public virtual ushort FirmwareId { get; } = 5;
        public virtual ushort PropertyId { get; } = 2;
    }
}
