/*
 * Looks up a user by an identifier string; the dispatcher treats a null result as not found.
 */
using Nortatra.Loodsman.NotificationService.Common.Models;

namespace Nortatra.Loodsman.NotificationService.Core.Services
{
    public interface ILoodsmanService
    {
        LoodsmanUserInfo GetUserInfo(string GuidId);        
    }
}
