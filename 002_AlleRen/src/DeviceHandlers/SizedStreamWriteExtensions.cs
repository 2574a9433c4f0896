using System.IO;

namespace AlleRen.DeviceHandlers
{
    /// <summary>
    /// Writes the lowest <c>byteCount</c> bytes of a value, little-endian like the other stream helpers.
    /// </summary>
    public static class SizedStreamWriteExtensions
    {
        public static void Write(this Stream stream, ushort value, int byteCount) => WriteSized(stream, value, byteCount);

        public static void Write(this Stream stream, short value, int byteCount) => WriteSized(stream, value, byteCount);

        private static void WriteSized(Stream stream, long value, int byteCount)
        {
            for (int i = 0; i < byteCount; i++)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }
    }
}
