// Stand-in for the CAN bus library (CANlib) used by the CAN forwarding-node port driver.
// There is no hardware: every channel number >= 0 is a virtual bus, and a frame written on one
// bus-on handle of a channel is received by every other bus-on handle of that channel.
using System.Diagnostics;

namespace Kvaser.CanLib
{
    public static class Canlib
    {
        public const int canMSG_RTR = 1;
        public const int canMSG_EXT = 4;
        public const int canBITRATE_250K = -3;

        public enum canStatus
        {
            canOK = 0,
            /// <summary>Unknown handle, closed handle or bus off.</summary>
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
        }

        private sealed class Frame
        {
            public int Id;
            public byte[] Data;
            public int Dlc;
            public int Flags;
            public long Time;
        }

        private sealed class Handle
        {
            public int Channel;
            public bool BusOn;
            public readonly Queue<Frame> Received = new Queue<Frame>();
        }

        private static readonly Dictionary<int, Handle> _handles = new Dictionary<int, Handle>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static int _nextHandle;

        public static void canInitializeLibrary()
        {
        }

        /// <summary>Closes every handle.</summary>
        public static canStatus canUnloadLibrary()
        {
            lock (_handles)
            {
                _handles.Clear();
                Monitor.PulseAll(_handles);
            }
            return canStatus.canOK;
        }

        /// <summary>Returns a new handle (>= 0) on the virtual channel, or canERR_PARAM for a negative channel.</summary>
        public static int canOpenChannel(int channel, int flags)
        {
            if (channel < 0)
                return (int)canStatus.canERR_PARAM;
            lock (_handles)
            {
                int h = _nextHandle++;
                _handles[h] = new Handle { Channel = channel };
                return h;
            }
        }

        /// <summary>A virtual bus runs at any bit rate.</summary>
        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp)
        {
            lock (_handles)
                return _handles.ContainsKey(handle) ? canStatus.canOK : canStatus.canERR_PARAM;
        }

        public static canStatus canBusOn(int handle)
        {
            lock (_handles)
            {
                if (!_handles.TryGetValue(handle, out var h))
                    return canStatus.canERR_PARAM;
                h.BusOn = true;
                return canStatus.canOK;
            }
        }

        public static canStatus canClose(int handle)
        {
            lock (_handles)
            {
                if (!_handles.Remove(handle))
                    return canStatus.canERR_PARAM;
                Monitor.PulseAll(_handles);
                return canStatus.canOK;
            }
        }

        /// <summary>Delivers the frame (first dlc bytes of msg, at most 8) to the other bus-on handles of the channel.</summary>
        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            lock (_handles)
            {
                if (!_handles.TryGetValue(handle, out var sender) || !sender.BusOn)
                    return canStatus.canERR_PARAM;
                var data = new byte[Math.Min(Math.Min(dlc, 8), msg.Length)];
                Array.Copy(msg, data, data.Length);
                foreach (var h in _handles)
                {
                    if (h.Key != handle && h.Value.BusOn && h.Value.Channel == sender.Channel)
                        h.Value.Received.Enqueue(new Frame { Id = id, Data = data, Dlc = dlc, Flags = flag, Time = _clock.ElapsedMilliseconds });
                }
                Monitor.PulseAll(_handles);
                return canStatus.canOK;
            }
        }

        /// <summary>Frames are delivered by canWrite itself, so the transmit queue is always empty.</summary>
        public static canStatus canWriteSync(int handle, long timeout)
        {
            lock (_handles)
                return _handles.ContainsKey(handle) ? canStatus.canOK : canStatus.canERR_PARAM;
        }

        /// <summary>Waits up to timeout ms for a frame; canERR_NOMSG when none arrived.</summary>
        public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
        {
            id = 0; dlc = 0; flag = 0; time = 0;
            long end = _clock.ElapsedMilliseconds + timeout;
            lock (_handles)
            {
                while (true)
                {
                    if (!_handles.TryGetValue(handle, out var h))
                        return canStatus.canERR_PARAM;
                    if (h.Received.Count > 0)
                    {
                        var f = h.Received.Dequeue();
                        Array.Copy(f.Data, msg, Math.Min(f.Data.Length, msg.Length));
                        id = f.Id; dlc = f.Dlc; flag = f.Flags; time = f.Time;
                        return canStatus.canOK;
                    }
                    long left = end - _clock.ElapsedMilliseconds;
                    if (left <= 0)
                        return canStatus.canERR_NOMSG;
                    Monitor.Wait(_handles, (int)Math.Min(left, int.MaxValue));
                }
            }
        }
    }
}
