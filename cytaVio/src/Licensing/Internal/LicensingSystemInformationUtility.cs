/*
 * Gathers hardware and system details that may affect licensing, writes them to the debug log as
 * one block of text, and also exposes the WMI BIOS and base board query directly.
 * LogLicensingSystemInformation builds five sections in order: network adapters, BIOS and base
 * board strings from the native licensing library, two registry subtrees under HKLM, and the raw
 * SMBIOS firmware table as hex. The native WMI query runs on a worker thread with a 30 second
 * limit and sends its own log lines back through a managed callback. The registry sections walk
 * keys depth first, keeping one key handle open at a time, and format each value according to its
 * registry type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using cytaVio.Logging;

namespace cytaVio.Licensing.Internal
{
    internal static class LicensingSystemInformationUtility
    {
        // Windows API defines.
        //
        // From "WinReg.h":
        private const uint KEY_QUERY_VALUE = 0x0001;
        private const uint KEY_SET_VALUE = 0x0002;
        private const uint KEY_CREATE_SUB_KEY = 0x0004;
        private const uint KEY_ENUMERATE_SUB_KEYS = 0x0008;
        private const uint KEY_NOTIFY = 0x0010;
        private const uint KEY_CREATE_LINK = 0x0020;
        private const uint KEY_WOW64_32KEY = 0x0200;
        private const uint KEY_WOW64_64KEY = 0x0100;
        private const uint KEY_WOW64_RES = 0x0300;
        private const uint REG_NONE = 0;
        private const uint REG_SZ = 1;
        private const uint REG_EXPAND_SZ = 2;
        private const uint REG_BINARY = 3;
        private const uint REG_DWORD = 4;
        /// <summary>
        /// Has the same numeric value as REG_DWORD, so the value formatting switch has a case for
        /// REG_DWORD only; a second case with this constant would be a duplicate label.
        /// </summary>
        private const uint REG_DWORD_LITTLE_ENDIAN = 4;
        private const uint REG_DWORD_BIG_ENDIAN = 5;
        private const uint REG_LINK = 6;
        private const uint REG_MULTI_SZ = 7;
        // From "winbase.h":
        private const uint SMBIOS_FIRMWARE_TABLE_PROVIDER_SIGNATURE = (uint)(((byte)('R') << 24) | ((byte)('S') << 16) | ((byte)('M') << 8) | (byte)('B'));

        // Log type enumeration from native code.
        private const int LOG_TYPE_ERROR = 0;
        private const int LOG_TYPE_WARNING = 1;
        private const int LOG_TYPE_DEBUG = 2;
        private const int LOG_TYPE_VERBOSE = 3;

        //! Native string buffer size.
        private const int NATIVE_STRING_BUFFER_SIZE = 512;

        //! Maximum number of times to query the registry for sub keys, values, etc.
        //! Used to avoid infinite loops in the code.
        private const int MAX_REGISTRY_QUERY_ITERATIONS = 16384;

        // Delegate signature for unmanaged function pointer to log message.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void EmitLogMessage(
            int type,
            int level,
            [MarshalAs(UnmanagedType.LPWStr)] string message);

        // Native DLL imported function declarations.
        [DllImport("cytaVioLicensing", CallingConvention = CallingConvention.Cdecl)]
        private static extern int zslicQueryWmiUnitBiosAndBaseBoardInfo(
            EmitLogMessage                      emitLogMessageFunctionPtr,          // [in] Pointer to function to emit log messages.
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder biosNameBuffer,                     // [in,out] Buffer to store BIOS name.
            uint                                biosNameBufferSize,                 // [in] Size of BIOS name buffer (in characters).
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder biosSerialNumberBuffer,             // [in,out] Buffer to store BIOS serial number.
            uint                                biosSerialNumberBufferSize,         // [in] Size of BIOS serial number buffer (in characters).
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder biosSmbiosBiosVersionBuffer,        // [in,out] Buffer to store BIOS SMBIOS BIOS version.
            uint                                biosSmbiosBiosVersionBufferSize,    // [in] Size of BIOS SMBIOS BIOS version buffer (in characters).
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder biosManufacturerBuffer,             // [in,out] Buffer to store BIOS manufacturer.
            uint                                biosManufacturerBufferSize,         // [in] Size of BIOS manufacturer buffer (in characters).
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder biosVersionBuffer,                  // [in,out] Buffer to store BIOS version.
            uint                                biosVersionBufferSize,              // [in] Size of BIOS version buffer (in characters).
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder baseBoardProductBuffer,             // [in,out] Buffer to store base board product.
            uint                                baseBoardProductBufferSize,         // [in] Size of base board product buffer (in characters).
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder baseBoardManufacturerBuffer,        // [in,out] Buffer to store base board manufacturer.
            uint                                baseBoardManufacturerBufferSize);   // [in] Size of base board manufacturer buffer (in characters).

        /// <summary>
        /// Returns a Win32 error code where 0 means success, not an HRESULT. A handle opened here
        /// must be released with RegCloseKey, which GenerateRegistryKeyStringAndSubKeys does in its
        /// finally block.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(
            nuint hKey,
            [MarshalAs(UnmanagedType.LPWStr)] string subKey,
            uint ulOptions,
            uint samDesired,
            out nuint hkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegCloseKey(
            nuint hKey);

        /// <summary>
        /// lpcbName is in and out: on entry it is the buffer capacity in characters, and on return
        /// it is the length of the name that was written. The caller resets it before each call
        /// because the previous call overwrote it.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumKeyEx(
            nuint   hkey,
            uint    dwIndex,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder  lpName,
            ref uint    lpcbName,
            nint    reserved,
            nint    lpClass,
            nint    lpcbClass,
            nint    lpftLastWriteTime);

        /// <summary>
        /// With a zero data pointer, lpcbData is filled with the size of the value's data in bytes.
        /// GenerateRegistryKeyValuesString uses that in a first call to size the buffer for a
        /// second call that reads the data.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumValue(
            nuint                           hKey,
            uint                            dwIndex,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValueName,
            ref uint                        lpcValueName,
            nint                            lpReserved,
            out uint                        lpType,
            nint                            lpData,
            ref uint                        lpcbData);

        /// <summary>
        /// If the buffer size is 0, the return value is the number of bytes the table needs, and 0
        /// means failure. SetLastError = true lets GetSystemFirmwareTableWrapper read the error
        /// code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetSystemFirmwareTable(
            uint        FirmwareTableProviderSignature,
            uint        FirmwareTableID,
            nint        pFirmwareTableBuffer,
            uint        BufferSize);

        // Windows registry root keys (usually defined as macros in Windows API).
        private static readonly nuint HKEY_LOCAL_MACHINE = (nuint)0x80000002u;

        /// <summary>
        /// Logger shared by every method here, including the callback that native code invokes
        /// during the WMI query.
        /// </summary>
        private static readonly DebugLogger Debug = Log.Debug(typeof(LicensingSystemInformationUtility));

        /// <summary>
        /// The same logLevel applies to the heading and to the report. The report is built inside a
        /// lambda handed to the logger, so the adapter, WMI, registry and firmware queries run only
        /// when the logger calls that lambda.
        /// </summary>
        public static void LogLicensingSystemInformation(int logLevel)
        {
            Debug.Log(logLevel, "System information that may affect licensing:");
            Debug.Log(
                logLevel,
                () =>
                {
                    // Sections are concatenated in a fixed order with a blank separator line after
                    // each one except the last. The last four sections catch their own failures
                    // and write a placeholder line, so a failed query in one of them does not hide
                    // the others.
                    var stringBuilder = new StringBuilder();

                    stringBuilder.Append(CreateNetworkAdapterInfoLogString());
                    stringBuilder.AppendLine();

                    stringBuilder.Append(CreateUnitBiosAndBaseBoardInfoLogString());
                    stringBuilder.AppendLine();

                    stringBuilder.Append(CreateRegistrySmbiosDataLogString());
                    stringBuilder.AppendLine();

                    stringBuilder.Append(CreateRegistryHardwareBiosDataLogString());
                    stringBuilder.AppendLine();

                    stringBuilder.Append(CreateRawSmbiosDataLogString());

                    return stringBuilder.ToString();
                });
        }

        //! \brief Query info from Windows Management Instrumentation (WMI).
        public static void QueryWindowsWmiUnitBiosAndBaseBoardInfo(
            out string biosName,                    //! [out] Buffer to store BIOS name.
            out string biosSerialNumber,            //! [out] Buffer to store BIOS serial number.
            out string biosSmbiosBiosVersion,       //! [out] Buffer to store BIOS SMBIOS BIOS version.
            out string biosManufacturer,            //! [out] Buffer to store BIOS manufacturer.
            out string biosVersion,                 //! [out] Buffer to store BIOS version.
            out string baseBoardProduct,            //! [out] Buffer to store base board product.
            out string baseBoardManufacturer)       //! [out] Buffer to store base board manufacturer.
        {
            // Any failure comes out of the wrapper as an exception: a 30 second timeout, an
            // exception on the worker thread, or a failing HRESULT. The out strings are therefore
            // set only when the call returns normally.
            ZslicQueryWmiUnitBiosAndBaseBoardInfoWrapper(
                out biosName,
                out biosSerialNumber,
                out biosSmbiosBiosVersion,
                out biosManufacturer,
                out biosVersion,
                out baseBoardProduct,
                out baseBoardManufacturer);
        }

        /// <summary>
        /// Writes one header line with the adapter count, then a block of indented lines per
        /// adapter. There is no try/catch here, so an exception from the enumeration reaches the
        /// caller.
        /// </summary>
        private static string CreateNetworkAdapterInfoLogString()
        {
            var stringBuilder = new StringBuilder();

            var networkAdapterInfoList = cytaVio.Common.Win32.NetworkAdapterEnumerator.ListNetworkAdapters();

            // The count comes from the returned list itself. If no adapters are found, the section
            // is just this header saying 0 adapters.
            stringBuilder.AppendFormat(
                "Network adapters information (found {0} network adapters):",
                networkAdapterInfoList.Count);
            stringBuilder.AppendLine();

            foreach (var networkAdapterInfo in networkAdapterInfoList)
            {
                stringBuilder.AppendFormat("- \"{0}\":", networkAdapterInfo.Name);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("    - Friendly Name: \"{0}\"", networkAdapterInfo.FriendlyName);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("    - Description:  \"{0}\"", networkAdapterInfo.Description);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("    - DNS Suffix:  \"{0}\"", networkAdapterInfo.DnsSuffix);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("    - Physical Address:  {0}", networkAdapterInfo.PhysicalAddress);
                stringBuilder.AppendLine();
                // {0} prints the value as text and {0:D} prints it again in decimal format, which
                // for an enum is its underlying number. Both the name and the number of the
                // interface type appear in the log.
                stringBuilder.AppendFormat("    - Interface Type:  {0} ({0:D})", networkAdapterInfo.InterfaceType);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("    - Operational Status:  {0} ({0:D})", networkAdapterInfo.OperationalStatus);
                stringBuilder.AppendLine();
            }

            return stringBuilder.ToString();
        }

        private static string CreateUnitBiosAndBaseBoardInfoLogString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("BIOS and base board information:");

            try
            {
                // Uses the same wrapper as QueryWindowsWmiUnitBiosAndBaseBoardInfo, so the logged
                // values are the ones a licensing caller would receive.
                ZslicQueryWmiUnitBiosAndBaseBoardInfoWrapper(
                    out var biosName,
                    out var biosSerialNumber,
                    out var biosSmbiosBiosVersion,
                    out var biosManufacturer,
                    out var biosVersion,
                    out var baseBoardProduct,
                    out var baseBoardManufacturer);
                stringBuilder.AppendFormat("- BIOS Name:  \"{0}\"", biosName);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("- BIOS Serial Number:  \"{0}\"", biosSerialNumber);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("- BIOS SMBIOS BIOS Version:  \"{0}\"", biosSmbiosBiosVersion);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("- BIOS Manufacturer:  \"{0}\"", biosManufacturer);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("- BIOS Version:  \"{0}\"", biosVersion);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("- Base Board Product:  \"{0}\"", baseBoardProduct);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("- Base Board Manufacturer:  \"{0}\"", baseBoardManufacturer);
                stringBuilder.AppendLine();
            }
            catch (Exception ex)
            {
                // The exception goes to the error log while the report gets a single placeholder
                // line. Any heading already appended remains above that line.
                Debug.LogError("Querying BIOS and base board information failed:");
                Debug.LogException(ex);

                stringBuilder.AppendLine("- Querying information failed.  Information unavailable.");
            }

            return stringBuilder.ToString();
        }

        private static string CreateRegistrySmbiosDataLogString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("SMBIOS Data From Windows Registry:");

            try
            {
                // Recursive walk: the Data key and every sub key below it are written with their
                // values, parent before children.
                GenerateRegistryKeyStringRecursive(
                    HKEY_LOCAL_MACHINE,
                    "HKLM",
                    "SYSTEM\\CurrentControlSet\\Services\\mssmbios\\Data",
                    stringBuilder);
            }
            catch (Exception ex)
            {
                Debug.LogError("Querying SMBIOS data from Windows registry failed:");
                Debug.LogException(ex);

                stringBuilder.AppendLine("- Querying data failed.  Data unavailable.");
            }

            return stringBuilder.ToString();
        }

        private static string CreateRegistryHardwareBiosDataLogString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("Hardware BIOS Data From Windows Registry:");

            try
            {
                // Writes only the System key's own values. The sub key list it returns is ignored,
                // so the rest of System is not walked here.
                GenerateRegistryKeyStringAndSubKeys(
                    HKEY_LOCAL_MACHINE,
                    "HKLM",
                    "Hardware\\DESCRIPTION\\System",
                    stringBuilder);
                // Walks the full BIOS subtree. If the call above fails, this one is skipped
                // because both share one try block.
                GenerateRegistryKeyStringRecursive(
                    HKEY_LOCAL_MACHINE,
                    "HKLM",
                    "Hardware\\DESCRIPTION\\System\\BIOS",
                    stringBuilder);
            }
            catch (Exception ex)
            {
                Debug.LogError("Querying hardware BIOS data from Windows registry failed:");
                Debug.LogException(ex);

                stringBuilder.AppendLine("- Querying data failed.  Data unavailable.");
            }

            return stringBuilder.ToString();
        }

        private static string CreateRawSmbiosDataLogString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("Raw SMBIOS firmware table data:");

            try
            {
                // Provider 'RSMB', packed into a uint the same way as the winbase.h macro, with
                // table ID 0 requests the raw SMBIOS table. The whole table is written after "- "
                // as one unbroken hex string.
                var systemFirmwareTableBuffer = GetSystemFirmwareTableWrapper(
                    SMBIOS_FIRMWARE_TABLE_PROVIDER_SIGNATURE,
                    0);

                stringBuilder.AppendFormat("- {0}", ConvertByteArrayToHexString(systemFirmwareTableBuffer));
            }
            catch (Exception ex)
            {
                Debug.LogError("Querying raw SMBIOS data failed failed:");
                Debug.LogException(ex);

                stringBuilder.AppendLine("- Querying data failed.  Data unavailable.");
            }

            return stringBuilder.ToString();
        }

        // Convert a native array of bytes to a hex string.
        private static string ConvertNativeByteArrayToHexString(nint nativeArray, int nativeArraySize)
        {
            // Precondition: nativeArray must point to at least nativeArraySize readable bytes.
            // Marshal.Copy reads exactly that many bytes, and a size of 0 gives an empty array and
            // an empty string.
            var byteArray = new byte[nativeArraySize];
            Marshal.Copy(nativeArray, byteArray, 0, nativeArraySize);

            return ConvertByteArrayToHexString(byteArray);
        }

        // Convert an array of bytes to a hex string.
        private static string ConvertByteArrayToHexString(byte[] byteArray)
        {
            // BitConverter.ToString gives pairs separated by dashes, such as "0A-1B-FF", and
            // removing the dashes leaves "0A1BFF". The bytes keep their memory order, so a
            // little-endian number appears with its low byte first.
            return BitConverter.ToString(byteArray).Replace("-", string.Empty);
        }

        // Fails silently since called from native code.
        private static void EmitLogMessageFromNative(
            int type,
            int level,
            string message)
        {
            // The outer try swallows everything, including a failure while logging the failure.
            // That keeps any exception from unwinding back into the native caller of this
            // callback.
            try
            {
                try
                {
                    var messageFromNativeCode = "From native code:  " + message;

                    // ERROR, WARNING and VERBOSE messages ignore the native level. DEBUG messages
                    // and any unknown type number are logged at the level that native code passed
                    // in.
                    switch (type)
                    {
                        case LOG_TYPE_ERROR:
                            Debug.LogError(messageFromNativeCode);
                            break;

                        case LOG_TYPE_WARNING:
                            Debug.LogWarning(messageFromNativeCode);
                            break;

                        case LOG_TYPE_DEBUG:
                            Debug.Log(level, messageFromNativeCode);
                            break;

                        case LOG_TYPE_VERBOSE:
                            Debug.LogVerbose(messageFromNativeCode);
                            break;

                        default:
                            Debug.Log(level, messageFromNativeCode);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Logs an anonymous object that carries both the text and the exception. If
                    // this call throws as well, the outer catch discards it.
                    Debug.LogError(
                        new
                        {
                            Message = $"Failed to log message from native code (original level = {level}, original message = \"{message}\")",
                            Exception = ex
                        });
                }
            }
            catch
            {
                // Fails silently.
            }
        }

        /// <summary>
        /// Marshal.ThrowExceptionForHR throws only for failure HRESULTs, meaning negative values,
        /// so 0 and other success codes return without any effect. A failure is logged and rethrown
        /// as a plain Exception with the native exception kept as the inner exception.
        /// </summary>
        private static void ThrowExceptionForHresult(
            int    hresult,
            string message)
        {
            try
            {
                Marshal.ThrowExceptionForHR(hresult);
            }
            catch (Exception ex)
            {
                // X8 on a negative int prints its 32-bit two's complement form. For example, an
                // hresult of -1 appears as "HRESULT = 0xFFFFFFFF".
                var exceptionMessageString =
                    string.Format(
                        "{0} [Native exception message = \"{1}\", HRESULT = 0x{2:X8}]",
                        message,
                        ex.Message,
                        hresult);
                Debug.LogError(exceptionMessageString);

                throw new Exception(exceptionMessageString, ex);
            }
        }

        //! \brief Wrapper function to query info from Windows Management Instrumentation (WMI) from native code.
        private static void ZslicQueryWmiUnitBiosAndBaseBoardInfoWrapper(
            out string biosName,                    //! [out] Buffer to store BIOS name.
            out string biosSerialNumber,            //! [out] Buffer to store BIOS serial number.
            out string biosSmbiosBiosVersion,       //! [out] Buffer to store BIOS SMBIOS BIOS version.
            out string biosManufacturer,            //! [out] Buffer to store BIOS manufacturer.
            out string biosVersion,                 //! [out] Buffer to store BIOS version.
            out string baseBoardProduct,            //! [out] Buffer to store base board product.
            out string baseBoardManufacturer)       //! [out] Buffer to store base board manufacturer.
        {
            // Each buffer has a capacity of 512 characters, and that same number is passed to
            // native code as the buffer's size, so the two have to change together.
            var biosNameBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);
            var biosSerialNumberBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);
            var biosSmbiosBiosVersionBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);
            var biosManufacturerBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);
            var biosVersionBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);
            var baseBoardProductBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);
            var baseBoardManufacturerBuffer = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);

            // Starts as a failure HRESULT. If native code never assigns a result, the check after
            // the join throws instead of returning empty strings.
            int resultCode = -1;
            Exception resultException = null;

            // Locked by the worker around the native call and by the caller before reading the
            // buffers. This orders the worker's writes before the caller's reads.
            object resultMutex = new object();

            // The native call runs on its own thread so that Join can put a limit on how long the
            // caller waits for it.
            var thread = new System.Threading.Thread(
                () =>
                {
                    try
                    {
                        lock (resultMutex)
                        {
                            // Each size argument is the capacity of the buffer before it.
                            resultCode = zslicQueryWmiUnitBiosAndBaseBoardInfo(
                                EmitLogMessageFromNative,
                                biosNameBuffer, NATIVE_STRING_BUFFER_SIZE,
                                biosSerialNumberBuffer, NATIVE_STRING_BUFFER_SIZE,
                                biosSmbiosBiosVersionBuffer, NATIVE_STRING_BUFFER_SIZE,
                                biosManufacturerBuffer, NATIVE_STRING_BUFFER_SIZE,
                                biosVersionBuffer, NATIVE_STRING_BUFFER_SIZE,
                                baseBoardProductBuffer, NATIVE_STRING_BUFFER_SIZE,
                                baseBoardManufacturerBuffer, NATIVE_STRING_BUFFER_SIZE);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions cannot cross threads by themselves, so the worker stores the
                        // exception here and the caller rethrows it after the join.
                        resultException = ex;
                    }
                });

            // A background thread does not keep the process alive. After a timeout the thread may
            // still be inside native code, and process exit will not wait for it.
            thread.IsBackground = true;
            thread.Start();

            const int queryWmiTimeoutMilliseconds = 30000;
            // Join returns false if the thread has not finished within 30000 ms. The caller then
            // throws and leaves the thread running.
            if (! thread.Join(queryWmiTimeoutMilliseconds))
            {
                throw new Exception("Failed to query BIOS and base board info via WMI within 30 second wait time");
            }

            // A managed exception from the worker, for example from marshalling or from loading
            // the native library, is wrapped so that the caller sees a single message with the
            // cause kept inside it.
            if (resultException != null)
            {
                throw new Exception(
                    "Failed to query BIOS and base board info via WMI; see inner exception for details",
                    resultException);
            }

            lock (resultMutex)
            {
                // This throws before any out value is assigned, so a failing result never produces
                // partial strings.
                ThrowExceptionForHresult(
                    resultCode,
                    "Failed to query BIOS and base board info via WMI");

                // Each string is whatever native code wrote into the buffer. A buffer it left
                // untouched gives an empty string.
                biosName = biosNameBuffer.ToString();
                biosSerialNumber = biosSerialNumberBuffer.ToString();
                biosSmbiosBiosVersion = biosSmbiosBiosVersionBuffer.ToString();
                biosManufacturer = biosManufacturerBuffer.ToString();
                biosVersion = biosVersionBuffer.ToString();
                baseBoardProduct = baseBoardProductBuffer.ToString();
                baseBoardManufacturer = baseBoardManufacturerBuffer.ToString();
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk: a key's line and values come before all of its sub keys.
        /// Sub key names arrive as full paths below the root, such as
        /// "Hardware\DESCRIPTION\System\BIOS\X", so each level opens its key directly from
        /// rootKeyHandle. An exception at any key stops the whole walk and leaves the output
        /// written so far in stringBuilder.
        /// </summary>
        private static void GenerateRegistryKeyStringRecursive(
            nuint rootKeyHandle,
            string rootKeyName,
            string startingKeyName,
            StringBuilder stringBuilder)
        {
            // The parent's handle is already closed when this returns, so during the recursion
            // only one key handle is open at a time, whatever the tree depth.
            var subKeyNameList = GenerateRegistryKeyStringAndSubKeys(
                rootKeyHandle,
                rootKeyName,
                startingKeyName,
                stringBuilder);

            foreach (var subKeyName in subKeyNameList)
            {
                GenerateRegistryKeyStringRecursive(rootKeyHandle, rootKeyName, subKeyName, stringBuilder);
            }
        }

        /// <summary>
        /// Opens one key for reading values and listing sub keys, appends a header line and its
        /// values, and returns its sub key paths. The handle is closed in finally, on success and
        /// on failure.
        /// </summary>
        private static IList<string> GenerateRegistryKeyStringAndSubKeys(
            nuint rootKeyHandle,
            string rootKeyName,
            string keyName,
            StringBuilder stringBuilder)
        {
            // Stays zero unless RegOpenKeyEx succeeds, which is how the finally block knows
            // whether there is a handle to close.
            nuint keyHandle = UIntPtr.Zero;

            try
            {
                var openResultCode = RegOpenKeyEx(
                    rootKeyHandle,
                    keyName,
                    0,
                    KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS,
                    out keyHandle);
                if (openResultCode != 0)
                {
                    // The error code is the raw Win32 code returned by RegOpenKeyEx, for example 2
                    // when the key does not exist.
                    throw new Exception(
                        $"Call to RegOpenKeyEx() Windows API failed (root key name = \"{rootKeyName}\", key name = \"{keyName}\", error code = {openResultCode})");
                }

                // The header line looks like "- HKLM\Hardware\DESCRIPTION\System:", and the value
                // lines under it are indented by four spaces.
                stringBuilder.AppendFormat("- {0}\\{1}:", rootKeyName, keyName);
                stringBuilder.AppendLine();

                // Values are written before the sub key list is read, which gives the pre-order
                // layout used by the recursive walk.
                GenerateRegistryKeyValuesString(keyHandle, keyName, stringBuilder, "    ");

                return QuerySubKeysForRegistryKey(keyHandle, keyName);
            }
            finally
            {
                if (UIntPtr.Zero != keyHandle)
                {
                    var closeResultCode = RegCloseKey(keyHandle);
                    if (closeResultCode != 0)
                    {
                        // Throwing here replaces any exception already in flight from the try
                        // block and also cancels a successful return.
                        throw new Exception(
                            $"Call to RegCloseKey() Windows API failed (root key name = \"{rootKeyName}\", key name = \"{keyName}\", error code = {closeResultCode})");
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates values by index with two RegEnumValue calls each: one to get the data size
        /// and one to read the data into a buffer of that size. Each value becomes one line:
        /// prefix, quoted name, type name and formatted data.
        /// </summary>
        private static void GenerateRegistryKeyValuesString(
            nuint keyHandle,
            string keyName,
            StringBuilder stringBuilder,
            string linePrefix)
        {
            var valueNameStringBuilder = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);

            // Loop until all values for the registry key are enumerated (break out of loop must occur when getting values fails).
            var isValueEnumerationComplete = false;
            // The upper bound stops the loop after 16384 values even if ERROR_NO_MORE_ITEMS never
            // comes. A normal key ends through the break below.
            for (uint valueIndex = 0; valueIndex < MAX_REGISTRY_QUERY_ITERATIONS; ++valueIndex)
            {
                // Clearing the text and restoring the capacity gives the marshaller a 512
                // character buffer again, whatever the previous call left in it.
                valueNameStringBuilder.Length = 0;
                valueNameStringBuilder.EnsureCapacity(NATIVE_STRING_BUFFER_SIZE);

                // In/out length in characters. RegEnumValue overwrites it with the name length, so
                // it is reset before every call.
                uint valueNameLength = NATIVE_STRING_BUFFER_SIZE;

                // First determine the size of the data to be retrieved for the registry key value.
                uint valueType;
                // Zero together with a zero data pointer makes this first call report the data
                // size without copying any data.
                uint valueDataSize = 0;
                var getValueDataSizeResultCode = RegEnumValue(
                    keyHandle,
                    valueIndex,
                    valueNameStringBuilder,
                    ref valueNameLength,
                    IntPtr.Zero,
                    out valueType,
                    IntPtr.Zero,
                    ref valueDataSize);

                if (getValueDataSizeResultCode == 259)
                {
                    // 259 == ERROR_NO_MORE_ITEMS from "winerror.h".
                    isValueEnumerationComplete = true;
                    break;
                }

                // Any other non-zero code, such as one for a name longer than the buffer, stops
                // the enumeration and propagates to the walk's caller.
                if (getValueDataSizeResultCode != 0)
                {
                    throw new Exception(
                        $"Call to RegEnumValue() Windows API to get value data size failed (key name = \"{keyName}\", value index = {valueIndex}, error code = {getValueDataSizeResultCode})");
                }

                var valueDataBuffer = IntPtr.Zero;
                try
                {
                    // The buffer is exactly the reported size. ConvertRegistryKeyValueDataToString
                    // reads within these valueDataSize bytes.
                    valueDataBuffer = Marshal.AllocHGlobal((int)valueDataSize);

                    valueNameStringBuilder.EnsureCapacity(NATIVE_STRING_BUFFER_SIZE);

                    // The first call overwrote the length with the name length, so the capacity is
                    // restored before the second call.
                    valueNameLength = NATIVE_STRING_BUFFER_SIZE;
                    // The same index is read again, now with a buffer. valueDataSize comes back
                    // holding the number of bytes actually written.
                    var getValueResultCode = RegEnumValue(
                        keyHandle,
                        valueIndex,
                        valueNameStringBuilder,
                        ref valueNameLength,
                        IntPtr.Zero,
                        out valueType,
                        valueDataBuffer,
                        ref valueDataSize);

                    if (getValueResultCode != 0)
                    {
                        throw new Exception(
                            $"Call to RegEnumValue() Windows API to get value data failed (key name = \"{keyName}\", value index = {valueIndex}, error code = {getValueResultCode})");
                    }

                    // The size passed here is the one the second call reported, so string and hex
                    // conversions see only the bytes written.
                    ConvertRegistryKeyValueDataToString(
                        valueType,
                        valueDataBuffer,
                        valueDataSize,
                        out var valueTypeString,
                        out var valueDataString);

                    // Example line: prefix "    ", name "SystemBiosVersion", type "MULTI_SZ",
                    // followed by the hex data after two spaces.
                    stringBuilder.AppendFormat(
                        "{0}- \"{1}\" (type = {2}):  {3}",
                        linePrefix,
                        valueNameStringBuilder.ToString(),
                        valueTypeString,
                        valueDataString);
                    stringBuilder.AppendLine();
                }
                finally
                {
                    // Frees the buffer even when the read or formatting throws, so one value that
                    // fails does not leak native memory.
                    if (valueDataBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(valueDataBuffer);
                    }
                }
            }

            if (!isValueEnumerationComplete)
            {
                // Reached only when MAX_REGISTRY_QUERY_ITERATIONS values were read without
                // reaching ERROR_NO_MORE_ITEMS.
                Debug.LogError("Failed to enumerate all values for registry key \"{0}\"", keyName);
            }
        }

        /// <summary>
        /// The buffer must hold valueDataSize bytes. Strings are read within it up to the first
        /// UTF-16 null, so REG_MULTI_SZ is written as hex to keep all of its parts.
        /// </summary>
        private static void ConvertRegistryKeyValueDataToString(
            uint   valueType,
            nint   valueDataBuffer,
            uint   valueDataSize,
            out string valueTypeString,
            out string valueDataString)
        {
            // Values from "WinReg.h":
            switch (valueType)
            {
                // No data is read, whatever the size.
                case REG_NONE:
                    valueTypeString = "NONE";
                    valueDataString = "";
                    break;

                case REG_DWORD /* == REG_DWORD_LITTLE_ENDIAN */:
                    valueTypeString = "DWORD";
                    // Reads 4 bytes in native byte order as a signed int. Stored bytes FF FF FF FF
                    // print as "-1". The data must be at least 4 bytes long.
                    valueDataString = Marshal.ReadInt32(valueDataBuffer).ToString();
                    break;

                case REG_DWORD_BIG_ENDIAN:
                    valueTypeString = "DWORD_BIG_ENDIAN";
                    // Written as raw hex in stored order, not converted to a number.
                    valueDataString = ConvertNativeByteArrayToHexString(
                        valueDataBuffer,
                        (int)valueDataSize);
                    break;

                case REG_SZ:
                    valueTypeString = "SZ";
                    // The byte size halved gives the UTF-16 character count, which an odd size
                    // rounds down. Example: 8 bytes holding "ab\0\0" gives 4 characters, and
                    // splitting at the first null leaves "ab". Data with no null character is
                    // returned whole.
                    valueDataString = Marshal.PtrToStringUni(valueDataBuffer, (int)valueDataSize / 2).Split('\0')[0];
                    break;

                case REG_EXPAND_SZ:
                    valueTypeString = "EXPAND_SZ";
                    valueDataString = Marshal.PtrToStringUni(valueDataBuffer, (int)valueDataSize / 2).Split('\0')[0];
                    break;

                case REG_LINK:
                    valueTypeString = "LINK";
                    valueDataString = Marshal.PtrToStringUni(valueDataBuffer, (int)valueDataSize / 2).Split('\0')[0];
                    break;

                case REG_BINARY:
                    valueTypeString = "BINARY";
                    valueDataString = ConvertNativeByteArrayToHexString(
                        valueDataBuffer,
                        (int)valueDataSize);
                    break;

                case REG_MULTI_SZ:
                    valueTypeString = "MULTI_SZ";
                    valueDataString = ConvertNativeByteArrayToHexString(
                        valueDataBuffer,
                        (int)valueDataSize);
                    break;

                // Unknown types keep their numeric type code in the type string and are written as
                // hex, so no data is dropped.
                default:
                    valueTypeString = $"Unsupported [{valueType}]";
                    valueDataString = ConvertNativeByteArrayToHexString(
                        valueDataBuffer,
                        (int)valueDataSize);
                    break;
            }
        }

        /// <summary>
        /// Returns full sub key paths ("keyName\child") in enumeration order. An empty list means
        /// the key has no sub keys.
        /// </summary>
        private static IList<string> QuerySubKeysForRegistryKey(
            nuint keyHandle,
            string keyName)
        {
            var subKeyNameList = new List<string>();
            var subKeyNameStringBuilder = new StringBuilder(NATIVE_STRING_BUFFER_SIZE);

            // Loop until all sub keys for the registry key are enumerated (break out of loop must occur when getting sub key name fails).
            var isSubKeyEnumerationComplete = false;
            // The same 16384 limit as the value enumeration. The loop normally ends through the
            // ERROR_NO_MORE_ITEMS break.
            for (uint subKeyIndex = 0; subKeyIndex < MAX_REGISTRY_QUERY_ITERATIONS; ++subKeyIndex)
            {
                subKeyNameStringBuilder.Length = 0;
                subKeyNameStringBuilder.EnsureCapacity(NATIVE_STRING_BUFFER_SIZE);

                // Reset on every pass because RegEnumKeyEx replaces it with the length of the name
                // it returned.
                uint subKeyNameLength = NATIVE_STRING_BUFFER_SIZE;
                var getSubKeyNameResultCode = RegEnumKeyEx(
                    keyHandle,
                    subKeyIndex,
                    subKeyNameStringBuilder,
                    ref subKeyNameLength,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero);

                if (getSubKeyNameResultCode == 259)
                {
                    // 259 == ERROR_NO_MORE_ITEMS from "winerror.h".
                    isSubKeyEnumerationComplete = true;
                    break;
                }

                if (getSubKeyNameResultCode != 0)
                {
                    // Unlike the other registry failures here, this one throws Win32Exception,
                    // whose message comes from the system text for the error code.
                    throw new System.ComponentModel.Win32Exception(getSubKeyNameResultCode);
                }

                // The parent path is prepended so that the recursive walk can open each child
                // directly from the root handle.
                subKeyNameList.Add($"{keyName}\\{subKeyNameStringBuilder.ToString()}");
            }

            if (!isSubKeyEnumerationComplete)
            {
                // Reached only when the index limit ran out before ERROR_NO_MORE_ITEMS. The names
                // collected so far are still returned.
                Debug.LogError("Failed to enumerate all sub-keys for registry key \"{0}\"", keyName);
            }

            return subKeyNameList;
        }

        /// <summary>
        /// Two-call pattern: first ask for the table size, then allocate that many bytes, fetch the
        /// table and copy it into a managed array. Native memory is freed in finally on every path
        /// after allocation.
        /// </summary>
        private static byte[] GetSystemFirmwareTableWrapper(
            uint firmwareTableProviderSignature,
            uint firmwareTableId)
        {
            var systemFirmwareTableBufferSize = GetSystemFirmwareTable(
                firmwareTableProviderSignature,
                firmwareTableId,
                IntPtr.Zero,
                0);
            // A size of 0 means the query failed or there is no such table. GetLastWin32Error
            // reads the error that SetLastError captured.
            if (systemFirmwareTableBufferSize == 0)
            {
                var win32ErrorCode = Marshal.GetLastWin32Error();
                throw new Exception(
                    $"Calling GetSystemFirmwareTable() Windows API to get data size failed (firmware table provider signature = {firmwareTableProviderSignature}, firmware table ID = {firmwareTableId}, error code = {win32ErrorCode})");
            }

            // Allocate and retrieve actual data.
            var systemFirmwareTableBufferPtr = IntPtr.Zero;
            try
            {
                // The size is cast to int for AllocHGlobal, so it must fit in a positive int.
                systemFirmwareTableBufferPtr = Marshal.AllocHGlobal((int)systemFirmwareTableBufferSize);

                var actualSystemFirmwareTableBufferSize = GetSystemFirmwareTable(
                    firmwareTableProviderSignature,
                    firmwareTableId,
                    systemFirmwareTableBufferPtr,
                    systemFirmwareTableBufferSize);
                // Only a zero result is treated as an error here; a non-zero result is taken as
                // success.
                if (actualSystemFirmwareTableBufferSize == 0)
                {
                    var win32ErrorCode = Marshal.GetLastWin32Error();
                    throw new Exception(
                        $"Calling GetSystemFirmwareTable() Windows API to get data failed (firmware table provider signature = {firmwareTableProviderSignature}, firmware table ID = {firmwareTableId}, error code = {win32ErrorCode})");
                }

                // The managed copy has the length returned by the first size query.
                var byteArray = new byte[systemFirmwareTableBufferSize];
                Marshal.Copy(systemFirmwareTableBufferPtr, byteArray, 0, (int)systemFirmwareTableBufferSize);

                return byteArray;
            }
            finally
            {
                if (systemFirmwareTableBufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(systemFirmwareTableBufferPtr);
                }
            }
        }
    } // class LicensingSystemInformationUtility
} // namespace cytaVio.Licensing.Internal
