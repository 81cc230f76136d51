using System;

namespace cytaVio.Licensing
{
	/// <summary>
	/// The outcome of a license verification: whether the license was updated, and the license expiration warnings to
	/// display.
	/// </summary>
	public interface ILicenseVerificationResult
	{
		bool WasLicenseUpdated { get; }
		DateTime LicenseExpirationCheckDateTime { get; }
		bool ShouldDisplayLicenseExpirationWarning { get; }
		int LicenseExpirationDaysRemaining { get; }
		bool ShouldDisplayLicenseInExpirationGracePeriodWarning { get; }
		int LicenseExpirationGracePeriodDaysRemaining { get; }
	}
}
