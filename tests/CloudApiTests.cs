/*
 * Tests the cloud API calls made through NotificationHubHelper and the code built on it. One test
 * registers two uploads and deletes one of them through DatabaseManagerHelper. The other sends a
 * mail through Utils.sendEmail and then reads the API's message log.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Xunit;
using static CloudDataRecoveryService.Tests.TestEnvironment;

namespace CloudDataRecoveryService.Tests
{
    /// <summary>Calls of the cloud API, against its stand-in.</summary>
    public class CloudApiTests
    {
        [Fact]
        public void DeleteBackupsMarksTheChosenBackupsDeleted()
        {
            var license = NewLicense("973");
            Save(Item(license, "G", null));
            var api = new NotificationHubHelper(ApiKey, license);
            // Levels 0 and 1 are registered, giving two ids in level order. Each answer's Response
            // holds the new id as an object, so it is converted.
            var ids = Enumerable.Range(0, 2).Select(level => Convert.ToInt32(api.FileUploadedSuccessfully(new FileUploadedSuccessfullyRequest
            {
                LicenseNumber = license,
                BlobId = license + "_" + level + ".ZIP",
                Level = level,
                KBSize = 100,
                DatabaseList = new List<DatabaseInfo> { new DatabaseInfo { Alias = "G_CFG" } }
            }).Response)).ToList();

            // Only the first id is deleted, so the flags read in id order must be true, then
            // false. Single also checks that each id appears exactly once.
            new DatabaseManagerHelper(license).DeleteBackups(new List<int> { ids[0] });

            var backups = api.GetCloudDataRecoveryBackups(new GetCloudDataRecoveryBackupsRequest { LicenseNumber = license }).Response;
            Assert.Equal(new[] { true, false }, ids.Select(id => backups.Single(x => x.Id == id).Deleted));
        }

        [Fact]
        public void SendEmailReachesTheCloudApi()
        {
            var license = NewLicense("973");
            // The licence in the subject lets Contains match only this test's message.
            var subject = "[BACKUP CLOUD] " + license;

            Utils.sendEmail(new NotificationHubHelper(ApiKey, license), subject, "body", new List<string> { "customer@example.com" });

            // Unlike Post, this does not trim the base URL, so the setting must end with a slash
            // for this path to resolve.
            var messages = WebClientHelper.Get(ConfigurationManager.AppSettings["CloudApiBaseUrl"] + "messages");
            Assert.Contains(subject, messages);
        }
    }
}
