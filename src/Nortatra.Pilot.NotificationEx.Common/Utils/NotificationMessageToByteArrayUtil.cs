/*
 * Turns a NotificationMessage into XML bytes and back with one shared serializer. The controller
 * calls ConvertToNotificationMessage on the request body and treats a null result as a malformed
 * request.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Nortatra.Pilot.NotificationEx.Common.Utils
{
    /// <summary>
    /// The XML bytes that the add-ons post to the bots' api/notify.
    /// </summary>
    public static class NotificationMessageToByteArrayUtil
    {
        /// <summary>
        /// A single instance is built for the type and reused by both conversions.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(NotificationMessage));

        public static byte[] ConvertToByteArray(NotificationMessage notificationMessage)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, notificationMessage);
                // ToArray copies only the written bytes, not the whole buffer.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Bytes that are not a notification give null.
        /// </summary>
        public static NotificationMessage ConvertToNotificationMessage(byte[] data)
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(new MemoryStream(data), settings))
                {
                    // Any failure, including null data, a DTD or a root element of another type,
                    // is caught below and turned into null.
                    return (NotificationMessage)Serializer.Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
