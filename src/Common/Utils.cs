/*
 * License checks, setup download and archive helpers for the cloud backup service.
 * ValidateAndGetLicense fetches license data and runs ValidateLicense, which stops at the first
 * failing rule by throwing. When asked to, it also compares used space against the purchased
 * quota, may delete backups automatically, and sends a warning email. DownloadSetup validates the
 * license first, then uses its modules to choose which installer to fetch from the update listing.
 * CalculateKBUsed and getRecoveryBackups read the stored backup list, which is how callers get the
 * used-space figure that ValidateLicense checks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using CloudDataRecoveryService.Helpers;
using System.IO;
using SharpCompress.Writers;
using SharpCompress.Common;
using Serilog;
using Garverio.Core.Helpers;
using System.Diagnostics;
using CloudDataRecoveryService.Models;
using System.Threading.Tasks;
using System.Linq;
using System.Data;
using SharpCompress.Archives;
using System.Security.Cryptography;
using System.Globalization;

namespace CloudDataRecoveryService.Common
{
    public static class Utils
    {



        /// <summary>
        /// Returns the download filename prefix for an application prefix. The Constants lookup
        /// uses an indexer, so a prefix missing from that dictionary throws before any module is
        /// examined. Only prefix "R" is refined: if any licensed module code is in the fixed list,
        /// the fixed alternative name is returned instead. Otherwise, or for any other prefix, the
        /// mapped name is returned unchanged.
        /// </summary>
        public static string GetPrefixFilenameDownloadSetup(List<ApiLicenseItem> modules, string appPrefix )
        {
            var list = new List<string>() { "LS EASYAVA", "LS EASYCON", "LS EASYCONMAG", "LS EASYEDU", "LS EASYMAGFAT", "LTD EASYAVA", "LTD EASYCON", "LTD EASYCONMAG", "LTD EASYEDU", "LTD EASYMAGFAT" };

            string downloadPrefixFilename =  Constants.GetDownloadPrefixFilename()[appPrefix];

            if (appPrefix != "R")
                return downloadPrefixFilename;

            foreach (var module in modules)
            {
                if (list.Contains(module.ItemCode))
                    return "EasyAutomation";
            }
            return downloadPrefixFilename;
        }


        public static ApiResponseLicense GetLicenseData(string licenseNumber)
        {
            var webLicensingHelper = new WebLicensingHelper();
            return webLicensingHelper.GetLicenseData(licenseNumber);
        }

        /// <summary>
        /// Throws an exception with a user-facing message at the first failed check, in this order:
        /// API status, license state, expiration date, VAT number match, cloud module presence, and
        /// then, only when checkSize is true, available space. Returning normally means every
        /// requested check passed.
        /// </summary>
        public static void ValidateLicense(ApiResponseLicense apiResponse, string vatNumber = null, int addDaysToExpirationDate = 0, bool? checkSize = false, int? currentKBUsed = 0, List<CloudDataRecoveryBackupItem> backupsList = null)
        {
            if (!apiResponse.Status)
                throw new Exception(apiResponse.Message);

            // Only the first eight characters of ExpirationDate are parsed, as yyyyMMdd.
            // addDaysToExpirationDate moves the deadline later, giving a grace period. The license
            // counts as expired only once today's date is strictly after that day.
            var expirationDate = (DateTime.ParseExact(apiResponse.Response.ExpirationDate.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture)).AddDays(addDaysToExpirationDate);

            int[] validStates = new int[] { 1, 2, 4 };
            if (!validStates.Contains(apiResponse.Response.LicenseStatus))
                throw new Exception(string.Format("Status licenza errato. VALORE STATUS = {0}", apiResponse.Response.LicenseStatus));

            if (DateTime.Now.Date > expirationDate.Date)
                throw new Exception($"La licenza {apiResponse.Response.LicenseNumber} risulta essere scaduta il {expirationDate.ToString("dd/MM/yyyy")}");


            // A null vatNumber skips the customer VAT comparison entirely.
            if (vatNumber != null && apiResponse.Response.Customer.VatNumber != vatNumber)
                throw new Exception("La partita iva inserita non risulta collegata alla licenza inserita.");

            //Verifico se la licenza ha acquistato il modulo cloud rec
            int cloudRecSize = 0;
            // Quota units add up across modules. For example, the 3 and 10 variants together give
            // cloudRecSize 13. A license with no matching module, or an empty module list, leaves
            // 0 and is rejected just below.
            foreach (ApiLicenseItem licenseModule in apiResponse.Response.LicenseModules)
            {
                if (licenseModule.ItemCode == "LTD MODULOCLOUDREC")
                    cloudRecSize += 3;
                else if (licenseModule.ItemCode == "LTD MODULOCLOUDREC10")
                    cloudRecSize += 10;
                else if (licenseModule.ItemCode == "LTD MODULOCLOUDREC50")
                    cloudRecSize += 50;


            }
            if (cloudRecSize == 0)
                throw new Exception("Attenzione, per la licenza indicata non è presente il modulo di backup cloud. Contattare il proprio referente commerciale.");

            //Controllo spazio disponibile solo se richiesto
            if (Convert.ToBoolean(checkSize))
            {
                // The quota is expressed in KB, with each unit worth 1024*1024 KB. For
                // cloudRecSize 13 that is 13631488 KB. If currentKBUsed is null, both comparisons
                // are false and nothing here throws.
                int diskTotalSize = (1024 * 1024) * cloudRecSize;
                if (currentKBUsed >= diskTotalSize)
                    throw new Exception("Attenzione, per la licenza indicata lo spazio disponibile è terminato. Contattare il proprio referente commerciale.");

                // The warning threshold is 80% of the quota, so 13 units give 10905190.4 KB.
                // Crossing it first triggers automatic cleanup, and the email goes out only if
                // usage is still above the threshold afterwards.
                var totalKBDisponibleBeforeSendEmail = ((1024 * 1024) * cloudRecSize) * 0.8;
                if (Convert.ToBoolean(checkSize))
                {
                    if (currentKBUsed >= totalKBDisponibleBeforeSendEmail)
                    {
                        var dmHelper = new DatabaseManagerHelper(apiResponse.Response.LicenseNumber);
                        if (backupsList != null && currentKBUsed.HasValue)
                        {
                            // Automatic removal needs both the backup list and a known usage.
                            // Without them, going over the threshold produces no cleanup and no
                            // email.
                            var idsToRemove = dmHelper.BackupToRemoveAutomatically(backupsList, (int)currentKBUsed, totalKBDisponibleBeforeSendEmail);
                            if (idsToRemove.Count > 0)
                                dmHelper.DeleteBackups(idsToRemove);

                            // Usage is reduced by the sizes of the backups chosen for removal,
                            // taken from the list passed in. This recomputes the figure locally
                            // instead of querying the server again after DeleteBackups.
                            currentKBUsed -= backupsList.Where(backup => idsToRemove.Contains(backup.Id)).Sum(x => x.KBSize);
                            if (currentKBUsed >= totalKBDisponibleBeforeSendEmail)
                                sendEmail(new NotificationHubHelper(LocalDatabase.Get().ApiKey,apiResponse.Response.LicenseNumber),
                                    subject:"[BACKUP CLOUD] Attenzione", 
                                    body: $"Gentile utente, per la licenza {apiResponse.Response.LicenseNumber} lo spazio disponibile sta per terminare. Contattare il proprio referente commerciale.",
                                    recipients: new List<string>() { apiResponse.Response.Customer.Email, apiResponse.Response.Supplier.Email }
                                    );
                        }


                    }

                }

            }

        }


            /// <summary>
            /// Delivery failures are logged and swallowed, so a notification problem never makes an
            /// otherwise valid license check fail.
            /// </summary>
            public static void sendEmail(NotificationHubHelper notificationHubHelper, string subject, string body, List<string> recipients)
        {
            try
            {
                notificationHubHelper.SendListMessages(subject, body, recipients);
            }
            catch (Exception ex)
            {
                Log.Error("Errore durante l'invio dell'email => {emailEx}", ex);
            }


        }

        /// <summary>
        /// Fetches the license and applies ValidateLicense with the same optional arguments. The
        /// response is returned only if every check passes.
        /// </summary>
        public static ApiResponseLicense ValidateAndGetLicense(string licenseNumber, string vatNumber = null, int addDaysToExpirationDate = 0, bool? checkSize = false, int? currentKBUsed = 0, List<CloudDataRecoveryBackupItem> backupsList = null)
        {
            var apiResponse = GetLicenseData(licenseNumber);

            ValidateLicense(apiResponse, vatNumber, addDaysToExpirationDate, checkSize, currentKBUsed, backupsList);

            return apiResponse;

        }


        /// <summary>
        /// Runs an external command with no window and with both output streams captured. The call
        /// blocks until the process ends.
        /// </summary>
        public static void ProcessWaitForExit(string command, string argument)
        {
            try
            {
                using (Process process = new Process())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = true;

                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;


                    startInfo.FileName = command;
                    startInfo.Arguments = argument;


                    process.StartInfo = startInfo;
                    process.Start();
                    // Standard error is read alongside standard output, so a child that fills it
                    // first does not block.
                    var standarderrorTask = process.StandardError.ReadToEndAsync();
                    string standardoutput = process.StandardOutput.ReadToEnd();
                    if (!string.IsNullOrEmpty(standardoutput))
                        Log.Information(standardoutput);

                    // Standard output is logged as information, and standard error is logged as an
                    // error, before the exit code is checked.
                    string standarderror = standarderrorTask.Result;
                    if (!string.IsNullOrEmpty(standarderror))
                        Log.Error(standarderror);


                    process.WaitForExit();
                    // A non-zero exit code becomes an exception that carries the captured error
                    // text. Output has already been logged even in this failure case.
                    if (process.ExitCode != 0)
                        throw new Exception(command + " exited with code " + process.ExitCode + ": " + standarderror);
                }
            }
            catch (Exception ex) { throw ex; }
        }

        /// <summary>
        /// The license is validated before anything is downloaded, so an invalid license throws
        /// here. The resulting module list decides the filename prefix.
        /// </summary>
        public static DownloadSetupAsynchResult DownloadSetup(string workingSpaceDirectory, ApplicationItem applicationItem)
        {
            string downloadPrefixFilename = Utils.GetPrefixFilenameDownloadSetup(
                modules: Utils.ValidateAndGetLicense(licenseNumber: applicationItem.LicenseNumber, vatNumber: applicationItem.VatNumber).Response.LicenseModules,
               appPrefix: applicationItem.Prefix);


            var webData = WebClientHelper.Get("https://updates.example/app-update/downloads/");

            Regex regex = new Regex("HREF=\"/app-update/downloads/(.*?).exe\"", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // Each match is an HREF fragment for an .exe under the downloads path. It is rebuilt
            // into an absolute URL by removing the attribute syntax and adding the host.
            var matches = regex.Matches(webData);
            foreach (var match in matches)
            {
                string matchString = match.ToString();
                matchString = "https://updates.example" + matchString.Replace("HREF=\"", "").Replace("\"", "");

                // The first URL containing the prefix anywhere is downloaded and returned. Listing
                // order therefore decides which file wins when several match.
                if (matchString.Contains(downloadPrefixFilename))
                {
                    // The local file keeps the name it has on the server and is placed directly in
                    // the working directory.
                    string setupPathFileName = workingSpaceDirectory + "\\" + matchString.Replace("https://updates.example/app-update/downloads/", "");

                    using (WebClient client = new WebClient())
                    {
                        Console.WriteLine("Downloading File \"{0}\" from \"{1}\"", matchString, setupPathFileName);
                        client.DownloadFile(matchString, setupPathFileName);
                    }
                    return new DownloadSetupAsynchResult() { SetupPathFileName = setupPathFileName, Success = true };
                }
            }

            // Reached when the page has no links or none contain the prefix.
            throw new Exception("File to download not found!");
        }

        /// <summary>
        /// Creates or overwrites a Deflate zip archive. Each entry is named by file name only, so
        /// the source folder structure is not kept.
        /// </summary>
        public static void Compress(string fileName, IEnumerable<string> files)
        {
            using (var fileStream = File.Create(fileName))
            using (var writer = WriterFactory.Open(fileStream, ArchiveType.Zip, CompressionType.Deflate))
            {
                foreach (string file in files)
                    writer.Write(Path.GetFileName(file),  file);
            }
        }




        /// <summary>
        /// The archive format is detected from the stream. Directory entries are skipped, because
        /// ExtractFullPath recreates each file's relative folders under destinationDirectory, and
        /// existing files are overwritten.
        /// </summary>
        public static void ExtractAll(string sourceArchiveFileName, string destinationDirectory)
        {
            {
                using (var stream = File.OpenRead(sourceArchiveFileName))
                {

                    using (var reader = ArchiveFactory.Open(stream))
                    {
                        

                        foreach (var entry in reader.Entries)
                        {
                            if (!entry.IsDirectory)
                            {
                                entry.WriteToDirectory(destinationDirectory, new ExtractionOptions()
                                {
                                    ExtractFullPath = true,
                                    Overwrite = true
                                });
                            }
                        }

                    }

                }
            }
        }






        /// <summary>
        /// Total KB used is the sum of KBSize over backups with Level at least zero that are not
        /// marked deleted. A failed backup listing throws with the listing's message.
        /// </summary>
        public static async Task<int> CalculateKBUsed(string licenseNumber)
        {
            var localDatabaseModel = LocalDatabase.Get();
            var backups = await Task.Run(() => getRecoveryBackups(licenseNumber, localDatabaseModel));
            if (!backups.Status)
            {
                throw new Exception(backups.Message);

            }
            return backups.Response.Where(x => x.Level >= 0 && !x.Deleted).
                Sum(x => Convert.ToInt32(x.KBSize));

        }


        /// <summary>
        /// No exception escapes from here. Any failure is turned into a response with Status false
        /// and the innermost exception's message. The result is wrapped in an already-completed
        /// task. A null year is passed through as the request's Year.
        /// </summary>
        public static Task<ApiResponseCloudDataRecoveryBackups> getRecoveryBackups(string licenseNumber, LocalDatabaseModel localDatabaseModel, int? year = null)
        {

            var apiResult = new ApiResponseCloudDataRecoveryBackups();

            try
            {
                NotificationHubHelper notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, licenseNumber);
                apiResult = notificationHubHelper.GetCloudDataRecoveryBackups(new GetCloudDataRecoveryBackupsRequest()
                {
                    Year = year,

                    LicenseNumber = licenseNumber
                });


            }
            catch (Exception ex)
            {
                ex = ErrorHelper.GetInnerException(ex);
                apiResult = new ApiResponseCloudDataRecoveryBackups() { Status = false, Message = ex.Message };
            }

            return Task.FromResult(apiResult);
        }
    }
}
