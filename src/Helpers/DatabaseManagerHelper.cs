/*
 * Runs and restores cloud backups of the Firebird databases tied to one license, using the local
 * configuration and the application entry loaded once in the constructor, which every other method
 * reads. A backup checks the quota, chooses a level, runs nbackup.exe for each database alias into
 * a working directory, zips the files, uploads the zip to blob storage through a SAS URI from
 * NotificationHubHelper, reports the upload, then deletes the directory. A restore downloads and
 * unzips levels 0 to N into one directory, rebuilds each database with nbackup -r, stops the
 * Firebird service, copies the rebuilt files over the installed ones and starts the service again.
 * BackupToRemoveAutomatically picks which cloud backups to drop to get back under a size limit.
 */
using CloudDataRecoveryService.Models;
using Garverio.Azure.CloudStorage;
using Garverio.Core.Compression;
using Garverio.Core.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CloudDataRecoveryService.Common;
using System.Net.Http;
using System.Diagnostics;
using System.Threading;

namespace CloudDataRecoveryService.Helpers
{
    /// <summary>
    /// Each instance serves a single license; create a new instance to pick up changes to the local
    /// database, because the model and the application entry are read only in the constructor.
    /// </summary>
    public class DatabaseManagerHelper
    {
        /// <summary>
        /// Extension of every nbackup output file; Restore rebuilds the same alias_level.NBK names,
        /// so backup and restore must use this value alike.
        /// </summary>
        private const string BACKUP_EXTENSION = "NBK";
        /// <summary>
        /// The one alias backed up and restored for applications with prefix "R"; also the alias
        /// whose connection is used for the version and free-connection checks of those
        /// applications.
        /// </summary>
        private const string RETAIL_SHOP_ALIAS = "SHOPAUTO";

        /// <summary>
        /// Snapshot taken by LocalDatabase.Get() in the constructor and shared by every method.
        /// </summary>
        private LocalDatabaseModel localDatabaseModel;
        /// <summary>
        /// Null when no application carries the license number; only BackupLevelZeroAsynch tests
        /// for this before use.
        /// </summary>
        private ApplicationItem applicationItem;
        /// <summary>
        /// Filled only when the license number is not blank; otherwise it stays null.
        /// </summary>
        public ApiResponseLicense apiResponseLicense { get; set; }

        public DatabaseManagerHelper(string licenseNumber)
        {
            localDatabaseModel = LocalDatabase.Get();
            // Matches on the license number with ==, so the match is exact and case-sensitive.
            applicationItem = localDatabaseModel.Applications.FirstOrDefault(x => x.LicenseNumber == licenseNumber);
            if (!string.IsNullOrWhiteSpace(licenseNumber))
            {
                apiResponseLicense = Utils.GetLicenseData(licenseNumber);
            }
        }

        /// <summary>
        /// Forces a full level-0 backup without asking the server for the next level; unlike
        /// BackupAsync it logs and rethrows failures instead of returning a result, and it
        /// schedules no next date.
        /// </summary>
        public async Task BackupLevelZeroAsynch()
        {
            try
            {
                Log.Logger.Information("BackupLevelZeroAsynch start. License={LicenseNumber} Prefix={Prefix}", applicationItem?.LicenseNumber, applicationItem?.Prefix);

                if (applicationItem == null)
                {
                    throw new InvalidOperationException($"ApplicationItem non trovato per la licenza: {applicationItem?.LicenseNumber ?? "N/A"}");
                }

                // Current cloud usage in KB, passed to the license check below so the quota is
                // checked before any new backup is made.
                var KBused = await Utils.CalculateKBUsed(applicationItem.LicenseNumber);

                // Task.Run moves the synchronous call off the caller's thread.
                var responseApiGetBackups = await Task.Run(() => Utils.getRecoveryBackups(applicationItem.LicenseNumber, localDatabaseModel));
                // Backups already marked deleted are not counted against the license.
                var backups = responseApiGetBackups.Response.Where(x => x.Deleted == false).ToList();
                // Dependencies are resolved only where the server left them null, so the list
                // handed to the license check carries its restore chains.
                backups.ForEach(backup =>
                {
                    if (backup.Dependencies == null)
                    {
                        backup.Dependencies = backup.GetDependencies(localDatabaseModel, applicationItem.LicenseNumber);
                    }
                });
                // The level argument is 0 here; if this call throws, no local file is written and
                // the catch below logs and rethrows.
                Utils.ValidateAndGetLicense(applicationItem.LicenseNumber, applicationItem.VatNumber, 0, checkSize: true, currentKBUsed: KBused, backupsList: backups);

                // Prefix "R" has a single database under RETAIL_SHOP_ALIAS; any other prefix is a
                // hotel with a CFG database plus the databases it lists.
                if(applicationItem.Prefix == "R")
                {
                    await BackupRetailAsync(0);
                }
                else
                {
                    await BackupHotelAsynch(0);
                }
            }
            catch (Exception ex)
            {
                Log.Error("BackupLevelZeroAsynch() LICENSE {LicenseNumber} {ex}", applicationItem?.LicenseNumber ?? "N/A", ex);
                throw;
            }
        }

        /// <summary>
        /// Errors are caught and turned into a failed BackupResult, so callers always get a result
        /// with the next UTC date to try.
        /// </summary>
        public async Task<BackupResult> BackupAsync()
        {
            try
            {
                // A suspended application reports success with no next date, so no later backup is
                // scheduled by this call.
                if(applicationItem.BackupType.Value == BackupTypeEnum.Suspended)
                {
                    Log.Information($"Backup is suspended => {applicationItem.LicenseNumber}");
                    return new BackupResult { Success = true, NextBackupDateTimeUtc = null };
                }

                var KBused = await Utils.CalculateKBUsed(applicationItem.LicenseNumber);

                var responseApiGetBackups = await Task.Run(() => Utils.getRecoveryBackups(applicationItem.LicenseNumber, localDatabaseModel));
                var backups = responseApiGetBackups.Response.Where(x => x.Deleted == false).ToList();
                backups.ForEach(backup =>
                {
                    if (backup.Dependencies == null)
                    {
                        backup.Dependencies = backup.GetDependencies(localDatabaseModel, applicationItem.LicenseNumber);
                    }
                });
                Utils.ValidateAndGetLicense(applicationItem.LicenseNumber, applicationItem.VatNumber, 0, checkSize: true, currentKBUsed: KBused, backupsList: backups);

                // Throws when the API reports a failure; the catch below turns that into a failed
                // result.
                LastBackup lastBackup = GetLastBackup();

                if (applicationItem.Prefix == "R")
                {
                    // The last argument is the number of databases in one backup; retail has
                    // exactly one.
                    var level = lastBackup.GetLevel(applicationItem.LicenseNumber, applicationItem.NextBackupDateTimeUtc, 1);
                    if (level == null)
                    {
                        Log.Error("lastBackup.GetLevel(" + applicationItem.LicenseNumber + "...) HA RITORNATO UN VALORE NULLO.");
                    }
                    // When no level comes back nothing is backed up, yet the method still
                    // schedules the next date and reports success.
                    if (level != null)
                    {
                        await BackupRetailAsync(level.Value);
                    }
                }
                else
                {
                    // The CFG database is backed up next to the listed hotel databases, so the
                    // count passed on is the list size plus one; three listed databases give 4.
                    var cfgFilesCount = 1;
                    var hotelBackupConfiguration = GetHotelBackupConfiguration(applicationItem.Prefix, localDatabaseModel);
                    var cfgConnectionString = localDatabaseModel.FirebirdConfiguration.GetConnectionString(applicationItem.Prefix + "_CFG", applicationItem.Prefix, true);
                    var databasesList = FirebirdProvider.GetHotelDatabases(hotelBackupConfiguration, cfgConnectionString);
                    var level = lastBackup.GetLevel(applicationItem.LicenseNumber, applicationItem.NextBackupDateTimeUtc, databasesList.Count() + cfgFilesCount);
                    if (level != null)
                    {
                        await BackupHotelAsynch(level.Value);
                    }
                }

                // Reached after a backup and also when no level was chosen.
                var nextBackupDateUtc = LocalDatabase.SchedulateNextBackupDate(applicationItem.LicenseNumber);
                Log.Information($"Next backup SchedulateNextBackupDateTime LOCAL => {nextBackupDateUtc.ToLocalTime()}");
                return new BackupResult { Success = true, NextBackupDateTimeUtc = nextBackupDateUtc };
            }
            catch (Exception ex)
            {
                Log.Error("Backup() PREFIX {LicenseNumber} {ex}", applicationItem.LicenseNumber, ex);
                // firstFailure: true lets the scheduler pick the retry date for a failed run.
                var nextBackupdate = LocalDatabase.SchedulateNextBackupDate(applicationItem.LicenseNumber, firstFailure: true);
                return new BackupResult { Success = false, NextBackupDateTimeUtc = nextBackupdate, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Reads the server version through the configuration alias of the application, SHOPAUTO
        /// for retail or Prefix_CFG for hotels; errors become a failed result with the exception
        /// text.
        /// </summary>
        public AsynchVersionResult GetFBVersion()
        {
            try
            {
                string aliasCfg;
                if (applicationItem.Prefix == "R")
                {
                    aliasCfg = RETAIL_SHOP_ALIAS;
                }
                else
                {
                    aliasCfg = applicationItem.Prefix + "_CFG";
                }
                var fbVersion = FirebirdProvider.GetVersion(localDatabaseModel.FirebirdConfiguration.GetConnectionString(aliasCfg, applicationItem.Prefix));

                return new AsynchVersionResult() { Success = true, Data = fbVersion };
            }
            catch (Exception ex)
            {
                Log.Error("IsBusyConnection() License {LicenseNumber} {ex}", applicationItem.LicenseNumber, ex);
                return new AsynchVersionResult() { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Success mirrors the free flag, so it is false both when the connection is busy and when
        /// the check throws; only the error case sets Message.
        /// </summary>
        public AsynchTaskResult IsFBFreeConnection()
        {
            try
            {
                string aliasCfg;
                if (applicationItem.Prefix == "R")
                {
                    aliasCfg = RETAIL_SHOP_ALIAS;
                }
                else
                {
                    aliasCfg = applicationItem.Prefix + "_CFG";
                }
                var freeConnectionResult = FirebirdProvider.IsFreeConnection(localDatabaseModel.FirebirdConfiguration.GetConnectionString(aliasCfg, applicationItem.Prefix), applicationItem);

                return new AsynchTaskResult() { Success = freeConnectionResult.free };
            }
            catch (Exception ex)
            {
                Log.Error("IsBusyConnection() License {LicenseNumber} {ex}", applicationItem.LicenseNumber, ex);
                return new AsynchTaskResult() { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Throws exception on error.
        /// </summary>
        /// <returns></returns>
        public LastBackup GetLastBackup()
        {
            var notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
            var apiResponse = notificationHubHelper.GetLastBackup();
            if (!apiResponse.Status)
            {
                throw new Exception(apiResponse.Message);
            }
            return apiResponse.Response;
        }

        /// <summary>
        /// Writes the CFG database first and then every database listed in it, each as its own NBK
        /// file in one working directory, zips them all and uploads the zip under the given level.
        /// </summary>
        private async Task BackupHotelAsynch(int level)
        {
            Log.Logger.Information($"Starting => BackupHotel({level}) LICENSE=> {applicationItem.LicenseNumber} PREFIX => {applicationItem.Prefix}");
            var hotelBackupConfiguration = GetHotelBackupConfiguration(applicationItem.Prefix, localDatabaseModel);

            // The directory name uses local time while the blob name below uses UTC.
            string localBackupDirectory = localDatabaseModel.WorkingSpaceDirectory + $"\\{applicationItem.Name.ToUpper()}_BACKUP_{level}_{DateTime.Now.ToString("yyyyMMddHHmmss")}\\";
            if (!Directory.Exists(localBackupDirectory))
            {
                Directory.CreateDirectory(localBackupDirectory);
            }

            var databaseTagsList = new List<DatabaseInfo>();
            // For prefix "H" at level 1 this gives H_CFG_1.NBK, the name Restore looks for.
            var cfgFilename = localBackupDirectory + $"{applicationItem.Prefix}_CFG_{level}.{BACKUP_EXTENSION}";
            backupOnLocalHardDisk(applicationItem.Prefix + "_CFG", level, cfgFilename);
            // The aliases collected here are sent with the upload and come back as DatabaseList on
            // restore, so each one must match a file written in this directory.
            databaseTagsList.Add(new DatabaseInfo { Alias = applicationItem.Prefix + "_CFG" });

            var cfgConnectionString = localDatabaseModel.FirebirdConfiguration.GetConnectionString(applicationItem.Prefix + "_CFG", applicationItem.Prefix, true);
            // The list of hotel databases is read from the CFG database itself, so it reflects
            // that database at backup time.
            var databasesList = FirebirdProvider.GetHotelDatabases(hotelBackupConfiguration, cfgConnectionString);
            Log.Logger.Information("databaseToBackup => " + JsonConvert.SerializeObject(databasesList));

            foreach (var dbNameTag in databasesList)
            {
                var nbkFilename = localBackupDirectory + dbNameTag.Alias + $"_{level}.{BACKUP_EXTENSION}";
                backupOnLocalHardDisk(dbNameTag.Alias, level, nbkFilename);
                databaseTagsList.Add(new DatabaseInfo { Alias = dbNameTag.Alias });
            }

            // Blob name is license, level and UTC time; license "ABC" at level 2 gives ABC_2_
            // followed by the 14-digit timestamp and .ZIP.
            var blobIdFilename = string.Format("{0}_{1}_{2}.ZIP", applicationItem.LicenseNumber, level, DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            var backupZippedFile = localBackupDirectory + "\\" + blobIdFilename;
            // The file list is taken before the zip exists, so the zip does not include itself.
            var filesList = Directory.GetFiles(localBackupDirectory).ToList();
            PKZip.CompressFiles(backupZippedFile, filesList);
            // Size in whole KB, truncated: 1536 bytes gives 1; Convert.ToInt32 throws
            // OverflowException above int.MaxValue KB.
            var backupZippedFileSize = Convert.ToInt32(new FileInfo(backupZippedFile).Length / 1024);

            await uploadDatabaseZippedFileAsync(backupZippedFile, backupZippedFileSize, blobIdFilename, level, databaseTagsList);
            // Reached only after a successful upload; if any step throws, the working directory
            // stays on disk.
            Directory.Delete(localBackupDirectory, true);
            Log.Logger.Information("BackupHotel() end.");
        }

        /// <summary>
        /// Same flow as the hotel backup but with the single SHOPAUTO alias, so the zip holds one
        /// NBK file.
        /// </summary>
        private async Task BackupRetailAsync(int level)
        {
            Log.Logger.Information($"Starting => BackupRetail({level}) LICENSE=> {applicationItem.LicenseNumber} PREFIX => {applicationItem.Prefix}");

            string localBackupDirectory = localDatabaseModel.WorkingSpaceDirectory + $"\\{applicationItem.Name.ToUpper()}_BACKUP_{level}_{DateTime.Now.ToString("yyyyMMddHHmmss")}\\";
            if (!Directory.Exists(localBackupDirectory))
            {
                Directory.CreateDirectory(localBackupDirectory);
            }

            var databaseList = new List<DatabaseInfo>();

            var nbkFilename = localBackupDirectory + $"{RETAIL_SHOP_ALIAS}_{level}.{BACKUP_EXTENSION}";
            backupOnLocalHardDisk(RETAIL_SHOP_ALIAS, level, nbkFilename);
            databaseList.Add(new DatabaseInfo { Alias = RETAIL_SHOP_ALIAS });

            var blobIdFilename = string.Format("{0}_{1}_{2}.ZIP", applicationItem.LicenseNumber, level, DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            var backupZippedFile = localBackupDirectory + "\\" + blobIdFilename;
            var filesList = Directory.GetFiles(localBackupDirectory).ToList();
            PKZip.CompressFiles(backupZippedFile, filesList);
            var backupZippedFileSize = Convert.ToInt32(new FileInfo(backupZippedFile).Length / 1024);

            await uploadDatabaseZippedFileAsync(backupZippedFile, backupZippedFileSize, blobIdFilename, level, databaseList);
            Directory.Delete(localBackupDirectory, true);
            Log.Logger.Information("BackupRetail() end.");
        }

        /// <summary>
        /// Asks the server for an upload SAS URI, streams the zip to blob storage, then registers
        /// the backup; the server learns of the backup only after the upload, and a failed
        /// registration leaves the blob uploaded but throws.
        /// </summary>
        private async Task uploadDatabaseZippedFileAsync(string backupZippedFile, int backupZippedFileSize, string blobIdFilename, int level, List<DatabaseInfo> databaseList)
        {
            try
            {
                var filename = Path.GetFileName(backupZippedFile);
                var stopwatch = Stopwatch.StartNew();

                Log.Information($"Starting upload file {filename} on cloud. TOTAL SIZE {backupZippedFileSize} KB");

                var notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);

                var apiResponse = notificationHubHelper.GetUploadSasUri();
                if (!apiResponse.Status)
                {
                    throw new Exception(apiResponse.Message);
                }


                // The response is converted to a string before use as the upload URI.
                string sasUri = Convert.ToString(apiResponse.Response);

                // The stream is disposed before the server is notified, so the file is no longer
                // held open when the caller deletes the directory.
                using (var fileToUploadStream = FileHelper.GetFileStream(backupZippedFile))
                {
                    await BlobHelper.UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(sasUri, blobIdFilename, fileToUploadStream, applicationItem.LicenseNumber);
                }

                stopwatch.Stop();

                Log.Logger.Information($"Uploaded file {filename} in {stopwatch.Elapsed.TotalMinutes} minutes");

                // Level, size, aliases and backup type stored here are what Restore and the
                // cleanup logic later read back.
                apiResponse = notificationHubHelper.FileUploadedSuccessfully(new FileUploadedSuccessfullyRequest()
                {
                    AppName = applicationItem.Name,
                    BlobId = blobIdFilename,
                    KBSize = backupZippedFileSize,
                    Level = level,
                    LicenseNumber = applicationItem.LicenseNumber,
                    DatabaseList = databaseList,
                    BackupType = applicationItem.BackupType.Value
                });
                if (!apiResponse.Status)
                {
                    throw new Exception(apiResponse.Message);
                }
                Log.Information("FileUploadedSuccessfully " + filename + " on cloud.");
            }
            catch (Exception ex)
            {
                Log.Error("Error while uploading data on the cloud: {ex}", ex);
                // The full exception is logged first; what is thrown is the one
                // ErrorHelper.GetInnerException returns.
                ex = ErrorHelper.GetInnerException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs nbackup.exe with -b level for one alias and writes to backupFile; level 0 is a full
        /// copy and higher levels build on lower ones, which is why Restore applies them in order.
        /// </summary>
        private void backupOnLocalHardDisk(string alias, int level, string backupFile)
        {
            try
            {
                Log.Information($"backupOnLocalHardDisk(string {alias}, int {level}, string {backupFile})");
          
                // BinDirectory is joined to the executable name by plain concatenation.
                var filename = localDatabaseModel.FirebirdConfiguration.BinDirectory + "nbackup.exe";
                Log.Logger.Information("backup in directory => " + localDatabaseModel.FirebirdConfiguration.BinDirectory);
                // The real command line carries the password and is never logged.
                var parameters = " -u " + localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, true).Username +
                    " -p " + localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, true).Password +
                    " -b " + level + " " + alias + " \"" + backupFile + "\"";
                // Masked copy used only in the error message, so the password does not reach logs
                // or exceptions.
                var maskedParameters = " -u " + localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, true).Username +
                    " -p ***** -b " + level + " " + alias + " \"" + backupFile + "\"";
                Utils.ProcessWaitForExit(filename, parameters);
                // The process throws when nbackup exits with an error; a backup file must also
                // exist.
                if (!File.Exists(backupFile))
                {
                    throw new Exception("Error on backupOnLocalHardDisk(" + alias + ") command =>  " + filename + " \"" + maskedParameters + "\"");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while backupOnLocalHardDisk {alias}: {ex}", alias, ex);
                // Every level of inner exception is logged on its own line before the new
                // exception is thrown.
                var innerEx = ex.InnerException;
                while (innerEx != null)
                {
                    Log.Error($"InnerException: {innerEx}");
                    innerEx = innerEx.InnerException;
                }
                // The new exception carries the full text of the original in its message but not
                // as InnerException.
                throw new Exception($"Error while backupOnLocalHardDisk {alias}: {ex}");
            }
        }

        /// <summary>
        /// Builds a new HotelBackupConfiguration from the prefix on each call.
        /// </summary>
        public HotelBackupConfiguration GetHotelBackupConfiguration(string applicationPrefix, LocalDatabaseModel localDatabaseModel)
        {
            return new HotelBackupConfiguration(applicationPrefix);
        }

        /// <summary>
        /// Downloads one level's zip through its SAS URI and extracts it into the shared directory,
        /// so files of all levels end up side by side, for example H_CFG_0.NBK and H_CFG_1.NBK.
        /// </summary>
        private void downloadAndExtractRestoreFile(string localBackupDirectory, RestoreLevelModel restoreLevel)
        {
            using (WebClient webClient = new WebClient())
            {
                string zippedSource = localBackupDirectory + "\\" + restoreLevel.BlobId;
                webClient.DownloadFile(restoreLevel.SasDownloadUri, zippedSource);
                PKZip.ExtractAllFilesToDirectory(zippedSource, localBackupDirectory);
            }
        }

        /// <param name="id">BackupId</param>
        /// <exception cref="System.Exception"></exception>
        public void Restore(int id)
        {
            try
            {
                Log.Information($"Prepare sas uri file {id} from cloud.");

                var notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
                // The response gives the chosen backup's level, one restore item per needed level,
                // and the aliases it contains.
                var apiResponse = notificationHubHelper.GetRestoreFiles(id);
                if (!apiResponse.Status)
                {
                    throw new Exception(apiResponse.Message);
                }

                string localBackupDirectory = localDatabaseModel.WorkingSpaceDirectory + $"\\{applicationItem.Name.ToUpper()}_RESTORE_{apiResponse.Response.Level}_{DateTime.Now.ToString("yyyyMMddHHmmss")}\\";
                if (!Directory.Exists(localBackupDirectory))
                {
                    Directory.CreateDirectory(localBackupDirectory);
                }

                // Level N needs the zips of levels 0 to N, applied later in that order; a level
                // outside 0 to 2 matches no case and downloads nothing.
                switch (apiResponse.Response.Level)
                {
                    case 0:
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL0);
                        break;
                    case 1:
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL0);
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL1);
                        break;
                    case 2:
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL0);
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL1);
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL2);
                        break;
                }

                var databaseList = apiResponse.Response.DatabaseList;
                // Each alias listed by the server is rebuilt into alias.FDB inside the working
                // directory; the installed database is untouched at this point.
                foreach (var db in databaseList)
                {
                    var nbkFilesList = new List<string>();

                    // Each path is quoted so directories with spaces survive the command line; for
                    // level 2 and alias "H_CFG" the list is H_CFG_0, H_CFG_1 and H_CFG_2 NBK files
                    // in that order.
                    switch (apiResponse.Response.Level)
                    {
                        case 0:
                            nbkFilesList.Add("\"" + localBackupDirectory + db.Alias + "_0." + BACKUP_EXTENSION + "\"");
                            break;
                        case 1:
                            nbkFilesList.Add("\"" + localBackupDirectory + db.Alias + "_0." + BACKUP_EXTENSION + "\"");
                            nbkFilesList.Add("\"" + localBackupDirectory + db.Alias + "_1." + BACKUP_EXTENSION + "\"");
                            break;
                        case 2:
                            nbkFilesList.Add("\"" + localBackupDirectory + db.Alias + "_0." + BACKUP_EXTENSION + "\"");
                            nbkFilesList.Add("\"" + localBackupDirectory + db.Alias + "_1." + BACKUP_EXTENSION + "\"");
                            nbkFilesList.Add("\"" + localBackupDirectory + db.Alias + "_2." + BACKUP_EXTENSION + "\"");
                            break;
                    }
                    // All rebuilds finish before the server is stopped, so a failed rebuild leaves
                    // the installed files and the running service as they were.
                    rebuildFirebirdDatabase(nbkFilesList, localBackupDirectory + db.Alias + ".FDB");
                }

                // FBMajorVersion "4" selects FirebirdServerDefaultInstance; any other value
                // selects FirebirdGuardianDefaultInstance.
                string windowsServiceName = localDatabaseModel.FirebirdConfiguration.FBMajorVersion == "4" ? "FirebirdServerDefaultInstance" : "FirebirdGuardianDefaultInstance";
                WindowsServiceHelper.Stop(windowsServiceName, 15000);
                try
                {
                    // Waits 8 seconds after the stop call before any installed file is
                    // overwritten.
                    Thread.Sleep(8000);

                    string installPath = GetInstallPath();
                    if (applicationItem.Prefix == "R")
                    {
                        // A failed copy is logged and thrown; the server is started again below.
                        try
                        {
                            // Overwrites DB\SHOPAUTO.FDB under the install path read from the
                            // registry.
                            File.Copy(localBackupDirectory + $"\\{RETAIL_SHOP_ALIAS}.FDB", installPath + "\\DB\\" + RETAIL_SHOP_ALIAS + ".FDB", true);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("File.Copy RETAIL => {ex}", ex);
                            throw;
                        }
                    }
                    else
                    {
                        // Hotel databases go to the AZIENDE folder; a failing copy stops the loop,
                        // so earlier aliases are already replaced and later ones are not.
                        foreach (var db in databaseList)
                        {
                            try
                            {
                                File.Copy(localBackupDirectory + db.Alias + ".FDB", installPath + "\\AZIENDE\\" + db.Alias + ".FDB", true);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("File.Copy HOTEL {alias} => {ex}", db.Alias, ex);
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    // The server is started again even when the install path or a copy fails.
                    WindowsServiceHelper.Start(windowsServiceName, 15000);
                }

                // Runs only when every step succeeded; on failure the downloaded and rebuilt files
                // stay in the working directory.
                Directory.Delete(localBackupDirectory, true);
            }
            catch (Exception ex)
            {
                Log.Error("Error while Restore {id} => {ex}", id, ex);
                throw ex;
            }
        }

        private string GetInstallPath()
        {
            // The registry key name is looked up by application prefix in the table from
            // Constants.GetRegistryKey().
            var registryKeyName = Constants.GetRegistryKey()[applicationItem.Prefix];
            // InstallPath is read from HKEY_LOCAL_MACHINE through the 32-bit registry view.
            return RegisterHelper.ReadKey32bit(RegistryHive.LocalMachine, registryKeyName, "InstallPath");
        }

        /// <summary>
        /// Calls nbackup -r with the target file first, then the NBK files in level order, so the
        /// order of nbkFilesList decides how increments are applied.
        /// </summary>
        private void rebuildFirebirdDatabase(List<string> nbkFilesList, string fdbFilename)
        {
            try
            {
                Log.Information("RebuildFirebirdDatabase starting " + fdbFilename + ".");

                // A rebuild error is logged and thrown, before the server is stopped.
                var filename = localDatabaseModel.FirebirdConfiguration.BinDirectory + "\\nbackup.exe";
                var parameters = " -r \"" + fdbFilename + "\" " + string.Join(" ", nbkFilesList);
                Log.Information(filename + " " + parameters);
                Utils.ProcessWaitForExit(filename, parameters);
            }
            catch (Exception ex)
            {
                Log.Error("Error while backupOnLocalHardDisk {fdbFilename}: {ex}", fdbFilename, ex);
                throw;
            }
        }

        /// <summary>
        /// Asks the server to delete the given backup ids; a failed API response is turned into an
        /// exception, logged and rethrown.
        /// </summary>
        public void DeleteBackups(List<int> backupIds)
        {
            try
            {
                var notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
                var apiResponse = notificationHubHelper.DeleteBackups(backupIds);
                if (!apiResponse.Status)
                {
                    throw new Exception(apiResponse.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while deleting => {ex}", backupIds.ToString(), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Picks backup ids to delete, in order of priority, until currentKb is no longer above
        /// kbSizeNotToExceed. The two values are compared directly. Each step runs only while the
        /// total is still over the limit, and each step subtracts the size of what it picked.
        /// Deleted backups are ignored. Every backup handled here must have Dependencies with
        /// RestoreL0 set.
        /// </summary>
        public List<int> BackupToRemoveAutomatically(List<CloudDataRecoveryBackupItem> backupsList, int currentKb, double kbSizeNotToExceed)
        {
            // Backups are split by level; every later step works only on these three lists.
            List<CloudDataRecoveryBackupItem> level0BackUps = backupsList.Where(backup => backup.Level == 0 && !backup.Deleted).ToList();
            List<CloudDataRecoveryBackupItem> level1BackUps = backupsList.Where(backup => backup.Level == 1 && !backup.Deleted).ToList();
            List<CloudDataRecoveryBackupItem> level2BackUps = backupsList.Where(backup => backup.Level == 2 && !backup.Deleted).ToList();

            //Ricerche...
            var lastReferencingL0Backup = GetLastReferencingL0Backup(level0BackUps);
            // Collects ids across the five steps; later steps skip ids already present.
            List<int> idsToRemove = new List<int>();

            //CASO 1: restore di livello 2 il cui backup è automaticamente eliminato
            if (currentKb > kbSizeNotToExceed)
            {
                //cerco nei backups di livello 2 quelli che fanno riferimento ad un L0 più vecchio
                //L0 più vecchio di lastReferencingLevel0Backup
                var idsCase1 = OldReferencingBackups(level2BackUps, lastReferencingL0Backup.CreationDateTime);
                // Step 1 takes level-2 backups whose chain starts at a level-0 backup older than
                // the reference one; with currentKb 1000, limit 800 and picked sizes 150 and 100,
                // currentKb drops to 750 and the steps below are skipped.
                if (idsCase1.Count > 0)
                {
                    // Sum over nullable sizes skips null sizes, so a backup without a size removes
                    // 0 KB from the total.
                    currentKb -= level2BackUps.Where(x => idsCase1.Contains(x.Id) && !idsToRemove.Contains(x.Id)).Sum(x => x.KBSize) ?? 0;
                    idsToRemove.AddRange(idsCase1);
                }
            }

            //CASO 2: restore di livello 1 il cui backup è automaticamente eliminato
            if (currentKb > kbSizeNotToExceed)
            {
                //cerco nei backups di livello 1 quelli che fanno riferimento ad un L0 più vecchio
                var idsCase2 = OldReferencingBackups(level1BackUps, lastReferencingL0Backup.CreationDateTime)
                                .Where(x => !idsToRemove.Contains(x))
                                .ToList();
                // Step 2 applies the same rule to level-1 backups.
                if (idsCase2.Count > 0)
                {
                    currentKb -= level1BackUps.Where(x => idsCase2.Contains(x.Id)).Sum(x => x.KBSize) ?? 0;
                    idsToRemove.AddRange(idsCase2);
                }
            }

            //CASO 3: elimino backup di livello 0
            if (currentKb > kbSizeNotToExceed)
            {
                //cerco nei backups di livello 0 quelli che fanno riferimento ad un L0 più vecchio
                var idsCase3 = OldReferencingBackups(level0BackUps, lastReferencingL0Backup.CreationDateTime)
                                .Where(x => !idsToRemove.Contains(x))
                                .ToList();
                // Step 3 applies the rule to level-0 backups through their own RestoreL0 date.
                if (idsCase3.Count > 0)
                {
                    currentKb -= level0BackUps.Where(x => idsCase3.Contains(x.Id)).Sum(x => x.KBSize) ?? 0;
                    idsToRemove.AddRange(idsCase3);
                }
            }

            //CASO 4: eliminazione autonatica L2 arrivati a 84 giorni
            if (currentKb > kbSizeNotToExceed)
            {
                // Step 4 takes any level-2 backup more than 84 days before today's midnight,
                // whatever its chain; one made 85 days before qualifies, one made exactly 84 days
                // before does not.
                var idsCase4 = level2BackUps
                .Where(level2 => (DateTime.Today - level2.CreationDateTime).TotalDays > 84 && !idsToRemove.Contains(level2.Id))
                .Select(level2 => level2.Id)
                .ToList();

                if (idsCase4.Count > 0)
                {
                    currentKb -= level2BackUps.Where(x => idsCase4.Contains(x.Id)).Sum(x => x.KBSize) ?? 0;
                    idsToRemove.AddRange(idsCase4);
                }

            }

            //CASO 5: eliminazione autonatica L1 che non hanno L2 ma arrivati a 84 giorni
            if (currentKb > kbSizeNotToExceed)
            {
                // Step 5 takes level-1 backups over 84 days old that no level-2 backup builds on;
                // the link is found by equal creation times of RestoreL1, not by id, so every
                // level-2 backup needs RestoreL1 set.
                var idsCase5 = level1BackUps
                .Where(level1 => (DateTime.Today - level1.CreationDateTime).TotalDays > 84 &&
                                 !level2BackUps.Any(level2 => level2.Dependencies.RestoreL1.CreationDateTime == level1.CreationDateTime) &&
                                 !idsToRemove.Contains(level1.Id))
                .Select(level1 => level1.Id)
                .ToList();

                if (idsCase5.Count > 0)
                {
                    currentKb -= level1BackUps.Where(x => idsCase5.Contains(x.Id)).Sum(x => x.KBSize) ?? 0;
                    idsToRemove.AddRange(idsCase5);
                }
            }

            // Each id is returned once, in the order the steps picked them.
            return idsToRemove.Distinct().ToList();
        }

        /// <summary>
        /// Strict less-than: backups whose chain starts at the reference level-0 backup or a newer
        /// one are kept.
        /// </summary>
        private List<int> OldReferencingBackups(List<CloudDataRecoveryBackupItem> backups, DateTime lastL0Backup)
        {
            return backups.Where(backup => backup.Dependencies.RestoreL0.CreationDateTime < lastL0Backup).Select(backup => backup.Id).ToList();
        }

        /// <summary>
        /// Chooses the level-0 backup that marks which chains may be dropped; First() throws
        /// InvalidOperationException when the list has no level-0 backup.
        /// </summary>
        private CloudDataRecoveryBackupItem GetLastReferencingL0Backup(List<CloudDataRecoveryBackupItem> levelZeroBackups)
        {
            var lastBackup = levelZeroBackups.OrderByDescending(backup => backup.CreationDateTime).First();
            // While the newest full backup is under 84 days old, the reference is the one before
            // it, so chains built on that previous full backup are kept; with level-0 backups 100,
            // 60 and 20 days old, the 60-day one is returned and only chains on the 100-day one
            // qualify.
            if ((DateTime.Today - lastBackup.CreationDateTime).TotalDays < 84)
            {
                var secondLastBackup = levelZeroBackups.Where(x => x != lastBackup).OrderByDescending(backup => backup.CreationDateTime).FirstOrDefault();
                // The list is sorted newest first, so this test is true only when there is no
                // second backup or both have the same creation time.
                if (secondLastBackup == null || lastBackup.CreationDateTime <= secondLastBackup.CreationDateTime)
                {
                    return lastBackup;
                }
                return secondLastBackup;
            }
            return lastBackup;
        }
    }
}
