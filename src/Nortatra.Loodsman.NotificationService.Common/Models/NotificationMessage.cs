/*
 * Serializable message pairing a LoodsmanUserInfo user record with a text string.
 */
using System;

namespace Nortatra.Loodsman.NotificationService.Common.Models
{
    [Serializable]
    public class NotificationMessage
    {
        public LoodsmanUserInfo User { get; set; }
        public string Text { get; set; }
    }
}
