// Stand-in for the maker's AMB8626 radio telegrams (wDevicePortable.Wireless.PortDriver):
// a telegram received from a logger, and one the gateway sends to a logger.
namespace wDevicePortable.Wireless.PortDriver
{
    public class Amb8626RxTelegram
    {
        public byte[] Data { get; internal set; } = [];

        public byte SourceAddress { get; internal set; }

        public sbyte Rssi { get; internal set; }
    }

    public class Amb8626TxTelegram
    {
        public byte TargetAddress { get; set; }

        public byte TargetChannel { get; set; }

        public byte TargetNetId { get; set; }

        public byte[] Data { get; set; } = [];
    }
}
