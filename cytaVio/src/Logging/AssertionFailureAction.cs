namespace cytaVio.Logging {
	/// <summary>
	/// Options for how the log system should handle an assertion failure.
	/// </summary>
	public enum AssertionFailureAction {
		/// <summary>Log the assertion failure to the logging journals.</summary>
		LogOnly,
		/// <summary>Log the assertion failure to the logging journals and throw an exception.</summary>
		ThrowException,
		/// <summary>Log the assertion failure to the logging journals and break into the debugger if it is attached.</summary>
		BreakInDebuggerIfPresent,
		/// <summary>Log the assertion failure to the logging journals and break into the debugger.</summary>
		BreakInDebugger
	}
}
