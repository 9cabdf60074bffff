/*
 * Declares one query that returns a sequence of database descriptions.
 */
using System.Collections.Generic;
using Nortatra.Loodsman.NotificationService.Core.Models;

namespace Nortatra.Loodsman.NotificationService.Core.Providers
{
    public interface ILoodsmanDbInfoProvider
    {
        IEnumerable<LoodsmanDbInfo> GetDataBases();
    }
}
