/*
 * Holds a database name paired with the server instance that hosts it.
 */
namespace Nortatra.Loodsman.NotificationService.Core.Models
{
    public class LoodsmanDbInfo
    {
        public string DataBase { get; set; }
        public string Instance { get; set; }
    }
}
