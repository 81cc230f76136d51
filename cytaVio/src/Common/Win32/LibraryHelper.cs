/*
 * Loads a native library by trying every combination of candidate folders and file names until
 * Windows.LoadLibrary returns a non-zero handle. Folder candidates come from the caller's list,
 * with the keywords {Working}, {Assembly} and {Executable} optionally expanded to real
 * directories. An optional aggressive search adds the assembly, executable, `<exe>_Data` and
 * working folders, then appends bitness-specific and plugin subfolders to each base folder. The
 * executable's FileInfo is cached in a static field, and the keyword directories are computed on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using cytaVio.Common.Collections;
using cytaVio.Common.Misc;
using cytaVio.Logging;
using Environment = System.Environment;

namespace cytaVio.Common.Win32 {
    /// <summary>
    /// Contains helper methods for dynamic library management.
    /// </summary>
    internal static class LibraryHelper {
        #region Methods

        #region LoadLibrary

        /// <summary>
        /// Attempts to find a dynamic library or plugin using the
        /// specified names and paths.
        /// </summary>
        /// <param name="namesToTry">
        /// List of names of the binaries to try. The names should include
        /// extensions when applicable.
        /// </param>
        /// <param name="pathsToTry">
        /// List of paths to try. The strings can contain the keywords
        /// {Working}, {Assembly}, and {Executable}, which are replaced
        /// by the current working directory, the directory containing the
        /// Common4 assembly, and the directory containing the executable,
        /// respectively.
        /// </param>
        /// <param name="withReplacements">Whether to use the replacement keywords.</param>
        /// <param name="withAggressiveSearch">
        /// Whether to try harder to guess where to look for the library.
        /// </param>
        /// <exception cref="ArgumentException">
        /// <paramref name="namesToTry"/> is null or empty.
        /// -or- <paramref name="pathsToTry"/> is null or empty.
        /// </exception>
        public static IntPtr LoadLibrary(
            IList<string> namesToTry,
            IList<string> pathsToTry,
            bool withReplacements,
            bool withAggressiveSearch
        ) {
            // The logging scope wraps the whole body, so it is disposed on the argument exceptions
            // and on early returns as well.
            using (Debug.Method(namesToTry, pathsToTry, withReplacements, withAggressiveSearch)) {

                #region Parameter checks
                // Both checks run before any directory lookup, so a bad argument fails without
                // touching the file system or the process module.
                if (namesToTry == null || namesToTry.Count == 0) {
                    throw new ArgumentException("Name(s) cannot be empty.");
                }

                if (pathsToTry == null || pathsToTry.Count == 0) {
                    throw new ArgumentException("Path(s) cannot be empty.");
                }
                #endregion

                #region Compute guess directories
                // Fetched regardless of the flags; the first call in the process reads the main
                // module path and later calls reuse the cached value.
                FileInfo executableFileInfo = GetExecutableFileInfo();

                // These stay null when both flags are false; that is fine because neither the
                // keyword replacement nor the extra guesses run in that case.
                string workingDirectory = null;
                string assemblyDirectory = null;
                string executableDirectory = null;

                // Aggressive search needs these folders as extra guesses even when keyword
                // replacement is off, so either flag triggers the computation.
                if (withReplacements || withAggressiveSearch) {
                    workingDirectory = PathUtils
                                        .NormalizePath(
                                            Environment.CurrentDirectory,
                                            true,
                                            false
                                        )
                                        .UntrimEnd('\\');

                    // CodeBase gives a URI-style location; its local path is switched to
                    // backslashes and given a trailing separator, like the other two folders, so
                    // "{Assembly}x64" expands to a usable path.
                    assemblyDirectory = PathUtils
                                        .GetDirectoryFromPath(
                                            new Uri(Assembly.GetExecutingAssembly()
                                                    .CodeBase).LocalPath
                                        )
                                        .Replace('/', '\\')
                                        .UntrimEnd('\\');

                    executableDirectory = PathUtils
                                            .NormalizePath(
                                                executableFileInfo.DirectoryName,
                                                true,
                                                true
                                            )
                                            .UntrimEnd('\\');
                }
                #endregion

                #region Rewrite paths
                // Make initial list of guesses.
                List<string> pathsCombined
                    = new List<string>(
                        pathsToTry.Count * (withAggressiveSearch ? 6 : 1)
                    );

                // Keeps the caller's order, so the caller's own folders are tried before any
                // guessed folder.
                foreach (string path in pathsToTry) {
                    string pathCombined;
                    if (withReplacements) {
                        pathCombined = path.Replace(KeywordWorking, workingDirectory)
                                           .Replace(KeywordAssembly, assemblyDirectory)
                                           .Replace(KeywordExecutable, executableDirectory);
                    } else {
                        pathCombined = path;
                    }
                    pathsCombined.Add(pathCombined);
                }

                // The guesses are appended in a fixed order: assembly, executable, the data
                // folder, the data-folder copies of relative paths, and finally the working
                // folder.
                if (withAggressiveSearch) {
                    int pathCount;
                
                    // Add additional guesses.
                    pathsCombined.Add(assemblyDirectory);
                    pathsCombined.Add(executableDirectory);

                    // For example, "C:\Game\Game.exe" gives "Game", and the data folder becomes
                    // "C:\Game\" + "/Game_Data/"; the mixed separators are normalized only when
                    // each candidate is tried.
                    string executableName = executableFileInfo.Name.TrimEnd(".exe", StringComparison.InvariantCultureIgnoreCase);
                    string dataDirectory = executableDirectory + "/" + executableName + "_Data/";
                    pathsCombined.Add(dataDirectory);

                    pathCount = pathsToTry.Count;
                    for (int i = 0; i < pathCount; ++i) {
                        string path = pathsToTry[i];
                        // Only relative entries are re-rooted under the data folder. For example,
                        // "Plugins" yields "…/Game_Data/Plugins", while "{Assembly}x64" is skipped
                        // because it already names an absolute base.
                        if (!path.StartsWith(KeywordWorking)
                         && !path.StartsWith(KeywordAssembly)
                         && !path.StartsWith(KeywordExecutable)) {
                            string dataPath = dataDirectory + path;
                            pathsCombined.Add(dataPath);
                        }
                    }

                    pathsCombined.Add(workingDirectory);

                    // Runs before the variant pass below, which expands whatever entries remain at
                    // that point.
                    pathsCombined.RemoveDuplicates();

                    // Add more variations of existing guesses.
                    pathCount = pathsCombined.Count;
                    // The count is captured first because the loop appends to the same list.
                    // Iterating to the live Count would keep reaching new entries and never end.
                    for (int i = 0; i < pathCount; ++i) {
                        string pathCombined;
                        if (withReplacements) {
                            pathCombined = pathsCombined[i]
                                .Replace(KeywordWorking, workingDirectory)
                                .Replace(KeywordAssembly, assemblyDirectory)
                                .Replace(KeywordExecutable, executableDirectory);

                        } else {
                            pathCombined = pathsCombined[i];
                        }

                        // The pointer size selects the subfolder set. A 64-bit process adds 12
                        // bitness folders plus "/bin/" and "/Plugins/", 14 per base entry. A
                        // 32-bit process adds 9 plus those two, 11 per base entry.
                        if (IntPtr.Size == 4) {
                            pathsCombined.Add(pathCombined + "/x86/");
                            pathsCombined.Add(pathCombined + "/Win32/");
                            pathsCombined.Add(pathCombined + "/32/");
                            pathsCombined.Add(pathCombined + "/bin32/");
                            pathsCombined.Add(pathCombined + "/Plugins/x86/");
                            pathsCombined.Add(pathCombined + "/Plugins/Win32/");
                            pathsCombined.Add(pathCombined + "/Plugins/32/");

                            // Unity-specific stuff.
                            pathsCombined.Add(pathCombined + "/Assets/Plugins/");
                            pathsCombined.Add(pathCombined + "/Assets/Plugins/x86/");
                        } else if (IntPtr.Size == 8) {
                            pathsCombined.Add(pathCombined + "/x64/");
                            pathsCombined.Add(pathCombined + "/x86_64/");
                            pathsCombined.Add(pathCombined + "/Amd64/");
                            pathsCombined.Add(pathCombined + "/64/");
                            pathsCombined.Add(pathCombined + "/Win64/");
                            pathsCombined.Add(pathCombined + "/bin64/");
                            pathsCombined.Add(pathCombined + "/Plugins/x64/");
                            pathsCombined.Add(pathCombined + "/Plugins/x86_64/");
                            pathsCombined.Add(pathCombined + "/Plugins/Amd64/");
                            pathsCombined.Add(pathCombined + "/Plugins/64/");
                            pathsCombined.Add(pathCombined + "/Plugins/Win64/");

                            // Unity-specific stuff.
                            pathsCombined.Add(pathCombined + "/Assets/Plugins/x86_64/");
                        } else {
                            // This name resolves to the class's DebugLogger field, not
                            // System.Diagnostics.Debug. Any other pointer size adds no bitness
                            // folders but still gets the two folders below.
                            Debug.Fail("Unknown bitness.");
                        }

                        // Unity-specific stuff.
                        pathsCombined.Add(pathCombined + "/bin/");
                        pathsCombined.Add(pathCombined + "/Plugins/");
                    }
                }
                #endregion

                #region Try paths
                // Try guesses.
                foreach (string path in pathsCombined) {
                    // Names form the inner loop, so every name is tried in one folder before the
                    // next folder is tried. With names ["a.dll","b.dll"], the order is
                    // folder1\a.dll, folder1\b.dll, folder2\a.dll, and so on.
                    foreach (string name in namesToTry) {
                        string pathCombined
                            = PathUtils.NormalizePath(
                               PathUtils.CombinePaths(path, name),
                               true,
                               true
                            );
                        
                        Debug.LogVerbose("Attempting LoadLibrary with '{0}'.", pathCombined);
                        IntPtr handle = Windows.LoadLibrary(pathCombined);
                        // A zero handle means the load failed; the first non-zero handle is
                        // returned at once and the remaining candidates are not tried.
                        if (handle != IntPtr.Zero) {
                            Debug.Log("Found library at '{0}' ({1}).", pathCombined, handle);
                            return handle;
                        }
                    }
                }
                #endregion

                Debug.LogWarning(
                    new {
                        Message = "Could not find library.",
                        NamesToTry = namesToTry
                    }
                );

                // Failure is reported through the zero return value and the warning above, not by
                // an exception.
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Turns on both keyword replacement and aggressive search.
        /// </summary>
        public static IntPtr LoadLibrary(IList<string> namesToTry, IList<string> pathsToTry) {
            return LoadLibrary(
                namesToTry,
                pathsToTry,
                true,
                true
            );
        }

        public static IntPtr LoadLibrary(string name, IList<string> pathsToTry) {
            return LoadLibrary(
                new []{ name },
                pathsToTry
            );
        }

        /// <summary>
        /// Searches the assembly folder, then the executable folder, then the working folder, each
        /// expanded further by the aggressive search.
        /// </summary>
        public static IntPtr LoadLibrary(string name) {
            return LoadLibrary(
                new []{ name },
                new []{
                    KeywordAssembly,
                    KeywordExecutable,
                    KeywordWorking
                }
            );
        }
        #endregion
        #endregion

        /// <summary>
        /// string.Replace matches these ordinally, so "{working}" in lower case would not be
        /// expanded.
        /// </summary>
        public const string KeywordWorking = "{Working}";
        public const string KeywordAssembly = "{Assembly}";
        public const string KeywordExecutable = "{Executable}";

        /// <summary>
        /// Marked volatile so a thread that sees a non-null value also sees a fully constructed
        /// FileInfo.
        /// </summary>
        private static volatile FileInfo _fileInfo;

        /// <summary>
        /// Lazily initialised without a lock. Two threads racing here may each build a FileInfo,
        /// and both describe the current process's main module file.
        /// </summary>
        public static FileInfo GetExecutableFileInfo() {
            FileInfo fileInfo = _fileInfo;
            if (fileInfo != null)
                return fileInfo;

            _fileInfo
                = new FileInfo(
                    Process.GetCurrentProcess()
                           .MainModule.FileName
                );
            return _fileInfo;
        }

        /// <summary>
        /// Declaring this field makes every "Debug." in the class refer to this logger rather than
        /// System.Diagnostics.Debug.
        /// </summary>
        private static readonly DebugLogger Debug = Log.Debug(typeof(LibraryHelper));

    }
}
