/*
 * Drives the service's start, timer, stop and elapsed handling through TestService, on top of the
 * install folders, registry entries and local database that TestEnvironment writes. Start is
 * expected to drop schedules whose product database is not on this machine, then either arm one
 * timer for the earliest remaining backup or stop the service if none remain. The elapsed handler
 * is called directly with a timer built for a licence. The tests then read the error flag, the
 * saved schedule and the service's private timer. Tests that leave a timer armed dispose it in
 * finally, so it cannot fire during later tests.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Timers;
using Xunit;
using static CloudDataRecoveryService.Tests.TestEnvironment;

namespace CloudDataRecoveryService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartRemovesSchedulesOfDatabasesElsewhereAndArmsTheEarliest()
        {
            Install("G");
            Install("R");
            Install("H", withDatabase: false);
            var hotel = NewLicense("973");
            var retail = NewLicense("982");
            var elsewhere = NewLicense("972");
            // The H schedule is due first but has no database here, so the timer has to go to the
            // hotel licence at +2 hours, the earliest of those kept.
            Save(Item(retail, "R", DateTime.UtcNow.AddHours(5)), Item(hotel, "G", DateTime.UtcNow.AddHours(2)), Item(elsewhere, "H", DateTime.UtcNow.AddHours(1)));
            var service = new TestService();

            service.Start();
            try
            {
                // The remaining entries keep their saved order.
                Assert.Equal(new[] { retail, hotel }, LocalDatabase.Get().Applications.Select(x => x.LicenseNumber));
                Assert.Equal(hotel, service.Timer.LicenseNumber);
                Assert.True(service.Timer.Enabled);
                // The interval is in milliseconds and counts from Start, so it lies between 119
                // minutes and two hours.
                Assert.InRange(service.Timer.Interval, TimeSpan.FromMinutes(119).TotalMilliseconds, TimeSpan.FromHours(2).TotalMilliseconds);
                Assert.False(service.Stopped);
            }
            finally
            {
                service.Timer.Dispose();
            }
        }

        [Fact]
        public void StartStopsTheServiceWhenNothingIsLeftToSchedule()
        {
            Install("H", withDatabase: false);
            Save(Item(NewLicense("972"), "H", DateTime.UtcNow.AddHours(1)));
            var service = new TestService();

            service.Start();

            Assert.True(service.Stopped);
            Assert.Null(service.Timer);
            Assert.Empty(LocalDatabase.Get().Applications);
        }

        /// <summary>
        /// Created without running a constructor, leaving its fields at their defaults; every
        /// direct call below shares this one instance.
        /// </summary>
        private static readonly ElapsedEventArgs Args = (ElapsedEventArgs)FormatterServices.GetUninitializedObject(typeof(ElapsedEventArgs));

        /// <summary>The timer's elapsed event as the service subscribes to it, for a due backup.</summary>
        private static TestService Elapse(string license)
        {
            var service = new TestService();
            // The timer's prefix is the licence's first three characters, the code NewLicense put
            // in front.
            service.OnElapsed(new TimerExtended(license, ApiKey, license.Substring(0, 3)), Args);
            return service;
        }

        [Fact]
        public void ABackupDueLaterThanATimersLongestIntervalWaitsForItsDate()
        {
            Install("G");
            var license = NewLicense("973");
            // 28 days is about 2.42 billion milliseconds, beyond int.MaxValue (about 24.8 days),
            // so the first timer can only be armed for the longest interval.
            var due = DateTime.UtcNow.AddDays(28);
            Save(Item(license, "G", due, BackupTypeEnum.Month));
            LastServiceBackupErrorHelper.ClearLastError();
            var service = new TestService();

            service.Start();
            var first = service.Timer;
            try
            {
                Assert.Equal(int.MaxValue, first.Interval);
                // That interval ends before the date: the timer is armed again, and nothing runs.
                service.OnElapsed(first, Args);
                Assert.False(LastServiceBackupErrorHelper.ExistsLastError());
                // The date read back equals due exactly, so the early tick did not reschedule it.
                Assert.Equal(due, LocalDatabase.Get().Applications.Single().NextBackupDateTimeUtc.Value.ToUniversalTime());
                Assert.NotSame(first, service.Timer);
                Assert.True(service.Timer.Enabled);
            }
            finally
            {
                service.Timer?.Dispose();
            }
        }

        [Fact]
        public async Task StopWaitsForTheRunningBackup()
        {
            var service = new TestService();
            // OnElapsed keeps its timer stopped while the backup runs.
            service.Timer = new TimerExtended(NewLicense("973"), ApiKey, "973");

            // Stop runs on another thread because it is expected to block while the timer field is
            // set: still waiting after 3 seconds, then done within 10 once the field is cleared.
            var stop = Task.Run(() => service.Stop());
            Assert.NotSame(stop, await Task.WhenAny(stop, Task.Delay(3000)));
            // The backup ended.
            service.Timer = null;
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(10000)));
        }

        [Fact]
        public async Task AStopAfterARunsBackupStepLeavesNoTimerArmedOnceTheRunEnds()
        {
            Install("G");
            var license = NewLicense("973");
            Save(Item(license, "G", DateTime.UtcNow.AddMinutes(-1)));
            LastServiceBackupErrorHelper.ClearLastError();
            var service = new TestService();

            // OnElapsed runs on the thread pool, so Stop can be called while the run is still
            // inside it.
            var run = Task.Run(() => service.OnElapsed(new TimerExtended(license, ApiKey, "973"), Args));
            // The refused backup is flagged as its step ends; the run then waits 5 s to re-arm.
            for (var i = 0; i < 200 && !LastServiceBackupErrorHelper.ExistsLastError(); i++)
            {
                await Task.Delay(50);
            }
            // The loop polls every 50 ms up to 200 times, about 10 seconds, and Stop is called
            // whether or not the flag appeared, so it lands during the run's wait to re-arm.
            service.Stop();
            await run;

            var timer = service.Timer;
            timer?.Dispose();
            // The timer is disposed before the assertion, so a failing run cannot leave it firing.
            Assert.Null(timer);
        }

        [Fact]
        public void ADueBackupWhoseLicenceIsRefusedIsFlaggedRetriedInAnHourAndReArmed()
        {
            Install("G");
            var license = NewLicense("973");
            Save(Item(license, "G", DateTime.UtcNow.AddMinutes(-1)));
            LastServiceBackupErrorHelper.ClearLastError();
            // The flag file is expected beside the test host's executable, taken from the first
            // command-line argument. It is deleted first, so its presence afterwards comes from
            // this run.
            var flag = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "FLAG_FILE_BACKUP_LAST_ERROR");
            File.Delete(flag);

            var service = Elapse(license);
            try
            {
                Assert.True(LastServiceBackupErrorHelper.ExistsLastError());
                Assert.True(File.Exists(flag));
                var item = LocalDatabase.Get().Applications.Single();
                Assert.True(item.RetryAfterFailure);
                // The window starts at 58 minutes, under the hour, to allow for the time spent
                // before this read.
                Assert.InRange(item.NextBackupDateTimeUtc.Value, DateTime.UtcNow.AddMinutes(58), DateTime.UtcNow.AddMinutes(61));
                Assert.Equal(license, service.Timer.LicenseNumber);
                Assert.True(service.Timer.Enabled);
            }
            finally
            {
                service.Timer?.Dispose();
            }
        }

        [Fact]
        public void ADueBackupWhoseDatabaseHasLeftThisMachineIsSkipped()
        {
            Install("G");
            var license = NewLicense("973");
            Save(Item(license, "G", DateTime.UtcNow.AddMinutes(-1)));
            // Installing G again without the database deletes the folder, so the file the schedule
            // relied on is gone when the timer fires.
            Install("G", withDatabase: false);
            LastServiceBackupErrorHelper.ClearLastError();

            var service = Elapse(license);

            // No backup was tried, so nothing failed; the schedule is then cleaned up.
            Assert.False(LastServiceBackupErrorHelper.ExistsLastError());
            Assert.Empty(LocalDatabase.Get().Applications);
            Assert.True(service.Stopped);
        }
    }
}
