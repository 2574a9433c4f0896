/*
 * Runs one long-running background loop per CAN handle that reads frames and hands each one to
 * every registered listener whose ID filter accepts it. Start launches the loop, and Stop sets the
 * reset event and waits for the loop to finish. Listeners can be added or removed at any time
 * through a lock that is shared with the dispatch step. KvaserMessage is the plain frame record
 * passed to listeners.
 */
using Kvaser.CanLib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace wExtDriverPortable.Garberio.Internal
{
    internal class KvaserChannelReader
    {
        private readonly int _handle;
        private Task _readerTask;
        /// <summary>
        /// Stop sets this to end the loop; the loop also waits on it after a read error, so a stop
        /// is not delayed by that pause.
        /// </summary>
        private readonly ManualResetEventSlim _abortReader = new ManualResetEventSlim();


        /// <summary>
        /// Keyed by the Guid returned at registration, so the same filter and action can be
        /// registered twice and removed separately.
        /// </summary>
        private readonly Dictionary<Guid, (Func<int, bool> Filter, Action<KvaserMessage> Action)> _messageListeners = new Dictionary<Guid, (Func<int, bool>, Action<KvaserMessage>)>();

        public KvaserChannelReader(int handle)
        {
            _handle = handle;
        }



        /// <summary>
        /// Stopping first means a restart never leaves two loops reading the same handle.
        /// </summary>
        public void Start()
        {
            Stop();
            _readerTask = new Task(ReadLoop, TaskCreationOptions.LongRunning);
            _readerTask.Start();
        }

        /// <summary>
        /// Waiting can take up to the 1000 ms read timeout before the loop sees the event; the
        /// event is then reset so that Start can run the loop again.
        /// </summary>
        public void Stop()
        {
            _abortReader.Set();
            _readerTask?.Wait();
            _readerTask = null;
            _abortReader.Reset();
        }



        public Guid RegisterListener(Func<int, bool> Filter, Action<KvaserMessage> Action)
        {
            var reg = Guid.NewGuid();
            lock(_messageListeners)
            {
                _messageListeners[reg] = (Filter, Action);
            }
            return reg;
        }

        public void UnregisterListener(Guid registrationId)
        {
            lock (_messageListeners)
            {
                _messageListeners.Remove(registrationId);
            }
        }

        private void ReadLoop()
        {
            do
            {
                // Each frame gets a fresh 8-byte buffer because the message keeps a reference to
                // the array rather than a copy.
                var dat = new byte[8];
                // Blocks for up to 1000 ms; canERR_NOMSG only means the wait expired, and the loop
                // goes round again to check the abort event.
                var read = Canlib.canReadWait(_handle, out int id, dat, out int dlc, out int flags, out long timestamp, 1000);
                if (read != Canlib.canStatus.canERR_NOMSG)
                {
                    if (read == Canlib.canStatus.canOK)
                    {
                        var msg = new KvaserMessage()
                        {
                             ID = id,
                             Data = dat,
                             DataLengthCode = (byte)dlc,
                             FlagExtended29BitId = (flags & Canlib.canMSG_EXT) > 0,
                             FlagRemoteTransmissionRequest = (flags & Canlib.canMSG_RTR) > 0
                        };

                        // Listeners run on the read loop, so they get the frames in the order they
                        // were read. The lock keeps register and unregister from changing the
                        // dictionary during enumeration.
                        lock (_messageListeners)
                        {
                            foreach (var action in _messageListeners.Values)
                            {
                                if (action.Filter(msg.ID))
                                    action.Action(msg);
                            }
                        }
                    }
                    else
                    {
                        // Any other status pauses for 100 ms, or less if Stop is called, before
                        // the next read.
                        _abortReader.Wait(100);
                    }
                }
            } while (!_abortReader.IsSet);
        }
    }

    internal class KvaserMessage
    {
        public int ID { get; set; }
        public byte[] Data { get; set; }
        public byte DataLengthCode { get; set; }
        public bool FlagExtended29BitId { get; set; }
        public bool FlagRemoteTransmissionRequest { get; set; }
    }
}
