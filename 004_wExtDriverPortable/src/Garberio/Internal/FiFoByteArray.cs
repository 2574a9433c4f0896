/*
 * Byte queue shared between threads: Push appends arrays at the tail, Pop and PopInto remove bytes
 * from the head, and every member locks the same list so that pushes and pops never interleave.
 */
using System;
using System.Collections.Generic;

namespace wExtDriverPortable.Garberio.Internal
{
    internal class FiFoByteArray
    {
        private readonly List<byte> _data = new List<byte>();

        public int Count 
        {
            get {
                lock (_data) return _data.Count;
            }
        }



        public void Push(byte[] data)
        {
            lock(_data)
            {
                _data.AddRange(data);
            }
        }

        /// <summary>
        /// All-or-nothing: if fewer than count bytes are queued, nothing is removed and null is
        /// returned; otherwise the oldest count bytes are copied out and then dropped.
        /// </summary>
        public byte[] Pop(int count)
        {
            lock(_data)
            {
                if (_data.Count < count) return null;
                var res = new byte[count];
                _data.CopyTo(0, res, 0, count);
                _data.RemoveRange(0, count);
                
                return res;
            }
        }

        /// <summary>
        /// Follows the same rule as Pop but returns 0 instead of null and writes into the caller's
        /// buffer, which must hold at least count bytes.
        /// </summary>
        public int PopInto(int count, ref byte[] buffer)
        {
            lock(_data)
            {
                if (_data.Count < count) return 0;
                _data.CopyTo(0, buffer, 0, count);
                _data.RemoveRange(0, count);
                
                return count;
            }
        }

        public void Clear()
        {
               lock(_data)
               {
                   _data.Clear();
               }
        }
    }
}
