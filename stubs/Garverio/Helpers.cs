// Stand-in for the maker's shared library Garverio.Core.Helpers, which no registry serves:
// only the members this service calls, written from its callers.
using Microsoft.Win32;
using Serilog;
using System;
using System.IO;

namespace Garverio.Core.Helpers
{
    public static class ErrorHelper
    {
        /// <summary>The innermost exception of the chain.</summary>
        public static Exception GetInnerException(Exception ex)
        {
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }
    }

    public static class FileHelper
    {
        public static Stream GetFileStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }

    public static class RegisterHelper
    {
        /// <summary>A value of the 32-bit registry view, or null when the key or value is missing.</summary>
        public static string ReadKey32bit(RegistryHive hive, string key, string value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
            using (var subKey = baseKey.OpenSubKey(key))
            {
                return subKey?.GetValue(value) as string;
            }
        }
    }

    /// <summary>
    /// The Windows service manager is a host that is not here (Mono's ServiceController throws
    /// NotImplementedException), so starting and stopping a service is only logged.
    /// </summary>
    public static class WindowsServiceHelper
    {
        public static void Stop(string serviceName, int timeoutMilliseconds)
        {
            Log.Information("WindowsServiceHelper stand-in: stop {ServiceName} ({Timeout} ms)", serviceName, timeoutMilliseconds);
        }

        public static void Start(string serviceName, int timeoutMilliseconds)
        {
            Log.Information("WindowsServiceHelper stand-in: start {ServiceName} ({Timeout} ms)", serviceName, timeoutMilliseconds);
        }
    }
}
