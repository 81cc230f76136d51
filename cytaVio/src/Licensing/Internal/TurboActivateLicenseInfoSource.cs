using System;
using System.Collections.Generic;
using cytaVio.Licensing.Internal;
using cytaVio.Logging;

namespace cytaVio.Licensing.Internal
{
	/// <summary>
	/// License info source that gets license info from a <see cref="TurboActivateWrapper"/>-based license.
	/// </summary>
	internal class TurboActivateLicenseInfoSource : ILicenseInfoSource
	{
		/// <summary>
		/// Construct a new TurboActivate license info source.
		/// </summary>
		/// <param name="turboActivate"> TurboActivateWrapper instance to use as the license info source. </param>
		public TurboActivateLicenseInfoSource(TurboActivateWrapper turboActivate)
		{
			_turboActivate = turboActivate;
		}

		/// <summary>
		/// Query information about the activated license key.
		/// </summary>
		/// <returns> Activated license key, or null if no license has been activated. </returns>
		public string QueryActivatedLicenseKey()
		{
			// The three checks run in order and stop at the first failure, so the key is read only
			// once it is both valid and activated.
			var isKetValid = false;

			try
			{
				isKetValid = _turboActivate.IsLicenseKeyValid();
			}
			catch (Exception e)
			{
				Debug.LogError("Error occurred while checking if license key is valid:");
				Debug.LogException(e);
				// Errors are logged here and rethrown unchanged; the wrapper has already turned
				// them into licensing exceptions.
				throw;
			}

			if (!isKetValid)
			{
				Debug.LogVerbose("License key is invalid.");
				// An invalid key returns null rather than throwing, so callers treat "no valid
				// key" and "no activation" alike.
				return null;
			}

			Debug.LogVerbose("License key is valid.");

			var isLicenseActivated = false;

			try
			{
				isLicenseActivated = _turboActivate.IsLicenseActivated();
			}
			catch (Exception e)
			{
				Debug.LogError("Error occurred while checking if license is activated:");
				Debug.LogException(e);
				throw;
			}

			if (!isLicenseActivated)
			{
				Debug.LogVerbose("License key is not activated.");
				// A valid key that is not activated also gives null, which matches the documented
				// "no license activated" result.
				return null;
			}

			Debug.LogVerbose("License key is activated.");

			string licenseKey = null;

			try
			{
				licenseKey = _turboActivate.GetLicenseKey();
			}
			catch (Exception e)
			{
				Debug.LogError("Error occurred while getting license key:");
				Debug.LogException(e);
				throw;
			}

			return licenseKey;
		}

		/// <summary>
		/// Query information about the valid product ids of the activated license key.
		/// </summary>
		/// <returns> List of valid product ids of the activated license key. </returns>
		public IList<string> QueryLicenseValidProductIds()
		{
			// The feature queries below do no validity or activation check of their own and pass
			// the wrapper straight to LicenseFeatureUtility.
			return LicenseFeatureUtility.GetLicenseValidProductIdsFeatureValue(_turboActivate);
		}

		/// <summary>
		/// Query information about whether the activated license key is version-locked.
		/// </summary>
		/// <returns> A value of <c>true</c> if version-locked, <c>false</c> if not. </returns>
		public bool QueryLicenseIsVersionLocked()
		{
			return LicenseFeatureUtility.GetLicenseIsVersionLockedFeatureValue(_turboActivate);
		}

		/// <summary>
		/// Query information about the maximum valid version of the activated license key.
		/// </summary>
		/// <returns> Maximum valid version of the activated license key. </returns>
		public string QueryLicenseMaximumValidVersion()
		{
			return LicenseFeatureUtility.GetLicenseMaximumValidVersionFeatureValue(_turboActivate);
		}

		/// <summary>
		/// Query information about whether the activated license key is expiring.
		/// </summary>
		/// <returns> A value of <c>true</c> if expiring, <c>false</c> if not. </returns>
		public bool QueryLicenseIsExpiring()
		{
			return LicenseFeatureUtility.GetLicenseIsExpiringFeatureValue(_turboActivate);
		}

		/// <summary>
		/// Query information about the expiration date/time of the activated license key.
		/// </summary>
		/// <returns> The expiration date/time of the activated license key. </returns>
		public DateTime QueryLicenseExpirationDateTime()
		{
			return LicenseFeatureUtility.GetLicenseExpirationDateTimeFeatureValue(_turboActivate);
		}

		/// <summary>
		/// Query information about the valid features of the activated license key.
		/// </summary>
		/// <returns> List containing the valid features of the activated license key. </returns>
		public IList<string> QueryLicenseValidFeatureIds()
		{
			return LicenseFeatureUtility.GetLicenseValidFeatureIdsFeatureValue(_turboActivate);
		}

		private readonly TurboActivateWrapper _turboActivate;

		private static readonly DebugLogger Debug = Log.Debug(typeof(TurboActivateLicenseInfoSource));
	}
}
