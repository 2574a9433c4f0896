/*
 * Holds a parsed RequestCommand answer: device timing and state, an optional radio configuration,
 * and a list of commands. Each command targets a device id with a gateway mode, command byte,
 * timeout and raw payload. The parsers in BaseWebServiceImpl fill it.
 */
using AlleRen.Controller;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'RequestCommand'
    /// </summary>
    public class RequestCommand
    {
        public RequestCommand()
        {
            Commands = new List<RequestCommandEntry>();
        }

        public class RequestCommandEntry
        {
            public RequestCommandEntry()
            {
            }

            public enum EGatewayModeType : byte
            {
                Direct = 0,
                ForwardRF = 1,
                ForwardRFAtOnceWithAns = 2,
                ForwardRFAtOnceNoAns = 3,
                ForwardConverter = 4
            }

            public uint CommandId { get; set; }

            public byte GatewayMode { get; set; }

            public EGatewayModeType GatewayModeType
            {
                // The raw byte is cast unchecked, so a byte outside 0–4 gives an unnamed
                // EGatewayModeType.
                get { return (EGatewayModeType)this.GatewayMode; }
            }

            public uint DeviceId { get; set; }

            public byte Command { get; set; }
            
            public RfCommand CommandType
            {
                // Cast the same way: any byte maps to an RfCommand value, named or not.
                get { return (RfCommand)this.Command; }
            }

            public ushort Timeout { get; set; }

            public byte[] CommandData { get; set; }
        }

        public byte DeviceType { get; set; }

        public uint Interval { get; set; }

        public uint UnixTime { get; set; }

        public ushort UnixMillis { get; set; }

        public bool Disabled { get; set; }

        public ushort CmdInterval { get; set; }

        public ushort CmdKeepAlive { get; set; }

        public List<RequestCommandEntry> Commands { get; set; }

        /// <summary>
        /// Set only when the device type is an RF converter; otherwise it stays null.
        /// </summary>
        public RFGatewayController.GatewayRfConfig RFConfig { get; set; }
    }
}
