// Stand-in for the maker's wDevicePortable XML helpers: XmlSerializer in UTF-8, "compressed" meaning GZip around the XML.
using System.IO.Compression;
using System.Xml.Serialization;

namespace wDevicePortable.PlattformImplementations.OSImpl
{
    public static class XMLSerialization
    {
        public static byte[] XMLSerialize(bool compress, object obj)
        {
            using (var ms = new MemoryStream())
            {
                if (compress)
                {
                    using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                    {
                        new XmlSerializer(obj.GetType()).Serialize(gz, obj);
                    }
                }
                else
                {
                    new XmlSerializer(obj.GetType()).Serialize(ms, obj);
                }
                return ms.ToArray();
            }
        }

        public static T XMLDeSerialize<T>(bool compressed, byte[] data) => (T)Deserialize(typeof(T), compressed, data);

        internal static object Deserialize(Type type, bool compressed, byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                if (!compressed)
                {
                    return new XmlSerializer(type).Deserialize(ms);
                }
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                {
                    return new XmlSerializer(type).Deserialize(gz);
                }
            }
        }
    }

    public static class XMLCloneExtensions
    {
        /// <summary>
        /// Deep copy through an XML round trip of the object's own (runtime) type.
        /// </summary>
        public static T XMLCloneObject<T>(this T obj) =>
            (T)XMLSerialization.Deserialize(obj.GetType(), false, XMLSerialization.XMLSerialize(false, obj));
    }
}
