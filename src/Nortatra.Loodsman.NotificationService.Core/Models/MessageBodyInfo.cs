/*
 * Holds a parsed queue message: recipient GUID strings, database name, subject and
 * caption-to-value task attributes. Both collections start empty rather than null.
 */
using System.Collections.Generic;

namespace Nortatra.Loodsman.NotificationService.Core.Models
{
    internal class MessageBodyInfo
    {
        public List<string> Recipients { get; set; }   = new List<string>();
        public string DataBase { get; set; }
        public string Subject { get; set; }
        public Dictionary<string, string> TaskAttributes { get; set; } = new Dictionary<string, string>();
    }
}
