using System;
using System.Diagnostics;
using cytaVio.Licensing.Internal.LimeLm.TurboActivate;
using cytaVio.Logging;

namespace cytaVio.Licensing.Internal
{
	/// <summary>
	/// Wrapper class around the TurboActivate class that adds standard logging and exception wrapping.
	/// </summary>
	internal class TurboActivateWrapper
	{
		/// <summary>
		/// Construct a new TurboActivate wrapper.
		/// </summary>
		/// <param name="turboActivate"> TurboActivate class instance to wrap. </param>
		public TurboActivateWrapper(LimeLm.TurboActivate.TurboActivate turboActivate)
		{
			_turboActivate = turboActivate;
		}

		/// <summary>
		/// Get the login product version GUID of the licensing product.
		/// </summary>
		/// <returns> Login product version GUID of the licensing product. </returns>
		public string GetProductVersionGuid()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Getting TurboActivate product version GUID...");
				var result = _turboActivate.VersionGUID;
				Debug.Log(9, "Got TurboActivate product version GUID (GUID = {0})", result);
				return result;
			}
		}

		/// <summary>
		/// Check if a licesne key is valid.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the license key is valid, <c>false</c> otherwise.
		/// </returns>
		public bool IsLicenseKeyValid()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.IsProductKeyValid()...");

				// Timing covers only the TurboActivate call; logging of the failure path happens
				// before the stopwatch stops, and no time is logged when the call throws.
				var stopwatch = new Stopwatch();
				stopwatch.Start();

				var result = false;

				try
				{
					result = _turboActivate.IsProductKeyValid();
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.IsProductKeyValid() threw exception:");
					Debug.Log(9, e);
					// The original exception is logged before wrapping so its details appear in
					// the log even if a caller later discards the wrapper.
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "checking if license key is valid");
				}

				stopwatch.Stop();

				Debug.Log(9, "Called TurboActivate.IsProductKeyValid() (result = {0})", result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Check if the current license key has been activated on this system.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the current license key has been activated on this system, <c>false</c> if it hasn't.
		/// </returns>
		public bool IsLicenseActivated()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.IsActivated()...");

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				var result = false;

				try
				{
					result = _turboActivate.IsActivated();
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.IsActivated() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "checking if license is activated");
				}

				stopwatch.Stop();

				Debug.Log(9, "Called TurboActivate.IsActivated() (result = {0})", result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Save a license key (after it has been verified) so that it will be persisted between sessions.
		/// </summary>
		/// <param name="key"> The license key to check and save. </param>
		/// <param name="licenseKeyScope">
		/// The scope of the license key.  
		/// If set to <see cref="LicenseKeyScope.System"/>, the license key will be shared for all users
		/// of the current system.  If set to <see cref="LicenseKeyScope.User"/>, the license key will be used only
		/// for the current user running the application.
		/// </param>
		/// <returns> <c>true</c> if the license key was successfully saved, <c>false</c> otherwise. </returns>
		public bool CheckAndSaveLicenseKey(string key, LicenseKeyScope licenseKeyScope)
		{
			using (Debug.Method())
			{
				// Starts with no flags, so exactly one scope flag is set by the switch below.
				var flags = (TA_Flags)0;

				switch (licenseKeyScope)
				{
					case LicenseKeyScope.System:
						flags |= TA_Flags.TA_SYSTEM;
						break;
					case LicenseKeyScope.User:
						flags |= TA_Flags.TA_USER;
						break;

					// An undefined enum value, such as a cast integer, returns false without
					// calling TurboActivate, so no key is saved with a missing scope.
					default:
						Debug.Fail(
							string.Format("Invalid license key scope \"{0}\" for CheckAndSaveLicenseKey()",
							              licenseKeyScope));
						return false;
				}

				// The key is masked in both log lines, so the full license key never reaches the
				// log from this method.
				Debug.Log(9,
				          "Calling TurboActivate.CheckAndSavePKey(key = {0}, flags = {1:F} (0x{2:X}))...",
				          LicenseKeyUtility.MaskLicenseKey(key), flags, flags);

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				var result = false;

				try
				{
					result = _turboActivate.CheckAndSavePKey(key, flags);

				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.CheckAndSavePKey() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "checking and saving licensing key");
				}

				stopwatch.Stop();

				Debug.Log(9,
				          "Called TurboActivate.CheckAndSavePKey(key = {0}, flags = {1:F} (0x{2:X})) (result = {3})",
				          LicenseKeyUtility.MaskLicenseKey(key), flags, flags, result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Get the currently set license key for the licensing.
		/// </summary>
		/// <returns> The currently set license key. </returns>
		public string GetLicenseKey()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.GetPKey()...");

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				string result = null;

				try
				{
					result = _turboActivate.GetPKey();

				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.GetPKey() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "getting currently set license key");
				}

				stopwatch.Stop();

				// The key is masked here too; a null result (no key stored) is logged as null.
				Debug.Log(9, "Called TurboActivate.GetPKey() (result = \"{0}\")",
				          result == null ? null : LicenseKeyUtility.MaskLicenseKey(result));
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Activate the current license key, with additional activation data.
		/// </summary>
		/// <param name="extraActivationData"> Additional activation data. </param>
		public void ActivateLicense(string extraActivationData)
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.Activate(extra activation data = \"{0}\")...", extraActivationData);

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				try
				{
					_turboActivate.Activate(extraActivationData);
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.Activate() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "activating license");
				}

				stopwatch.Stop();

				Debug.Log(9, "Called TurboActivate.Activate(extra activation data = \"{0}\")", extraActivationData);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);
			}
		}

		/// <summary>
		/// Get the extra activation data report when the current license was activated.
		/// </summary>
		/// <returns> The extra activation data for the current license. </returns>
		public string GetLicenseExtraActivationData()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.GetExtraData()...");

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				string result = null;

				try
				{
					result = _turboActivate.GetExtraData();

				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.GetExtraData() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "getting license extra activation data");
				}

				stopwatch.Stop();

				Debug.Log(9, "Called TurboActivate.GetExtraData() (result = \"{0}\")", result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Deactivate the current activated license.
		/// </summary>
		public void DeactivateLicense()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.Deactivate()...");

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				try
				{
					// false is always passed, so this wrapper offers no way to select the other
					// deactivation option.
					_turboActivate.Deactivate(false);
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.Deactivate() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "deactivating license");
				}

				stopwatch.Stop();

				Debug.Log(9, "Called TurboActivate.Deactivate()");
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);
			}
		}

		/// <summary>
		/// Check if the current licensed is genuine.
		/// </summary>
		/// <returns> A <see cref="IsGenuineResult"/> value corresponding to the result of the genuine check. </returns>
		public IsGenuineResult IsLicenseGenuine()
		{
			using (Debug.Method())
			{
				Debug.Log(9, "Calling TurboActivate.IsGenuine()...");

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				// The initial value is only used to satisfy definite assignment; if IsGenuine
				// throws, control leaves through the wrapped exception instead.
				var result = IsGenuineResult.NotGenuine;

				try
				{
					result = _turboActivate.IsGenuine();
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.IsGenuine() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, "checking if license is genuine");
				}

				stopwatch.Stop();

				Debug.Log(9, "Called TurboActivate.IsGenuine() (result = {0})", result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Get the value of the given licensing feature.
		/// </summary>
		/// <param name="featureName"> Name of the licensing feature. </param>
		/// <param name="defaultValue">
		/// The default value to use if the specified product feature is not included in the license.
		/// </param>
		/// <returns> Licensing feature value. </returns>
		public string GetLicenseFeatureValue(string featureName, string defaultValue = null)
		{
			using (Debug.Method())
			{
				Debug.Log(9,
				          "Calling TurboActivate.GetFeatureValue(featureName = \"{0}\", defaultValue = \"{1}\")...",
				          featureName, defaultValue);

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				string result = null;

				try
				{
					result = _turboActivate.GetFeatureValue(featureName, defaultValue);
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.GetFeatureValue() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, string.Format("getting license feature value for feature \"{0}\"", featureName));
				}

				stopwatch.Stop();

				Debug.Log(9,
				          "Called TurboActivate.GetFeatureValue(featureName = \"{0}\", defaultValue = \"{1}\") (result = \"{2}\")",
				          featureName, defaultValue, result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				return result;
			}
		}

		/// <summary>
		/// Check if the date is expired (not in the future.)
		/// </summary>
		/// <param name="date"> A date string containing the date to check if expired. </param>
		/// <returns>
		/// <c>true</c> if the specified date is expired, <c>false</c> if it is not expired or is unknown.
		/// </returns>
		public bool CheckDateExpired(string date)
		{
			using (Debug.Method())
			{
				// TA_HAS_NOT_EXPIRED asks whether the date is still valid, so the result is
				// inverted at the end to mean "expired".
				var flags = TA_DateCheckFlags.TA_HAS_NOT_EXPIRED;

				Debug.Log(9,
				          "Calling TurboActivate.IsDateValid(date = \"{0}\", flags = {1:F} (0x{2:X}))...",
				          date, flags, flags);

				var stopwatch = new Stopwatch();
				stopwatch.Start();

				var result = false;

				try
				{
					result = _turboActivate.IsDateValid(date, flags);
				}
				catch (Exception e)
				{
					Debug.Log(9, "Call to TurboActivate.IsDateValid() threw exception:");
					Debug.Log(9, e);
					throw LicensingExceptionUtility.WrapNonLicensingException(
						e, string.Format("checking if date has expired (date string = \"{0}\")", date));
				}

				stopwatch.Stop();

				Debug.Log(9,
				          "Called TurboActivate.IsDateValid(date = \"{0}\", flags = {1:F} (0x{2:X})) (result = {3})",
				          date, flags, flags, result);
				Debug.LogVerbose("Elapsed time = {0}", stopwatch.ElapsedMilliseconds);

				// Inverting means any date that TurboActivate does not report as valid and
				// unexpired counts as expired here.
				return !result;
			}
		}

		/// <summary>
		/// Check if the date is expired (not in the future.)
		/// </summary>
		/// <param name="date"> A date corresponding to the date to check if expired. </param>
		/// <returns>
		/// <c>true</c> if the specified date is expired, <c>false</c> if it is not expired or is unknown.
		/// </returns>
		public bool CheckDateExpired(DateTime date)
		{
			using (Debug.Method(date))
			{
				// The DateTime is converted to the license date string format so both overloads
				// run the same check.
				return CheckDateExpired(LicensingDateTimeUtility.ConvertDateTimeToLicenseDateTimeString(date));
			}
		}

		/// <summary>
		/// Specifies the scope of a license key.
		/// </summary>
		public enum LicenseKeyScope
		{
			/// <summary>
			/// License key is scoped to all users of the current system.
			/// </summary>
			System,

			/// <summary>
			/// License key is scoped to current user running the application.
			/// </summary>
			User
		};

		private static readonly DebugLogger Debug = Log.Debug(typeof(TurboActivateWrapper));

		private readonly LimeLm.TurboActivate.TurboActivate _turboActivate;
	}
}
