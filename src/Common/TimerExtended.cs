/*
 * A System.Timers.Timer that also carries a license number, API key and software type, fixed in
 * the constructor and exposed as read-only fields, so each timer instance keeps its own values.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;

namespace CloudDataRecoveryService.Common
{
    public class TimerExtended : System.Timers.Timer
    {
        public readonly string LicenseNumber;
        public readonly string ApiKey;
        public readonly string SoftwareType;
        public TimerExtended(string licenseNumber, string apiKey, string softwareType)
        {
            LicenseNumber = licenseNumber;
            ApiKey = apiKey;
            SoftwareType = softwareType;
        }
    }
}
