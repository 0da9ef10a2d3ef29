/*
 * Checks the service's standalone rules against the shared test environment: whether a product's
 * database sits on this machine, which backup level comes next, which stored backups get pruned to
 * fit a size limit, how a licence reply is refused, and the zip and child-process helpers. Most
 * tests build their inputs in memory through small local factories. The first test instead writes
 * install folders and registry entries through TestEnvironment.Install, so it depends on the
 * assembly's non-parallel run.
 */
using CloudDataRecovery.Shared;
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static CloudDataRecoveryService.Tests.TestEnvironment;

namespace CloudDataRecoveryService.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TheDatabaseIsOnThisMachineWhenTheInstallPathHoldsIt()
        {
            // Two installs get a configuration database file and the third gets only its folder
            // and registry entry, so the check has to look for the file rather than the registry
            // entry alone.
            Install("G");
            Install("R");
            Install("H", withDatabase: false);

            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("G"));
            // Numeric licence codes are accepted as prefixes too: the test expects 973 and 986 to
            // count as local, and 972, like H, not to.
            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("973"));
            Assert.True(GarverioDbChecker.IsDbLocalhostForPrefix("986"));
            Assert.False(GarverioDbChecker.IsDbLocalhostForPrefix("H"));
            Assert.False(GarverioDbChecker.IsDbLocalhostForPrefix("972"));
            Assert.Equal("Gerì", GarverioDbChecker.GetSoftwareNameForPrefix("G"));
        }

        /// <summary>
        /// Builds a backup level stamped daysAgo before now and listing that many placeholder
        /// databases, so each case can vary age and database count independently.
        /// </summary>
        private static BackupLevelModel Level(int daysAgo, int databases)
        {
            return new BackupLevelModel
            {
                CreationDateTime = DateTime.UtcNow.AddDays(-daysAgo),
                DatabaseList = Enumerable.Range(0, databases).Select(i => new DatabaseInfo { Alias = "DB" + i }).ToList()
            };
        }

        private static int? GetLevel(BackupLevelModel l0, BackupLevelModel l1, BackupLevelModel l2, DateTime? next = null)
        {
            // Every case passes the same licence number and the same trailing 3, so only the three
            // levels and the reference time change between rows.
            return new LastBackup { BackupL0 = l0, BackupL1 = l1, BackupL2 = l2 }.GetLevel("973001", next ?? DateTime.UtcNow, 3);
        }

        [Fact]
        public void GetLevelPicksTheLevelOfTheNextBackup()
        {
            // Without a reference time no level is chosen at all; with one, a missing level 0, or
            // no levels, starts a new chain at 0.
            Assert.Null(new LastBackup().GetLevel("973001", null, 3));
            Assert.Equal(0, GetLevel(null, null, null));
            Assert.Equal(0, GetLevel(null, Level(5, 3), Level(1, 3)));
            // A level 0 aged 168 days is expected to force a new level 0 even with a fresh level 1
            // and 2 behind it, whereas one aged 60 days with a 28-day-old level 1 only calls for a
            // new level 1.
            Assert.Equal(0, GetLevel(Level(168, 3), Level(1, 3), Level(0, 3)));
            // With no level 1 the next backup is level 1, even though a level 2 exists.
            Assert.Equal(1, GetLevel(Level(10, 3), null, Level(1, 3)));
            // A level 1 or level 2 listing a different number of databases than the 3 its level 0
            // holds (2 here, 4 two rows down) sends the next backup back to level 0.
            Assert.Equal(0, GetLevel(Level(10, 3), Level(5, 2), null));
            Assert.Equal(1, GetLevel(Level(60, 3), Level(28, 3), null));
            Assert.Equal(0, GetLevel(Level(10, 3), Level(5, 3), Level(1, 4)));
            // When all three levels agree, or only the level 2 is missing, the next backup is a
            // level 2.
            Assert.Equal(2, GetLevel(Level(10, 3), Level(5, 3), Level(1, 3)));
            Assert.Equal(2, GetLevel(Level(10, 3), Level(5, 3), null));
        }

        /// <summary>
        /// Builds a stored backup of 10 KB dated daysAgo before today. Its dependencies name its
        /// level 0 and level 1 only by creation date, and a level 0 given no l0 points at its own
        /// date.
        /// </summary>
        private static CloudDataRecoveryBackupItem Backup(int id, int level, int daysAgo, CloudDataRecoveryBackupItem l0 = null, CloudDataRecoveryBackupItem l1 = null)
        {
            var created = DateTime.Today.AddDays(-daysAgo);
            return new CloudDataRecoveryBackupItem
            {
                Id = id,
                Level = level,
                KBSize = 10,
                CreationDateTime = created,
                Dependencies = new RestoreResponse
                {
                    RestoreL0 = new RestoreLevelModel { CreationDateTime = l0?.CreationDateTime ?? created },
                    RestoreL1 = l1 == null ? null : new RestoreLevelModel { CreationDateTime = l1.CreationDateTime }
                }
            };
        }

        [Fact]
        public void BackupToRemoveAutomaticallyFreesSpaceCaseByCaseUntilUnderTheLimit()
        {
            var oldL0 = Backup(1, 0, 200);
            var referenceL0 = Backup(2, 0, 100);
            var newestL0 = Backup(3, 0, 30);
            var oldL1 = Backup(4, 1, 190, oldL0);
            var oldL2 = Backup(5, 2, 185, oldL0, oldL1);
            var agedL1 = Backup(7, 1, 95, referenceL0);
            var agedL2 = Backup(6, 2, 90, referenceL0, agedL1);
            var agedL1WithoutL2 = Backup(8, 1, 88, referenceL0);
            var deleted = Backup(9, 2, 300, oldL0, oldL1);
            deleted.Deleted = true;
            // Eight live backups of 10 KB each plus one flagged Deleted, which appears in no
            // expected removal list.
            var backups = new List<CloudDataRecoveryBackupItem> { oldL0, referenceL0, newestL0, oldL1, oldL2, agedL1, agedL2, agedL1WithoutL2, deleted };
            var helper = new DatabaseManagerHelper(null);

            // Assert.Equal compares the arrays in order, so these rows also fix the order of
            // removal. newestL0, referenceL0 and agedL1 survive even when the last argument is 0.
            Assert.Empty(helper.BackupToRemoveAutomatically(backups, 90, 90));
            // The level 2 backup on the old chain frees enough.
            Assert.Equal(new[] { 5 }, helper.BackupToRemoveAutomatically(backups, 90, 85));
            // The chain older than the reference level 0, then what is past 84 days, keeping a
            // level 1 that a level 2 rests on.
            Assert.Equal(new[] { 5, 4, 1, 6, 8 }, helper.BackupToRemoveAutomatically(backups, 90, 0));
        }

        /// <summary>
        /// Builds a licence reply accepted at the transport level (Status true), with a yyyyMMdd
        /// expiry followed by six zero digits, an adjustable status and the given module codes.
        /// </summary>
        private static ApiResponseLicense License(int status = 1, int expiresInDays = 10, params string[] modules)
        {
            return new ApiResponseLicense
            {
                Status = true,
                Response = new LicenseData
                {
                    LicenseNumber = "973001",
                    ExpirationDate = DateTime.Today.AddDays(expiresInDays).ToString("yyyyMMdd") + "000000",
                    LicenseStatus = status,
                    Customer = new LicenseCustomer { Email = "customer@example.com" },
                    Supplier = new LicenseSupplier { Email = "supplier@example.com" },
                    LicenseModules = modules.Select(x => new ApiLicenseItem { ItemCode = x }).ToList()
                }
            };
        }

        [Fact]
        public void ValidateLicenseRefuses()
        {
            var refused = new ApiResponseLicense { Status = false, Message = "refused" };
            // A reply with Status false is refused with its own message; its Response is left null
            // here.
            Assert.Equal("refused", Assert.Throws<Exception>(() => Utils.ValidateLicense(refused)).Message);
            // Each of the next three licences fails exactly one check: the first two carry the
            // cloud module but have status 3 or an expiry of yesterday, and the last is current
            // with status 1 but lacks the module.
            Assert.Contains("Status licenza errato", Assert.Throws<Exception>(() => Utils.ValidateLicense(License(status: 3, modules: "LTD MODULOCLOUDREC"))).Message);
            Assert.Contains("scaduta", Assert.Throws<Exception>(() => Utils.ValidateLicense(License(expiresInDays: -1, modules: "LTD MODULOCLOUDREC"))).Message);
            Assert.Contains("modulo di backup cloud", Assert.Throws<Exception>(() => Utils.ValidateLicense(License(modules: "LS EASYAVA"))).Message);
        }

        [Fact]
        public void CompressZipsFilesThatExtractAllGetsBack()
        {
            // The folder is wiped first, so a previous run's output or blocking directory cannot
            // affect this one.
            var folder = Path.Combine(Root, "zip");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(Path.Combine(folder, "out"));
            var files = new[] { "a.txt", "b.txt" }.Select(x => Path.Combine(folder, x)).ToList();
            files.ForEach(x => File.WriteAllText(x, "content of " + Path.GetFileName(x)));

            // An older, larger file of the same name is replaced whole.
            File.WriteAllBytes(Path.Combine(folder, "files.zip"), new byte[100000]);

            Utils.Compress(Path.Combine(folder, "files.zip"), files);
            Utils.ExtractAll(Path.Combine(folder, "files.zip"), Path.Combine(folder, "out"));

            Assert.Equal("content of a.txt", File.ReadAllText(Path.Combine(folder, "out", "a.txt")));
            Assert.Equal("content of b.txt", File.ReadAllText(Path.Combine(folder, "out", "b.txt")));
            // An entry that cannot be written fails the extraction.
            Directory.CreateDirectory(Path.Combine(folder, "locked", "b.txt"));
            // The directory created under the entry's name is what blocks the write; ThrowsAny
            // accepts any exception type.
            Assert.ThrowsAny<Exception>(() => Utils.ExtractAll(Path.Combine(folder, "files.zip"), Path.Combine(folder, "locked")));
        }

        [Fact]
        public async Task ProcessWaitForExitEndsWhenTheChildFillsItsErrorStreamFirst()
        {
            // The child writes a million bytes to its error stream before exiting, more than a
            // pipe buffer holds unread, so the call returns only if the helper drains that stream
            // while waiting. It needs sh on the path.
            var run = Task.Run(() => Utils.ProcessWaitForExit("sh", "-c \"yes | head -c 1000000 >&2\""));

            // If the 20-second delay wins the race, the helper has hung; the hung task is then
            // left running.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(20000)));
        }
    }
}
