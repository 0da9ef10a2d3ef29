/*
 * Fetches a licence's data with a GET to the server's GetLicenseData, escaping the licence number
 * into the query string, and returns the reply without checking its Status.
 */
using CloudDataRecoveryService.Models;
using Newtonsoft.Json;
using System;
using System.Configuration;

namespace CloudDataRecoveryService.Helpers
{
    /// <summary>Client of the licensing server at LicensingApiBaseUrl.</summary>
    public class WebLicensingHelper
    {
        public ApiResponseLicense GetLicenseData(string licenseNumber)
        {
            var url = new Uri(ConfigurationManager.AppSettings["LicensingApiBaseUrl"].TrimEnd('/') + "/GetLicenseData?licenseNumber=" + Uri.EscapeDataString(licenseNumber));
            return JsonConvert.DeserializeObject<ApiResponseLicense>(WebClientHelper.Get(url));
        }
    }
}
