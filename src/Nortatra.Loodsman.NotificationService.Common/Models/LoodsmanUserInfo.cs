/*
 * Serializable record of a user's identifiers and contact details, carrying an integer id and a
 * Guid id side by side.
 */
using System;

namespace Nortatra.Loodsman.NotificationService.Common.Models
{
    [Serializable]
    public class LoodsmanUserInfo
    {
        public int IntId { get; set; }
        public Guid GuidId { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Mail { get; set; }
        public string Phone { get; set; }
    }
}
