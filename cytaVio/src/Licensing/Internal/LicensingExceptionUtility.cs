/*
 * Maps failures from the TurboActivate licensing layer onto the program's own licensing exception
 * types and attaches context notes to exceptions. Each wrapper method in TurboActivateWrapper
 * catches whatever its TurboActivate call throws and throws the result of
 * WrapNonLicensingException, with a phrase describing the operation. A recognised TurboActivate
 * exception becomes a matching licensing exception whose message ends with that phrase. An
 * exception that is already a LicensingException is returned unchanged. The phrase is added to
 * that exception's Data dictionary through AddExtraMessageDataToException.
 */
using System;
using System.Collections.Generic;
using cytaVio.Licensing.Internal.LimeLm.TurboActivate;
using cytaVio.Logging;

namespace cytaVio.Licensing.Internal
{
	/// <summary>
	/// Utility for building and inspecting exceptions related to licensing.
	/// </summary>
	internal static class LicensingExceptionUtility
	{
		/// <summary>
		/// Key used for storing collection of extra messages associated with a <see cref="LicensingException"/> instance
		/// in <see cref="Exception.Data"/> dictionary.
		/// </summary>
		public const string ExtraMessagesExceptionDataKey = "cytaVio.Licensing.LicensingException.ExtraMessages";

		/// <summary>
		/// Adds an extra message to an exception.
		/// </summary>
		/// <param name="exception"> Exception to add extra message to. </param>
		/// <param name="extraMessage"> Extra message to add to exception. </param>
		public static void AddExtraMessageDataToException(
			Exception exception, string extraMessage)
		{
			// Extra messages live in the exception's Data dictionary under one fixed key. The
			// value is a List<string> that grows with each call, so one exception can carry
			// several "while" notes.
			var exceptionData = exception.Data;

			// A null Data dictionary is logged and the message is dropped. The method does not
			// throw, so a failure to annotate never hides the exception being handled.
			if (exceptionData == null)
			{
				Debug.LogError(new
				{
					Message = string.Format(
						"Attempting to add extra message data to exception " +
						"with null Data dictionary.  Unable to add extra message.  " +
						"Extra message:  {0}", extraMessage),
					Exception = exception
				});
				return;
			}

			// Two calls show how the list builds up. The first call with "a" creates the list
			// ["a"] and stores it. A second call with "b" finds the same list and appends to it,
			// giving ["a", "b"].
			List<string> extraMessages = null;

			// Contains is checked before Add because Add on an IDictionary fails if the key is
			// already present.
			if (!exceptionData.Contains(ExtraMessagesExceptionDataKey))
			{
				extraMessages = new List<string>();
				// The list is stored before it is filled. It is a reference type, so the later Add
				// at the end of the method changes the object held in Data.
				exceptionData.Add(ExtraMessagesExceptionDataKey, extraMessages);
			}
			else
			{
				var extraMessagesRaw = exceptionData[ExtraMessagesExceptionDataKey];

				// If this key holds a value of another type, the message is logged and discarded.
				// The existing value is left in place rather than replaced.
				if (!(extraMessagesRaw is List<string>))
				{
					Debug.LogError(new
					{
						Message = string.Format(
							"Attempting to add extra message data to exception " +
							"with Data dictionary containing extra messages value " +
							"that is not a list of strings.  " +
							"Unable to add extra message.  Extra message:  {0}",
							extraMessage),
						Exception = exception
					});
					return;
				}

				// Casting the stored list and appending to it updates Data in place. The list does
				// not need to be written back under the key.
				extraMessages = (List<string>)extraMessagesRaw;
			}

			extraMessages.Add(extraMessage);
		}

		/// <summary>
		/// Wrap non-licensing exceptions with the corresponding <see cref="LicensingException"/> derived
		/// type instance appropriate for the passed in exception.
		/// </summary>
		/// <param name="exception"> Exception to wrap a corresponding <see cref="LicensingException"/> around. </param>
		/// <param name="whileString">
		/// String describing the circumstances that were occurring when the passed in exception was generated,
		/// used for constructing the exception message.
		/// </param>
		/// <returns> A <see cref="LicensingException"/> instance appropriate for the passed in exception. </returns>
		public static Exception WrapNonLicensingException(Exception exception, string whileString)
		{
			// The branches are tested in order and the first matching `is` check wins. An `is`
			// check also matches derived types, so changing the order can change which wrapper
			// type is produced.
			if (exception is LicensingException)
			{
				Debug.LogVerbose(new
				{
					Message = string.Format(
						"LicensingException instance passed to WrapNonLicensingException() " +
						"utility.  Not wrapping exception because it is already a " +
						"LicensingException.  " +
						"Attemped to wrap message while {0}", whileString),
					LicensingException = exception
				});
				// An existing LicensingException is not wrapped again. Its context is kept as an
				// extra message instead. With whileString "activating license", the message added
				// is "Occurred while activating license".
				AddExtraMessageDataToException(exception, string.Format("Occurred while {0}", whileString));
				// The same instance is returned. A caller that throws the result therefore
				// rethrows the original licensing exception.
				return exception;
			}
			else if (exception is InternetException)
			{
				// Every wrapper receives a message ending in "while {whileString}" and the
				// original exception as its second argument. For example, "checking if license is
				// activated" becomes "Failed to connect to licensing server while checking if
				// license is activated".
				return new LicensingServerInternetConnectionException(
					string.Format("Failed to connect to licensing server while {0}", whileString), exception);
			}
			else if (exception is DateTimeException)
			{
				return new LicensingIncorrectSystemDateTimeException(
					string.Format("Detected incorrect system date/time while {0}", whileString), exception);
			}
			else if (exception is NoMoreDeactivationsException)
			{
				return new MaximumLicenseDeactivationsExceededException(
					string.Format("Maximum number of license deactivations exceeded while {0}", whileString),
					exception);
			}
			else if (exception is PermissionException)
			{
				return new LicensingInsufficientPermissionsException(
					string.Format("Detected that current user/process has insufficient permissions " +
					              "on the local system to perform licensing operation while {0}", whileString),
					exception);
			}
			else if (exception is PkeyMaxUsedException)
			{
				return new MaximumLicenseActivationsExceededException(
					string.Format("Maximum number of license activations exceeded while {0}", whileString), exception);
			}
			else if (exception is PkeyRevokedException)
			{
				return new LicenseRevokedException(
					string.Format("Detected that license has been revoked while {0}", whileString), exception);
			}
			else if (exception is VirtualMachineException)
			{
				return new LicensingNotAllowedInVmException(
					string.Format("Detected that system is running within a virtual machine while attempting " +
					              "to perform a licensing operation that is not allowed from within a " +
					              "virtual machine while {0}", whileString), exception);
			}
			else if (exception is COMException)
			{
				return new LicensingWindowsComException(
					string.Format("Failed to initialize Windows COM system while {0}", whileString), exception);
			}
			else if (exception is ProductDetailsException)
			{
				return new LicensingProductDetailsLoadException(
					string.Format("Failed to load licensing product details while {0}", whileString), exception);
			}
			else if (exception is EnableNetworkAdaptersException)
			{
				return new LicensingNetworkAdaptersDisabledException(
					string.Format("Detected disabled network adapters that could not be " +
					              "automatically enabled while {0}", whileString), exception);
			}
			else if (exception is InvalidProductKeyException)
			{
				return new InvalidOrMissingLicenseKeyException(
					string.Format(
						"Detected that currently set license key is invalid or missing while {0}", whileString),
					exception);
			}
			else if (exception is NotActivatedException)
			{
				return new LicenseNotActivatedException(
					string.Format("Detected that no license is currently activated while {0}", whileString),
					exception);
			}
			else if (exception is ExtraDataTooLongException)
			{
				return new MaximumLicenseExtraActivationDataLengthExceededException(
					string.Format("Detected license extra activation data that exceeds the " +
					              "maximum allowed length while {0}", whileString), exception);
			}
			else if (exception is InvalidArgsException)
			{
				return new LicensingApiInvalidArgumentsException(
					string.Format("Detected invalid licensing API arguments while {0}", whileString), exception);
			}
			else if (exception is InvalidFlagsException)
			{
				return new LicensingApiInvalidFlagsException(
					string.Format("Detected invalid licensing API flags while {0}", whileString), exception);
			}
			else if (exception is InvalidHandleException)
			{
				return new LicensingApiInvalidHandleException(
					string.Format("Detected invalid handle passed to licensing API while {0}", whileString), exception);
			}
			else if (exception is AccountCanceledException)
			{
				return new LicensingAccountCanceledException(
					string.Format("Detected that back-end licensing system account for cytaVio, Inc. " +
					              "has been canceled while {0}", whileString), exception);
			}
			else if (exception is AlreadyActivatedException)
			{
				return new ProductAlreadyHasActivatedLicenseException(
					string.Format("Detected that the current licensing product already has a license activated " +
					              "for it on the local system while {0}", whileString), exception);
			}
			else if (exception is TrialExtExpiredException)
			{
				return new LicensingTrialExtensionExpiredException(
					string.Format("Detected that licensing trial extension has expired while {0}", whileString),
					exception);
			}
			else if (exception is TrialExtUsedException)
			{
				return new LicensingTrialExtensionAlreadyUsedException(
					string.Format("Detected that licensing trial extension has already been used while {0}", whileString),
					exception);
			}
			else if (exception is TurboFloatKeyException)
			{
				return new InvalidLicenseKeyTypeException(
					string.Format("Detected license key that is for use with the TurboFloat licensing " +
					              "system and not the TurboActivate licensing system while {0}", whileString), exception);
			}
			else if (exception is AlreadyVerifiedTrialException)
			{
				return new LicensingTrialAlreadyVerifiedException(
					string.Format("Detected that current licensing trial is already a verified trial " +
					              "and cannot be converted to an unverified trial while {0}", whileString), exception);
			}
			else if (exception is TrialExpiredException)
			{
				return new LicensingTrialExpiredException(
					string.Format("Detected that current licensing trial has expired while {0}", whileString),
					exception);
			}
			else if (exception is NoMoreTrialsAllowedException)
			{
				return new NoMoreLicensingTrialsAllowedException(
					string.Format("Detected that no more licensing trials are allowed while {0}", whileString),
					exception);
			}
			else if (exception is MustSpecifyTrialTypeException)
			{
				return new UnspecifiedLicensingTrialTypeException(
					string.Format("Detected that licensing trial type has not been specified while {0}", whileString),
					exception);
			}
			else if (exception is MustUseTrialException)
			{
				return new LicensingTrialNotUsedException(
					string.Format("Detected that no licensing trial has been used on the local system while {0}", whileString),
					exception);
			}
			else if (exception is TurboActivateException)
			{
				// TurboActivateException is tested after all the specific TurboActivate types. Any
				// of those types that derive from it therefore get their specific mapping, and
				// only unmatched ones fall through to GenericLicensingException.
				return new GenericLicensingException(
					string.Format("Detected unknown licensing error while {0}", whileString), exception);
			}
			else
			{
				// Anything not matched above ends up here, for example a NullReferenceException
				// raised inside a wrapper call. It becomes a GenericInternalLicensingException, so
				// callers still receive an Exception built by this method for every input.
				return new GenericInternalLicensingException(
					string.Format("Detected unknown internal licensing error while {0}", whileString), exception);
			}
		}

		/// <summary>
		/// The logger is a static field created once for this type. AddExtraMessageDataToException
		/// and WrapNonLicensingException both use it, in its error and verbose forms.
		/// </summary>
		private static readonly DebugLogger Debug = Log.Debug(typeof(LicensingExceptionUtility));
	}
}
