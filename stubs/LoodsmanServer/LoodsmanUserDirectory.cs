// Stand-in for the user directory of the data system's application server, for tries and tests on
// this machine (no COM server or SQL Server here): answers GetUserInfo from the users it is given,
// in memory or from an XML file of LoodsmanUserInfo (<ArrayOfLoodsmanUserInfo>).
using System;
using System.Collections.Generic;
using System.Linq;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Common.Utils;
using Nortatra.Loodsman.NotificationService.Core.Services;

namespace LoodsmanServer
{
    public class LoodsmanUserDirectory : ILoodsmanService
    {
        private readonly List<LoodsmanUserInfo> _users;

        public LoodsmanUserDirectory(IEnumerable<LoodsmanUserInfo> users)
        {
            _users = users.ToList();
        }

        public LoodsmanUserDirectory(string usersXmlFile)
            : this(SerializeUtil.DeSerializeFromFile<List<LoodsmanUserInfo>>(usersXmlFile) ?? new List<LoodsmanUserInfo>())
        {
        }

        /// <summary>
        /// The user with this GUID, or null when the GUID is unknown or not a GUID.
        /// </summary>
        public LoodsmanUserInfo GetUserInfo(string GuidId)
        {
            Guid guid;
            return Guid.TryParse(GuidId, out guid) ? _users.FirstOrDefault(x => x.GuidId == guid) : null;
        }
    }
}
