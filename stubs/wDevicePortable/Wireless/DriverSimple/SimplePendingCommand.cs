// Stand-in for the maker's SimplePendingCommand (wDevicePortable.Wireless.DriverSimple):
// one command queued for an RF logger, with the logger's answer once it has replied.
namespace wDevicePortable.Wireless.DriverSimple
{
    public class SimplePendingCommand
    {
        public uint CommandId { get; set; }

        public byte Command { get; set; }

        public byte[] ParameterData { get; set; } = [];

        public byte[] AnswerData { get; set; } = [];

        public DateTime TimeOutAt { get; set; }
    }
}
