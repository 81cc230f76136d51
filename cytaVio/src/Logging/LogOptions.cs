/*
 * Holds the logging configuration: a default DetailLevel, per-id DetailLevels set in code, and the
 * contents of an optional JSON options file whose values take precedence. The file is looked for
 * first at an absolute .json path named by the CYTAVIO_LOG_OPTIONS environment variable, then as
 * LogOptions.json in a watched directory. FileSystemWatchers on both places trigger
 * LoadOptionsFromFile, which reads under a lock, swaps in the parsed data and raises
 * OptionsFileChanged. GetCoarseDetailLevel and GetFineDetailLevel take no lock: they copy the
 * shared references into locals and use a per-id memo that is replaced whenever the levels or the
 * file change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using cytaVio.Logging.Journals;
using cytaVio.Logging.Util;
using Newtonsoft.Json;


namespace cytaVio.Logging
{
/// <summary>
/// A null path is rejected, so callers pass "" when there is no file.
/// </summary>
public struct LogOptionsFileChangedEventArgs {
  private String _filePath;
  private OptionsFileStatus _status;

  public String FilePath {
    get { return _filePath; }
  }

  public OptionsFileStatus Status {
    get { return _status; }
  }

  public LogOptionsFileChangedEventArgs(String filePath, OptionsFileStatus status) {
    if (filePath == null) {
      throw new ArgumentNullException("filePath", "Cannot construct a LogOptionsFileChangedEventArgs instance with a null file path");
    }

    _filePath = filePath;
    _status = status;
  }
}

public class LogOptions {
  /// <summary>
  /// Shape of the JSON file. Members missing from the JSON stay null, and the readers treat null as
  /// not set.
  /// </summary>
  protected class OptionsFileFormat {
    [JsonProperty] public String Signature;
    [JsonProperty] public Nullable<Int32> DetailLevel { get; set; }
    [JsonProperty] public Dictionary<String, Int32> DetailLevels { get; set; }
  }

  public const String OptionsFileName = "LogOptions.json";
  public const String OptionsEnvironmentVariableName = "CYTAVIO_LOG_OPTIONS";

  private ObservedDictionary<String, Int32> _detailLevels;
  /// <summary>
  /// Resolved fine level for each id. A stored null means no prefix matched, so misses are cached
  /// too.
  /// </summary>
  private ConcurrentDictionary<String, Nullable<Int32>> _idToLevelMemos;
  /// <summary>
  /// Serializes file loads only; the level readers do not take it.
  /// </summary>
  private Object _optionsMutex;
  private FileSystemWatcher _optionsFileWatcherEnvironmentVariable;
  private FileSystemWatcher _optionsFileWatcherWorkingDirectory;
  /// <summary>
  /// Last parsed file data, or null. The reference is replaced as a whole and never changed in
  /// place, so a reader sees either the old data or the new.
  /// </summary>
  private OptionsFileFormat _optionsFileData;

  public Journal Journal { get; set; }
  public Int32 DetailLevel { get; set; } // Default level applied to all loggers
  public IDictionary<String, Int32> DetailLevels { get { return _detailLevels; } } // Their values are applied directly to loggers or regardless of `DetailLevel`. If all else fails to specify the level, they override the default.
  public AssertionFailureAction AssertionFailureAction { get; set; }

  private Boolean _optionsFileAllowed;
  public Boolean OptionsFileAllowed {
    get {
      return _optionsFileAllowed;
    }
    // Acts only on an actual change. Enabling turns on the watchers and loads the file at once.
    // Disabling turns them off, drops the file data and resets the memo, while OptionsFilePath and
    // OptionsFileStatus keep their last values.
    set {
      var previousValue = _optionsFileAllowed;
      _optionsFileAllowed = value;

      if (previousValue != value) {
        if (value) {
          if (_optionsFileWatcherEnvironmentVariable != null) {
            _optionsFileWatcherEnvironmentVariable.EnableRaisingEvents = true;
          }

          // The working-directory watcher is always created, unlike the environment-variable one,
          // so it needs no null check.
          _optionsFileWatcherWorkingDirectory.EnableRaisingEvents = true;
          LoadOptionsFromFile();
        } else {
          if (_optionsFileWatcherEnvironmentVariable != null) {
            _optionsFileWatcherEnvironmentVariable.EnableRaisingEvents = false;
          }

          _optionsFileWatcherWorkingDirectory.EnableRaisingEvents = false;
          _optionsFileData = null;
          OnDetailLevelsOrOptionsFileChanged();
        }
      }
    }
  }

  /// <summary>
  /// Null becomes the empty string. If the new path is rejected, the old path and watching state
  /// are restored before rethrowing; on success the file is reloaded from the new place while
  /// files are allowed.
  /// </summary>
  public String OptionsFileDirectory {
    get { return _optionsFileWatcherWorkingDirectory.Path; }
    set {
      var currentValue = _optionsFileWatcherWorkingDirectory.Path;
      var newValue = value ?? "";

      if (currentValue != newValue) {
        var enableStateBackup = _optionsFileWatcherWorkingDirectory.EnableRaisingEvents;

        // Events stay off while Path changes, and the previous enabled state is restored on both
        // success and failure.
        _optionsFileWatcherWorkingDirectory.EnableRaisingEvents = false;

        try {
          _optionsFileWatcherWorkingDirectory.Path = newValue;
          _optionsFileWatcherWorkingDirectory.EnableRaisingEvents = enableStateBackup;
        } catch {
          _optionsFileWatcherWorkingDirectory.Path = currentValue;
          _optionsFileWatcherWorkingDirectory.EnableRaisingEvents = enableStateBackup;

          throw;
        }

        // Reloads at once, because the file at the new place may differ or be absent.
        if (_optionsFileAllowed) {
          LoadOptionsFromFile();
        }
      }
    }
  }

  public String OptionsFilePath { get; protected set; }
  public OptionsFileStatus OptionsFileStatus { get; protected set; }

  // Not meant to be registered from outside the framework, since is invoked at a point where all loggers are in an invalid state
  internal event Action<LogOptionsFileChangedEventArgs> OptionsFileChanged;

  /// <summary>
  /// Order matters: the watchers must exist before OptionsFileAllowed is set, because its setter
  /// uses them. _optionsFileAllowed starts false, so setting it to true at the end enables the
  /// watchers and performs the first load.
  /// </summary>
  internal LogOptions() {
    Journal = null;

    _detailLevels = new ObservedDictionary<String, Int32>();
    _detailLevels.Changed += OnDetailLevelsOrOptionsFileChanged;
    _idToLevelMemos = new ConcurrentDictionary<String, Nullable<Int32>>();

    _optionsMutex = new Object();

    _optionsFileWatcherEnvironmentVariable = GetEnvironmentVariableOptionsFileWatcher();

    if (_optionsFileWatcherEnvironmentVariable != null) {
      _optionsFileWatcherEnvironmentVariable.Created += OnOptionsFileCreatedOrChangedOrDeleted;
      _optionsFileWatcherEnvironmentVariable.Changed += OnOptionsFileCreatedOrChangedOrDeleted;
      _optionsFileWatcherEnvironmentVariable.Deleted += OnOptionsFileCreatedOrChangedOrDeleted;
      _optionsFileWatcherEnvironmentVariable.Renamed += OnOptionsFileCreatedOrChangedOrDeleted;
    }

    // Starts on the current directory; OptionsFileDirectory can move it later, but the
    // environment-variable watcher is unaffected by that.
    _optionsFileWatcherWorkingDirectory = new FileSystemWatcher(".\\", OptionsFileName);
    _optionsFileWatcherWorkingDirectory.Created += OnOptionsFileCreatedOrChangedOrDeleted;
    _optionsFileWatcherWorkingDirectory.Changed += OnOptionsFileCreatedOrChangedOrDeleted;
    _optionsFileWatcherWorkingDirectory.Deleted += OnOptionsFileCreatedOrChangedOrDeleted;
    _optionsFileWatcherWorkingDirectory.Renamed += OnOptionsFileCreatedOrChangedOrDeleted;

    DetailLevel = 0;
    OptionsFileAllowed = true;
  }

  /// <summary>
  /// Returns null unless the variable holds a rooted path, with the extension exactly ".json" (an
  /// ordinal comparison, so ".JSON" is refused), in a directory that exists. The file itself need
  /// not exist yet. For example, C:\cfg\log.json gives a watcher on C:\cfg filtered to log.json.
  /// </summary>
  private FileSystemWatcher GetEnvironmentVariableOptionsFileWatcher() {
    var fileName = System.Environment.GetEnvironmentVariable(OptionsEnvironmentVariableName);

    if (fileName == null) {
      return null;
    }

    try {
      if (!Path.IsPathRooted(fileName)) {
        return null;
      }
    } catch (ArgumentException) {
      return null;
    }

    if (Path.GetExtension(fileName) != ".json") {
      return null;
    }

    var fileDirectory = Path.GetDirectoryName(fileName);

    if (!Directory.Exists(fileDirectory)) {
      return null;
    }

    var filePattern = Path.GetFileName(fileName);

    return new FileSystemWatcher(fileDirectory, filePattern);
  }

  /// <summary>
  /// Runs on the watcher's thread, for either watcher and any kind of event. It always reloads from
  /// both places, so which file takes precedence is decided again each time.
  /// </summary>
  private void OnOptionsFileCreatedOrChangedOrDeleted(Object sender, FileSystemEventArgs e) {
    if (_optionsFileAllowed) {
      // Back off a bit, give the thread that logs a chance to close the file
      Thread.Sleep(1);

      LoadOptionsFromFile();
    }
  }

  private void LoadOptionsFromFile() {
    // The previous status is kept so the code after the lock can decide whether to raise the
    // event.
    var previousOptionsFileStatus = OptionsFileStatus;
    var newOptionsFileStatus = OptionsFileStatus.UnknownError;

    try {
      lock (_optionsMutex) {
        String newOptionsFilePath = null;
        OptionsFileFormat newOptionsFileData = null;

        // The environment-variable file wins only when its result is Present. Any other outcome
        // there, including a parse error, falls through to the directory file.
        if (_optionsFileWatcherEnvironmentVariable != null) {
          try {
            newOptionsFilePath = Path.Combine(_optionsFileWatcherEnvironmentVariable.Path, _optionsFileWatcherEnvironmentVariable.Filter);
            newOptionsFileStatus = TryLoadOptionsFromFile(newOptionsFilePath, out newOptionsFileData);
          } catch {
            newOptionsFileStatus = OptionsFileStatus.UnknownError;
          }
        }

        if (newOptionsFileStatus != OptionsFileStatus.Present) {
          newOptionsFilePath = Path.Combine(_optionsFileWatcherWorkingDirectory.Path, _optionsFileWatcherWorkingDirectory.Filter);
          newOptionsFileStatus = TryLoadOptionsFromFile(newOptionsFilePath, out newOptionsFileData);
        }

        // Only Absent and Present change the stored data. On CanNotOpen, ParseError or
        // UnknownError, the last loaded data and path stay in effect, though OptionsFileStatus
        // still changes.
        switch (newOptionsFileStatus) {
          case OptionsFileStatus.Absent:
            OptionsFilePath = null;
            _optionsFileData = null;
            OnDetailLevelsOrOptionsFileChanged();
            break;

          case OptionsFileStatus.Present:
            OptionsFilePath = newOptionsFilePath;
            _optionsFileData = newOptionsFileData;
            OnDetailLevelsOrOptionsFileChanged();
            break;

          case OptionsFileStatus.CanNotOpen:
            break;

          case OptionsFileStatus.ParseError:
            break;

          case OptionsFileStatus.UnknownError:
            break;
        }
      }
    } catch {
      // An exception escaping the load, for example from reading the directory file, clears the
      // path and file data, leaving only the levels set in code.
      OptionsFilePath = null;
      _optionsFileData = null;

      OnDetailLevelsOrOptionsFileChanged();
    }

    // Raised outside the lock whenever the status changes, and on every Present result, so a
    // reload of the same file is still reported.
    if ((newOptionsFileStatus != previousOptionsFileStatus) ||
        (newOptionsFileStatus == OptionsFileStatus.Present)) { // Allow duplicate events for new file path
      OptionsFileStatus = newOptionsFileStatus;
      TryRaiseOptionsFileChanged(OptionsFilePath, newOptionsFileStatus);
    }
  }

  /// <summary>
  /// Checks in order: a missing file gives Absent, and a file larger than 100 * 1024 = 102400 bytes
  /// gives ParseError without being read. A read failure gives CanNotOpen and a JSON exception
  /// gives ParseError. If deserialization returns null without throwing, the status stays
  /// UnknownError.
  /// </summary>
  private static OptionsFileStatus TryLoadOptionsFromFile(String filePath, out OptionsFileFormat optionsFileData) {
    var optionsFileStatus = OptionsFileStatus.UnknownError;
    optionsFileData = null;

    var fileInfo = new FileInfo(filePath);

    if (!fileInfo.Exists) {
      optionsFileStatus = OptionsFileStatus.Absent;
    } else if (fileInfo.Length > 100 * 1024) {
      optionsFileStatus = OptionsFileStatus.ParseError;
    } else {
      String fileContents;

      try {
        fileContents = System.IO.File.ReadAllText(fileInfo.FullName, System.Text.Encoding.UTF8);
      } catch {
        fileContents = null;
        optionsFileStatus = OptionsFileStatus.CanNotOpen;
      }

      if (fileContents != null) {
        try {
          optionsFileData = JsonConvert.DeserializeObject<OptionsFileFormat>(fileContents);
        } catch {
          optionsFileStatus = OptionsFileStatus.ParseError;
        }
      }

      if (optionsFileData != null) {
        optionsFileStatus = OptionsFileStatus.Present;
      }
    }

    return optionsFileStatus;
  }

  private void TryRaiseOptionsFileChanged(String optionsFilePath, OptionsFileStatus status) {
    // Exceptions from handlers are swallowed, so a failing subscriber cannot interrupt a reload.
    try {
      if (OptionsFileChanged != null) {
        OptionsFileChanged(new LogOptionsFileChangedEventArgs(optionsFilePath ?? "", status));
      }
    }
    catch {
    }
  }

  /// <summary>
  /// Replaced instead of cleared so readers holding the old dictionary are not disturbed
  /// mid-lookup, and a level they computed from the old options lands in the old dictionary.
  /// </summary>
  private void OnDetailLevelsOrOptionsFileChanged() {
    _idToLevelMemos = new ConcurrentDictionary<String, Nullable<Int32>>();
  }

  internal Int32 GetCoarseDetailLevel() {
    // Copied to a local so a concurrent reload cannot null the field between the check and the
    // read. The file's DetailLevel wins: a file with "DetailLevel": 2 and DetailLevel = 0 gives 2.
    var optionsFileData = _optionsFileData;

    return
      ((optionsFileData != null) && optionsFileData.DetailLevel.HasValue) ?
      optionsFileData.DetailLevel.Value :
      DetailLevel;
  }

  /// <summary>
  /// On a memo miss, the file's DetailLevels are searched by longest prefix, and the levels set in
  /// code are searched only if nothing in the file matches. The result is memoized, null included.
  /// With file levels {"cytaVio.Net": 4, "cytaVio": 1}, the id "cytaVio.Net.Client" resolves to 4.
  /// A null id throws, since ConcurrentDictionary rejects null keys.
  /// </summary>
  internal Nullable<Int32> GetFineDetailLevel(String id) {
    Nullable<Int32> fineDetailLevel;
    var idToLevelMemos = _idToLevelMemos;

    if (!idToLevelMemos.TryGetValue(id, out fineDetailLevel)) {
      var level = -1;
      var levelDefined = false;

      var optionsFileData = _optionsFileData;
      if (optionsFileData != null && optionsFileData.DetailLevels != null) {
        levelDefined = TryValueWithKeyStartingWithAndLongest(optionsFileData.DetailLevels, id, false, out level);
      }

      if (!levelDefined) {
        levelDefined = TryValueWithKeyStartingWithAndLongest(DetailLevels, id, false, out level);
      }

      fineDetailLevel =
        levelDefined ?
        new Nullable<Int32>(level) :
        default(Nullable<Int32>);

      idToLevelMemos[id] = fineDetailLevel;
    }

    return fineDetailLevel;
  }

  /// <summary>
  /// Picks the value of the longest dictionary key that is a prefix of key; both callers pass
  /// false, so matching ignores case. Because of &gt;=, a later key of equal length replaces an
  /// earlier one. An empty key matches every id with length 0 and so acts as a catch-all. Example:
  /// with "a" mapped to 1 and "a.b" mapped to 2, the key "A.B.c" gives 2.
  /// </summary>
  private static Boolean TryValueWithKeyStartingWithAndLongest<V>(IDictionary<String, V> dictionary, String key, Boolean caseSensitive, out V value) {
    var foundKey = false;
    var foundKeyMaximumLength = 0;
    value = default(V);

    StringComparison stringComparison;

    if (caseSensitive) {
      stringComparison = StringComparison.Ordinal;
    } else {
      stringComparison = StringComparison.InvariantCultureIgnoreCase;
    }

    foreach (var keyAndValue in dictionary) {
      if (key.StartsWith(keyAndValue.Key, stringComparison)) {
        var prefixLength = keyAndValue.Key.Length;
        if (prefixLength >= foundKeyMaximumLength) {
          value = keyAndValue.Value;
          foundKeyMaximumLength = prefixLength;
          foundKey = true;
        }
      }
    }

    return foundKey;
  }
}
}
