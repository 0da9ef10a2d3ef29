/*
 * Request and response shapes of the cloud and licensing APIs, read and written by Newtonsoft.
 * Each response derives from ApiResponse, with Status for success, Message for the error and the
 * payload in Response. CloudDataRecoveryBackupItem can also fetch its own restore chain through
 * NotificationHubHelper.
 */
using CloudDataRecoveryService.Helpers;
using System;
using System.Collections.Generic;

namespace CloudDataRecoveryService.Models
{
    public class ApiResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Answer of GetUploadSasUri and FileUploadedSuccessfully.</summary>
    public class ApiResponseObject : ApiResponse
    {
        /// <summary>
        /// For FileUploadedSuccessfully the tests read this as the new backup's id through
        /// Convert.ToInt32, because Newtonsoft puts a JSON integer typed as object into a boxed
        /// long.
        /// </summary>
        public object Response { get; set; }
    }

    public class ApiResponseLicense : ApiResponse
    {
        public LicenseData Response { get; set; }
    }

    public class LicenseData
    {
        public string LicenseNumber { get; set; }
        /// <summary>Starts with the date as "yyyyMMdd".</summary>
        public string ExpirationDate { get; set; }
        public int LicenseStatus { get; set; }
        public LicenseCustomer Customer { get; set; }
        public LicenseSupplier Supplier { get; set; }
        public List<ApiLicenseItem> LicenseModules { get; set; }
    }

    public class LicenseCustomer
    {
        public string Email { get; set; }
        public string VatNumber { get; set; }
    }

    public class LicenseSupplier
    {
        public string Email { get; set; }
    }

    public class ApiLicenseItem
    {
        public string ItemCode { get; set; }
    }

    public class ApiResponseCloudDataRecoveryBackups : ApiResponse
    {
        public List<CloudDataRecoveryBackupItem> Response { get; set; }
    }

    public class CloudDataRecoveryBackupItem
    {
        public int Id { get; set; }
        /// <summary>
        /// The tests upload level 0 first, and the chain of a level-1 backup points back to that
        /// level 0 through RestoreL0.
        /// </summary>
        public int Level { get; set; }
        public int? KBSize { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreationDateTime { get; set; }
        public RestoreResponse Dependencies { get; set; }

        /// <summary>The restore chain of this backup, read from the cloud API.</summary>
        public RestoreResponse GetDependencies(LocalDatabaseModel localDatabaseModel, string licenseNumber)
        {
            // A new client is built on each call from the stored API key. A false Status becomes
            // an exception carrying the API's message, so callers never get a failed answer back.
            var apiResponse = new NotificationHubHelper(localDatabaseModel.ApiKey, licenseNumber).GetRestoreFiles(Id);
            if (!apiResponse.Status)
            {
                throw new Exception(apiResponse.Message);
            }
            // The chain is returned, not stored in Dependencies.
            return apiResponse.Response;
        }
    }

    public class GetCloudDataRecoveryBackupsRequest
    {
        /// <summary>
        /// The tests leave Year null and get every backup of the licence.
        /// </summary>
        public int? Year { get; set; }
        public string LicenseNumber { get; set; }
    }

    public class FileUploadedSuccessfullyRequest
    {
        public string AppName { get; set; }
        public string BlobId { get; set; }
        public int KBSize { get; set; }
        public int Level { get; set; }
        public string LicenseNumber { get; set; }
        public List<DatabaseInfo> DatabaseList { get; set; }
        /// <summary>
        /// When this is left unset, as in the tests, it is sent as its zero value, Suspended.
        /// </summary>
        public BackupTypeEnum BackupType { get; set; }
    }

    public class BackupLevelModel
    {
        public DateTime CreationDateTime { get; set; }
        public List<DatabaseInfo> DatabaseList { get; set; }
    }
}
