/*
 * Runs real nbackup backups and restores. Save writes a local database holding one application and
 * its Firebird users. Backup calls the helper's private backup method by reflection. Registered,
 * ZipEntries and Query then read back what the cloud API recorded, what an uploaded zip holds and
 * what a database contains. The failing-restore test swaps in a logging sink to record which
 * service manager calls a restore makes. The last two tests check the server version reading and
 * the detection of other attachments.
 */
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using FirebirdSql.Data.FirebirdClient;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SharpCompress.Archives;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static CloudDataRecoveryService.Tests.TestEnvironment;

namespace CloudDataRecoveryService.Tests
{
    /// <summary>
    /// Backup and restore against the Firebird server and databases of setup-firebird.sh. The
    /// licence check stays in force, so each backup begins behind it, in the helper's own backup
    /// methods.
    /// </summary>
    public class FirebirdTests
    {
        /// <summary>
        /// Takes the ISC_PASSWORD line and the part after its first '=', without the quotes:
        /// ISC_PASSWORD="abc" gives abc. A password holding '=' would be cut there.
        /// </summary>
        private static readonly string SysdbaPassword = File.ReadAllLines("/etc/firebird/3.0/SYSDBA.password")
            .Single(x => x.StartsWith("ISC_PASSWORD=")).Split('=')[1].Trim('"');

        /// <summary>
        /// The code and letter pick the product: 974 with P for hotel, 982 with R for retail. The
        /// name and Firebird configuration are set after TestEnvironment.Save returns, so the
        /// second write through LocalDatabase.Set is what puts them in the file.
        /// </summary>
        private static string Save(string code, string letter)
        {
            var license = NewLicense(code);
            var model = TestEnvironment.Save(Item(license, letter, DateTime.UtcNow));
            model.Applications[0].Name = letter == "R" ? "Retail" : "Hotel";
            model.FirebirdConfiguration = new FirebirdConfiguration
            {
                BinDirectory = "/var/lib/firebird/3.0/data/cdr/bin/",
                AdminUser = new FirebirdUser { Username = "SYSDBA", Password = SysdbaPassword },
                Users = { ["P"] = new FirebirdUser { Username = "PUSER", Password = "PUSER" }, ["R"] = new FirebirdUser { Username = "RUSER", Password = "RUSER" } }
            };
            LocalDatabase.Set(model);
            return license;
        }

        private static void Backup(string license, int level)
        {
            // A licence starting with 98 takes the retail path. The methods are private and async:
            // their exceptions travel in the returned Task, and GetResult rethrows them unwrapped.
            // If either method is renamed, GetMethod gives null and Invoke fails.
            var method = typeof(DatabaseManagerHelper).GetMethod(license.StartsWith("98") ? "BackupRetailAsync" : "BackupHotelAsynch", BindingFlags.NonPublic | BindingFlags.Instance);
            ((Task)method.Invoke(new DatabaseManagerHelper(license), new object[] { level })).GetAwaiter().GetResult();
        }

        private static string ConnectionString(string database)
        {
            // Database may be an alias such as P_CFG or a file path such as a restored FDB.
            return new FbConnectionStringBuilder { DataSource = "127.0.0.1", Database = database, UserID = "SYSDBA", Password = SysdbaPassword }.ToString();
        }

        private static List<string> Query(string database, string sql)
        {
            using (var connection = new FbConnection(ConnectionString(database)))
            {
                connection.Open();
                var rows = new List<string>();
                using (var command = new FbCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first column is read, with a database NULL as null.
                        rows.Add(reader.IsDBNull(0) ? null : reader.GetString(0));
                    }
                }
                return rows;
            }
        }

        /// <summary>The registered backups of the licence, each with its restore chain.</summary>
        private static List<(CloudDataRecoveryBackupItem Item, RestoreResponse Chain)> Registered(string license)
        {
            var api = new NotificationHubHelper(ApiKey, license);
            // Each backup's chain is fetched by its id, without checking Status.
            return api.GetCloudDataRecoveryBackups(new GetCloudDataRecoveryBackupsRequest { LicenseNumber = license }).Response
                .Select(x => (x, api.GetRestoreFiles(x.Id).Response)).ToList();
        }

        private static string[] ZipEntries(RestoreLevelModel level)
        {
            // The zip is saved under Root by its blob name. Entries are sorted so the assertions
            // do not depend on the order inside the archive.
            var zip = Path.Combine(Root, level.BlobId);
            new WebClient().DownloadFile(level.SasDownloadUri, zip);
            using (var archive = ArchiveFactory.Open(zip))
            {
                return archive.Entries.Select(x => x.Key).OrderBy(x => x).ToArray();
            }
        }

        [Fact]
        public void AHotelBackupUploadsOneNbkPerDatabaseAndRegistersIt()
        {
            var license = Save("974", "P");

            Backup(license, 0);
            Backup(license, 1);

            var backups = Registered(license);
            Assert.Equal(new[] { 0, 1 }, backups.Select(x => x.Item.Level));
            Assert.All(backups, x => Assert.True(x.Item.KBSize > 0));
            // The database list keeps registration order (CFG, UNO, DUE). The sorted zip entries
            // put DUE before UNO and are named alias, underscore, level, ".NBK".
            Assert.Equal(new[] { "P_CFG", "P_HOTEL~UNO", "P_HOTEL~DUE" }, backups[1].Chain.DatabaseList.Select(x => x.Alias));
            Assert.Equal(new[] { "P_CFG_1.NBK", "P_HOTEL~DUE_1.NBK", "P_HOTEL~UNO_1.NBK" }, ZipEntries(backups[1].Chain.RestoreL1));
            // The level-1 chain's base is the level-0 backup, matched by creation time.
            Assert.Equal(backups[0].Item.CreationDateTime, backups[1].Chain.RestoreL0.CreationDateTime);
        }

        [Fact]
        public void ARetailBackupUploadsShopautoAndRegistersIt()
        {
            var license = Save("982", "R");

            Backup(license, 0);

            var backup = Registered(license).Single();
            Assert.Equal(0, backup.Item.Level);
            Assert.Equal(new[] { "SHOPAUTO" }, backup.Chain.DatabaseList.Select(x => x.Alias));
            Assert.Equal(new[] { "SHOPAUTO_0.NBK" }, ZipEntries(backup.Chain.RestoreL0));
        }

        [Fact]
        public void RestoreRebuildsALevelOneChainIntoTheInstallPath()
        {
            var license = Save("974", "P");
            var insert = "INSERT INTO PRENOTAZIONI VALUES ('{0} " + license + "')";
            // INSERT with RETURNING yields a row, so Query can run it through a reader. The rows
            // go in before L0, between L0 and L1, and after L1, so the "later" row must not come
            // back from the restore.
            Query("P_HOTEL~UNO", string.Format(insert, "L0") + " RETURNING NOTA");
            Backup(license, 0);
            Query("P_HOTEL~UNO", string.Format(insert, "L1") + " RETURNING NOTA");
            Backup(license, 1);
            Query("P_HOTEL~UNO", string.Format(insert, "later") + " RETURNING NOTA");
            var installPath = Install("P");

            new DatabaseManagerHelper(license).Restore(Registered(license).Single(x => x.Item.Level == 1).Item.Id);

            var restored = Path.Combine(installPath, "AZIENDE", "P_HOTEL~UNO.FDB");
            // Makes the restored file readable and writable by every user before the server opens
            // it by path.
            Process.Start("chmod", "a+rw \"" + restored + "\"").WaitForExit();
            // LIKE on the trailing licence keeps other tests' rows out. "L0 …" sorts before "L1
            // …".
            Assert.Equal(new[] { "L0 " + license, "L1 " + license }, Query(restored, "SELECT NOTA FROM PRENOTAZIONI WHERE NOTA LIKE '% " + license + "' ORDER BY NOTA"));
            Assert.True(File.Exists(Path.Combine(installPath, "AZIENDE", "P_CFG.FDB")));
        }

        /// <summary>What the restore asks of the Windows service manager, as its stand-in logs it.</summary>
        private class ServiceManagerCalls : List<string>, ILogEventSink
        {
            /// <summary>
            /// Uses the message template, not the rendered text. Its third space-separated word is
            /// the verb, "stop" or "start".
            /// </summary>
            public void Emit(LogEvent logEvent)
            {
                if (logEvent.MessageTemplate.Text.StartsWith("WindowsServiceHelper"))
                {
                    Add(logEvent.MessageTemplate.Text.Split(' ')[2]);
                }
            }
        }

        [Fact]
        public void ARestoreThatFailsThrowsAndLeavesTheServerRunning()
        {
            var calls = new ServiceManagerCalls();
            // Replaces the global logger. CloseAndFlush in finally resets it to a silent logger.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(calls).CreateLogger();
            try
            {
                var hotel = Save("974", "P");
                Backup(hotel, 0);
                var id = Registered(hotel).Single().Item.Id;
                var installPath = Install("P");
                var model = LocalDatabase.Get();
                var binDirectory = model.FirebirdConfiguration.BinDirectory;

                // nbackup rebuilds the database but exits with an error.
                var failingBin = Directory.CreateDirectory(Path.Combine(Root, "failing-bin")).FullName;
                // The script passes its arguments on to the real nbackup and then exits with 1. It
                // is named nbackup.exe because that is the file the helper runs under
                // BinDirectory.
                File.WriteAllText(Path.Combine(failingBin, "nbackup.exe"), "#!/bin/bash\n" + binDirectory + "nbackup.exe \"$@\"\nexit 1\n");
                Process.Start("chmod", "+x \"" + Path.Combine(failingBin, "nbackup.exe") + "\"").WaitForExit();
                // BinDirectory must end with a separator, since the file name is appended to it.
                model.FirebirdConfiguration.BinDirectory = failingBin + "/";
                LocalDatabase.Set(model);
                Assert.ThrowsAny<Exception>(() => new DatabaseManagerHelper(hotel).Restore(id));
                // The nbackup failure must come before any request to stop the server.
                Assert.Empty(calls);

                // The copy into the product's folder fails: the server is started again all the
                // same. (A restore's folder is named to the second.)
                Thread.Sleep(1000);
                model.FirebirdConfiguration.BinDirectory = binDirectory;
                LocalDatabase.Set(model);
                // With AZIENDE gone, the copy into the product's folder fails after the server has
                // been stopped.
                Directory.Delete(Path.Combine(installPath, "AZIENDE"), true);
                Assert.ThrowsAny<Exception>(() => new DatabaseManagerHelper(hotel).Restore(id));
                Assert.Equal(new[] { "stop", "start" }, calls);

                var retail = Save("982", "R");
                Backup(retail, 0);
                // Removing DB makes the retail copy of SHOPAUTO fail in the same way. Calls
                // accumulate across the restores, so four entries are expected.
                Directory.Delete(Path.Combine(Install("R"), "DB"), true);
                Assert.ThrowsAny<Exception>(() => new DatabaseManagerHelper(retail).Restore(Registered(retail).Single().Item.Id));
                Assert.Equal(new[] { "stop", "start", "stop", "start" }, calls);
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        [Fact]
        public void GetFBVersionReadsTheServersMajorVersion()
        {
            var result = new DatabaseManagerHelper(Save("974", "P")).GetFBVersion();

            Assert.True(result.Success);
            // Matches the Firebird 3.0 paths this setup uses.
            Assert.Equal(3, result.Data.MajorVersion);
        }

        [Fact]
        public void IsFBFreeConnectionIsFalseWhileAnotherUserIsAttached()
        {
            var helper = new DatabaseManagerHelper(Save("974", "P"));

            // With only the helper attached the server counts as free. The second connection, to
            // P_CFG, must turn that to false.
            Assert.True(helper.IsFBFreeConnection().Success);
            using (var other = new FbConnection(ConnectionString("P_CFG")))
            {
                other.Open();
                Assert.False(helper.IsFBFreeConnection().Success);
            }
        }
    }
}
