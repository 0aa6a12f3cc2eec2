/*
 * Deserializes an XML string into T by loading it into an XmlDocument and reading it back through
 * a new XmlSerializer for T.
 */
using System.Xml;
using System.Xml.Serialization;

namespace App.Extensions
{
    public static class XmlExtensions
    {
        public static T FromXml<T>(this string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            using (var reader = new XmlNodeReader(document))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
