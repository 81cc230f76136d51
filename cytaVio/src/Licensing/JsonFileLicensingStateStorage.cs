using System;
using System.Collections;
using System.Globalization;
using LitJson;
using System.IO;
using System.Threading;
using cytaVio.Logging;

namespace cytaVio.Licensing
{
	/// <summary>
	/// A class for reading and writing state (such as trial and subscription information) from and to a JSON file.
	/// </summary>
	public class JsonFileLicensingStateStorage : ILicensingStateStorage
	{
		private static readonly DebugLogger Debug = Log.Debug(typeof(JsonFileLicensingStateStorage));

		/// <summary>
		/// Maximum number of tries when attempting to open the licensing state file.
		/// </summary>
		private const int MaxStateFileOpenTries = 10;

		/// <summary>
		/// Inter-state-file-open try sleep times, in milliseconds.
		/// </summary>
		private static readonly int[] InterStateFileOpenTrySleepTimes = new int[] {50, 100, 200, 500, 1000, 1000, 1000, 1000, 2000};

		/// <summary>
		/// Key for top-level state, in the JSON state file.
		/// </summary>
		private const string TopLevelStateKey = "state";

		/// <summary>
		/// Path to the state file.
		/// </summary>
		private readonly string _filePath;

		/// <summary>
		/// An object for synchronizating state access.
		/// </summary>
		private readonly object _stateMutex = new object();

		/// <summary>
		/// Constructor.  Specify the path to the JSON state file.
		/// </summary>
		/// <param name="filePath">Path to the JSON state file</param>
		public JsonFileLicensingStateStorage(string filePath)
		{
			// The path is fixed when the object is built, so a later change of working directory
			// does not move the file.
			_filePath = Path.GetFullPath(filePath);
		}

		/// <summary>
		/// Get the state data (in the JSON file) for the specified key.  Use this to get value of <c>boolean</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to get value for</param>
		/// <returns><c>true</c> if boolean state value for key is <c>true</c>; <c>false</c> if boolean state value for key is <c>false</c>; <c>null</c> or undefined if no value is defined for boolean state value for key.</returns>
		public bool? GetBoolState(string key)
		{
			JsonData value = GetValueFromState(key);
			if (value == null)
			{
				return null;
			}

			if (!value.IsBoolean)
			{
				Debug.LogError(
					"Attempting to get boolean value for licensing state key \"{0}\", but value for key is not a boolean (licensing state file path = \"{1}\", actual value JSON = {2})",
					key,
					_filePath,
					value.ToJson());
				return null;
			}
			// This cast stays inside the IsBoolean check, because LitJson casts throw on a type
			// mismatch.
			return (bool)value;
		}

		/// <summary>
		/// Set the state data (in the JSON file) for the specified key.  Use this to set value of <c>boolean</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to set value for</param>
		/// <param name="value">Value to set for the given key</param>
		public void SetBoolState(string key, bool? value)
		{
			// A null value removes the key from the file rather than storing JSON null, so a later
			// get returns null either way.
			JsonData data = null;
			if (value.HasValue)
			{
				data = new JsonData(value.Value);
			}

			UpdateState(key, data);
		}

		/// <summary>
		/// Get the state data (in the JSON file) for the specified key.  Use this to get value of <c>integer</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to get value for</param>
		/// <returns>Integer state value for key; <c>null</c> if no integer value is defined for key.</returns>
		public int? GetIntState(string key)
		{
			JsonData value = GetValueFromState(key);
			if (value == null)
			{
				return null;
			}

			if (!value.IsInt)
			{
				Debug.LogError(
					"Attempting to get integer value for licensing state key \"{0}\", but value for key is not an integer (licensing state file path = \"{1}\", actual value JSON = {2})",
					key,
					_filePath,
					value.ToJson());
				return null;
			}
			// A value stored as a long or double fails IsInt and reads as null, not as a converted
			// value.
			return (int)value;
		}

		/// <summary>
		/// Set the state data (in the JSON file) for the specified key.  Use this to set value of <c>integer</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to set value for</param>
		/// <param name="value">Value to set for the given key</param>
		public void SetIntState(string key, int? value)
		{
			JsonData data = null;
			if (value.HasValue)
			{
				data = new JsonData(value.Value);
			}

			UpdateState(key, data);
		}

		/// <summary>
		/// Get the state data (in the JSON file) for the specified key.  Use this to get value of <c>string</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to get value for</param>
		/// <returns>String state value for key; <c>null</c> if no string value is defined for key.</returns>
		public string GetStringState(string key)
		{
			JsonData value = GetValueFromState(key);
			if (value == null)
			{
				return null;
			}

			if (!value.IsString)
			{
				Debug.LogError(
					"Attempting to get string value for licensing state key \"{0}\", but value for key is not a string (licensing state file path = \"{1}\", actual value JSON = {2})",
					key,
					_filePath,
					value.ToJson());
				return null;
			}
			return (string)value;
		}

		/// <summary>
		/// Set the state data (in the JSON file) for the specified key.  Use this to set value of <c>string</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to set value for</param>
		/// <param name="value">Value to set for the given key</param>
		public void SetStringState(string key, string value)
		{
			JsonData data = null;
			if (value != null)
			{
				data = new JsonData(value);
			}

			UpdateState(key, data);
		}

		/// <summary>
		/// Get the state data (in the JSON file) for the specified key.  Use this to get value of <c>DateTime</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to get value for</param>
		/// <returns>Value of <c>DateTime</c> state value for key; <c>null</c> or undefined if no value is defined for boolean state value for key.</returns>
		public DateTime? GetDateTimeState(string key)
		{
			JsonData value = GetValueFromState(key);
			if (value == null)
			{
				return null;
			}

			// Note:  DateTime state values are stored as strings...
			if (!value.IsString)
			{
				Debug.LogError(
					"Attempting to get date/time value for licensing state key \"{0}\", but value for key is not a string (note:  date/time values are stored as strings internally, licensing state file path = \"{1}\", actual value JSON = {2})",
					key,
					_filePath,
					value.ToJson());
				return null;
			}

			DateTime dateTimeValue;
			// Parsing uses FFFFFFF, so trailing zeros in the fraction may be left out. Text
			// without an offset is taken as UTC, and all results become UTC:
			// "2020-01-01T10:00:00+02:00" returns 08:00 UTC.
			if (
				!DateTime.TryParseExact(
					(string)value,
					"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
					CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
					out dateTimeValue))
			{
				Debug.LogError(
					"Attempting to get date/time value for licensing state key \"{0}\", but value for key is not a string containing date/time data (licensing state file path = \"{1}\", actual string value = {2})",
					key,
					_filePath,
					value.ToJson());
				return null;
			}

			return dateTimeValue;
		}

		/// <summary>
		/// Set the state data (in the JSON file) for the specified key.  Use this to set value of <c>DateTime</c> type (or <c>null</c> or undefined for a given key).
		/// </summary>
		/// <param name="key">Key to set value for</param>
		/// <param name="value">Value of <c>DateTime</c> state value for key</param>
		public void SetDateTimeState(string key, DateTime? value)
		{
			JsonData data = null;
			if (value.HasValue)
			{
				// Kind decides the K suffix: Utc writes Z and Local writes its offset. Unspecified
				// would write no suffix, and reading would then take the value as UTC, so it is
				// refused.
				if (value.Value.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("Cannot store date/time value of unspecified kind");
				}

				// Note:  DateTime state values are stored as strings...
				data =
					new JsonData(
						value.Value.ToString(
							"yyyy-MM-dd'T'HH:mm:ss.fffffffK",
							CultureInfo.InvariantCulture));
			}

			UpdateState(key, data);
		}

		/// <summary>
		/// Open the state file for the given file open mode, file access, and file sharing flag.
		/// </summary>
		/// <exception cref="FileNotFoundException">Thrown if file does not exist</exception>
		/// <param name="mode">File open mode, see value domain of <c>System.IO.FileMode</c> enum</param>
		/// <param name="access">File access, see value domain of <c>System.IO.FileAccess</c> enum</param>
		/// <param name="share">File sharing flag, see value domain of <c>System.IO.FileShare</c> enum</param>
		/// <returns>The open <c>FileStream</c></returns>
		private FileStream OpenStateFile(FileMode mode, FileAccess access, FileShare share)
		{
			int nTries = 0;
			Exception lastException = null;

			// Note:  We make multiple attempts to open the file because there are things that can go wrong when the system is busy using the file on the main thread.
			while (true)
			{
				++nTries;

				try
				{
					return new FileStream(_filePath, mode, access, share);
				}
				catch (DirectoryNotFoundException e)
				{
					Debug.Log(
						1,
						new NestedException<string, DirectoryNotFoundException>(
							String.Format(
								"Failed to open licensing state file \"{0}\" because the directory containing the file does not exist.  Creating directory...",
								_filePath),
							e));

					// A missing folder does not set lastException and still uses up a try and a
					// wait; the next try opens the file in the new folder.
					Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
				}
				catch (FileNotFoundException e)
				{
					Debug.Log(
						1,
						"Failed to open licensing state file \"{0}\" because the file does not exist.",
						_filePath);
					// A missing file is not retried, because waiting will not create it. Only the
					// Open mode used by reads can get here; the OpenOrCreate mode used by writes
					// creates the file instead.
					throw new FileNotFoundException(
						string.Format(
							"Failed to open licensing state file \"{0}\" because the file does not exist",
							_filePath),
						_filePath,
						e);
				}
				catch (Exception e)
				{
					// For later re-throwing
					lastException = e;

					Debug.LogError(
						"Failed to open licensing state file \"{0}\" on try {1} of {2} (file mode = {3}, file access = {4}, file sharing = {5}).  Error details:",
						_filePath,
						nTries,
						MaxStateFileOpenTries,
						mode,
						access,
						share);
					Debug.LogException(e);
				}

				if (nTries >= MaxStateFileOpenTries)
				{
					break;
				}

				// After try n fails the wait is entry n-1, so the nine entries cover the gaps
				// between ten tries: 50 ms after the first, 2000 ms after the ninth. The tenth
				// failure breaks out first, and changing the try count needs a matching table
				// length or this index goes out of range.
				int sleepForMilliseconds = InterStateFileOpenTrySleepTimes[nTries - 1];
				Debug.Log(
					1,
					"Retrying opening licensing state file \"{0}\" after {1} ms...",
					_filePath,
					sleepForMilliseconds);
				Thread.Sleep(sleepForMilliseconds);
			}

			Debug.LogError(
				"Failed to open licensing state file \"{0}\" after {1} tries.  Giving up.",
				_filePath,
				MaxStateFileOpenTries);
			// lastException holds the most recent general failure, or null if every try failed on
			// a missing folder.
			throw new Exception(
				String.Format("Failed to open licensing state file \"{0}\" after {1} tries", _filePath, MaxStateFileOpenTries),
				lastException);
		}


		/// <summary>
		/// Read the state of the file from disk. Thread-safe.
		/// </summary>
		/// <returns>The state of the file as read from disk</returns>
		private JsonData ReadState()
		{
			lock (_stateMutex)
			{
				string stateDataStr = null;
				
				// Note:  Don't write to the file; we're just reading
				using (FileStream stream = OpenStateFile(FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// A missing file throws FileNotFoundException here rather than reading as
					// empty state, so callers of the getters see that exception.
					stateDataStr = new StreamReader(stream).ReadToEnd();
				}

				// If the file is empty, return a fresh new JSON object
				if (stateDataStr.Length == 0)
				{
					// A zero-length file is no state, but text that is not JSON makes JsonMapper
					// throw.
					return new JsonData();
				}

				JsonData stateData = JsonMapper.ToObject(stateDataStr);

				// Get the top-level state value, which should be a JSON object
				if (stateData.ContainsKey(TopLevelStateKey))
				{
					JsonData state = stateData[TopLevelStateKey];
					if (!state.IsObject)
					{
						Debug.LogError(
							"JSON data read from license state file \"{0}\" contains top-level state key, but value of key is not an object.  Considering state file to contain no state values.",
							_filePath);
						// A wrong shape under "state" reads as empty, while UpdateState keeps that
						// value and indexes into it, so a write does not repair it.
						return new JsonData();
					}

					return state;
				}
				else
				{
					Debug.LogError(
						"JSON data read from license state file \"{0}\" does not contain top-level state key.  Considering state file to contain no state values.",
						_filePath);
					return new JsonData();
				}
			}
		}

		/// <summary>
		/// Update state file such that specified key has (or lacks) specified value. Thread-safe.
		/// </summary>
		/// <param name="key">Key whose value should be updated</param>
		/// <param name="value">New value for key; if <c>null</c>, remove specified key-value pair, if exists</param>
		private void UpdateState(string key, JsonData value)
		{
			lock (_stateMutex)
			{
				// FileShare.None keeps other handles out from the read of the current state to the
				// rewrite, so a concurrent open gets a sharing error and retries. The lock covers
				// only threads that use this instance.
				using (FileStream stream = OpenStateFile(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
				{
					// Read current state from the file
					string stateDataStr = new StreamReader(stream).ReadToEnd();
					JsonData stateData = null;
					// If the file is empty, create a brand new JSON object
					if (stateDataStr.Length == 0)
					{
						stateData = new JsonData();
					}
					else
					{
						// Empty files start a new root, so the first write to a new file produces
						// {"state":{key:value}}.
						stateData = JsonMapper.ToObject(stateDataStr);
					}

					// Get the top-level state object, which should already exist; if it doesn't exist, create it
					JsonData state = null;
					if (stateData.ContainsKey(TopLevelStateKey))
					{
						state = stateData[TopLevelStateKey];
					}
					else
					{
						// Note:  Reference to empty string's "ContainsKey()" seems to avoid obscure LitJson exception
						state = new JsonData();
						// Removing this call has led to a LitJson exception later, so keep it
						// before the object is stored.
						state.ContainsKey(string.Empty);
						stateData[TopLevelStateKey] = state;
					}

					// Update state data, either removing or adding value for the given key
					if (value == null)
					{
						((IDictionary)state).Remove(key);
					}
					else
					{
						// This replaces any existing value of any type for the key; no type check
						// is made on write.
						state[key] = value;
					}

					// Write JSON text back to the file
					string json = stateData.ToJson();

					// Go back to beginning of state file, erase existing contents
					stream.SetLength(0);

					// Again, use a stream writer to account for file bom
					var stateWriter = new StreamWriter(stream);
					stateWriter.Write(json);
					stateWriter.Flush();
					// The writer is not disposed because that would close the stream; both flushes
					// push the text to disk before the using block closes the stream.
					stream.Flush();
				}
			}
		}

		/// <summary>
		/// Get JSON state value for the given key.
		/// </summary>
		/// <param name="key">Key to get JSON state value for; must be non-null</param>
		/// <returns>null if no value is defined for the given key; otherwise, JSON data for the given key in the state file, if any</returns>
		private JsonData GetValueFromState(string key)
		{
			JsonData state = ReadState();
			// Every get rereads the file with no caching, so each call sees writes from other
			// instances and processes.
			if (!state.ContainsKey(key))
			{
				return null;
			}

			return state[key];
		}
	}
}
