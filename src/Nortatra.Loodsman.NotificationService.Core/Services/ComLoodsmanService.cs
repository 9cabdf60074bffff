/*
 * Keeps an in-memory list of users read from a COM server and answers lookups by GUID from that
 * list. The constructor loads the list synchronously, so connection or read errors reach the
 * caller. It then starts a timer that reloads the list every hour on a thread-pool thread. Reloads
 * and lookups both take _lockObj, so a lookup never sees a half-rebuilt list. The first timer run
 * comes an hour after construction, so it cannot overlap the constructor's unlocked load.
 */
using DataProvider;
using LoodsmanServerApplication;
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Core.Extentions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Nortatra.Loodsman.NotificationService.Core.Services
{
    public class ComLoodsmanService : ILoodsmanService
    {
        private object _instance;
        private Type _instanceType;
        private string _serverName;
        private string _dbName;
        private bool _useServiceUser;
        private string _userName;
        private string _securePassword;
        /// <summary>
        /// The timer is held in a field to keep it reachable, because an unreferenced
        /// System.Threading.Timer can be collected and stop firing.
        /// </summary>
        private Timer _initUserTimer;
        public string CurrentBase { get; }
        private List<LoodsmanUserInfo> _users = new List<LoodsmanUserInfo>();
        private object _lockObj = new object();

        public ComLoodsmanService(string serverName, string dbName, bool useServiceUser, string userName, string securePassword)
        {
            _serverName = serverName;
            _dbName = dbName;
            _useServiceUser = useServiceUser;
            _userName = userName;
            _securePassword = securePassword;
            InitUsers(_useServiceUser, _userName, _securePassword);
            _initUserTimer = new Timer(InitUsers, null, 3600000, 3600000); // 3600000 – список пользователей будет обновляться каждые 60 минут
        }

        private void InitUsers(object state)
        {
            lock (_lockObj)
            {
                // A failed refresh is logged and the timer tries again an hour later; an exception
                // left on the timer's thread would end the service.
                try
                {
                    InitUsers(_useServiceUser, _userName, _securePassword);
                }
                catch (Exception ex)
                {
                    new Common.NotificationServiceLogger().Error(ex);
                }
            }
          
        }

        private void InitUsers(bool useServiceUser, string userName, string securePassword)
        {
            // Clearing first means a reload that throws leaves the list empty or partly filled
            // until the next successful hourly run.
            _users.Clear();

            // Creates the COM server on the machine named by _serverName; the true argument makes
            // an unknown class throw rather than return null. The previous refresh's server object
            // is released first.
            if (_instance != null) Marshal.ReleaseComObject(_instance);
            _instanceType = Type.GetTypeFromCLSID(new Guid("{392BA982-A82F-44AB-BA8A-69BE25199F73}"), _serverName, true);
            _instance = (IMainSystem)Activator.CreateInstance(_instanceType);

            object intPermissions = null;
            object errorMessage = null;

            // Service-user mode passes only the database name; otherwise the stored password is
            // decrypted and sent along with the user name.
            if (useServiceUser)
            {
                ((IMainSystem)_instance).ConnectToDB(_dbName, out intPermissions, out errorMessage);
            } else
            {
                ((IMainSystem)_instance).ConnectToDBEx(_dbName, userName, AesEx.DecryptAes(securePassword), out intPermissions, out errorMessage);
            }

            // A separate COM data set object receives the raw user list in DATA and exposes it as
            // rows, walked with First, Eof and Next.
            var dataset = (DataProvider.DataSet)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("45358808-2037-48A1-B646-692EA4251E6D")));
            dataset.DATA = ((IMainSystem)_instance).GetUserList(out intPermissions, out errorMessage);

            dataset.First();
            while (!dataset.Eof)
            {
                var info = new LoodsmanUserInfo();
                info.IntId = dataset.GetInt32("_ID");
                // The _GUID column must hold text in a Guid format; a single malformed row throws
                // and ends the load.
                info.GuidId = new Guid(dataset.GetString("_GUID"));
                info.Name = dataset.GetString("_NAME");
                info.FullName = dataset.GetString("_FULLNAME");
                info.Mail = dataset.GetString("_MAIL");
                info.Phone = dataset.GetString("_PHONE");

                _users.Add(info);

                dataset.Next();
            }
            Marshal.ReleaseComObject(dataset);
        }

        public LoodsmanUserInfo GetUserInfo(string guidId)
        {
            lock (_lockObj)
            {
                // Returns null when no user matches. The argument is parsed inside the predicate,
                // once per user compared, so a malformed or null string throws only when the list
                // has at least one entry.
                return _users.FirstOrDefault(x => x.GuidId == new Guid(guidId));
            }
        }

    }
}
