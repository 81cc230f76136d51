using System;
using System.Collections.Generic;

namespace cytaVio.Licensing.Internal
{
	/// <summary>
	/// A source of information about the activated license (TurboActivate or the fallback licensing system).
	/// </summary>
	internal interface ILicenseInfoSource
	{
		string QueryActivatedLicenseKey();
		IList<string> QueryLicenseValidProductIds();
		bool QueryLicenseIsVersionLocked();
		string QueryLicenseMaximumValidVersion();
		bool QueryLicenseIsExpiring();
		DateTime QueryLicenseExpirationDateTime();
		IList<string> QueryLicenseValidFeatureIds();
	}
}
