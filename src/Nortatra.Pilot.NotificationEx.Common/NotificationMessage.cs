using System;

namespace Nortatra.Pilot.NotificationEx.Common
{
    /// <summary>
    /// Sent by the add-ons to the bots as XML, so the property names are the element names.
    /// </summary>
    [Serializable]
    public class NotificationMessage
    {
        public PilotObjectInfo PilotObject { get; set; }
        public UserInfo User { get; set; }
        public string Text { get; set; }
    }

    [Serializable]
    public class UserInfo
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Comment { get; set; }
    }

    [Serializable]
    public class PilotObjectInfo
    {
        public string ObjectTitle { get; set; }
        public string TypeTitle { get; set; }
    }
}
