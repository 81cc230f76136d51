using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

using cytaVio.Logging;

namespace cytaVio.Licensing.Internal
{
    // Class to help performing actions for files and directories on the file-system under Windows.
    internal static class WindowsFileSystemUtility
    {
        private static readonly DebugLogger Debug = Log.Debug(typeof(WindowsFileSystemUtility));

        // Log type enumeration from native code.
        private const int LOG_TYPE_ERROR = 0;
        private const int LOG_TYPE_WARNING = 1;
        private const int LOG_TYPE_DEBUG = 2;
        private const int LOG_TYPE_VERBOSE = 3;

        // Delegate signature for unmanaged function pointer to log message.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void EmitLogMessage(
            int type,
            int level,
            [MarshalAs(UnmanagedType.LPWStr)] string message);

        // Native DLL imported function declarations.
        [DllImport("cytaVioLicensing", CallingConvention = CallingConvention.Cdecl)]
        private static extern int zslicCreateDirectoryWithEveryoneFullControllPermissions(
            EmitLogMessage                              emitLogMessageFunctionPtr,  // [in] Pointer to function to emit log messages.
            [MarshalAs(UnmanagedType.LPWStr)] string    directoryPath,              // [in] Path of directory to set permissions for.
            out uint                                    didDirectoryAlreadyExist);  // [out] Did directory already exist, non-zero when it already existed; otherwise, zero when it didn't already exist.

        [DllImport("cytaVioLicensing", CallingConvention = CallingConvention.Cdecl)]
        private static extern int zslicSetEveryoneFullControllPermissionsOnFileOrDirectory(
            EmitLogMessage                           emitLogMessageFunctionPtr,    // [in] Pointer to function to emit log messages.
            [MarshalAs(UnmanagedType.LPWStr)] string fileOrDirectoryPath);  // [in] Path of file or directory to set permissions for.

        //! \brief Add <tt>Hidden</tt> and <tt>System</tt> flags to bit flags of Windows file attribute.
        /*!
            \return New file attributes with <tt>Hidden</tt> and <tt>System</tt> flags added to original bit flags.
        */
        public static FileAttributes AddHiddenSystemFileAttributes(FileAttributes attributes)
        {
            // The original flags are kept. For example, Directory becomes Directory | Hidden |
            // System.
            return attributes | FileAttributes.Hidden | FileAttributes.System;
        }

        //! \brief Create Windows file system access rule which grants "everyone" the ability to perform any file or direction action.
        /*!
            \return File system access rule instance.
        */
        public static FileSystemAccessRule CreateEveryoneFullAccessAccessRule()
        {
            // WorldSid is the well-known Everyone group. With NoPropagateInherit, the rule is
            // inherited only by direct children, not by deeper descendants.
            return new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow);
        }

        //! \brief Wrapper to set full file access and "erveryone" permission access rules of Windows file or directory.
        /*!
            \throws Exception  If operation to set Windows file system access rules fail.
        */
        public static void SetEveryoneFullControlPermissionsOnFileOrDirectory(string fileOrDirectoryPath)
        {
            ZslicSetEveryoneFullControllPermissionsOnFileOrDirectoryWrapper(fileOrDirectoryPath);
        }

        //! \brief Wrapper to create directory with full file access and "erveryone" permission access rules.
        /*!
            \throws Exception  If operation to set Windows file system access rules fail.
        */
        public static void CreateDirectoryWithEveryoneFullControlPermissions(string directoryPath, out bool didDirectoryAlreadyExist)
        {
            ZslicCreateDirectoryWithEveryoneFullControllPermissionsWrapper(directoryPath, out didDirectoryAlreadyExist);
        }

        //! \brief Callback function to log messages from native code.
        /*!
            Since this function is called from native code, failure conditions are handled silently.
        */
        private static void EmitLogMessageFromNative(
            int type,
            int level,
            string message)
        {
            // Exceptions must not escape into the native caller, so both logging and the report of
            // a logging failure are guarded.
            try
            {
                try
                {
                    string messageFromNativeCode = "From native code:  " + message;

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
                catch(Exception ex)
                {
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
        /// Only failure HRESULTs (negative values) raise an exception. Success codes return without
        /// logging or throwing.
        /// </summary>
        private static void ThrowExceptionForHresult(
            int hresult,
            string message)
        {
            try
            {
                Marshal.ThrowExceptionForHR(hresult);
            }
            catch (Exception ex)
            {
                string exceptionMessageString =
                    string.Format(
                        "{0} [Native exception message = \"{1}\", HRESULT = 0x{2:X8}]",
                        message,
                        ex.Message,
                        hresult);
                Debug.LogError(exceptionMessageString);

                throw new Exception(exceptionMessageString, ex);
            }
        }

        //! \brief Wrapper function to create directory with "erveryone" permission access rules.
        private static void ZslicCreateDirectoryWithEveryoneFullControllPermissionsWrapper(string directoryPath, out bool didDirectoryAlreadyExist)
        {
            int zslicResult = -1;

            // Native non-zero means the directory existed. It is converted to a bool only after
            // the HRESULT check passes, so on failure the out value is never assigned.
            uint zslicDidDirectoryAlreadyExist = 0;
            try
            {
                zslicResult =
                    zslicCreateDirectoryWithEveryoneFullControllPermissions(
                        EmitLogMessageFromNative,
                        directoryPath,
                        out zslicDidDirectoryAlreadyExist);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"Failed to create directory with \"everyone\" full-control permissions via native Windows API; see inner exception for details (directory path = \"{directoryPath}\")",
                    ex);
            }

            ThrowExceptionForHresult(
                zslicResult,
                $"Failed to create directory with \"everyone\" full-control permissions via native Windows API (directory path = \"{directoryPath}\")");

            didDirectoryAlreadyExist = (zslicDidDirectoryAlreadyExist != 0);
        }

        //! \brief Wrapper function to set "erveryone" permission access rules on file or directory.
        private static void ZslicSetEveryoneFullControllPermissionsOnFileOrDirectoryWrapper(string fileOrDirectoryPath)
        {
            int zslicResult = -1;
            try
            {
                zslicResult =
                    zslicSetEveryoneFullControllPermissionsOnFileOrDirectory(
                        EmitLogMessageFromNative,
                        fileOrDirectoryPath);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"Failed to set \"everyone\" full-control permissions on file/directory via native Windows API; see inner exception for details (file/directory path = \"{fileOrDirectoryPath}\")",
                    ex);
            }

            ThrowExceptionForHresult(zslicResult, $"Failed to set \"everyone\" full-control permissions on file/directory via native Windows API (file/directory path = \"{fileOrDirectoryPath}\")");
        }
    } // class WindowsFileSystemUtility
} // namespace cytaVio.Licensing.Internal
