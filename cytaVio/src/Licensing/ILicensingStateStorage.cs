using System;

namespace cytaVio.Licensing
{
	/// <summary>
	/// Storage for the licensing state that must survive between runs (such as the last license verification date/time).
	/// A value of <c>null</c> means that no value is stored for the key; setting <c>null</c> removes the key.
	/// </summary>
	public interface ILicensingStateStorage
	{
		bool? GetBoolState(string key);
		void SetBoolState(string key, bool? value);
		int? GetIntState(string key);
		void SetIntState(string key, int? value);
		string GetStringState(string key);
		void SetStringState(string key, string value);
		DateTime? GetDateTimeState(string key);
		void SetDateTimeState(string key, DateTime? value);
	}
}
