/*
 * Rebuilds probe responses for one node from CAN frames on ID 0x380 plus the node ID and queues
 * each completed response in ReceivedBytes. A 0x01 frame carries the expected length and starts a
 * response. Each 0x02 frame appends up to seven payload bytes, and any other frame drops the
 * partial response. Start must run before data arrives; Stop unregisters the listener and empties
 * the queue.
 */
using System;
using System.Collections.Generic;

namespace wExtDriverPortable.Garberio.Internal
{
    internal class ProbeForwardNodeProcessor
    {
        private readonly KvaserChannelReader _channelReader;
        private readonly int _nodeId;
        private Guid _readerRegistrationId;
     
        public FiFoByteArray ReceivedBytes { get; } = new FiFoByteArray();


        private List<byte> _probeResponseData = null;
        private int? _probeResponseExpectedLength = null;

        public ProbeForwardNodeProcessor(KvaserChannelReader channelReader, int nodeId)
        {
            _channelReader = channelReader;
            _nodeId = nodeId;
        }


        public void Start()
        {
            Stop();
            _readerRegistrationId = _channelReader.RegisterListener((id) => id == _nodeId + 0x380, (msg) =>
            {
                // Example: a length of 10 is announced; the first 0x02 frame adds 7 bytes, the
                // second adds min(7, 3) = 3, and then all 10 bytes are pushed at once.
                if (msg.Data[0] == 0x01 && BitConverter.ToInt32(msg.Data, 1) >= 0)
                {
                    _probeResponseData = new List<byte>();
                    _probeResponseExpectedLength = BitConverter.ToInt32(msg.Data, 1);
                }
                else if (msg.Data[0] == 0x02 && _probeResponseData != null && _probeResponseData.Count < _probeResponseExpectedLength)
                {
                    int copyCount = Math.Min(7, _probeResponseExpectedLength.Value - _probeResponseData.Count);
                    _probeResponseData.AddRange(new ArraySegment<byte>(msg.Data, 1, copyCount));

                    if (_probeResponseData.Count == _probeResponseExpectedLength)
                    {             
                        ReceivedBytes.Push(_probeResponseData.ToArray());
                    }
                }
                else
                {
                    // A 0x02 frame after a response is complete also lands here, so extra frames
                    // are discarded until the next 0x01 frame.
                    _probeResponseData = null;
                    _probeResponseExpectedLength = null;
                }
            });
        }

        public void Stop()
        {
            if (_readerRegistrationId == Guid.Empty) return;
            _channelReader.UnregisterListener(_readerRegistrationId);
            _readerRegistrationId = Guid.Empty;
            ReceivedBytes.Clear();
        }
    }
}
