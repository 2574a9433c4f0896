// Stand-in for the ASCII port protocol class of the maker's driver library (namespace RoDevicePortable.PortDriver):
// only its text encoding and its result codes; the stand-in devices (StandIn/StandInDevice.cs) answer without a wire.
using System.Text;

namespace RoDevicePortable.PortDriver
{
    public class AsciiProtocoll
    {
        public static Encoding ENC { get; } = Encoding.Latin1;

        public enum Code
        {
            NoError = 0,
            // No device answers at the port and bus address.
            Timeout = 1,
            // The device answered but refused the request.
            Rejected = 2,
        }
    }
}
