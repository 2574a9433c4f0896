/*
 * Port driver that carries request and response bytes over CAN to one probe node through
 * KvaserCommunication. Write clears any leftover response bytes and then sends the whole request.
 * Read polls the node's queue until enough bytes are there or the timeout passes. Open must come
 * before Write, because Open sets up the channel and node that the send looks up.
 */
using System;
using System.Threading;
using wDevicePortable;
using wDevicePortable.PortDriver;
using wExtDriverPortable.Garberio.Internal;
using static wDevicePortable.PortDriver.Port;

namespace wExtDriverPortable.Garberio
{
    public class PortDriverGarberio : PortBase
    {
        private bool _isOpen = false;

        public PortDriverGarberio(int hnd, string address) : base(hnd) 
        {
            // The address has the form "channel-node": "1-5" gives channel 1 and node 5, while
            // "1-5-7" splits into "1" and "5-7" and fails to parse.
            string[] addressElems = address.Split(new char[] { '-' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (addressElems.Length != 2 || !int.TryParse(addressElems[0], out int channelNumber) || !int.TryParse(addressElems[1], out int nodeID))
                throw new ArgumentException("Invalid address, must be in format 0-0 (CAN channel-NodeId)");

            CANChannel = channelNumber;
            NodeId = nodeID;
        }


        public override string Address => $"{CANChannel}-{NodeId}";

        public override bool IsOpen => _isOpen;

        public int CANChannel { get; private set; }

        public int NodeId { get; private set; }


        public override Port.OpenResult Open(int maxWait)
        {
            // Close only clears the flag; it does not undo this setup.
            KvaserCommunication.InitProbeChannel(CANChannel, NodeId);
            _isOpen = true;
            return OpenResult.NONE;
        }

        public override void Close() => Close(false);

        public override void Close(bool forcedClose)
        {
            _isOpen = false;
        }

        public override int Read(int length, ref byte[] data, int timeout)
        {
            /* This port uses REST-style, so "streamed-content" has to be translated to it.
             * Because its not used by the wDevice-Framework here, everything happens within
             * the read-code
             */

            int startTicksCount = Environment.TickCount;
            // Polls every 10 ms. A node that was never initialised reports -1, so Read waits out
            // the whole timeout and then returns -1.
            while (KvaserCommunication.ProbeDataAvailableCount(CANChannel, NodeId) < length && !Ticks.TimedOut(startTicksCount, timeout))
            {
                Thread.Sleep(10);
            }

            if (KvaserCommunication.ProbeDataAvailableCount(CANChannel, NodeId) < length)
            {
                return -1;
            }

            // Takes exactly length bytes into data and returns that count.
            var res = KvaserCommunication.ProbeGetData(CANChannel, NodeId, length, ref data);

            return res;
        }

        public override int Write(byte[] data) {

            /* This port uses REST-style, so "streamed-content" has to be translated to it.
             * Because its not used by the wDevice-Framework here, everything happens within
             * the write-code
             */
            while (KvaserCommunication.ProbeDataAvailableCount(CANChannel, NodeId) > 0)
            {
                // Drains stale bytes so that the next Read sees only the response to this request.
                KvaserCommunication.ProbeGetData(CANChannel, NodeId, KvaserCommunication.ProbeDataAvailableCount(CANChannel, NodeId));
            }

            // Gives the probe 10 ms to respond and waits up to 1000 ms for the frames to be sent;
            // a write failure throws rather than returning a count.
            KvaserCommunication.SendToProbe(CANChannel, NodeId, data, 10, 1000);

            return data.Length;
        }

        public override void SetConfig(string config) {

        }
    }
}
