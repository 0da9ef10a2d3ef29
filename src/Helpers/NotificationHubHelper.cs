/*
 * Turns each cloud API call into a typed method over one private Post, which reads the base URL
 * from the app settings on every call and deserializes the reply into the response type. The
 * licence number given at construction fills the requests of GetLastBackup, GetUploadSasUri,
 * GetRestoreFiles and DeleteBackups. GetCloudDataRecoveryBackups and FileUploadedSuccessfully send
 * a request the caller builds, so that request carries its own licence number. Post never checks
 * the reply's Status, so each caller must.
 */
using CloudDataRecoveryService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace CloudDataRecoveryService.Helpers
{
    /// <summary>
    /// Client of the cloud API: every call posts JSON to CloudApiBaseUrl + its name, with the API
    /// key as the bearer token.
    /// </summary>
    public class NotificationHubHelper
    {
        /// <summary>
        /// Sent as the token of every call.
        /// </summary>
        private readonly string apiKey;
        /// <summary>
        /// Used only by the methods that build their own request.
        /// </summary>
        private readonly string licenseNumber;

        public NotificationHubHelper(string apiKey, string licenseNumber)
        {
            this.apiKey = apiKey;
            this.licenseNumber = licenseNumber;
        }

        private T Post<T>(string method, object request)
        {
            // TrimEnd leaves exactly one slash whether or not the setting ends in one: a base of
            // "/api/" or "/api" both give "/api/GetLastBackup".
            var url = new Uri(ConfigurationManager.AppSettings["CloudApiBaseUrl"].TrimEnd('/') + "/" + method);
            // Errors from PostJson or from deserializing reach the caller unchanged, and a reply
            // with Status false is returned as it is.
            return JsonConvert.DeserializeObject<T>(WebClientHelper.PostJson(url, request, genericToken: apiKey));
        }

        public ApiResponse SendListMessages(string subject, string body, List<string> recipients)
        {
            return Post<ApiResponse>("SendListMessages", new SendListMessagesRequest { Subject = subject, Content = body, Receivers = recipients });
        }

        public ApiResponseCloudDataRecoveryBackups GetCloudDataRecoveryBackups(GetCloudDataRecoveryBackupsRequest request)
        {
            return Post<ApiResponseCloudDataRecoveryBackups>("GetCloudDataRecoveryBackups", request);
        }

        public ApiResponseLastBackup GetLastBackup()
        {
            return Post<ApiResponseLastBackup>("GetLastBackup", new LastBackupRequest { LicenseNumber = licenseNumber });
        }

        public ApiResponseObject GetUploadSasUri()
        {
            // Reuses the last-backup request, which carries only the licence number.
            return Post<ApiResponseObject>("GetUploadSasUri", new LastBackupRequest { LicenseNumber = licenseNumber });
        }

        public ApiResponseObject FileUploadedSuccessfully(FileUploadedSuccessfullyRequest request)
        {
            return Post<ApiResponseObject>("FileUploadedSuccessfully", request);
        }

        public ApiResponseRestore GetRestoreFiles(int id)
        {
            return Post<ApiResponseRestore>("GetRestoreFiles", new GetRestoreFilesRequest { Id = id, LicenseNumber = licenseNumber });
        }

        public ApiResponse DeleteBackups(List<int> ids)
        {
            return Post<ApiResponse>("DeleteBackups", new DeleteBackupsRequest { LicenseNumber = licenseNumber, Ids = ids });
        }
    }
}
