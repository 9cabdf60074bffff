/*
 * Turns a NotificationMessage into XML bytes with XmlSerializer and parses such bytes back.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Nortatra.Loodsman.NotificationService.Common.Models;

namespace Nortatra.Loodsman.NotificationService.Common.Utils
{
    public class NotificationMessageToByteArrayUtil
    {
        public static byte[] ConvertToByteArray(NotificationMessage notificationMessage)
        {
            // Null input yields null, not an empty array.
            if (notificationMessage == null)
                return null;

            var serializer = new XmlSerializer(typeof(NotificationMessage));
            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, notificationMessage);
                // ToArray copies the bytes before the using block disposes the stream.
                return ms.ToArray();
            }
        }
        public static NotificationMessage ConvertToNotificationMessage(byte[] data)
        {
            try
            {
                var ms = new MemoryStream();
                var serializer = new XmlSerializer(typeof(NotificationMessage));
                // A null array throws here and, like malformed XML, is turned into null by the
                // catch below.
                ms.Write(data, 0, data.Length);
                ms.Seek(0, SeekOrigin.Begin);
                // A document containing a DOCTYPE is rejected rather than processed, also ending
                // in null.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(ms, settings))
                {
                    return (NotificationMessage)serializer.Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
