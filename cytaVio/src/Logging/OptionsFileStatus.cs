namespace cytaVio.Logging {
	/// <summary>
	/// Status of options file.
	/// </summary>
	public enum OptionsFileStatus {
		/// <summary>
		/// The options file was not found. This is normal if the app simply doesn't have a file. If you expected a file, see problems with retrieving the file.
		/// </summary>
		Absent,
		/// <summary>
		/// The options file was retrieved successfully.
		/// </summary>
		Present,
		/// <summary>
		/// The file could not be opened because of an error. Either the file is locked or access denied.
		/// </summary>
		CanNotOpen,
		/// <summary>
		/// The file could not be read because it didn't parse correctly.
		/// </summary>
		ParseError,
		/// <summary>
		/// An unknown error occurred while reading the file.
		/// </summary>
		UnknownError
	}
}
