/*
 * XmlSerializer helpers that move objects to and from streams, strings and files. Stream and file
 * readers first parse into a resolver-free XmlDocument, then deserialize its OuterXml through a
 * resolver-free XmlTextReader. All methods rethrow failures except DeSerializeFromFile, which
 * swallows them and returns default.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Nortatra.Loodsman.NotificationService.Common.Utils {
    public class SerializeUtil {
        public static T DeSerializeFromStream<T>(Stream stream) {
            T result = default(T);

            try {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.Load(stream);
                // Deserializing from OuterXml rather than the stream means the whole input has
                // already parsed as XML before any typing happens.
                using (StringReader reader = new StringReader(doc.OuterXml)) {
                    XmlSerializer ser = new XmlSerializer(typeof (T));
                    using (XmlReader xmlReader = new XmlTextReader(reader) { XmlResolver = null }) {
                        result = (T) ser.Deserialize(xmlReader);
                        xmlReader.Close();
                    }

                    reader.Close();
                }
            }
            catch (Exception) {
                throw;
            }

            return result;
        }

        public static Stream SerializeToStream<T>(T serializableObject) {
            // Null gives a null stream, as the runtime type is needed below.
            if (serializableObject == null)
                return null;
            try {
                // Runtime type rather than T drives the serializer, so derived instances keep
                // their own members.
                XmlSerializer xmlSerializer =
                    new XmlSerializer(serializableObject.GetType());

                MemoryStream stream = new MemoryStream();

                xmlSerializer.Serialize(stream, serializableObject);

                // Rewound for the caller, who owns and must dispose the stream.
                stream.Position = 0;

                return stream;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Serializes object to a string contet.
        /// </summary>
        public static string SerializeToString<T>(T value) {
            XmlSerializer serializer = new XmlSerializer(typeof (T));

            using (StringWriter sw = new StringWriter()) {
                try {
                    // StringWriter is UTF-16, so the XML declaration in the result says utf-16.
                    serializer.Serialize(sw, value);

                    return sw.ToString();
                }
                catch {
                    throw;
                }
            }
        }

        /// <summary>
        /// Deserializes object from the string.
        /// </summary>
        public static T DeserializeFromString<T>(string value) {
            // Null returns default; an empty string still reaches Deserialize and throws.
            if (value == null)
                return default(T);

            XmlSerializer serializer = new XmlSerializer(typeof (T));

            using (TextReader textReader = new StringReader(value)) {
                try {
                    return (T) serializer.Deserialize(textReader);
                }
                catch {
                    throw;
                }
            }
        }

        public static void SerializeToFile<T>(T serializableObject, string fileName) {
            // Null writes nothing and leaves any existing file untouched.
            if (serializableObject == null) return;
            try {
                XmlDocument doc = new XmlDocument();
                XmlSerializer xmlSerializer =
                    new XmlSerializer(serializableObject.GetType());
                using (MemoryStream stream = new MemoryStream()) {
                    xmlSerializer.Serialize(stream, serializableObject);
                    stream.Position = 0;
                    doc.Load(stream);
                    // Save overwrites an existing file at fileName.
                    doc.Save(fileName);
                    stream.Close();
                }
            }
            catch (Exception) {
                throw;
            }
        }

        public static T DeSerializeFromFile<T>(string fileName) {
            // Null or empty paths return default without touching disk.
            if (string.IsNullOrEmpty(fileName)) return default(T);

            T result = default(T);

            try {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.Load(fileName);
                using (StringReader reader = new StringReader(doc.OuterXml)) {
                    XmlSerializer ser = new XmlSerializer(typeof (T));
                    using (XmlReader xmlReader = new XmlTextReader(reader) { XmlResolver = null }) {
                        result = (T) ser.Deserialize(xmlReader);
                        xmlReader.Close();
                    }
                    reader.Close();
                }
            }
            catch {
               
            }

            // The empty catch makes a missing file, bad XML or wrong type all return default(T),
            // like a null path.
            return result;
        }
    }
}
