// Stand-in for the maker's SyncRequestData_Rf (wDevicePortable.Driver.SyncRequest): the payload of an assigned RF logger's SYNC
// telegram (sent between its measurements so the gateway can hand it a queued command). Layout after the RfCommand byte: u32 Serial (LE).
using wDevicePortable.Interfaces;

namespace wDevicePortable.Driver.SyncRequest
{
    public class SyncRequestData_Rf : IDeserializeReadAnswer
    {
        public uint Serial { get; private set; }

        public SyncRequestData_Rf()
        {
        }

        internal SyncRequestData_Rf(uint serial)
        {
            Serial = serial;
        }

        internal byte[] Serialize()
        {
            return BitConverter.GetBytes(Serial);
        }

        public void DeserializeReadAnswer(byte[] data)
        {
            Serial = BitConverter.ToUInt32(data, 0);
        }
    }
}
