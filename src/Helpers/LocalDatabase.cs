using CloudDataRecoveryService.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CloudDataRecoveryService.Helpers
{
    /// <summary>
    /// Values match Constants.GetCbxBackupTypeDatasource and the keys of GetBackupDaysInterval.
    /// </summary>
    public enum BackupTypeEnum
    {
        Suspended = 0,
        Day = 1,
        OneWeek = 2,
        TwoWeeks = 3,
        Month = 4
    }

    public class ApplicationItem
    {
        public string Name { get; set; }
        public string LicenseNumber { get; set; }
        public string VatNumber { get; set; }
        /// <summary>Product letter: "G", "S", "R", "P", "H" or "B".</summary>
        public string Prefix { get; set; }
        public BackupTypeEnum? BackupType { get; set; }
        /// <summary>Hour of the backup, 0-23.</summary>
        public int BackupHour { get; set; }
        /// <summary>Day of the week of the weekly types, Sunday being 0.</summary>
        public int BackupDayOfWeek { get; set; }
        public DateTime? NextBackupDateTimeUtc { get; set; }
        /// <summary>Set while the next date is the one retry after a first failure.</summary>
        public bool RetryAfterFailure { get; set; }

        /// <summary>
        /// The first time after fromLocal at the chosen hour (on the chosen weekday for the weekly
        /// types), stepping by the type's interval in days; a suspended backup gets no date.
        /// </summary>
        public void SchedulateNextBackupDateTimeUtc(DateTime fromLocal)
        {
            int interval = Constants.GetBackupDaysInterval()[(int)BackupType.Value];
            if (interval == 0)
            {
                NextBackupDateTimeUtc = null;
                return;
            }

            var next = fromLocal.Date.AddHours(BackupHour);
            if (BackupType.Value != BackupTypeEnum.Day)
            {
                next = next.AddDays((BackupDayOfWeek - (int)next.DayOfWeek + 7) % 7);
            }
            while (next <= fromLocal)
            {
                next = next.AddDays(interval);
            }
            NextBackupDateTimeUtc = DateTime.SpecifyKind(next, DateTimeKind.Local).ToUniversalTime();
        }
    }

    public class LocalDatabaseModel
    {
        public string ApiKey { get; set; }
        public List<ApplicationItem> Applications { get; set; } = new List<ApplicationItem>();
        public FirebirdConfiguration FirebirdConfiguration { get; set; }
        public string WorkingSpaceDirectory { get; set; }
    }

    /// <summary>
    /// The service's settings and schedules, kept as a JSON file beside the executable.
    /// </summary>
    public static class LocalDatabase
    {
        public static string LocalDatabaseFilename => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalDatabase.json");

        public static LocalDatabaseModel Get()
        {
            if (!File.Exists(LocalDatabaseFilename))
            {
                return new LocalDatabaseModel();
            }
            return JsonConvert.DeserializeObject<LocalDatabaseModel>(File.ReadAllText(LocalDatabaseFilename));
        }

        public static void Set(LocalDatabaseModel model)
        {
            File.WriteAllText(LocalDatabaseFilename, JsonConvert.SerializeObject(model, Formatting.Indented));
        }

        public static void Delete(string licenseNumber)
        {
            var model = Get();
            model.Applications.RemoveAll(x => x.LicenseNumber == licenseNumber);
            Set(model);
        }

        /// <summary>
        /// Saves and returns the next UTC date: from now through the item's rule, or one hour from
        /// now for the single retry after a first failure. A failure of that retry goes back to
        /// the rule.
        /// </summary>
        public static DateTime SchedulateNextBackupDate(string licenseNumber, bool firstFailure = false)
        {
            var model = Get();
            var item = model.Applications.First(x => x.LicenseNumber == licenseNumber);
            if (firstFailure && !item.RetryAfterFailure)
            {
                item.NextBackupDateTimeUtc = DateTime.UtcNow.AddHours(1);
                item.RetryAfterFailure = true;
            }
            else
            {
                item.SchedulateNextBackupDateTimeUtc(DateTime.Now);
                item.RetryAfterFailure = false;
            }
            Set(model);
            return item.NextBackupDateTimeUtc.Value;
        }
    }
}
