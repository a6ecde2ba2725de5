/*
 * Turns an object into XML text and back with XmlSerializer. The store uses the round trip to copy
 * objects, and game requests carry one serialized message inside another. Both directions use
 * typeof(T), so the type argument picks the serializer, not the object's runtime type.
 */
using System.IO;
using System.Xml.Serialization;

namespace Casino.Domain.Helpers
{
    public static class XmlHelper
    {
        public static string SerializeObject<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
