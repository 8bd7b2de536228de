/*
 * Converts objects to and from XML strings with two serializer families: XmlSerializer for
 * XMLSerialize and XMLDeserializeObject, and DataContractSerializer for DataContractSerialize and
 * DataContractDeserializeObject. Each call builds a new serializer for T and shares no state.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ValteTra.Helper
{
    public static class XMLHelper
    {
        /// <summary>
        /// The object as XmlSerializer writes it, as a string without a byte order mark.
        /// </summary>
        public static string XMLSerialize<T>(T obj, bool indent = true, bool omitXmlDeclaration = false)
        {
            // UTF8Encoding(false) writes no byte order mark, and the same encoding decodes the
            // bytes afterwards.
            var settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = omitXmlDeclaration, Encoding = new UTF8Encoding(false) };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, obj);
                }
                // This runs after the inner using has disposed the writer, which flushes its
                // buffered output; reading the stream earlier could give truncated XML.
                return settings.Encoding.GetString(stream.ToArray());
            }
        }

        public static T XMLDeserializeObject<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string DataContractSerialize<T>(T obj, bool indent)
        {
            var sb = new StringBuilder();
            // A writer over a StringBuilder produces UTF-16 text, so any declaration it writes
            // names utf-16.
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = indent }))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, obj);
            }
            // This is read only after the writer is disposed, so all of its output is flushed.
            return sb.ToString();
        }

        public static T DataContractDeserializeObject<T>(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }
    }
}
