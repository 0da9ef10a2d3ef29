/*
 * Plain result carriers. BackupResult pairs success with either the next UTC backup date or an
 * error message. AsynchTaskResult is the base of the results that add Firebird version data or the
 * path of a downloaded setup.
 */
using System;

namespace CloudDataRecoveryService.Helpers
{
    public class BackupResult
    {
        public bool Success { get; set; }
        public DateTime? NextBackupDateTimeUtc { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AsynchTaskResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class AsynchVersionResult : AsynchTaskResult
    {
        /// <summary>
        /// The tests read MajorVersion from it after GetFBVersion.
        /// </summary>
        public FirebirdProvider.FBVersion Data { get; set; }
    }

    public class DownloadSetupAsynchResult : AsynchTaskResult
    {
        public string SetupPathFileName { get; set; }
    }

    public class ComboBoxItem
    {
        public string Text { get; set; }
        public int Value { get; set; }
    }

    /// <summary>OAuth token as serialized JSON.</summary>
    public class Token
    {
        public string access_token { get; set; }
    }

    public class DatabaseInfo
    {
        public string Alias { get; set; }
    }

    public class HotelBackupConfiguration
    {
        /// <summary>
        /// The prefix is the only value, and it is fixed at construction.
        /// </summary>
        public HotelBackupConfiguration(string applicationPrefix)
        {
            ApplicationPrefix = applicationPrefix;
        }

        public string ApplicationPrefix { get; set; }
    }
}
