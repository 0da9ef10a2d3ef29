/*
 * Shared fixtures for the tests: a temporary root, unique licence numbers, product installs
 * registered in the machine registry, schedule items and a writer for the service's local
 * database. Install and Save change machine-wide state: the registry and the database file beside
 * the executable. Later calls overwrite that state rather than remove it.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share the local database file beside the executable and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudDataRecoveryService.Tests
{
    public static class TestEnvironment
    {
        public const string ApiKey = "test-api-key";
        /// <summary>
        /// Incremented atomically and never reset, so two licences made within the same millisecond
        /// still differ.
        /// </summary>
        private static int counter;

        public static string Root => Path.Combine(Path.GetTempPath(), "cdr-tests");

        /// <summary>A licence number no earlier run has used: the code, then unique digits.</summary>
        public static string NewLicense(string code)
        {
            // Code 973 at 10:15:30.123 with counter 4 gives 9731015301234: the time of day to the
            // millisecond, then the counter.
            return code + DateTime.UtcNow.ToString("HHmmssfff") + Interlocked.Increment(ref counter);
        }

        /// <summary>
        /// A fresh install folder of the product, named in the registry, holding its configuration
        /// database only when withDatabase is set.
        /// </summary>
        public static string Install(string letter, bool withDatabase = true)
        {
            var installPath = Path.Combine(Root, "install", letter);
            if (Directory.Exists(installPath))
            {
                Directory.Delete(installPath, true);
            }
            // Product R keeps its database under DB with a fixed file name; every other letter
            // keeps it under AZIENDE, named after the letter.
            var database = letter == "R" ? Path.Combine(installPath, "DB", "SHOPAUTO.FDB") : Path.Combine(installPath, "AZIENDE", letter + "_CFG.FDB");
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            if (withDatabase)
            {
                // An empty file is enough, since these tests rely only on its presence.
                File.WriteAllText(database, "");
            }
            // Writing under HKEY_LOCAL_MACHINE needs rights to do so; the key name comes from the
            // service's own letter-to-key map.
            using (var key = Registry.LocalMachine.CreateSubKey(Constants.GetRegistryKey()[letter]))
            {
                key.SetValue("InstallPath", installPath);
            }
            return installPath;
        }

        public static ApplicationItem Item(string licenseNumber, string letter, DateTime? nextBackupDateTimeUtc, BackupTypeEnum backupType = BackupTypeEnum.Day)
        {
            return new ApplicationItem
            {
                Name = "Test" + letter,
                LicenseNumber = licenseNumber,
                Prefix = letter,
                BackupType = backupType,
                BackupHour = 3,
                NextBackupDateTimeUtc = nextBackupDateTimeUtc
            };
        }

        /// <summary>
        /// Replaces the whole local database with the given items, the test API key and a working
        /// folder under Root.
        /// </summary>
        public static LocalDatabaseModel Save(params ApplicationItem[] items)
        {
            var workingSpace = Path.Combine(Root, "work");
            Directory.CreateDirectory(workingSpace);
            var model = new LocalDatabaseModel
            {
                ApiKey = ApiKey,
                Applications = items.ToList(),
                WorkingSpaceDirectory = workingSpace
            };
            LocalDatabase.Set(model);
            return model;
        }
    }

    /// <summary>The service with its start and stop open to the tests.</summary>
    public class TestService : CloudDataRecoveryService
    {
        /// <summary>
        /// Set by OnStop, so a test can tell that the service stopped itself.
        /// </summary>
        public bool Stopped;

        public void Start() => OnStart(new string[0]);

        /// <summary>
        /// Reads the private timer field by reflection; if that field is renamed, GetField returns
        /// null and every use of Timer throws.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TimerField = typeof(CloudDataRecoveryService)
            .GetField("timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// The setter lets a test set or clear the timer that Stop waits on.
        /// </summary>
        public TimerExtended Timer
        {
            get => (TimerExtended)TimerField.GetValue(this);
            set => TimerField.SetValue(this, value);
        }

        /// <summary>
        /// Records the stop before the base class handles it.
        /// </summary>
        protected override void OnStop()
        {
            Stopped = true;
            base.OnStop();
        }
    }
}
