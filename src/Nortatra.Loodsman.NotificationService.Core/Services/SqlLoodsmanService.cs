/*
 * Looks up one user's details directly in the SQL Server database, opening a new
 * Windows-authenticated connection on each call. The query text comes from an embedded SQL
 * resource, with the caller's GUID string put in place of @guidId before execution. Apart from the
 * instance and database names, no state is kept between calls.
 */
using Nortatra.Loodsman.NotificationService.Common.Models;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace Nortatra.Loodsman.NotificationService.Core.Services
{
    public class SqlLoodsmanService : ILoodsmanService
    {
        private const string SQL_FILES_PATH = "Nortatra.Loodsman.NotificationService.Core.Sql";
        private string _sqlInstance;
        private string _dbName;

        public SqlLoodsmanService( string sqlInstance, string dbName)
        {       
            _sqlInstance = sqlInstance;
            _dbName = dbName;
        }

        public LoodsmanUserInfo GetUserInfo(string GuidId)
        {
            var userInfo = new LoodsmanUserInfo();
            Guid parsedGuid;
            // A string that is not a GUID returns an empty LoodsmanUserInfo, not null, and never
            // reaches the database.
            if (!Guid.TryParse(GuidId, out parsedGuid))
            {
                return userInfo;
            }
            // Substitution is textual and uses the caller's string as given, braces or hyphen
            // style included, rather than parsedGuid.
            var sqlText = GetSqlText("UserInfoQuery.sql").Replace("@guidId", GuidId);
            using (var connection = new SqlConnection(GetConnectionString(_sqlInstance, _dbName)))
            {
                connection.Open();
                var readCommand = new SqlCommand(sqlText, connection);
                readCommand.CommandType = CommandType.Text;
                // Zero disables the command timeout, so a slow query waits without limit.
                readCommand.CommandTimeout = 0;

                using (var reader = readCommand.ExecuteReader())
                {                   
                    // Each row overwrites the same object, so several rows leave the last row's
                    // values and no rows leave the empty object.
                    while (reader.Read())
                    {
                        userInfo.IntId = Convert.ToInt32(reader["IntId"]);
                        userInfo.GuidId = new Guid(Convert.ToString(reader["GuidId"]));
                        userInfo.Name = Convert.ToString(reader["Name"]);
                        userInfo.FullName = Convert.ToString(reader["FullName"]);
                        userInfo.Mail = Convert.ToString(reader["Mail"]);
                        userInfo.Phone = Convert.ToString(reader["Phone"]);
                    }
                }
            }
            return userInfo;
        }

        private static string GetConnectionString(string sqlInstance, string dbName)
        {
            // For example, instance SRV\SQL and database PLM give Data Source=SRV\SQL;Initial
            // Catalog=PLM;Integrated Security=True; and the process's Windows identity is used to
            // log in.
            return "Data Source=" + sqlInstance + ";Initial Catalog=" + dbName + ";Integrated Security=True;";
          
        }

        private string GetSqlText(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var filePath = $"{SQL_FILES_PATH}.{fileName}";
            // Resource names are namespace-qualified, e.g.
            // "Nortatra.Loodsman.NotificationService.Core.Sql.UserInfoQuery.sql"; a missing
            // resource gives a null stream.
            using (var stream = assembly.GetManifestResourceStream(filePath))
            {              
                // StreamReader throws ArgumentNullException when handed that null stream.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

    }
}
