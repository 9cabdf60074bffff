/*
 * Holds the stored service configuration: the queue, the database, and whether to connect as the
 * service user or with UserName and SecurePassword.
 */
namespace Nortatra.Loodsman.NotificationService.Core.Models
{
    [System.Serializable]
    public class ServiceSettings
    {
        public string QueueName { get; set; }

        public string DbName { get; set; }

        public bool UseServiceUser { get; set; }

        public string UserName { get; set; }

        public string SecurePassword { get; set; }
    }
}
