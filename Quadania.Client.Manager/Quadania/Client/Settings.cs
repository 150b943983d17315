using System;
using System.IO;

namespace Quadania.Client
{
    /// <summary>
    /// Service constants and helpers for the client's Windows folder, download folder and platform
    /// image paths.
    /// </summary>
    public class Settings
    {
        // service details
        public const string SERVICENAME = "quadaNia";
        public const string SERVICEDISPLAYNAME = "quadaNia Client";
        public const string SERVICEDESCRIPTION = "Provides instant system management.";
        public const int DEFAULTUPDATEFREQUENCY = 30;
        public const int DEFAULTAPPLICATIONTIMEOUT = 10800000;            // 3h

        public const string DEFAULTWEBSERVICELOCATION = "http://quadania";

        public const string MINDATEVALUE = "1970-01-01 00:00:00";
        public const string MAXDATEVALUE = "2051-01-01 00:00:00";

        public const string SHOWINUSERDESKTOP = "/QUADANIASHOW";
        public static string GetDownloadPath()
        {
            string downloadPath = Path.Combine(Environment.ExpandEnvironmentVariables("%SYSTEMROOT%"), SERVICENAME);

            if (!Directory.Exists(downloadPath))
            {
                Directory.CreateDirectory(downloadPath);
            }
            downloadPath = Path.Combine(downloadPath, "download");
            if (!Directory.Exists(downloadPath))
            {
                Directory.CreateDirectory(downloadPath);
            }
            return downloadPath;
        }

        /// <summary>
        /// Cuts the path from the first ":\" through the first ".wim"; both must be present with
        /// ".wim" after the drive prefix, or Substring throws. Example: "x /f D:\img\a.wim /q"
        /// gives ":\img\a.wim", starting at the colon so the drive letter is dropped.
        /// </summary>
        public static string GetPlatformImagePath(string setupParameters)
        {
            int suffixIndex = setupParameters.IndexOf(".wim", StringComparison.OrdinalIgnoreCase);
            int prefixIndex = setupParameters.IndexOf(":\\", StringComparison.OrdinalIgnoreCase);
            return setupParameters.Substring(prefixIndex, suffixIndex + 4 - prefixIndex);
        }

        public static string GetPlatformDownloadPath(string imagePath)
        {
            // Substring(2) drops two leading characters, so "D:\img\a.wim" maps to
            // "%SYSTEMROOT%\quadaNia\img\a.wim"; a path shorter than two characters throws.
            string platformDownloadPath = Path.Combine(GetQuadaNiaPath(), imagePath.Substring(2));
            string directoryPath = Path.GetDirectoryName(platformDownloadPath);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            return platformDownloadPath;

        }
        public static string GetQuadaNiaPath()
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables("%SYSTEMROOT%"), SERVICENAME);
        }

        /// <summary>
        /// Returns the drive of the system folder without a trailing separator, e.g. "C:"; on any
        /// failure it returns an empty string.
        /// </summary>
        public static string GetSystemDrive()
        {
            try
            {
                return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
