/*
 * Uses the same byte layout as the V2 properties, but with property id 3 and an extra flag after
 * the MAC. The flag says whether the converter runs as software and is read live from
 * Helper.IsRunningAsSoftware. Both classes share firmware id 5, so a reader such as
 * ConverterProperties.ReadPropertyId tells the two blocks apart by property id. Deserialize reads
 * only the ids and MeasurepointLimit.
 */
using AlleRen.Tools;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace AlleRen.Model
{
    public class ConverterPropertiesV3
    {
        public byte MeasurepointLimit { get; set; }
        public ushort FirmwareVersion { get; set; }
        public IPAddress IP { get; set; }
        public PhysicalAddress MAC { get; set; }
        public bool IsSoftwareConverter => Helper.IsRunningAsSoftware;

        public byte[] Serialize()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(FirmwareId);
                ms.Write(PropertyId);
                ms.Write(MeasurepointLimit);
                ms.Write(FirmwareVersion);

                ms.Write(IP.GetAddressBytes());
                ms.Write(MAC.GetAddressBytes());
                ms.Write(IsSoftwareConverter);

                return ms.ToArray();
            }
        }

        public void Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                ushort firmwareId = ms.ReadUShort();
                ushort propertyId = ms.ReadUShort();

                // A block carrying property id 2 is rejected here, so V2 data cannot be read by
                // this class.
                if (firmwareId != FirmwareId || propertyId != PropertyId)
                {
                    throw new Exception("Wrong firmware or property id");
                }


                MeasurepointLimit = ms.ReadBYTE();
            }
        }

        public ushort FirmwareId { get; } = 5;
        public ushort PropertyId { get; } = 3;
    }
}
