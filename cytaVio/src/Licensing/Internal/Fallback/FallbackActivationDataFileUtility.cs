/*
 * Keeps licensing fallback activation data in one file per product-version GUID, inside a hidden
 * directory under the machine-wide common application data folder, and reads it back only after
 * checking its format and signature. The public entry points open the file through a retry loop
 * and pass the stream to ReadFallbackActivationData or WriteFallbackActivationData. Those two
 * convert between a FallbackActivationData object and a text of three dot-separated base-64 parts:
 * a JSON header, a JSON main payload and an HMAC-SHA256 of the main payload bytes. Reading checks
 * the header and verifies the signature before the main payload is parsed and type-checked, and
 * any mismatch throws InvalidFallbackActivationDataException. A missing or zero-length file comes
 * back as null rather than as an error. After a read or update completes, the directory and file
 * are given everyone-full-control permissions, and failures at that step are only logged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Threading;
using cytaVio.Logging;
using Environment = System.Environment;
using System;

using LitJson;

namespace cytaVio.Licensing.Internal.Fallback
{

    /// <summary>
    /// All members are static. Coordination between processes that touch the same file rests only
    /// on the FileMode, FileAccess and FileShare values chosen when each method opens it.
    /// </summary>
    internal static class FallbackActivationDataFileUtility
    {

        #region Constant Class Fields

        /// <summary>
        /// Appended to the CommonApplicationData folder by GetFallbackActivationDataDirectoryPath,
        /// so every product-version file for every user on the machine lands in this one directory.
        /// </summary>
        public const string FallbackActivationDataDirectoryName = @"comdat";

        private static readonly DebugLogger Debug = Log.Debug(typeof(FallbackActivationDataFileUtility));

        /// <summary>
        /// Entry n-1 is the wait in milliseconds after failed try n. There are nine entries for ten
        /// tries because no wait follows the last try. The worst case waits
        /// 50+100+200+500+4×1000+2000 = 6850 ms in total. If MaxFallbackActivationDataFileOpenTries
        /// is raised above ten, this array must grow too, or the indexing in
        /// OpenFallbackActivationDataFile throws IndexOutOfRangeException.
        /// </summary>
        private static readonly int[] InterFallbackActivationDataFileOpenTrySleepTimes = new int[]
        {
            50,
            100,
            200,
            500,
            1000,
            1000,
            1000,
            1000,
            2000
        };

        /// <summary>
        /// Counts the first attempt as well, so a value of ten means one attempt plus nine retries.
        /// </summary>
        private const int MaxFallbackActivationDataFileOpenTries = 10;

        /// <summary>
        /// Written into both the header and the main payload. Reading rejects a file whose header
        /// carries any other value.
        /// </summary>
        private const string FallbackActivationDataFileFormatString = @"zsfad"; // cytaVio fallback activation data

        /// <summary>
        /// Reading accepts this exact version only, and both payloads must carry it.
        /// </summary>
        private const int CurrentFallbackActivationDataFileFormatVersion = 0;

        /// <summary>
        /// The header and the main payload reuse the same two keys. This causes no clash because
        /// each payload is its own JSON object.
        /// </summary>
        private const string HeaderPayloadFormatStringKey = @"f";

        private const string HeaderPayloadFormatVersionKey = @"v";

        private const string MainPayloadFormatStringKey = @"f";

        private const string MainPayloadFormatVersionKey = @"v";

        /// <summary>
        /// Every main-payload key from here down must be present in the JSON, even when its value
        /// is null, because GetValueFromPayloadJsonData throws on a missing key.
        /// </summary>
        private const string MainPayloadLimeLmProductVersionGuidKey = @"llmpvg";

        private const string MainPayloadCytavioSystemSerialNumberKey = @"zsssn";

        private const string MainPayloadLicenseKeyKey = @"lk";

        private const string MainPayloadLicenseValidProductIdsKey = @"lvpis";

        private const string MainPayloadIsLicenseVersionLockedKey = @"livl";

        /// <summary>
        /// This is the only main-payload string that reading accepts as null.
        /// </summary>
        private const string MainPayloadLicenseMaximumValidVersionKey = @"lmvv";

        private const string MainPayloadIsLicenseExpiringKey = @"lie";

        /// <summary>
        /// Holds a date/time string when the license is expiring, and JSON null otherwise.
        /// </summary>
        private const string MainPayloadLicenseExpirationDateTimeKey = @"ledt";

        private const string MainPayloadLicenseValidFeatureIdsKey = @"lvfis";

        /// <summary>
        /// The base-64 alphabet contains no '.', so well-formed contents split into exactly three
        /// parts.
        /// </summary>
        private const char ActivationDataPayloadSeparatorChar = '.';

        /// <summary>
        /// Always writes seven fraction digits plus the offset designator K. K gives "Z" for UTC
        /// values, an offset such as "+02:00" for local values, and nothing for unspecified kinds.
        /// </summary>
        private const string DateTimeSerializationFormatString = @"yyyy-MM-dd'T'HH:mm:ss.fffffffK";

        /// <summary>
        /// The F specifiers make the fraction digits optional on parse, so strings with fewer or no
        /// fraction digits are accepted as well as the seven-digit form written above.
        /// </summary>
        private const string DateTimeDeserializationFormatString = @"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK";

        /// <summary>
        /// Key for the HMAC that signs the main payload on write and verifies it on read. Contents
        /// written under one key fail VerifyV0Signature under any other key, and the read then
        /// throws instead of returning data.
        /// </summary>
        private static readonly byte[] SigningKey = new byte[]
        {
            0x00 // SIGNING_KEY_PLACEHOLDER
        };

        #endregion


        #region Static Methods

        /// <summary>
        /// Builds the path from the machine-wide common application data folder, so every user and
        /// process on the machine resolves the same directory.
        /// </summary>
        public static string GetFallbackActivationDataDirectoryPath()
        {

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                FallbackActivationDataDirectoryName);
        }

        /// <summary>
        /// The file name is the GUID with some characters swapped by
        /// GetFallbackActivationDataFileName, so each product version gets its own file.
        /// </summary>
        public static string GetFallbackActivationDataFilePath(string limeLmProductVersionGuid)
        {
            return Path.Combine(
                GetFallbackActivationDataDirectoryPath(),
                GetFallbackActivationDataFileName(limeLmProductVersionGuid));
        }

        /// <summary>
        /// Returns null when the file is missing or empty. Malformed or wrongly signed contents
        /// throw InvalidFallbackActivationDataException, and open failures that outlast the retries
        /// throw Exception. The permission step runs only when a read returns normally.
        /// </summary>
        public static FallbackActivationData ReadFallbackActivationDataFile(string limeLmProductVersionGuid)
        {

            Debug.LogVerbose("Reading fallback licensing system activation data file...");

            FallbackActivationData fallbackActivationData = null;

            try
            {

                // FileShare.Read lets other readers open the file concurrently. It fails while an
                // updater holds the file with FileShare.None, and that failure goes into the retry
                // loop.
                using (FileStream fallbackActivationDataFileStream = OpenFallbackActivationDataFile(
                    limeLmProductVersionGuid,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    fallbackActivationData = ReadFallbackActivationData(
                        fallbackActivationDataFileStream,
                        SigningKey);
                }

            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // This catch receives the FileNotFoundException rethrown by
                // OpenFallbackActivationDataFile, which carries the file path. That path is
                // included in the log entry.
                Debug.LogVerbose(new
                {
                    Message = "Fallback licensing system actiation data file not found.  No activation data available.",
                    Exception = fileNotFoundException
                });

                // NOTE:  Treat missing fallback activation data file as if it was an empty/blank/zero-length file by returning null.
                return null;
            }


            // This line is reached for both a real result and null from an empty file. It is
            // skipped when the data is invalid, because that exception leaves the method first.
            TryEnsureFallbackActivationDataPermissions(limeLmProductVersionGuid);

            return fallbackActivationData;
        }

        /// <summary>
        /// Rewrites the file only when its current contents cannot be read, are empty, or differ
        /// from the new data by CheckEqual. An unchanged file is left untouched, apart from the
        /// permission step.
        /// </summary>
        public static void UpdateFallbackActivationDataFileIfChanged(
            string limeLmProductVersionGuid,
            FallbackActivationData fallbackActivationData)
        {

            Debug.LogVerbose("Updating fallback licensing system activation data file if activation data has changed...");

            // OpenOrCreate creates an empty file when none exists, and that empty file reads back
            // as null, which triggers a write. FileShare.None keeps the read, compare and write as
            // one exclusive step, so no other opener sees half-written contents.
            using (FileStream fallbackActivationDataFileStream = OpenFallbackActivationDataFile(
                limeLmProductVersionGuid,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None))
            {

                // Starts false, so the file is left as it is unless one of the branches below
                // finds a reason to rewrite.
                bool rewriteFallbackActivationDataFile = false;
                FallbackActivationData existingFallbackActivationData = null;

                // Any read failure, such as a bad signature, format mismatch or malformed JSON, is
                // logged and then handled as stale contents to overwrite. This update never throws
                // because of them.
                try
                {
                    existingFallbackActivationData = ReadFallbackActivationData(
                        fallbackActivationDataFileStream,
                        SigningKey);
                }
                catch (Exception e)
                {
                    Debug.LogError(
                        "Failed to read existing fallback licensing system activation data file while checking if file " +
                        "needs to be updated.  Overwriting file with latest activation data.  Error details:");
                    Debug.LogException(e);

                    rewriteFallbackActivationDataFile = true;
                }


                // This branch also catches the failed-read case, because
                // existingFallbackActivationData stays null when the read throws.
                if (existingFallbackActivationData == null)
                {
                    // NOTE:  If no fallback file activation data could be read, then
                    // no previous fallback file activation data exists, so we need to
                    // write the activation data to the fallback file.
                    rewriteFallbackActivationDataFile = true;
                }
                else if (!existingFallbackActivationData.CheckEqual(fallbackActivationData))
                {
                    // NOTE:  If the read fallback file activation data does not exactly
                    // equal the new activation data, then we need to update the
                    // fallback file / overwrite the fallback file's contents.
                    rewriteFallbackActivationDataFile = true;
                }

                if (rewriteFallbackActivationDataFile)
                {

                    // Also logged when the file was just created or could not be read. In those
                    // cases "changed" means there was no usable earlier data.
                    Debug.LogVerbose("Fallback licensing system activation data has changed.  Updating...");

                    // HACK:  Overwrite existing (stale) activation data in fallback file with new activation data.
                    fallbackActivationDataFileStream.SetLength(0);
                    // The read above left the stream position at the end of the old contents.
                    // SetLength(0) truncates the file and pulls the position back to 0, so the new
                    // string replaces the old contents instead of being appended, and no tail of
                    // longer old contents remains.
                    WriteFallbackActivationData(
                        fallbackActivationDataFileStream,
                        fallbackActivationData,
                        SigningKey);
                    // WriteFallbackActivationData has already flushed its StreamWriter into the
                    // FileStream. This Flush pushes the FileStream's own buffer to the file before
                    // the stream is disposed.
                    fallbackActivationDataFileStream.Flush();

                }
                else
                {
                    Debug.LogVerbose("Fallback licensing system activation data has not changed.  No need to update.");
                }


            }

            // Runs only after the using block has disposed the stream without an exception.
            // Permission changes therefore apply to the closed file, which exists by now because
            // OpenOrCreate created it.
            TryEnsureFallbackActivationDataPermissions(limeLmProductVersionGuid);
        }

        /// <summary>
        /// Truncates the file instead of deleting it. ReadFallbackActivationData treats an empty
        /// file the same as a missing one, so callers then see null. A missing file is logged and
        /// otherwise ignored.
        /// </summary>
        public static void RemoveFallbackActivationDataFileContents(string limeLmProductVersionGuid)
        {

            Debug.LogVerbose("Removing contents of fallback licensing system activation data file...");

            try
            {

                // FileMode.Open never creates the file, so a missing file surfaces as the
                // FileNotFoundException caught below instead of leaving a new empty file behind.
                using (FileStream fallbackActivationDataFileStream = OpenFallbackActivationDataFile(
                    limeLmProductVersionGuid,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    // Truncation alone clears the data. The empty file keeps its location and the
                    // permissions already set on it.
                    fallbackActivationDataFileStream.SetLength(0);
                    fallbackActivationDataFileStream.Flush();
                }

            }
            catch (FileNotFoundException fileNotFoundException)
            {
                Debug.LogVerbose(new
                {
                    Message = "Fallback licensing system actiation data file not found.  No need to remove contents.",
                    Exception = fileNotFoundException
                });
            }

        }

        /// <summary>
        /// Swaps four character pairs counted from both ends. For the example "abcdefgh" (length
        /// 8), the swaps 1↔7, 2↔6, 0↔5 and 3↔4 give "ahcdefgb", "ahgdefcb", "fhgdeacb" and finally
        /// "fhgedacb". The same GUID always yields the same name, so readers and writers agree on
        /// the path.
        /// </summary>
        private static string GetFallbackActivationDataFileName(string limeLmProductVersionGuid)
        {
            // HACK:  Obfuscate name of fallback activation data file by reordering the characters in
            // the expected name.  This is not a security mechanism (impossible given that we need to
            // hardcode the name of the file) - it is HIGHLY unlikely that an end-user will even notice
            // or care about the oddly named fallback activation data file anyway.  This is mainly
            // aesthetic - we don't want to confuse end-users with a bunch of long, oddly named
            // files in the their system's common application data directory.

            char[] chars = limeLmProductVersionGuid.ToCharArray();

            // The GUID needs at least four characters, or an index goes out of range and
            // SwapCharArrayElements throws IndexOutOfRangeException.
            SwapCharArrayElements(chars, 1, -1);
            SwapCharArrayElements(chars, 2, -2);
            SwapCharArrayElements(chars, 0, -3);
            SwapCharArrayElements(chars, 3, -4);

            return new string(chars);
        }

        /// <summary>
        /// A negative index counts from the end, with -1 meaning the last element. Each index is
        /// adjusted once only, so -k needs an array of at least k elements. Indices that are still
        /// out of range throw IndexOutOfRangeException.
        /// </summary>
        private static void SwapCharArrayElements(char[] array, int index0, int index1)
        {
            if (index0 < 0)
            {
                index0 += array.Length;
            }

            if (index1 < 0)
            {
                index1 += array.Length;
            }

            char temp = array[index0];
            array[index0] = array[index1];
            array[index1] = temp;
        }

        /// <summary>
        /// Makes sure the directory exists, grants everyone full control on it and marks it hidden.
        /// Each step that fails is rethrown as an Exception wrapping the cause, so a caller such as
        /// OpenFallbackActivationDataFile stops instead of retrying.
        /// </summary>
        public static void EnsureFallbackActivationDataDirectory()
        {
            string fallbackActivationDataDirectoryPath = GetFallbackActivationDataDirectoryPath();

            if (!Directory.Exists(fallbackActivationDataDirectoryPath))
            {

                Debug.LogVerbose("Fallback activation data directory does not exist.  Creating...");

                // NOTE:  Since the LicensingIntegration script will run at
                // load time, at which point the End-User who is using the
                // app might not have privileges to create the fallback
                // activation data directory, we need to create the fallback
                // activation data directory with full-control
                // "everyone" privileges (so that the End-User's app will
                // have "everyone" privileges to do whatever it needs to do).
                try
                {

                    // Reports whether the directory turned out to exist at the moment of creation,
                    // for example if another process created it after the Directory.Exists check.
                    bool didDirectoryAlreadyExist = false;
                    // Grants full control at creation time, so that later users who lack the
                    // rights of the creating process can still create and rewrite the data file.
                    WindowsFileSystemUtility.CreateDirectoryWithEveryoneFullControlPermissions(
                        fallbackActivationDataDirectoryPath,
                        out didDirectoryAlreadyExist);

                    if (!didDirectoryAlreadyExist)
                    {
                        // NOTE:  If we just created the directory, make sure that
                        // it has "everyone" full-control permissions:
                        WindowsFileSystemUtility.SetEveryoneFullControlPermissionsOnFileOrDirectory(
                            fallbackActivationDataDirectoryPath);
                    }

                }
                catch (Exception e)
                {
                    throw new Exception(
                        @"Failed to create activation data directory for fallback licensing system",
                        e);
                }



            }
            else
            {

                // NOTE:  Since the LicensingIntegration script will run at
                // load time, at which point the End-User who is using the
                // app might not have privileges to modify the directory
                // permissions of the fallback activation data directory,
                // we need to ensure that the directory has "everyone"
                // full-control privileges.
                try
                {
                    // This runs even when the directory was already present, so earlier
                    // directories end up with the same permissions as new ones.
                    WindowsFileSystemUtility.SetEveryoneFullControlPermissionsOnFileOrDirectory(
                        fallbackActivationDataDirectoryPath);
                }
                catch (Exception e)
                {
                    throw new Exception(
                        @"Failed to set ""everyone"" full-control permissions on activation data " +
                        @"directory for fallback licensing system",
                        e);
                }



            }

            // Both branches above fall through to here, so the directory is hidden whether it was
            // just created or already existed.
            Debug.LogVerbose("Hiding fallback activation data directory...");

            try
            {
                DirectoryInfo fallbackActivationDataDirectoryInfo = new DirectoryInfo(fallbackActivationDataDirectoryPath);

                // Passes the current attributes in and assigns the result back, so the directory's
                // other attributes are carried into the new value.
                fallbackActivationDataDirectoryInfo.Attributes =
                    WindowsFileSystemUtility.AddHiddenSystemFileAttributes(
                        fallbackActivationDataDirectoryInfo.Attributes);
            }
            catch (Exception e)
            {
                throw new Exception(
                    @"Failed to hide activation data directory for fallback licensing system",
                    e);
            }

        }




        /// <summary>
        /// Two independent try blocks, so a failure on the directory does not stop the attempt on
        /// the file. Errors are only logged, and nothing here throws to the caller.
        /// </summary>
        private static void TryEnsureFallbackActivationDataPermissions(string limeLmProductVersionGuid)
        {

            try
            {
                WindowsFileSystemUtility.SetEveryoneFullControlPermissionsOnFileOrDirectory(
                    GetFallbackActivationDataDirectoryPath());
            }
            catch (Exception e)
            {

                Debug.LogError(
                    @"Failed to ensure that activation data directory for fallback licensing system " +
                    @"has ""everyone"" full-control permissions.  Error details:");
                Debug.LogException(e);
            }


            // The file path is derived from the GUID in the same way as in the open methods, so
            // this targets the file that was just read or written.
            try
            {
                WindowsFileSystemUtility.SetEveryoneFullControlPermissionsOnFileOrDirectory(
                    GetFallbackActivationDataFilePath(limeLmProductVersionGuid));
            }
            catch (Exception e)
            {

                Debug.LogError(
                    @"Failed to ensure that activation data file for fallback licensing system " +
                    @"has ""everyone"" full-control permissions.  Error details:");
                Debug.LogException(e);
            }

        }

        /// <summary>
        /// Opens the data file with up to MaxFallbackActivationDataFileOpenTries attempts and
        /// sleeps between them. A missing directory is recreated and the open is retried, and a
        /// missing file is rethrown at once without retrying. Any other failure, such as a sharing
        /// conflict with another holder, is logged and retried. The caller owns the returned stream
        /// and must dispose it.
        /// </summary>
        private static FileStream OpenFallbackActivationDataFile(
            string limeLmProductVersionGuid,
            FileMode mode,
            FileAccess access,
            FileShare share)
        {

            string fallbackActivationDataFilePath = GetFallbackActivationDataFilePath(limeLmProductVersionGuid);

            // Incremented at the top of each pass, so it is 1 on the first attempt and equals the
            // number of attempts made so far.
            int tryIndex = 0;
            // Stays null when every failure was a DirectoryNotFoundException, in which case the
            // final exception has no inner exception.
            Exception lastException = null;

            while (true)
            {

                ++tryIndex;

                try
                {
                    // A successful open leaves the loop straight away, so no wait follows the last
                    // attempt.
                    return new FileStream(fallbackActivationDataFilePath, mode, access, share);
                }
                catch (DirectoryNotFoundException directoryNotFoundException)
                {

                    // After the directory is recreated, control falls through to the retry check,
                    // so this pass still counts as a try and is followed by a wait. An exception
                    // thrown by EnsureFallbackActivationDataDirectory escapes the loop and is not
                    // retried.
                    Debug.Log(
                        1,
                        new
                        {
                            Message =
                                "Failed to open fallback licensing system activation data file because the directory " +
                                "containing the file does not exist.  Creating directory...",
                            Exception = directoryNotFoundException
                        });

                    // NOTE:  Hopefully, if the fallback activation data directory does not exist, we have the necessary
                    // permissions to (re-)create it ourselves here ...
                    EnsureFallbackActivationDataDirectory();

                }
                catch (FileNotFoundException fileNotFoundException)
                {
                    Debug.Log(
                        1,
                        "Failed to open fallback licensing system activation data file because the file does not exist.");

                    // Rethrown with the file path attached and without retrying. The public read
                    // and remove methods catch exactly this type to treat a missing file as no
                    // data.
                    throw new FileNotFoundException(
                        "Failed to open fallback licensing system activation data file because the file does not exist",
                        fallbackActivationDataFilePath,
                        fileNotFoundException);
                }
                catch (Exception e)
                {

                    // Keeps only the most recent failure, which becomes the inner exception if
                    // every try fails.
                    lastException = e;

                    Debug.LogError(
                        "Failed to open fallback licensing system activation data file on try {0} of {1} " +
                        "(file mode = {2}, file access = {3}, file sharing = {4}).  Error details:",
                        tryIndex,
                        MaxFallbackActivationDataFileOpenTries,
                        mode,
                        access,
                        share);
                    Debug.LogException(e);

                }


                // On the tenth failure this breaks before the sleep-time lookup, which is why the
                // nine-entry table is enough.
                if (tryIndex >= MaxFallbackActivationDataFileOpenTries)
                {
                    // NOTE:  We've unsuccessfully tried to open the file the max number of times, so break and throw...
                    break;
                }
                else
                {

                    // tryIndex is 1-based, so try 1 waits 50 ms, try 4 waits 500 ms and try 9
                    // waits 2000 ms.
                    int sleepTime = InterFallbackActivationDataFileOpenTrySleepTimes[tryIndex - 1];

                    Debug.Log(
                        1,
                        "Retrying opening fallback licensing system activation data file " +
                        "after {0} ms...",
                        sleepTime);

                    // Blocks the calling thread for the whole wait, so a caller can be held for up
                    // to about 6.85 seconds of sleeping alone.
                    Thread.Sleep(sleepTime);
                }


            }


            Debug.LogError(
                "Failed to open fallback licensing system activation data file after {0} tries.  Giving up.",
                MaxFallbackActivationDataFileOpenTries);

            // The message reports the configured maximum, which equals the number of attempts
            // made, since the loop only breaks when tryIndex reaches it.
            throw new Exception(
                string.Format(
                    "Failed to open fallback licensing system activation data file after {0} tries",
                    MaxFallbackActivationDataFileOpenTries),
                lastException);
        }

        /// <summary>
        /// Uses the invariant culture, so the text does not depend on the machine's regional
        /// settings. The offset written depends on the value's Kind.
        /// </summary>
        private static string SerializeDateTimeToString(DateTime dateTime)
        {
            return dateTime.ToString(
                DateTimeSerializationFormatString,
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A string without an offset is taken as UTC, and a string with an offset is converted to
        /// UTC. The result therefore always has Kind Utc, and a local value written with "+02:00"
        /// comes back two hours earlier as UTC. This method returns false rather than throwing when
        /// the text does not match.
        /// </summary>
        private static bool TryDeserializeDateTimeFromString(string dateTimeString, out DateTime dateTime)
        {
            return DateTime.TryParseExact(
                dateTimeString,
                DateTimeDeserializationFormatString,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out dateTime);
        }

        /// <summary>
        /// A StreamWriter built on a stream without an encoding argument writes UTF-8 without a
        /// byte-order mark, so the bytes, and the signature computed over them, start directly with
        /// the JSON text.
        /// </summary>
        private static byte[] SerializeJsonDataToUtf8Bytes(JsonData jsonData)
        {

            string jsonString = jsonData.ToJson();

            MemoryStream byteStream = new MemoryStream();

            StreamWriter byteStreamWriter = new StreamWriter(byteStream);
            byteStreamWriter.Write(jsonString);
            byteStreamWriter.Flush();

            // ToArray copies all bytes written so far. The Flush above is what moves the writer's
            // buffered characters into the MemoryStream first.
            return byteStream.ToArray();
        }

        private static JsonData DeserializeJsonDataFromUtf8Bytes(byte[] bytes)
        {

            // StreamReader decodes UTF-8 by default and skips a byte-order mark if one is present,
            // which mirrors the encoding used by SerializeJsonDataToUtf8Bytes.
            string jsonString = new StreamReader(new MemoryStream(bytes)).ReadToEnd();

            // Throws on malformed JSON. Both callers wrap that exception in
            // InvalidFallbackActivationDataException.
            return JsonMapper.ToObject(jsonString);
        }

        /// <summary>
        /// Separates an absent key, which throws, from a key whose value is JSON null, which
        /// returns null. The typed getters below rely on this difference to tell optional values
        /// from required ones.
        /// </summary>
        private static JsonData GetValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            if (!payloadJsonData.ContainsKey(key))
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload missing key \"{key}\"");
            }

            return payloadJsonData[key];
        }

        /// <summary>
        /// Each optional getter follows the same rule: null stays null, a value of the wrong JSON
        /// type throws, and otherwise the value is converted.
        /// </summary>
        private static bool? GetOptionalBoolValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            JsonData valueJsonData = GetValueFromPayloadJsonData(payloadJsonData, key, payloadName);

            if (valueJsonData == null)
            {
                return null;
            }

            if (!valueJsonData.IsBoolean)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload contains value of incorrect type for key \"{key}\" " +
                    $"(expected type = bool, actual value JSON data = {valueJsonData.ToJson()})");
            }

            return (bool)valueJsonData;
        }

        /// <summary>
        /// Each required getter calls its optional counterpart and additionally rejects null, so
        /// the key must be present and the value non-null and of the right type.
        /// </summary>
        private static bool GetRequiredBoolValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            bool? optionalBoolValue = GetOptionalBoolValueFromPayloadJsonData(payloadJsonData, key, payloadName);
            if (!optionalBoolValue.HasValue)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload is missing required bool value for key \"{key}\" " +
                    $"(value for key is null)");
            }

            return optionalBoolValue.Value;
        }

        private static int? GetOptionalIntValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            JsonData valueJsonData = GetValueFromPayloadJsonData(payloadJsonData, key, payloadName);

            if (valueJsonData == null)
            {
                return null;
            }

            // LitJson records how a number was parsed, so only a value it holds as an int passes
            // this check. A number it holds as a long or double is rejected as the wrong type.
            if (!valueJsonData.IsInt)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload contains value of incorrect type for key \"{key}\" " +
                    $"(expected type = int, actual value JSON data = {valueJsonData.ToJson()})");
            }

            return (int)valueJsonData;
        }

        private static int GetRequiredIntValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            int? optionalIntValue = GetOptionalIntValueFromPayloadJsonData(payloadJsonData, key, payloadName);
            if (!optionalIntValue.HasValue)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload is missing required int value for key \"{key}\" " +
                    $"(value for key is null)");
            }

            return optionalIntValue.Value;
        }

        private static string GetOptionalStringValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            JsonData valueJsonData = GetValueFromPayloadJsonData(payloadJsonData, key, payloadName);

            if (valueJsonData == null)
            {
                return null;
            }

            if (!valueJsonData.IsString)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload contains value of incorrect type for key \"{key}\" " +
                    $"(expected type = string, actual value JSON data = {valueJsonData.ToJson()})");
            }

            return (string)valueJsonData;
        }

        private static string GetRequiredStringValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            string optionalStringValue = GetOptionalStringValueFromPayloadJsonData(payloadJsonData, key, payloadName);
            if (optionalStringValue == null)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload is missing required string value for key \"{key}\" " +
                    $"(value for key is null)");
            }

            return optionalStringValue;
        }

        /// <summary>
        /// Dates are stored as JSON strings in the format written by SerializeDateTimeToString. The
        /// string is checked first as a string and then as a date.
        /// </summary>
        private static DateTime? GetOptionalDateTimeValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            JsonData valueJsonData = GetValueFromPayloadJsonData(payloadJsonData, key, payloadName);

            if (valueJsonData == null)
            {
                return null;
            }

            if (!valueJsonData.IsString)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload contains value of incorrect type for key \"{key}\" " +
                    $"(expected type = date/time, actual value JSON data = {valueJsonData.ToJson()})");
            }

            // If the value passed the IsString check but fails the date pattern, the second,
            // format-specific exception below is thrown.
            string dateTimeString = (string)valueJsonData;

            DateTime dateTime;

            if (!TryDeserializeDateTimeFromString(dateTimeString, out dateTime))
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload contains value of incorrect format for key \"{key}\" " +
                    $"(expected format = date/time, actual value JSON data = {valueJsonData.ToJson()})");
            }

            return dateTime;
        }

        /// <summary>
        /// Returns an empty list for an empty JSON array. Every element must be a non-null JSON
        /// string, and the first bad element throws with its index.
        /// </summary>
        private static IList<string> GetOptionalStringListValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            JsonData valueJsonData = GetValueFromPayloadJsonData(payloadJsonData, key, payloadName);

            if (valueJsonData == null)
            {
                return null;
            }

            if (!valueJsonData.IsArray)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload contains value of incorrect type for key \"{key}\" " +
                    $"(expected type = array, actual value JSON data = {valueJsonData.ToJson()})");
            }

            int count = valueJsonData.Count;

            List<string> stringList = new List<string>(count);

            for (int i = 0; i < count; ++i)
            {

                JsonData elementValueJsonData = valueJsonData[i];

                // A null element is rejected separately so that the message can report its type as
                // null instead of calling ToJson on a null reference.
                if (elementValueJsonData == null)
                {
                    throw new InvalidFallbackActivationDataException(
                        $"Fallback licensing system activation data {payloadName} payload contains element value of incorrect type for string list value for key \"{key}\" " +
                        $" (expected element type = string, actual element type = null, element index = {i}, string list value JSON data = {valueJsonData.ToJson()})");
                }

                if (!elementValueJsonData.IsString)
                {
                    throw new InvalidFallbackActivationDataException(
                        $"Fallback licensing system activation data {payloadName} payload contains element value of incorrect type for string list value for key \"{key}\" " +
                        $" (expected element type = string, actual element value JSON data = {elementValueJsonData.ToJson()}, element index = {i}, string list value JSON data = {valueJsonData.ToJson()})");
                }

                string elementString = (string)elementValueJsonData;

                stringList.Add(elementString);
            }

            return stringList;
        }

        private static IList<string> GetRequiredStringListValueFromPayloadJsonData(JsonData payloadJsonData, string key, string payloadName)
        {

            IList<string> optionalStringListValue = GetOptionalStringListValueFromPayloadJsonData(payloadJsonData, key, payloadName);
            if (optionalStringListValue == null)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data {payloadName} payload is missing required string list value for key \"{key}\" " +
                    $"(value for key is null)");
            }

            return optionalStringListValue;
        }

        /// <summary>
        /// The header carries only the format string and version. It is not covered by the
        /// signature, so the main payload repeats both values for the cross-check in
        /// ExtractFallbackActivationDataFromString.
        /// </summary>
        private static JsonData GenerateFallbackActivationDataHeaderPayloadJsonData(string formatString, int formatVersion)
        {

            return new JsonData
            {
                [HeaderPayloadFormatStringKey] = formatString,
                [HeaderPayloadFormatVersionKey] = formatVersion
            };
        }

        /// <summary>
        /// Both values are required. A missing key, a null value or a wrong type throws
        /// InvalidFallbackActivationDataException before either out parameter is set.
        /// </summary>
        private static void ExtractFallbackActivationDataHeaderPayloadFromJsonData(
            JsonData jsonData,
            out string formatString,
            out int formatVersion)
        {

            string extractedFormatString = GetRequiredStringValueFromPayloadJsonData(jsonData, HeaderPayloadFormatStringKey, @"header");
            int extractedFormatVersion = GetRequiredIntValueFromPayloadJsonData(jsonData, HeaderPayloadFormatVersionKey, @"header");

            formatString = extractedFormatString;
            formatVersion = extractedFormatVersion;
        }

        private static byte[] GenerateFallbackActivationDataHeaderPayloadJsonDataUtf8Bytes(string formatString, int formatVersion)
        {
            return SerializeJsonDataToUtf8Bytes(
                GenerateFallbackActivationDataHeaderPayloadJsonData(
                    formatString,
                    formatVersion));
        }

        private static void ExtractFallbackActivationDataHeaderPayloadFromJsonDataUtf8Bytes(
            byte[] bytes,
            out string formatString,
            out int formatVersion)
        {

            // Deserialization errors are rewrapped below, so callers only have to handle
            // InvalidFallbackActivationDataException for bad header bytes.
            JsonData jsonData = null;

            try
            {
                jsonData = DeserializeJsonDataFromUtf8Bytes(bytes);
            }
            catch (Exception e)
            {
                throw new InvalidFallbackActivationDataException(
                    "Failed to deserialize fallback licensing system activation data header payload JSON",
                    e);
            }

            ExtractFallbackActivationDataHeaderPayloadFromJsonData(
                jsonData,
                out formatString,
                out formatVersion);
        }

        /// <summary>
        /// Builds the main JSON object with every key the reader requires. This method throws a
        /// plain Exception, not InvalidFallbackActivationDataException, when an expiring license
        /// has no expiration date.
        /// </summary>
        private static JsonData GenerateFallbackActivationDataMainPayloadJsonData(
            string formatString,
            int formatVersion,
            FallbackActivationData fallbackActivationData)
        {

            JsonData jsonData = new JsonData();

            jsonData[MainPayloadFormatStringKey] = formatString;
            jsonData[MainPayloadFormatVersionKey] = formatVersion;

            jsonData[MainPayloadLimeLmProductVersionGuidKey] = fallbackActivationData.LimeLmProductVersionGuid;
            jsonData[MainPayloadCytavioSystemSerialNumberKey] = fallbackActivationData.CytavioSystemSerialNumber;
            jsonData[MainPayloadLicenseKeyKey] = fallbackActivationData.LicenseKey;

            JsonData licenseValidProductIdsJsonData = new JsonData();

            {
                // Adds the IDs through the IList view of LitJson's JsonData.
                IList jsonProductIds = licenseValidProductIdsJsonData;

                // The result is discarded. The call is made because any IList access turns the new
                // JsonData into an array, so an empty ID list is still written as "[]". Without
                // this, the reader's IsArray check in
                // GetOptionalStringListValueFromPayloadJsonData would reject the empty list.
                jsonProductIds.Contains(null);

                // A null ID list throws here, and a null element would be written as JSON null,
                // which the reader rejects.
                foreach (string productId in fallbackActivationData.LicenseValidProductIds)
                {
                    jsonProductIds.Add(productId);
                }

            }

            jsonData[MainPayloadLicenseValidProductIdsKey] = licenseValidProductIdsJsonData;

            jsonData[MainPayloadIsLicenseVersionLockedKey] = fallbackActivationData.IsLicenseVersionLocked;

            jsonData[MainPayloadLicenseMaximumValidVersionKey] = fallbackActivationData.LicenseMaximumValidVersion;

            jsonData[MainPayloadIsLicenseExpiringKey] = fallbackActivationData.IsLicenseExpiring;

            // The expiration key is written in both branches, with JSON null in the else branch,
            // because the reader throws on a missing key even for optional values.
            if (fallbackActivationData.IsLicenseExpiring)
            {

                if (!fallbackActivationData.LicenseExpirationDateTime.HasValue)
                {
                    throw new Exception(
                        @"Failed to generate licensing fallback system activation data main payload JSON data because " +
                        @"specified activation data indicates that license is expiring, but includes no license expiration date/time");
                }

                DateTime licenseExpirationDateTime = fallbackActivationData.LicenseExpirationDateTime.Value;

                jsonData[MainPayloadLicenseExpirationDateTimeKey] = SerializeDateTimeToString(licenseExpirationDateTime);
            }
            else
            {
                jsonData[MainPayloadLicenseExpirationDateTimeKey] = null;
            }

            // Built the same way as the product ID array above, for the same reason.
            JsonData licenseValidFeatureIdsJsonData = new JsonData();

            {
                IList jsonFeatureIds = licenseValidFeatureIdsJsonData;

                // Forces array type exactly as with the product IDs, so an empty feature list
                // serializes as "[]".
                jsonFeatureIds.Contains(null);

                foreach (string featureId in fallbackActivationData.LicenseValidFeatureIds)
                {
                    jsonFeatureIds.Add(featureId);
                }

            }

            jsonData[MainPayloadLicenseValidFeatureIdsKey] = licenseValidFeatureIdsJsonData;


            return jsonData;
        }

        /// <summary>
        /// Reads every main-payload field with the required or optional getter matching how it was
        /// written. The expiration date is read as optional whatever IsLicenseExpiring says, so
        /// null is accepted here.
        /// </summary>
        private static void ExtractFallbackActivationDataMainPayloadFromJsonData(
            JsonData jsonData,
            out string formatString,
            out int formatVersion,
            out FallbackActivationData fallbackActivationData)
        {

            // Filled field by field. The first getter that throws abandons this object, so callers
            // never receive a partly filled one.
            FallbackActivationData extractedFallbackActivationData = new FallbackActivationData();

            string extractedFormatString = GetRequiredStringValueFromPayloadJsonData(jsonData, MainPayloadFormatStringKey, @"main");
            int extractedFormatVersion = GetRequiredIntValueFromPayloadJsonData(jsonData, MainPayloadFormatVersionKey, @"main");

            extractedFallbackActivationData.LimeLmProductVersionGuid =
                GetRequiredStringValueFromPayloadJsonData(jsonData, MainPayloadLimeLmProductVersionGuidKey, @"main");

            extractedFallbackActivationData.CytavioSystemSerialNumber =
                GetRequiredStringValueFromPayloadJsonData(jsonData, MainPayloadCytavioSystemSerialNumberKey, @"main");

            extractedFallbackActivationData.LicenseKey =
                GetRequiredStringValueFromPayloadJsonData(jsonData, MainPayloadLicenseKeyKey, @"main");

            extractedFallbackActivationData.LicenseValidProductIds =
                GetRequiredStringListValueFromPayloadJsonData(jsonData, MainPayloadLicenseValidProductIdsKey, @"main");

            extractedFallbackActivationData.IsLicenseVersionLocked =
                GetRequiredBoolValueFromPayloadJsonData(jsonData, MainPayloadIsLicenseVersionLockedKey, @"main");

            extractedFallbackActivationData.LicenseMaximumValidVersion =
                GetOptionalStringValueFromPayloadJsonData(jsonData, MainPayloadLicenseMaximumValidVersionKey, @"main");

            extractedFallbackActivationData.IsLicenseExpiring =
                GetRequiredBoolValueFromPayloadJsonData(jsonData, MainPayloadIsLicenseExpiringKey, @"main");

            extractedFallbackActivationData.LicenseExpirationDateTime =
                GetOptionalDateTimeValueFromPayloadJsonData(jsonData, MainPayloadLicenseExpirationDateTimeKey, @"main");

            extractedFallbackActivationData.LicenseValidFeatureIds =
                GetRequiredStringListValueFromPayloadJsonData(jsonData, MainPayloadLicenseValidFeatureIdsKey, @"main");


            formatString = extractedFormatString;
            formatVersion = extractedFormatVersion;
            fallbackActivationData = extractedFallbackActivationData;


        }

        private static byte[] GenerateFallbackActivationDataMainPayloadJsonDataUtf8Bytes(
            string formatString,
            int formatVersion,
            FallbackActivationData fallbackActivationData)
        {
            return SerializeJsonDataToUtf8Bytes(
                GenerateFallbackActivationDataMainPayloadJsonData(
                    formatString,
                    formatVersion,
                    fallbackActivationData));
        }

        private static void ExtractFallbackActivationDataMainPayloadFromJsonDataUtf8Bytes(
            byte[] bytes,
            out string formatString,
            out int formatVersion,
            out FallbackActivationData fallbackActivationData)
        {
            // Malformed JSON here is rewrapped in the same way as for the header, so all
            // bad-content errors share one exception type.
            JsonData jsonData = null;

            try
            {
                jsonData = DeserializeJsonDataFromUtf8Bytes(bytes);
            }
            catch (Exception e)
            {
                throw new InvalidFallbackActivationDataException(
                    "Failed to deserialize fallback licensing system activation data main payload JSON",
                    e);
            }

            ExtractFallbackActivationDataMainPayloadFromJsonData(
                jsonData,
                out formatString,
                out formatVersion,
                out fallbackActivationData);

        }

        /// <summary>
        /// HMAC-SHA256 always produces 32 bytes, whatever the input length.
        /// </summary>
        private static byte[] GenerateV0Signature(byte[] bytes, byte[] signingKey)
        {
            HMACSHA256 sha256 = new HMACSHA256(signingKey);
            return sha256.ComputeHash(bytes);
        }

        /// <summary>
        /// The signature is recomputed from the received main payload bytes and compared with the
        /// stored one. The length check rejects truncated or padded signatures before the byte
        /// comparison.
        /// </summary>
        private static bool VerifyV0Signature(byte[] bytes, byte[] signature, byte[] signingKey)
        {
            byte[] generatedSignature = GenerateV0Signature(bytes, signingKey);
            return (
                (generatedSignature.Length == signature.Length) &&
                (generatedSignature.SequenceEqual(signature)));
        }


        /// <summary>
        /// Produces "header.main.signature", with each part base-64 encoded. The 32-byte signature
        /// always encodes to 44 characters, including one padding '='.
        /// </summary>
        private static string GenerateFallbackActivationDataString(
            FallbackActivationData fallbackActivationData,
            byte[] signingKey)
        {

            byte[] headerPayloadBytes = GenerateFallbackActivationDataHeaderPayloadJsonDataUtf8Bytes(
                FallbackActivationDataFileFormatString,
                CurrentFallbackActivationDataFileFormatVersion);

            byte[] mainPayloadBytes = GenerateFallbackActivationDataMainPayloadJsonDataUtf8Bytes(
                FallbackActivationDataFileFormatString,
                CurrentFallbackActivationDataFileFormatVersion,
                fallbackActivationData);

            // The signature covers only the main payload bytes exactly as encoded here.
            // Re-serializing the same data differently on read would not matter, because
            // verification uses the stored bytes and not a re-encoding.
            byte[] signatureBytes = GenerateV0Signature(mainPayloadBytes, signingKey);

            StringBuilder fallbackActivationDataFileContentsStringBuilder = new StringBuilder();

            fallbackActivationDataFileContentsStringBuilder.Append(Convert.ToBase64String(headerPayloadBytes));
            fallbackActivationDataFileContentsStringBuilder.Append(ActivationDataPayloadSeparatorChar);

            fallbackActivationDataFileContentsStringBuilder.Append(Convert.ToBase64String(mainPayloadBytes));
            fallbackActivationDataFileContentsStringBuilder.Append(ActivationDataPayloadSeparatorChar);

            fallbackActivationDataFileContentsStringBuilder.Append(Convert.ToBase64String(signatureBytes));

            return fallbackActivationDataFileContentsStringBuilder.ToString();
        }

        private static FallbackActivationData ExtractFallbackActivationDataFromString(
            string fallbackActivationDataString,
            byte[] signingKey)
        {

            // Empty contents never reach this point, because ReadFallbackActivationData returns
            // null for a zero-length string first.
            string[] fallbackActivationDataFilePayloads =
                fallbackActivationDataString.Split(ActivationDataPayloadSeparatorChar);

            // Two separators give three parts. Extra or missing dots are rejected before any
            // decoding.
            if (fallbackActivationDataFilePayloads.Length != 3)
            {
                throw new InvalidFallbackActivationDataException(
                    "Fallback licensing system activation data string does not contain exactly three payload sections");
            }

            byte[] headerPayloadBytes = null;

            try
            {
                headerPayloadBytes = Convert.FromBase64String(fallbackActivationDataFilePayloads[0]);
            }
            catch (Exception e)
            {
                throw new InvalidFallbackActivationDataException(
                    "Fallback licensing system activation data header payload is not properly base-64 encoded",
                    e);
            }

            byte[] mainPayloadBytes = null;

            try
            {
                mainPayloadBytes = Convert.FromBase64String(fallbackActivationDataFilePayloads[1]);
            }
            catch (Exception e)
            {
                throw new InvalidFallbackActivationDataException(
                    "Fallback licensing system activation data main payload is not properly base-64 encoded",
                    e);
            }

            byte[] signatureBytes = null;

            try
            {
                signatureBytes = Convert.FromBase64String(fallbackActivationDataFilePayloads[2]);
            }
            catch (Exception e)
            {
                throw new InvalidFallbackActivationDataException(
                    "Fallback licensing system activation data signature payload is not properly base-64 encoded",
                    e);
            }




            // These starting values are overwritten by the extract call. If extraction fails, it
            // throws, so the -1 is never compared.
            string headerPayloadFormatString = null;
            int headerPayloadFormatVersion = -1;

            ExtractFallbackActivationDataHeaderPayloadFromJsonDataUtf8Bytes(
                headerPayloadBytes,
                out headerPayloadFormatString,
                out headerPayloadFormatVersion);

            // The header must carry exactly the constant format string and version, or reading
            // stops before the signature is checked.
            if (headerPayloadFormatString != FallbackActivationDataFileFormatString)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data header payload does not contain correct format string (actual format string = \"{headerPayloadFormatString}\", " +
                    $"expected format string = \"{FallbackActivationDataFileFormatString}\")");
            }

            if (headerPayloadFormatVersion != CurrentFallbackActivationDataFileFormatVersion)
            {
                throw new InvalidFallbackActivationDataException(
                    $"Fallback licensing system activation data header payload contains unsupported format version " +
                    $"(format version from header = \"{headerPayloadFormatVersion}\", maximum support format version = \"{CurrentFallbackActivationDataFileFormatVersion}\")");
            }

            // The signature is verified before the main payload is parsed, so unsigned or altered
            // main payload bytes never reach the JSON parser or the field getters.
            if (!VerifyV0Signature(mainPayloadBytes, signatureBytes, signingKey))
            {
                throw new InvalidFallbackActivationDataException(
                        $"Fallback licensing system activation data signature is invalid");
            }


            string mainPayloadFormatString = null;
            int mainPayloadFormatVersion = -1;
            FallbackActivationData fallbackActivationData = null;

            ExtractFallbackActivationDataMainPayloadFromJsonDataUtf8Bytes(
                mainPayloadBytes,
                out mainPayloadFormatString,
                out mainPayloadFormatVersion,
                out fallbackActivationData);

            // The main payload is signed and must repeat the header's values, which were already
            // checked against the constants. A header altered outside the signature therefore
            // cannot pair with a signed main payload of another format.
            if (mainPayloadFormatString != headerPayloadFormatString)
            {
                throw new InvalidFallbackActivationDataException(
                        $"Fallback licensing system activation data main payload does not contain format string that matches that of header payload " +
                        $"(main payload format string = \"{mainPayloadFormatString}\", header payload format string = \"{headerPayloadFormatString}\")");
            }

            if (mainPayloadFormatVersion != headerPayloadFormatVersion)
            {
                throw new InvalidFallbackActivationDataException(
                        $"Fallback licensing system activation data main payload does not contain format version that matches that of header payload " +
                        $"(main payload format version = \"{mainPayloadFormatVersion}\", header payload format version = \"{headerPayloadFormatVersion}\")");
            }


            return fallbackActivationData;
        }


        /// <summary>
        /// Writes at the stream's current position. The StreamWriter is flushed but not disposed,
        /// because disposing it would close the caller's stream while the caller's using block
        /// still owns it.
        /// </summary>
        private static void WriteFallbackActivationData(
            Stream fallbackActivationDataStream,
            FallbackActivationData fallbackActivationData,
            byte[] signingKey)
        {

            string fallbackActivationDataString = GenerateFallbackActivationDataString(
                fallbackActivationData,
                signingKey);

            // The default encoding is UTF-8 without a byte-order mark. The contents are pure
            // base-64 and '.', so they are plain ASCII bytes.
            StreamWriter fallbackActivationDataStreamWriter = new StreamWriter(fallbackActivationDataStream);
            fallbackActivationDataStreamWriter.Write(fallbackActivationDataString);
            fallbackActivationDataStreamWriter.Flush();
        }

        private static FallbackActivationData ReadFallbackActivationData(
            Stream fallbackActivationDataStream,
            byte[] signingKey)
        {

            // The reader is left undisposed for the same reason as the writer: disposing it would
            // close the caller's stream, which UpdateFallbackActivationDataFileIfChanged still
            // needs for writing.
            StreamReader fallbackActivationDataStreamReader = new StreamReader(fallbackActivationDataStream);
            // Reads from the current position. Both callers pass a freshly opened stream, so this
            // is the whole file.
            string fallbackActivationDataString = fallbackActivationDataStreamReader.ReadToEnd();

            if (fallbackActivationDataString.Length == 0)
            {
                // NOTE:  Treat empty/blank/zero-length fallback activation data file as if there wasn't a file to start with.
                return null;
            }

            // Any structural, format or signature problem surfaces as
            // InvalidFallbackActivationDataException from here.
            return ExtractFallbackActivationDataFromString(fallbackActivationDataString, signingKey);
        }


        #endregion

    }

}
