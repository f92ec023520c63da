/*
 * Converts objects to and from XML bytes with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    class XmlUtils
    {
        /// <summary>
        /// A new serializer is built for the given type on every call. The type must match the
        /// runtime type of data.
        /// </summary>
        public static byte[] Serialize(System.Type type, object data)
        {
            XmlSerializer xmlSer = new XmlSerializer(type);
            using (MemoryStream ms = new MemoryStream())
            {
                xmlSer.Serialize(ms, data);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns an untyped object, so callers cast it to the requested type.
        /// </summary>
        public static object Deserialize(System.Type type, byte[] xml)
        {
            XmlSerializer xmlSer = new XmlSerializer(type);
            using (MemoryStream ms = new MemoryStream(xml))
            {
                return xmlSer.Deserialize(ms);
            }
        }
    }
}
