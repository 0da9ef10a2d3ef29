/*
 * Sets Serilog to write a daily rolling file under logs beside the executable, then hands control
 * to the Windows service host, which blocks until the service stops.
 */
using Serilog;
using System;
using System.IO;
using System.ServiceProcess;

namespace CloudDataRecoveryService
{
    public static class Program
    {
        public static void Main()
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "log-.txt"), rollingInterval: RollingInterval.Day)
                .CreateLogger();

            ServiceBase.Run(new CloudDataRecoveryService());
        }
    }
}
