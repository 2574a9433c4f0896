/*
 * Encodes and decodes fixed-size record fields on a Stream. Each writer fills a small stack buffer
 * and writes it in one call. Each reader takes exactly the bytes it needs through ReadByteArray or
 * ReadBYTE and decodes them. A writer and the matching reader must therefore handle the same
 * fields in the same order and with the same types. DateTime fields pass through
 * DateTimeExtensions, so they come back as UTC to whole seconds.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace AlleRen
{
    /// <summary>
    /// Binary field helpers for the device/web-service records. All numbers are little-endian
    /// (the same fields are read elsewhere with BitConverter); a DateTime is 4 bytes of UTC Unix seconds.
    /// Reading past the end throws <see cref="EndOfStreamException"/>.
    /// </summary>
    public static class StreamExtensions
    {
        public static void Write(this Stream s, byte v) => s.WriteByte(v);

        public static void Write(this Stream s, bool v) => s.WriteByte(v ? (byte)1 : (byte)0);

        public static void Write(this Stream s, short v)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteInt16LittleEndian(b, v);
            // The whole buffer is written at once; for example, 0x1234 goes out as the bytes 34
            // 12.
            s.Write(b);
        }

        public static void Write(this Stream s, ushort v)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(b, v);
            s.Write(b);
        }

        public static void Write(this Stream s, int v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(b, v);
            s.Write(b);
        }

        public static void Write(this Stream s, uint v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(b, v);
            s.Write(b);
        }

        public static void Write(this Stream s, float v)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(b, v);
            s.Write(b);
        }

        /// <summary>
        /// GetUInt turns a Local time into UTC first and drops milliseconds, so ReadDateTime gives
        /// back a UTC time rounded down to the second.
        /// </summary>
        public static void Write(this Stream s, DateTime v) => s.Write(v.GetUInt());

        public static byte ReadBYTE(this Stream s)
        {
            int b = s.ReadByte();
            // ReadByte returns -1 at the end of the stream, and a plain cast would turn that into
            // 0xFF, so a short record throws instead.
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)b;
        }

        /// <summary>
        /// Any nonzero byte counts as true, not only the 1 that Write(bool) produces.
        /// </summary>
        public static bool ReadBool(this Stream s) => s.ReadBYTE() != 0;

        public static short ReadShort(this Stream s) => BinaryPrimitives.ReadInt16LittleEndian(s.ReadByteArray(2));

        public static ushort ReadUShort(this Stream s) => BinaryPrimitives.ReadUInt16LittleEndian(s.ReadByteArray(2));

        public static uint ReadUInt(this Stream s) => BinaryPrimitives.ReadUInt32LittleEndian(s.ReadByteArray(4));

        public static float ReadFloat(this Stream s) => BinaryPrimitives.ReadSingleLittleEndian(s.ReadByteArray(4));

        public static DateTime ReadDateTime(this Stream s) => s.ReadUInt().FromUInt();

        public static byte[] ReadByteArray(this Stream s, long count)
        {
            var data = new byte[count];
            // ReadExactly keeps reading until the array is full and throws EndOfStreamException if
            // the stream ends first, so no value is decoded from a partly filled buffer; a count
            // of 0 gives an empty array.
            s.ReadExactly(data);
            return data;
        }
    }
}
