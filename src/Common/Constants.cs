/*
 * Static lookup tables and combo-box sources for backup settings. A three-digit application code
 * from GetApplications or GetHotelDatabaseAliases resolves, through the alias table, to a
 * one-letter key. GetRegistryKey and GetDownloadPrefixFilename both accept that key. The
 * backup-type combo values 0 to 4 are the keys of GetBackupDaysInterval.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using CloudDataRecoveryService.Helpers;

namespace CloudDataRecoveryService.Common
{
    public static class Constants
    {
        /// <summary>
        /// Each call builds a new dictionary, so a caller may change the result without affecting
        /// later calls; the same holds for the other expression-bodied tables here.
        /// </summary>
        public static Dictionary<string, string> GetRegistryKey() => new Dictionary<string, string>
        {
            { "G", @"SOFTWARE\Garverio\Geri Automation\" },
            { "S", @"SOFTWARE\Garverio\Beach Automation\" },
            { "R", @"SOFTWARE\Garverio\Retail Shop Automation\" },
            { "P", @"SOFTWARE\Garverio\Hotel Automation Plus\" },
            { "H", @"SOFTWARE\Garverio\Hotel Automation\" },
            { "B", @"SOFTWARE\Garverio\Beauty Automation\" }
        };

        /// <summary>
        /// Maps a backup-type combo Value to a day count: Value 3 gives 14 days, and Value 0, the
        /// suspended choice, gives 0 days.
        /// </summary>
        public static Dictionary<int, int> GetBackupDaysInterval() => new Dictionary<int, int>
        {
            {0, 0},
            {1, 1},
            {2, 7},
            {3, 14},
            {4, 28},
        };

        public static Dictionary<string, string> GetApplications() => new Dictionary<string, string>()
        {
            { "973", "Gerì" },
            { "975", "Beach" },
            { "982", "Retail" },
            { "974", "Plus" },
            { "972", "Hotel" },
            { "977", "Deluxe" },
            { "976", "Beauty" },
            { "987", "Retail" },
            { "986", "Retail" }
        };

        public static Dictionary<string, string> GetDownloadPrefixFilename() => new Dictionary<string, string>()
        {
            { "G", "Hospitality" },
            { "S", "Hospitality" },
            { "P", "Hospitality" },
            { "H", "Hospitality" },
            { "B", "Hospitality" },
            { "R", "RetailShopAutomation" }

        };

        /// <summary>
        /// Every value here is a key of both GetRegistryKey and GetDownloadPrefixFilename; two
        /// codes alias to P and three to R, so the reverse mapping is not unique.
        /// </summary>
        public static Dictionary<string, string> GetHotelDatabaseAliases() => new Dictionary<string, string>()
        {
            { "973", "G" },
            { "975", "S" },
            { "982", "R" },
            { "974", "P" },
            { "977", "P" },
            { "972", "H" },
            { "976", "B" },
            { "987", "R" },
            { "986", "R"}
        };

        public static List<ComboBoxItem> GetCbxBackupTimeDatasource()
        {
            List<ComboBoxItem> list = new List<ComboBoxItem>();

            // Produces 24 items, one per hour: i = 7 gives Text "07:00" and Value 7.
            for (int i = 0; i < 24; i++)
            {
                list.Add(new ComboBoxItem()
                {
                    Text = i.ToString().PadLeft(2, '0') + ":00",
                    Value = i,
                });
            }

            return list;
        }

        public static string GetFirebirdConnectionString()
        {
            // Read from the application settings on each call, not cached.
            return Convert.ToString(ConfigurationManager.AppSettings["FirebirdConnectionString"]);
        }

        #region ComboBox Datasource

        /// <summary>
        /// Unlike the methods above, this list and the day-of-week list are static fields, so every
        /// caller shares one list instance and any change to it is seen by all.
        /// </summary>
        public static List<ComboBoxItem> GetCbxBackupTypeDatasource = new List<ComboBoxItem>()
        {
           new ComboBoxItem {Text = "Sospeso", Value = 0},
           new ComboBoxItem {Text="Giorno", Value=1},
           new ComboBoxItem {Text="1 Settimana", Value=2},
           new ComboBoxItem{Text = "2 Settimana", Value = 3},
           new ComboBoxItem{Text = "Mese", Value = 4}
        };

        /// <summary>
        /// Values follow System.DayOfWeek numbering, with Sunday as 0.
        /// </summary>
        public static List<ComboBoxItem> GetCbxBackupDayOfWeekDatasource = new List<ComboBoxItem>()
        {
           new ComboBoxItem {Text = "Domenica", Value = 0},
           new ComboBoxItem {Text="Lunedì", Value=1},
           new ComboBoxItem {Text="Martedì", Value=2},
           new ComboBoxItem{Text = "Mercoledì", Value = 3},
           new ComboBoxItem{Text = "Giovedì", Value = 4},
           new ComboBoxItem{Text = "Venerdì", Value = 5},
           new ComboBoxItem{Text = "Sabato", Value = 6}
        };

        #endregion ComboBox Datasource
    }
}
