/*
 * Keeps a flag file next to the executable whose presence means an error was recorded; the file's
 * text is that error message. Every operation swallows file-system exceptions, so callers never
 * see I/O failures. ExistsLastError reports false when the check itself fails.
 */
using System;
using System.IO;

namespace CloudDataRecoveryService.Helpers
{
    public class LastServiceBackupErrorHelper
    {
        private static string PathFileName
        {
            get
            {
                string fileName = "FLAG_FILE_BACKUP_LAST_ERROR";

                // Quotes are stripped from the command line to get the executable's folder; the
                // flag file sits inside that folder.
                return Path.Combine(Path.GetDirectoryName(Environment.CommandLine.Replace("\"", "")), fileName);
            }
        }

        public static void ClearLastError()
        {
            try {
                File.Delete(PathFileName);
            }
            catch { }
        }

        public static void GenerateLastError(string error)
        {
            try {
                // Replaces any earlier message.
                File.WriteAllText(PathFileName, error);
            }
            catch { }
        }

        public static bool ExistsLastError()
        {
            try {
                return File.Exists(PathFileName);
            }
            catch { }
            return false;
        }
    }
}
