/*
 * Holds the request and response shapes used for backup, restore, deletion and messaging calls,
 * and picks a backup level for a license. LastBackup carries up to three earlier backups, one per
 * level. GetLevel compares their ages and database counts with the current database count and
 * returns 0, 1 or 2, or null when no next-backup time is given. DEBUG_GetLevel makes the same
 * decision with thresholds in seconds instead of days. The other classes are plain containers,
 * some with JSON names fixed through Newtonsoft.Json attributes.
 */
using CloudDataRecoveryService.Helpers;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace CloudDataRecoveryService.Models
{
    public class LastBackup
    {
        /// <summary>
        /// Any slot may be null: GetLevel returns 0 for a null BackupL0 and 1 for a null BackupL1,
        /// while a null BackupL2 only skips its count check.
        /// </summary>
        public BackupLevelModel BackupL0 { get; set; }
        public BackupLevelModel BackupL1 { get; set; }
        public BackupLevelModel BackupL2 { get; set; }
        public DateTime? LastBackupWithoutLevel { get; set; }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so an old or missing L0 outranks
        /// any L1 outcome, and L1 outranks L2. Example: with L0 10 days old, L1 30 days old and
        /// matching counts, the result is 1. With L1 5 days old and no L2, it is 2.
        /// </summary>
        public int? GetLevel(string licenseNumber, DateTime? NextBackupDateTimeUtc, int databasesCount)
        {
            // NextBackupDateTimeUtc is only tested for null. Its value has no other effect on the
            // result.
            if (NextBackupDateTimeUtc == null)
            {
                Log.Error("Error GetLevel NextBackupDateTimeUtc is NULL => {licenseNumber}", licenseNumber);
                return null;
            }

            // With no full backup, nothing later can be restored from, so the level is 0.
            if (BackupL0 == null)
            {
                Log.Information("GetLevel (BackupL0 == null) L0 => {licenseNumber}", licenseNumber);
                return 0;
            }
            else
            {
                if (BackupL0 != null)
                {

                    // The age is measured against DateTime.UtcNow, so CreationDateTime must be in
                    // UTC for it to be correct. At 168 days or more the result is 0, whatever L1
                    // and L2 hold.
                    TimeSpan diffBackupL0 = DateTime.UtcNow - BackupL0.CreationDateTime;
                    if (diffBackupL0.TotalDays >= 168)
                    {
                        Log.Information("GetLevel (DateTime.UtcNow - BackupL0.CreationDateTime).TotalDays >= 168) L0 => {licenseNumber}", licenseNumber);
                        return 0;
                    }
                }

                if (BackupL1 == null)
                {
                    return 1;
                }
                else
                {
                    if (BackupL1 != null)
                    {
                        // If the database count differs from L1's list, the result is 0. This
                        // check runs before the L1 age check, so a mismatch wins even when L1 is
                        // old.
                        if (BackupL1.DatabaseList.Count() != databasesCount)
                        {
                            Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                            return 0;
                        }

                        TimeSpan diffBackupL1 = DateTime.UtcNow - BackupL1.CreationDateTime;
                        // An L1 that is 28 days or older gives 1 before L2 is looked at.
                        if (diffBackupL1.TotalDays >= 28)
                        {
                            Log.Information("GetLevel (DateTime.UtcNow - BackupL1.CreationDateTime).TotalDays >= 28) L1 => {licenseNumber}", licenseNumber);
                            return 1;
                        }
                    }

                    // L2 is optional. When it exists its database count must match as well, or the
                    // result is 0. With no L2, a recent L1 with a matching count leads to 2.
                    if (BackupL2 != null)
                    {
                        if (BackupL2.DatabaseList.Count() != databasesCount)
                        {
                            Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                            return 0;
                        }
                    }

                    Log.Information("GetLevel  L2 => {licenseNumber}", licenseNumber);
                    return 2;
                }
            }
        }

        /// <summary>
        /// Follows the same order of checks as GetLevel, but ages are counted in seconds. L0 at 420
        /// seconds or more gives 0, and L1 at 300 seconds or more gives 1, so the chosen level
        /// changes within minutes.
        /// </summary>
        public int? DEBUG_GetLevel(string licenseNumber, DateTime? NextBackupDateTimeUtc, int databasesCount)
        {
            if (NextBackupDateTimeUtc == null)
            {
                Log.Error("Error GetLevel NextBackupDateTimeUtc is NULL => {licenseNumber}", licenseNumber);
                return null;
            }

            if (BackupL0 == null)
            {
                Log.Information("GetLevel (BackupL0 == null) L0 => {licenseNumber}", licenseNumber);
                return 0;
            }
            else
            {
                if (BackupL0 != null)
                {

                    TimeSpan diffBackupL0 = DateTime.UtcNow - BackupL0.CreationDateTime;
                    // The text logged below says TotalDays, but the value tested here is
                    // TotalSeconds.
                    if (diffBackupL0.TotalSeconds >= 420)
                    {
                        Log.Information("GetLevel (DateTime.UtcNow - BackupL0.CreationDateTime).TotalDays >= 420) L0 => {licenseNumber}", licenseNumber);
                        return 0;
                    }
                }

                if (BackupL1 == null)
                {
                    return 1;
                }
                else
                {
                    if (BackupL1 != null)
                    {
                        if (BackupL1.DatabaseList.Count() != databasesCount)
                        {
                            Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                            return 0;
                        }

                        TimeSpan diffBackupL1 = DateTime.UtcNow - BackupL1.CreationDateTime;
                        if (diffBackupL1.TotalSeconds >= 300)
                        {
                            Log.Information("GetLevel (DateTime.UtcNow - BackupL1.CreationDateTime).TotalDays >= 300) L1 => {licenseNumber}", licenseNumber);
                            return 1;
                        }
                    }

                    if (BackupL2 != null)
                    {
                        if (BackupL2.DatabaseList.Count() != databasesCount)
                        {
                            Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                            return 0;
                        }
                    }

                    Log.Information("GetLevel  L2 => {licenseNumber}", licenseNumber);
                    return 2;
                }
            }
        }
    }

    public class ApiResponseLastBackup : ApiResponse
    {
        /// <summary>
        /// Carries a LastBackup, whose slots GetLevel reads, as the payload on top of the
        /// ApiResponse base.
        /// </summary>
        public LastBackup Response { get; set; }
    }

    public class ApiResponseRestore : ApiResponse
    {
        public RestoreResponse Response { get; set; }
    }

    public class LastBackupRequest
    {
        public string LicenseNumber { get; set; }
    }

    public class GetRestoreFilesRequest
    {
        public int Id { get; set; }
        public string LicenseNumber { get; set; }
    }

    public class RestoreLevelModel
    {
        public int Level { get; set; }
        public string BlobId { get; set; }
        public string SasDownloadUri { get; set; }
        public DateTime CreationDateTime { get; set; }
    }

    public class RestoreResponse
    {
        /// <summary>
        /// Holds one slot per level alongside an integer Level. Nothing in these types links Level
        /// to which slots are filled.
        /// </summary>
        public RestoreLevelModel RestoreL0 { get; set; }
        public RestoreLevelModel RestoreL1 { get; set; }
        public RestoreLevelModel RestoreL2 { get; set; }
        public List<DatabaseInfo> DatabaseList { get; set; }
        public int Level { get; set; }
    }

    public class SendListMessagesRequest
    {
        [JsonProperty("sender")]
        public string Sender { get; set; }

        [JsonProperty("receivers")]
        public List<string> Receivers { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// This property is get-only and fixed at 5. It is written to JSON as messageType, and any
        /// incoming value is ignored when the JSON is read back.
        /// </summary>
        [JsonProperty("messageType")]
        public int MessageType => 5;
    }

    public class DeleteBackupsRequest
    {
        public string LicenseNumber { get; set; }

        public List<int> Ids { get; set; }
    }
}
