using CloudDataRecoveryService.Common;
using Garverio.Core.Helpers;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace CloudDataRecovery.Shared
{
    /// <summary>
    /// Tells whether a product's database is on this machine. A prefix is a product letter ("G")
    /// or an application code, the first three characters of a licence ("973").
    /// </summary>
    public static class GarverioDbChecker
    {
        private static string ToLetter(string prefix)
        {
            return Constants.GetHotelDatabaseAliases().TryGetValue(prefix, out var letter) ? letter : prefix;
        }

        /// <summary>
        /// True when the product's InstallPath holds its configuration database where Restore puts
        /// it: AZIENDE\&lt;letter&gt;_CFG.FDB, or DB\SHOPAUTO.FDB for retail.
        /// </summary>
        public static bool IsDbLocalhostForPrefix(string prefix)
        {
            var letter = ToLetter(prefix);
            if (!Constants.GetRegistryKey().TryGetValue(letter, out var registryKey))
            {
                return false;
            }
            var installPath = RegisterHelper.ReadKey32bit(RegistryHive.LocalMachine, registryKey, "InstallPath");
            if (string.IsNullOrEmpty(installPath))
            {
                return false;
            }
            var database = letter == "R" ? Path.Combine(installPath, "DB", "SHOPAUTO.FDB") : Path.Combine(installPath, "AZIENDE", letter + "_CFG.FDB");
            return File.Exists(database);
        }

        public static string GetSoftwareNameForPrefix(string prefix)
        {
            var applications = Constants.GetApplications();
            var code = applications.ContainsKey(prefix) ? prefix : Constants.GetHotelDatabaseAliases().FirstOrDefault(x => x.Value == prefix).Key;
            return code != null && applications.TryGetValue(code, out var name) ? name : prefix;
        }
    }
}
