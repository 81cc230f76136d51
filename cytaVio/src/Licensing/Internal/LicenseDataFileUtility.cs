namespace cytaVio.Licensing.Internal
{
    using System;
    using System.IO;
    using System.Text;

    using cytaVio.Licensing.Internal.Fallback;
    using cytaVio.Logging;
    using Environment = System.Environment;

    /// <summary>
    /// Utility methods for working with license data files.  License data files include:
    /// 1.	License key storage file (encrypted license key, in UTF-8 encoding).
    /// 2.	License activation storage file (product key and activation ID, in ASCII encoding).
    /// 3.  Fallback license activation storage file (fallback license data, in ASCII encoding).
    /// Note that license activation storage files and license key storage files use different
    /// character encodings.
    /// </summary>
    internal static class LicenseDataFileUtility
    {
        /// <summary>
        /// The debug logger for this class.
        /// </summary>
        private static readonly DebugLogger Debug = Log.Debug(typeof(LicenseDataFileUtility));

        /// <summary>
        /// Relative path to the folder where license key files are stored.
        /// Note that full path will actually be in the common ProgramData folder,
        /// and there is additional file path logic in <see cref="GetLicenseKeyStorageFilePath"/>.
        /// </summary>
        public const string LicenseKeyStorageFolderRelativePath = "ms-drivers";

        /// <summary>
        /// Relative path to the folder where license activation files are stored.
        /// Note that full path will actually be in the common ProgramData folder,
        /// and there is additional file path logic in <see cref="GetLicenseActivationStorageFilePath"/>.
        /// </summary>
        public const string LicenseActivationStorageFolderRelativePath = "icsxml";
        
        /// <summary>
        /// License data file max size for inclusion in log files, in bytes.
        /// </summary>
        private const long MaxLicenseDataFileSizeForLogInclusion = 32 * 1024;

        /// <summary>
        /// Gets the file path for the license key storage file.
        /// </summary>
        /// <param name="productVersionGuid">The product version GUID.</param>
        /// <returns>License key storage file path.</returns>
        public static string GetLicenseKeyStorageFilePath(string productVersionGuid)
        {
            // Second character, first character, remaining chars.
            string fileName = productVersionGuid.Substring(1, 1) + productVersionGuid.Substring(0, 1) +
                productVersionGuid.Substring(2);
            // CommonApplicationData is machine-wide, so every user on the machine resolves the
            // same license key file.
            string folderGuidPath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), LicenseKeyStorageFolderRelativePath);
            return Path.Combine(folderGuidPath, fileName);
        }

        /// <summary>
        /// Gets the file path for the license activation storage file.
        /// </summary>
        /// <param name="productVersionGuid">The product version GUID.</param>
        /// <returns>License activation storage file path.</returns>
        public static string GetLicenseActivationStorageFilePath(string productVersionGuid)
        {
            // The name is the GUID with characters 1 and 3 swapped and the rest in place; e.g.
            // "ABCDEF" becomes "ADCBEF". The GUID must be at least 5 characters long.
            string fileName = productVersionGuid.Substring(0, 1) + productVersionGuid.Substring(3, 1) +
                productVersionGuid.Substring(2, 1) + productVersionGuid.Substring(1, 1) +
                productVersionGuid.Substring(4);
            string folderGuidPath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), LicenseActivationStorageFolderRelativePath);
            return Path.Combine(folderGuidPath, fileName);
        }
        
        /// <summary>
        /// Logs general info about all license storage files with the provided product version GUID.
        /// Includes:
        /// 1.  License key storage file.
        /// 2.  License activation storage file.
        /// 3.  Fallback license activation storage file.
        /// </summary>
        /// <param name="logLevel">General log level.</param>
        /// <param name="logLevelSensitive">
        /// Log level for logging license data file paths, which are location-sensitive and
        /// may not be desirable for developer log files etc.
        /// </param>
        /// <param name="productVersionGuid">
        /// The product version GUID.
        /// </param>
        public static void LogLicenseStorageFilesInfo(int logLevel, int logLevelSensitive,
            string productVersionGuid)
        {
            // File paths are logged at logLevelSensitive only; this general line contains just the
            // GUID.
            Debug.Log(logLevel, "License storage files info for product version GUID {0}:",
                productVersionGuid);
            
            // License key storage file info.
            string licenseKeyStorageFilePath = GetLicenseKeyStorageFilePath(
                productVersionGuid);
            // The three files are logged in a fixed order: key, activation, fallback.
            LogLicenseStorageFileInfo(logLevel, logLevelSensitive, licenseKeyStorageFilePath,
                "License key storage");
            
            // License activation storage file info.
            string licenseActivationStorageFilePath = GetLicenseActivationStorageFilePath(
                productVersionGuid);
            LogLicenseStorageFileInfo(logLevel, logLevelSensitive, licenseActivationStorageFilePath,
                "License activation storage");
            
            // Fallback license activation storage file info.
            string fallbackActivationDataFilePath = FallbackActivationDataFileUtility.
                GetFallbackActivationDataFilePath(productVersionGuid);
            LogLicenseStorageFileInfo(logLevel, logLevelSensitive, fallbackActivationDataFilePath,
                "Fallback license activation storage");
        }
        
        /// <summary>
        /// Logs info about one license storage file with the provided file path.
        /// </summary>
        /// <param name="logLevel">General log level.</param>
        /// <param name="logLevelSensitive">
        /// Log level for logging license data file paths, which are location-sensitive and
        /// may not be desirable for developer log files etc.
        /// </param>
        /// <param name="storageFilePath">
        /// The license storage file path.
        /// </param>
        /// <param name="storageFileDescription">
        /// File description included in info log (e.g. "License key storage").
        /// </param>
        private static void LogLicenseStorageFileInfo(int logLevel, int logLevelSensitive,
            string storageFilePath, string storageFileDescription)
        {
            // The path goes to the sensitive log level, while the file details are built lazily at
            // the general level.
            Debug.Log(logLevelSensitive, "Looking for {0} file at path \"{1}\"...",
                storageFileDescription.ToLower(), storageFilePath);
            // The lambda means no file system access happens unless logLevel is enabled.
            Debug.Log(logLevel, () => CreateLicenseStorageFileInfoLogString(storageFilePath,
                storageFileDescription));
        }

        /// <summary>
        /// Creates a string to include in a log file with information about a license storage file.
        /// </summary>
        /// <param name="storageFilePath">
        /// The license storage file path.
        /// </param>
        /// <param name="storageFileDescription">
        /// File description included in info log (e.g. "License key storage").
        /// </param>
        /// <returns>License storage file info string.</returns>
        private static string CreateLicenseStorageFileInfoLogString(string storageFilePath,
            string storageFileDescription)
        {
            StringBuilder logStringBuilder = new StringBuilder();
            CreateLicenseStorageFileInfoLogStringInternal(logStringBuilder, storageFilePath,
                storageFileDescription);
            return logStringBuilder.ToString();
        }

        /// <summary>
        /// Builds a string to include in a log file with information about a license storage file.
        /// </summary>
        /// <param name="logStringBuilder">
        /// String builder that we should add log lines to.
        /// </param>
        /// <param name="storageFilePath">
        /// The license storage file path.
        /// </param>
        /// <param name="storageFileDescription">
        /// File description included in info log (e.g. "License key storage").
        /// </param>
        private static void CreateLicenseStorageFileInfoLogStringInternal(StringBuilder logStringBuilder,
            string storageFilePath, string storageFileDescription)
        {
            // A directory at the file path is reported separately from a missing file.
            if (!File.Exists(storageFilePath))
            {
                if (Directory.Exists(storageFilePath))
                {
                    logStringBuilder.AppendFormat("{0} file system entry found, but it is a directory, " +
                        "not a file.  Cannot get file info.", storageFileDescription);
                    logStringBuilder.AppendLine();
                    return;
                }
                
                logStringBuilder.AppendFormat("{0} file not found.  Cannot get file info.",
                    storageFileDescription);
                logStringBuilder.AppendLine();
                return;
            }
            
            FileInfo fileInfo = null;
            // If FileInfo cannot be created, the failure is logged and the method returns before
            // any file details are written.
            try
            {
                fileInfo = new FileInfo(storageFilePath);
            }
            catch (System.Security.SecurityException ex)
            {
                logStringBuilder.AppendFormat("Failed to get file info for {0} file.",
                    storageFileDescription.ToLowerInvariant());
                logStringBuilder.AppendLine();
                Debug.LogException(ex);
                logStringBuilder.AppendLine();
            }
            catch (UnauthorizedAccessException ex)
            {
                logStringBuilder.AppendFormat("Failed to get file info for {0} file.",
                    storageFileDescription.ToLowerInvariant());
                logStringBuilder.AppendLine();
				logStringBuilder.Append(ex);
				logStringBuilder.AppendLine();
            }
            if (fileInfo == null)
            {
                return;
            }

            // Rechecks existence because the file can disappear after the File.Exists check.
            if (!fileInfo.Exists)
            {
                logStringBuilder.AppendFormat("{0} file not found.  Cannot get file info.",
                    storageFileDescription);
                logStringBuilder.AppendLine();
            }

            logStringBuilder.AppendFormat("{0} file found.  File info:", storageFileDescription);
            logStringBuilder.AppendLine();
            logStringBuilder.AppendFormat("{0} file creation time: {1:yyyy-MM-dd HH:mm:ss} " +
                "({2:yyyy-MM-dd HH:mm:ss} UTC)", storageFileDescription,
                fileInfo.CreationTime, fileInfo.CreationTimeUtc);
            logStringBuilder.AppendLine();
            logStringBuilder.AppendFormat("{0} file last modified time: {1:yyyy-MM-dd HH:mm:ss} " +
                "({2:yyyy-MM-dd HH:mm:ss} UTC)", storageFileDescription,
                fileInfo.LastWriteTime, fileInfo.LastWriteTimeUtc);
            logStringBuilder.AppendLine();
            logStringBuilder.AppendFormat("{0} file last access time: {1:yyyy-MM-dd HH:mm:ss} " +
                "({2:yyyy-MM-dd HH:mm:ss} UTC)", storageFileDescription,
                fileInfo.LastAccessTime, fileInfo.LastAccessTimeUtc);
            logStringBuilder.AppendLine();
            long fileSizeInBytes = fileInfo.Length;
            logStringBuilder.AppendFormat("{0} file size: {1} bytes", storageFileDescription,
                fileSizeInBytes);
            logStringBuilder.AppendLine();
            
            if (fileSizeInBytes == 0)
            {
                logStringBuilder.AppendFormat("{0} file content:  <File is empty>", storageFileDescription);
                logStringBuilder.AppendLine();
                return;
            }
            
            // Files over 32 KiB (32,768 bytes) are not read, which keeps log entries bounded.
            if (fileSizeInBytes > MaxLicenseDataFileSizeForLogInclusion)
            {
                logStringBuilder.AppendFormat("{0} file content:  <Not included because file is too large>",
                    storageFileDescription);
                logStringBuilder.AppendLine();
                return;
            }
            
            // The whole file is written as hex with no separators, e.g. bytes 0x0A 0xFF become
            // "0AFF".
            byte[] licenseFileContent = File.ReadAllBytes(storageFilePath);
            logStringBuilder.AppendFormat("{0} file content:  {1}", storageFileDescription,
                BitConverter.ToString(licenseFileContent).Replace("-", string.Empty));
            logStringBuilder.AppendLine();
        }
    }
}
