/*
 * Static entry point that gives all callers one shared open CAN handle and one reader per Kvaser
 * channel, plus one receiving processor per (channel, node) pair. InitProbeChannel creates these
 * lazily in that order, handle first, because the reader needs the handle and the processor
 * registers on the reader. SendToProbe frames a byte request for a node and writes it on ID 0x400
 * plus the node ID. Responses arrive through the node's processor and are taken with
 * ProbeDataAvailableCount and ProbeGetData. The library is loaded once in the static constructor.
 */
using Kvaser.CanLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace wExtDriverPortable.Garberio.Internal
{
    internal static class KvaserCommunication
    {
        /// <summary>
        /// Maps channel number to Canlib handle; an entry exists only for a channel that was
        /// opened, set to 250 kbit/s and put on the bus.
        /// </summary>
        private static Dictionary<int, int> _channelHandles;
        private static Dictionary<int, KvaserChannelReader> _channelReaders;
        /// <summary>
        /// Keyed by (channel, nodeId), so several nodes on one channel share that channel's reader
        /// while each node gets its own receive queue.
        /// </summary>
        private static Dictionary<(int , int), ProbeForwardNodeProcessor> _nodeProcessors;


        static KvaserCommunication()
        {
             _channelHandles = new Dictionary<int, int>();
            _channelReaders = new Dictionary<int, KvaserChannelReader>();
            _nodeProcessors = new Dictionary<(int, int), ProbeForwardNodeProcessor>();

            Canlib.canInitializeLibrary();
            // Registered once here, so the library is unloaded when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Canlib.canUnloadLibrary();
        }

        /// <summary>
        /// Needs to be called before each port.Open
        /// </summary>
        public static bool InitProbeChannel(int channel, int nodeId)
        {
            // Returns false without starting a reader when the channel cannot be opened; existing
            // entries are reused, so repeated calls only check the dictionaries.
            var success = EnsureChannelHandler(channel);
            if (success)
            {
                EnsureChannelReader(channel);
                EnsureNodeProcessor(channel, nodeId);
            }

            return success;
        }

     

        public static void SendToProbe(int channel, int nodeId, byte[] data, int probeForwardResposeTimeoutMs, int? canSyncTimeoutMs)
        {
            // The channel must have been opened by InitProbeChannel first.
            if (!_channelHandles.TryGetValue(channel, out int handle)) throw new ArgumentException("Unitialized channel");


            // The first frame informs the forward mode of the length and the timeout to be expected from the probe
            var firstFrameContent = new byte[8];
            firstFrameContent[0] = 0x01; //First probe forward frame with length and timeout

            // BitConverter uses machine byte order; bytes 1 to 4 carry the whole Int32 length, and
            // only the first three of the four timeout bytes fit into bytes 5 to 7.
            var length = BitConverter.GetBytes(data.Length);
            var timeout = BitConverter.GetBytes(probeForwardResposeTimeoutMs);
            Array.Copy(length, 0, firstFrameContent, 1, 4);
            Array.Copy(timeout, 0, firstFrameContent, 5, 3);

            // Requests go out on 0x400 plus the node ID as standard 11-bit frames with a full DLC
            // of 8; the node processor listens for replies on 0x380 plus the node ID.
            var firstFrame = new KvaserMessage() { ID = 0x400 + nodeId, Data = firstFrameContent, DataLengthCode = 8, FlagExtended29BitId = false, FlagRemoteTransmissionRequest = false };


            // Then the actual data is split into 7 byte arrays with a 0x02 starting byte
            var chunks = ChunkArray(data, 7);

            var sendFrames = new List<KvaserMessage>();
            // Every chunk frame is 8 bytes, and a short last chunk is padded with zeros. Example:
            // 15 data bytes give chunks of 7, 7 and 1, so one length frame and three data frames
            // are built.
            foreach (var chunk in chunks)
            {
                var chunkFrameContent = new byte[8];
                chunkFrameContent[0] = 0x02;
                Array.Copy(chunk, 0, chunkFrameContent, 1, chunk.Length);               

                var chunkMessage = new KvaserMessage() { ID = 0x400 + nodeId, Data = chunkFrameContent, DataLengthCode = 8, FlagExtended29BitId = false, FlagRemoteTransmissionRequest = false };
                sendFrames.Add(chunkMessage);
            }

            // Frames are written in order: the length frame first, then the chunks in data order.
            var firstFrameResult = SendKvaserMessage(handle, firstFrame);

            // Only send the rest if sending the first frame was successful
            var sendChunkResults = new List<Canlib.canStatus>();
            if (firstFrameResult == Canlib.canStatus.canOK)
            {
                foreach (var sendFrame in sendFrames)
                {
                    var result = SendKvaserMessage(handle, sendFrame);
                    sendChunkResults.Add(result);
                }
            }


            if (!(firstFrameResult == Canlib.canStatus.canOK && sendChunkResults.All(s => s == Canlib.canStatus.canOK)))
            {
                // Write failures break into an attached debugger and are then reported to the
                // caller as an exception.
                System.Diagnostics.Debugger.Break();
                // Reports the length frame's status if that frame failed, otherwise the first
                // failed chunk status.
                var failedStatus = firstFrameResult != Canlib.canStatus.canOK ? firstFrameResult : sendChunkResults.First(s => s != Canlib.canStatus.canOK);
                throw new InvalidOperationException("CAN write failed: " + failedStatus);
            }

            // When a timeout is given, waits for the queued frames to be sent before returning.
            if (canSyncTimeoutMs != null)
                Canlib.canWriteSync(handle, canSyncTimeoutMs.Value);

        }

        public static int ProbeDataAvailableCount(int channel, int nodeId)
        {
            // -1 marks a node that was never initialised, which is different from 0 bytes waiting.
            if (!_nodeProcessors.TryGetValue((channel, nodeId), out var p)) return -1;
            return p.ReceivedBytes.Count;
        }

        public static byte[] ProbeGetData(int channel, int nodeId, int length)
        {
            if (!_nodeProcessors.TryGetValue((channel, nodeId), out var p)) return Array.Empty<byte>();
            // All-or-nothing: if fewer bytes are queued than asked for, an empty array is returned
            // and the queue is left untouched.
            if (p.ReceivedBytes.Count < length) return Array.Empty<byte>();

            var data = p.ReceivedBytes.Pop(length);
            return data;
        }

        public static int ProbeGetData(int channel, int nodeId, int length, ref byte[] buffer)
        {
            if (!_nodeProcessors.TryGetValue((channel, nodeId), out var p)) return 0;
            // Same rule as the overload above, but returns 0 instead of an empty array; buffer
            // must hold length bytes.
            if (p.ReceivedBytes.Count < length) return 0;

            var data = p.ReceivedBytes.PopInto(length, ref buffer);
            return data;
        }

        private static Canlib.canStatus SendKvaserMessage(int handle, KvaserMessage msg)
        {
            int flags = 0;
            if (msg.FlagExtended29BitId) flags |= Canlib.canMSG_EXT;
            if (msg.FlagRemoteTransmissionRequest) flags |= Canlib.canMSG_RTR;

            return Canlib.canWrite(handle, msg.ID, msg.Data, msg.DataLengthCode, flags);
        }


       

        private static bool EnsureChannelHandler(int channel)
        {
            if (_channelHandles.ContainsKey(channel)) return true;

            // A negative value is a Canlib error status rather than a handle.
            var handle = Canlib.canOpenChannel(channel, 0);
            if (handle < 0) return false;

            // Uses the predefined 250 kbit/s rate constant, with the other timing arguments passed
            // as 0.
            if (Canlib.canSetBusParams(handle, Canlib.canBITRATE_250K, 0, 0, 0, 0) != Canlib.canStatus.canOK)
            {
                // Each failure path closes the handle, so a handle that is not fully set up is
                // never stored.
                Canlib.canClose(handle);
                return false;
            }

            if (Canlib.canBusOn(handle) != Canlib.canStatus.canOK)
            {
                Canlib.canClose(handle);
                return false;
            }

            _channelHandles[channel] = handle;
            return true;
        }

        private static void EnsureChannelReader(int channel)
        {
            if (_channelReaders.ContainsKey(channel)) return;

            if (!_channelHandles.TryGetValue(channel, out var handle))
                throw new ArgumentException("No handle for channel opened");

            var reader = new KvaserChannelReader(handle);
            // The reader starts reading at once, so frames are dispatched as soon as a processor
            // registers on it.
            reader.Start();

            _channelReaders[channel] = reader;
        }

        private static void EnsureNodeProcessor(int channel, int nodeId)
        {
            if (_nodeProcessors.ContainsKey((channel, nodeId))) return;

            if (!_channelReaders.TryGetValue(channel, out var reader))
                throw new ArgumentException("No reader for channel started");

            var processor = new ProbeForwardNodeProcessor(reader, nodeId);
            // Start registers this node's listener on the channel's shared reader.
            processor.Start();

            _nodeProcessors[(channel, nodeId)] = processor;
        }

   
        /// <summary>
        /// Splits data into consecutive pieces of at most chunkSize bytes. The do-while yields one
        /// empty chunk for empty data, so even an empty request sends one data frame.
        /// </summary>
        private static List<byte[]> ChunkArray(byte[] data, int chunkSize)
        {
            var chunks = new List<byte[]>();
            int offset = 0;
            do
            {
                int count = Math.Min(chunkSize, data.Length - offset);
                var chunk = new byte[count];
                Array.Copy(data, offset, chunk, 0, count);
                chunks.Add(chunk);

                offset += count;
            } while (offset < data.Length);

            return chunks;
        }


    }
}
