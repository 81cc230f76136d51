namespace cytaVio.Licensing
{
	/// <summary>
	/// A utility class for license key related operations.
	/// </summary>
	public static class LicenseKeyUtility
	{
		/// <summary>
		/// License key mask prefix.
		/// </summary>
		private const string LicenseKeyMaskPrefix = "XXXX-XXXX-XXXX-XXXX-XXXX-";

		/// <summary>
		/// The number of characters to keep in a masked license key.
		/// </summary>
		private const int LicenseKeyMaskNumberOfCharactersToKeep = 9;

		/// <summary>
		/// Transform a license key into a safe-to-disclose string.
		/// </summary>
		/// <param name="licenseKey">License key to mask</param>
		/// <returns>Masked license key</returns>
		public static string MaskLicenseKey(string licenseKey)
		{
			// Only the last nine characters are kept behind a fixed prefix, so a 29-character key
			// keeps characters 20 to 28. A key of nine characters or fewer is shown in full after
			// the prefix, and a null key throws.
			int indexOfCharacterToKeepFrom = licenseKey.Length - LicenseKeyMaskNumberOfCharactersToKeep;
			if (indexOfCharacterToKeepFrom < 0)
			{
				indexOfCharacterToKeepFrom = 0;
			}

			return LicenseKeyMaskPrefix + licenseKey.Substring(indexOfCharacterToKeepFrom);
		}
	}
}
