using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using cytaVio.Logging;

namespace cytaVio.Common.Misc
{
    static class PathUtils
    {
        static DebugLogger Debug = Log.Debug(typeof(PathUtils));

        static readonly char[] Slashes = new char[] { '/', '\\' };

        static readonly char[] ForwardSlash = new char[] { '/' };

        ///<summary>
        /// Makes sure 'path' is in the expected normalized format. Syntax has to exist
        /// before file mapping has been set up, so it's separate from GetPathToFile.
        /// <UL>
        /// <item>A string like "path/to/../file" becomes "path/file"</item>
        /// <item>Backslashes become forward slashes</item>
        /// </UL>
        /// May even do stuff outside of URL stuff if that happens to not break anything and make
        /// things more predictable.
        ///</summary>
        ///<remarks>
        /// If the input is null, this method fails. If the input is empty, this method
        /// will return an empty string.
        ///</remarks>
        public static string NormalizePath(string path)
        {
            return NormalizePath(path, false, false);
        }

        public static string NormalizePath(string path, bool useBackSlashes, bool removeProtocol)
        {
            path = path.Trim();
            // The protocol is found before any slash rewriting, so a backslash form such as
            // "C:\\\" is still recognised; the later slash collapsing must not touch the part
            // before the path.
            int colon = path.IndexOfAny(new string[] { "://", @":\\\" });
            bool hasProtocol = colon != -1;
            string protocol = null;
            string url = null;
            if (hasProtocol) {
                protocol = path.Substring(0, colon + 1) + path.SubstringWhile(colon + 1, c => c == '\\' || c == '/');
                url = path.Substring(protocol.Length);
            } else {
                url = path;
            }
            url = url.Replace('\\', '/');
            if (protocol != null) {
                protocol = protocol.Replace('\\', '/');
            }
            // A single Replace turns "///" into "//", so it repeats until no doubled slash is
            // left.
            while (url.Contains("//")) {
                url = url.Replace("//", "/");
            }
            // Only "../" triggers this pass; a trailing ".." without a slash stays as it is.
            if (url.Contains("../")) {
                var originalParts = url.Split(ForwardSlash, StringSplitOptions.RemoveEmptyEntries);
                List<string> newParts = new List<string>(originalParts.Length);
                for (int i = 0; i < originalParts.Length; i++) {
                    string part = originalParts[i];
                    // ".." removes the previous part unless that part is itself ".." or nothing
                    // precedes it; then it is kept, so "a/b/../c" gives "a/c" and "../../x" stays
                    // "../../x".
                    if (part == "..") {
                        if (newParts.Count > 0 && newParts[newParts.Count - 1] != "..") {
                            newParts.RemoveAt(newParts.Count - 1);
                        } else {
                            newParts.Add(part);
                        }
                    } else {
                        newParts.Add(part);
                    }
                }
                // The capacity of ten characters per part is only an initial size guess.
                StringBuilder op = new StringBuilder(newParts.Count * 10);
                // The leading slash would be lost by the empty-entry split, so it is put back
                // here.
                if (url.StartsWith("/"))
                    op.Append('/');
                for (int i = 0; i < newParts.Count; i++) {
                    op.Append(newParts[i]);
                    op.Append('/');
                }
                // Each part was followed by a slash; the last one is dropped again unless the
                // input itself ended with a slash or no part is left.
                if (!url.EndsWith("/") && newParts.Count > 0)
                    op.Length--;
                url = op.ToString();
            }
            // Only leading "./" segments are removed; "./" further inside the path is left alone.
            while (url.StartsWith("./")) {
                url = url.Substring(2);
            }
            string result;
            if (hasProtocol && !removeProtocol) {
                // The protocol already ends in its slashes, so leading slashes on the rest would
                // double them.
                url = url.TrimStart('/');
                result = protocol + url;
            } else {
                result = url;
            }
            // Backslashes are applied last, after every check that looks for forward slashes.
            if (useBackSlashes) {
                result = result.Replace('/', '\\');
            }
            return result;
        }

        ///<summary>
        /// String after the last slash (forward or back).
        ///</summary>
        ///<param name="path">Input path.</param>
        ///<exception cref="ArgumentException">Path ended with a slash and
        /// had no filename after the slash.</exception>
        ///<returns>The filename after the last slash.</returns>
        public static string GetFileNameFromPath(string path)
        {
            int last = path.LastIndexOfAny(Slashes);
            if (last == -1) return path;
            if (last + 1 == path.Length) throw
                new ArgumentException("Cannot get filename from path with no filename in it.");
            return path.Substring(last + 1);
        }

        public struct PathParts
        {
            string _directory;
            /// <summary>
            /// Absolute base path. Can be relative path. If this value is not empty, it is
            /// guaranteed to end in a slash.
            /// </summary>
            public string Directory { get { return _directory; } }

            string _fileNameMain;
            /// <summary>
            /// Component derived from base name. May be empty.
            /// </summary>
            public string FileNameMain { get { return _fileNameMain; } }

            string _fileNameExtension;
            /// <summary>
            /// File extension. May be empty. If not, the string is guaranteed to begin with a
            /// period (ie, ".cs").
            /// </summary>
            public string FileNameExtension { get { return _fileNameExtension; } }

            public bool HasFileName {
                get {
                    // Either the main name or the extension is enough, so "README" and
                    // ".gitignore" both report a file name.
                    return !string.IsNullOrEmpty(_fileNameMain) || !string.IsNullOrEmpty(_fileNameExtension);
                }
            }

            public bool HasDirectory {
                get {
                    return !string.IsNullOrEmpty(_directory);
                }
            }

            /// <summary>
            /// Directory-only parts; the file name fields stay null rather than empty.
            /// </summary>
            public PathParts(string directory) {
                if (directory == null) throw new ArgumentNullException("directory");
                if (directory == "") throw
                    new ArgumentException("Directory cannot be empty if no file name is provided.");
                _directory = directory;
                _fileNameMain = null;
                _fileNameExtension = null;
            }

            public PathParts(string directory, string fileNameMain, string fileNameExtension) {
                if (directory == null) throw new ArgumentNullException("directory");
                if (fileNameMain == null) throw new ArgumentNullException("fileNameMain");
                if (fileNameExtension == null) throw new ArgumentNullException("fileNameExtension");
                if (directory == "" && fileNameMain == "" && fileNameExtension == "")
                    throw new ArgumentException("All parts cannot be blank.");
                // A non-empty directory always ends in a slash afterwards, and an extension always
                // starts with a period, e.g. ("src", "a", "cs") holds "src/", "a", ".cs".
                if (directory != "" && !directory.EndsWithAny(Slashes)) {
                    _directory = directory + '/';
                } else {
                    _directory = directory;
                }
                _fileNameMain = fileNameMain;
                if (fileNameExtension != "" && fileNameExtension[0] != '.') {
                    _fileNameExtension = '.' + fileNameExtension;
                } else {
                    _fileNameExtension = fileNameExtension;
                }
            }
        }

        public static PathParts SeparatePath(string path, bool disambiguateFromDisk)
        {
            
            if (path == null) throw new ArgumentNullException();
            if (path == "") throw new ArgumentException();
            int last = path.LastIndexOfAny(Slashes);
            // A path ending in a slash is treated as a directory only, e.g. "a/b/" gives directory
            // "a/b/" and no file name.
            if (last != -1 && last + 1 == path.Length) {
                return new PathParts(path);
            }
            string directory;
            string filename;
            if (last == -1) {
                directory = "";
                filename = path;
            } else {
                directory = path.Substring(0, last + 1);
                filename = path.Substring(last + 1);
            }
            if (directory == "" && filename == "") throw
                new ArgumentException("Path appears empty.");

            if (disambiguateFromDisk) throw
                new NotImplementedException("Disambiguation from disk not implemented yet.");

            string fnmain, fnext;
            // The last period splits the name, so "a.tar.gz" gives "a.tar" and ".gz", and
            // ".gitignore" gives an empty main name with ".gitignore" as extension.
            int extIndex = filename.LastIndexOf('.');
            if (extIndex == -1) {
                fnmain = filename;
                fnext = "";
            } else {
                fnmain = filename.Substring(0, extIndex);
                fnext = filename.Substring(extIndex);
            }
            // A name with no main part and no extension only happens for a bare directory, which
            // must use the one-argument constructor.
            if (fnmain == "" && fnext == "") {
                return new PathParts(directory);
            } else {
                return new PathParts(directory, fnmain, fnext);
            }
        }

        public static string GetDirectoryFromPath(string path)
        {
            /* File system semantics goofy on this crap:
             * "C:/one/two" gets directory of the root (ie, "C:/").
             * "C:/one/two/" gets directory of "C:/one" (ie, it strips the last).
             * Admittedly these inconsistencies ARE exposed and may deserve another method.
             * If exposing both, name this one something like GetParentOfLastInPath. */
                
            if (path.EndsWithAny(Slashes)) return path;
            int last = path.LastIndexOfAny(Slashes);
            // No path info, return empty string (file system would also do that).
            if (last == -1) return "";
            // The returned directory keeps its trailing slash, e.g. "a/b.txt" gives "a/".
            return path.Substring(0, last + 1);
        }

        ///<summary>
        /// Combines 'path' with 'base' as though 'path' was a relative path and returns the
        /// resulting absolute path. If path is an absolute path, returns it normalized.
        /// Returns a normalized path.
        ///</summary>
        ///<param name="base">Base directory to add to 'path'.</param>
        ///<param name="path">Relative path to combine with 'base'.</param>
        ///<returns>An absolute path.</returns>
        public static string CombinePaths(string @base, string path)
        {
            if (path == null || @base == null) throw new ArgumentNullException();
            if (path == "") return NormalizePath(@base);
            if (@base == "") return NormalizePath(path);
            // A path starting with a slash is rooted; only the scheme of 'base' is kept, not its
            // host or folders.
            if (path[0] == '/' || path[0] == '\\') {
                int protocolIndex = @base.IndexOf("://");
                if (protocolIndex == -1) return NormalizePath(path);
                else return NormalizePath(@base.Substring(0, protocolIndex + 3) + path);
            } else {
                // A path that carries its own protocol ignores 'base' entirely.
                if (path.Contains("://")) return NormalizePath(path);
                else return NormalizePath(@base + '/' + path);
            }
        }

        ///<summary>
        /// True if 'fileName' matches the wildcard pattern described by 'searchPattern'.
        /// <UL>
        /// <item>'*' matches any non-empty string.</item>
        /// </UL>
        ///</summary>
        ///<param name="fileName">File name to check.</param>
        ///<param name="searchPattern">Wildcard pattern to check 'fileName' against.</param>
        public static bool IsWildcardMatch(string fileName, string searchPattern)
        {
            if (searchPattern == null || fileName == null) throw new ArgumentNullException();
            // An empty pattern matches every name.
            if (searchPattern == "") return true;
            StringBuilder sb = new StringBuilder(searchPattern.Length * 3);
            sb.Append("^");
            foreach (char c in searchPattern) {
                switch (c) {
                    case '*':
                        // ".+" needs at least one character, so "*.txt" does not match ".txt".
                        sb.Append(".+");
                        continue;
                    case '/':
                    case '\\':
                        throw new ArgumentException("Slashes not allowed in search pattern.");
                    case '.':
                        // Periods and brackets are escaped explicitly because they would otherwise
                        // act as regex syntax or break the bracketed form below.
                        sb.Append(@"\.");
                        continue;
                    case '[':
                        sb.Append(@"\[");
                        continue;
                    case ']':
                        sb.Append(@"\]");
                        continue;
                    case '^':
                        sb.Append(@"\^");
                        continue;
                }
                // Match on specified letter only.
                sb.Append("[");
                sb.Append(c);
                sb.Append("]");
            }
            // The anchors make the whole name match, not just a part of it.
            sb.Append("$");
            return Regex.IsMatch(fileName, sb.ToString());
        }

        public static bool IsRelativePath(string path)
        {
            path = NormalizePath(path);
            if (path == null) throw new ArgumentNullException();
            if (path == "") return true;
            // After normalizing, a leading slash or any ":/" (drive or protocol) marks an absolute
            // path; everything else, including empty, counts as relative.
            if (path[0] == '/') return false;
            if (path.Contains(":/")) return false;
            return true;
        }

        public enum MakeRelativeMode
        {
            /// <summary>
            /// 'base' must be an exact containing part of 'path' (that is, 'base' must appear at
            /// the start of 'path'.)
            /// </summary>
            StrictBase,
            /// <summary>
            /// Searches for 'base' anywhere in 'path'.
            /// </summary>
            FloatingBase,
        }

        public static string MakeRelative(string @base, string path, MakeRelativeMode mode)
        {
            using (Debug.Method(@base, path, mode)) {
                @base = NormalizePath(@base);
                // The trailing slash keeps base "foo" from matching inside "foobar/x" and keeps
                // the result from starting with a slash.
                if (!@base.EndsWith("/")) @base += '/';
                path = NormalizePath(path);
                if (mode == MakeRelativeMode.StrictBase) {
                    // Matching ignores case, so base "C:/a" with path "c:/a/b.txt" gives "b.txt".
                    if (!path.StartsWith(@base, StringComparison.InvariantCultureIgnoreCase)) throw
                        new ArgumentException("Base was not part of path.");
                    string result = path.Substring(@base.Length);
                    Debug.LogVerbose("Result:{0}", result);
                    return result;
                } else if (mode == MakeRelativeMode.FloatingBase) {
                    if (!path.Contains(@base, StringComparison.InvariantCultureIgnoreCase)) throw
                        new ArgumentException("Base was not part of path.");
                    // Only the first occurrence of 'base' counts; anything before it is dropped
                    // with it.
                    int baseStart = path.IndexOf(@base, StringComparison.InvariantCultureIgnoreCase);
                    string result = path.Substring(baseStart + @base.Length);
                    Debug.LogVerbose("Result:{0}", result);
                    return result;
                }
                throw new NotImplementedException("Mode not supported.");
            }
        }

        public static bool HasUplevelDots(string path)
        {
            // Both slash forms are checked because this runs on raw, unnormalized paths.
            return path.Contains("../") || path.Contains(@"..\");
        }

        /// <summary>
        /// These are the characters removed from file names; all other characters, including
        /// control characters, are kept.
        /// </summary>
        static readonly Regex InvalidFileNameCharacters = new Regex(@"[<>:""/\\|?*]");

        /// <summary>
        /// Which filenames are valid depends on which OS you're running.
        /// </summary>
        public enum CleanseFileNameMode
        {
            /// <summary>
            /// Invalidate common filename characters that might be considered invalid on some OS.
            /// </summary>
            Universal,
            /// <summary>
            /// Looks at the current operating system to determine which filenames are valid,
            /// removes others from name.
            /// </summary>
            CurrentOS,
        }

        public static string CleanseFileName(string fileName)
        {
            return CleanseFileName(fileName, CleanseFileNameMode.CurrentOS);
        }

        public static string CleanseFileName(string fileName, CleanseFileNameMode mode)
        {
            if (mode != CleanseFileNameMode.CurrentOS) {
                // Really, I don't know how much of a risk removing characters using CurrentOS is.
                // Sensibility says that other OSes would crap out pretty hard at anything they
                // don't support, but if some kind of filesystem layer is present, what might it
                // choke on?
                throw new NotImplementedException();
            }

            // Characters are removed, not replaced, so "a:b?.txt" becomes "ab.txt" and a name made
            // only of these characters becomes empty.
            return InvalidFileNameCharacters.Replace(fileName, "");
        }

    }
}
