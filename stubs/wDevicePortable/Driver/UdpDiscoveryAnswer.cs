// Stand-in for the maker's wDevicePortable UDP discovery record (network configuration exchanged with the discovery tool).
// Layout, 26 bytes, little-endian: u8 DeviceID, u32 Serial, u8 DHCP (0/1), then IP, SubnetMask, Gateway, PrimaryDNS,
// SecondaryDNS as 4 address bytes each; an address that is not set travels as 0.0.0.0.
using System.Buffers.Binary;
using System.Net;
using wDevicePortable.Driver.Enums;
using wDevicePortable.Interfaces;

namespace wDevicePortable.Driver
{
    public class UdpDiscoveryAnswer : ISerializeWriteParameter, IDeserializeReadAnswer
    {
        public const int Length = 26;

        public DeviceType DeviceID { get; set; }
        public uint Serial { get; set; }
        public bool DHCP { get; set; }
        public RMSIP IP { get; set; }
        public RMSIP SubnetMask { get; set; }
        public RMSIP Gateway { get; set; }
        public RMSIP PrimaryDNS { get; set; }
        public RMSIP SecondaryDNS { get; set; }

        public byte[] SerializeWriteParameter()
        {
            var data = new byte[Length];
            data[0] = (byte)DeviceID;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), Serial);
            data[5] = DHCP ? (byte)1 : (byte)0;
            RMSIP[] addresses = { IP, SubnetMask, Gateway, PrimaryDNS, SecondaryDNS };
            for (int i = 0; i < addresses.Length; i++)
            {
                addresses[i]?.CopyTo(data, 6 + 4 * i);
            }
            return data;
        }

        public void DeserializeReadAnswer(byte[] data)
        {
            if (data == null || data.Length < Length)
            {
                throw new ArgumentException($"Discovery record needs {Length} bytes");
            }
            DeviceID = (DeviceType)data[0];
            Serial = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1));
            DHCP = data[5] != 0;
            IP = RMSIP.FromBytes(data, 6);
            SubnetMask = RMSIP.FromBytes(data, 10);
            Gateway = RMSIP.FromBytes(data, 14);
            PrimaryDNS = RMSIP.FromBytes(data, 18);
            SecondaryDNS = RMSIP.FromBytes(data, 22);
        }
    }

    /// <summary>
    /// An IPv4 address as the discovery record carries it (4 bytes, network order); formats as dotted quad.
    /// </summary>
    public class RMSIP
    {
        private readonly byte[] _bytes;

        public RMSIP(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 4)
            {
                throw new ArgumentException("An IPv4 address has 4 bytes");
            }
            _bytes = (byte[])bytes.Clone();
        }

        /// <summary>
        /// 0.0.0.0 means "not set" and gives null.
        /// </summary>
        internal static RMSIP FromBytes(byte[] data, int offset)
        {
            var bytes = data.AsSpan(offset, 4).ToArray();
            return bytes.All(b => b == 0) ? null : new RMSIP(bytes);
        }

        internal void CopyTo(byte[] data, int offset) => _bytes.CopyTo(data, offset);

        public override string ToString() => string.Join(".", _bytes);
    }

    public static class IPAddressExtensions
    {
        /// <summary>
        /// The IPv4 address as discovery-record address; null stays null (an unset address).
        /// </summary>
        public static RMSIP RMSIP(this IPAddress address) => address == null ? null : new RMSIP(address.MapToIPv4().GetAddressBytes());
    }
}
