/*
 * Reads the property id of a serialized property block: the second unsigned 16-bit value, after
 * the firmware id.
 */
using System.IO;

namespace AlleRen.Model
{
    public static class ConverterProperties
    {
        public static ushort ReadPropertyId(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                ms.ReadUShort();//ignore firmwareid
                return ms.ReadUShort();
            }
        }

    }
}
