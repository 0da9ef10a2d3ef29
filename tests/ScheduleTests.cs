/*
 * Checks how the next backup time is derived from a backup type, hour and weekday on an
 * ApplicationItem, and through LocalDatabase when a run fails or a licence is removed. The later
 * tests write the shared local database with TestEnvironment.Save and read it back, so they see
 * what was persisted and not only what was returned.
 */
using CloudDataRecoveryService.Helpers;
using System;
using System.Linq;
using Xunit;
using static CloudDataRecoveryService.Tests.TestEnvironment;

namespace CloudDataRecoveryService.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Feeds a local start time to the item and converts its UTC result back to local time, so
        /// the expected values read as wall-clock times.
        /// </summary>
        private static DateTime? Next(BackupTypeEnum type, int hour, DayOfWeek day, DateTime fromLocal)
        {
            var item = new ApplicationItem { BackupType = type, BackupHour = hour, BackupDayOfWeek = (int)day };
            item.SchedulateNextBackupDateTimeUtc(fromLocal);
            return item.NextBackupDateTimeUtc?.ToLocalTime();
        }

        [Fact]
        public void NextBackupFollowsTheTypeHourAndWeekday()
        {
            // A Wednesday at 10:00 local time.
            var wednesday10 = new DateTime(2026, 12, 9, 10, 0, 0, DateTimeKind.Local);

            Assert.Null(Next(BackupTypeEnum.Suspended, 3, DayOfWeek.Monday, wednesday10));
            // A daily backup whose hour is still ahead runs the same day; one whose hour has
            // passed (03:00 here) runs the next day.
            Assert.Equal(new DateTime(2026, 12, 9, 22, 0, 0), Next(BackupTypeEnum.Day, 22, DayOfWeek.Monday, wednesday10));
            Assert.Equal(new DateTime(2026, 12, 10, 3, 0, 0), Next(BackupTypeEnum.Day, 3, DayOfWeek.Monday, wednesday10));
            // Weekly moves to the next Monday, five days on. Month is expected 28 days later on
            // the same weekday, not on the same day of the month.
            Assert.Equal(new DateTime(2026, 12, 14, 3, 0, 0), Next(BackupTypeEnum.OneWeek, 3, DayOfWeek.Monday, wednesday10));
            // The weekday is today but the hour has passed: one interval later.
            Assert.Equal(new DateTime(2026, 12, 23, 3, 0, 0), Next(BackupTypeEnum.TwoWeeks, 3, DayOfWeek.Wednesday, wednesday10));
            Assert.Equal(new DateTime(2027, 1, 6, 3, 0, 0), Next(BackupTypeEnum.Month, 3, DayOfWeek.Wednesday, wednesday10));
        }

        [Fact]
        public void AFirstFailureIsRetriedOnceAnHourLaterThenTheRuleResumes()
        {
            var license = NewLicense("973");
            Save(Item(license, "G", DateTime.UtcNow));

            // The item is saved without RetryAfterFailure, so this failure counts as the first and
            // the next run lands an hour out, within a minute either way.
            var retry = LocalDatabase.SchedulateNextBackupDate(license, firstFailure: true);
            Assert.InRange(retry, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            var saved = LocalDatabase.Get().Applications.Single();
            Assert.True(saved.RetryAfterFailure);
            Assert.Equal(retry, saved.NextBackupDateTimeUtc.Value.ToUniversalTime());

            // The retry failed too: back to the daily rule, at 03:00 local time.
            var next = LocalDatabase.SchedulateNextBackupDate(license, firstFailure: true);
            // Both calls pass firstFailure true; only the saved RetryAfterFailure flag tells them
            // apart.
            Assert.Equal(3, next.ToLocalTime().Hour);
            Assert.InRange(next, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
            Assert.False(LocalDatabase.Get().Applications.Single().RetryAfterFailure);
        }

        [Fact]
        public void DeleteRemovesOnlyThatLicenseAndSaves()
        {
            var kept = NewLicense("982");
            var removed = NewLicense("973");
            Save(Item(kept, "R", null), Item(removed, "G", null));

            // Two licences are saved and only the named one goes; the remaining list is read back
            // from storage.
            LocalDatabase.Delete(removed);

            Assert.Equal(new[] { kept }, LocalDatabase.Get().Applications.Select(x => x.LicenseNumber));
        }
    }
}
