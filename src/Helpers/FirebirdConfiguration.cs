using CloudDataRecoveryService.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;

namespace CloudDataRecoveryService.Helpers
{
    public class FirebirdUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class FirebirdConfiguration
    {
        /// <summary>Folder of nbackup.exe, ending with a separator.</summary>
        public string BinDirectory { get; set; }
        public string FBMajorVersion { get; set; }
        public string FBMinorVersion { get; set; }
        public FirebirdUser AdminUser { get; set; }
        /// <summary>One user per product prefix.</summary>
        public Dictionary<string, FirebirdUser> Users { get; set; } = new Dictionary<string, FirebirdUser>();

        public FirebirdUser GetUser(string prefix, bool admin)
        {
            return admin ? AdminUser : Users[prefix];
        }

        /// <summary>
        /// The FirebirdConnectionString setting with the alias as database and the user of the
        /// prefix, or the admin user.
        /// </summary>
        public string GetConnectionString(string alias, string prefix, bool admin = false)
        {
            var user = GetUser(prefix, admin);
            return new FbConnectionStringBuilder(Constants.GetFirebirdConnectionString())
            {
                Database = alias,
                UserID = user.Username,
                Password = user.Password
            }.ToString();
        }

        public string GetAdminConnectionString(string alias)
        {
            return GetConnectionString(alias, null, true);
        }
    }
}
