/*
 * Reads and writes a settings object as an XML file with XmlSerializer. The reader refuses any DTD
 * and resolves no external resources.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Nortatra.Pilot.NotificationEx.Common.Services
{
    /// <summary>
    /// XML files of the add-ons' settings; errors reach the caller.
    /// </summary>
    public static class SerializeService
    {
        public static T DeSerializeFromFile<T>(string fileName)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(fileName, settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void SerializeToFile<T>(T value, string fileName)
        {
            // File.Create overwrites an existing file with the same name.
            using (var stream = File.Create(fileName))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }
}
