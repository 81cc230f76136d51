using System;

namespace cytaVio.Common.Misc {
	internal static class TimeExtensions {
		/// <summary>
		/// Scales the specified amount.
		/// </summary>
		public static TimeSpan Scale(this TimeSpan time, float amount) {
			// Ticks are multiplied as floating point and truncated toward zero; very large
			// products can overflow the long cast.
			return new TimeSpan((long)(time.Ticks * amount));
		}
		/// <summary>
		/// Scales the specified amount.
		/// </summary>
		public static TimeSpan Scale(this TimeSpan time, double amount) {
			return new TimeSpan((long)(time.Ticks * amount));
		}

		public static string ToFriendlyString(this DateTime dateTime) {
			return ToFriendlyString(dateTime, DateTime.Now, true);
		}

		public static string ToShortDateString2(this DateTime dateTime) {
			return dateTime.ToString("yyyy-MMM-dd");
		}

		///<summary>Formats the DateTime in a friendly format(or returns the original value if it can't).</summary>
		public static string ToFriendlyString(this DateTime dateTime, DateTime relativeTo, bool fullDateIfDistantPast) {
			TimeSpan timeDifference = relativeTo.Subtract(dateTime);
			double differenceDays = Math.Abs(timeDifference.TotalDays);
			double differenceHrs = Math.Abs(timeDifference.TotalHours);
			// Zero difference counts as future, producing "in 0 hour(s)".
			bool isPast = (timeDifference.Ticks > 0);
			if ((differenceDays >= 60) && isPast) {
				return dateTime.ToString("yyyy-MMM-dd");
			}
			if ((differenceDays >= 30) && isPast) {
				// "{0:0.}" rounds, so 45 days gives "2 months ago".
				return string.Format("{0:0.} months ago", (differenceDays / 30));
			}
			if (differenceDays >= 30 && !isPast) {
				return string.Format("in {0:0.} months", (differenceDays / 30));
			}

			if ((differenceDays >= 1) && isPast) {
				return string.Format("{0:0.} day(s) ago", differenceDays);
			}
			if (differenceDays >= 1 && !isPast) {
				return string.Format("in {0:0.} day(s)", differenceDays);
			}
			if (isPast) {
				return string.Format("{0:0.} hour(s) ago", differenceHrs);
			}
			if (!isPast) {
				return string.Format("in {0:0.} hour(s)", differenceHrs);
			}
			// Unreachable, since isPast and !isPast cover every case.
			throw new Exception();
		}

		///<summary>Rounds the DateTime down to an even interval.</summary>
		public static DateTime Floor(this DateTime dateTime, TimeSpan unit) {
			// Integer division truncates toward zero, e.g. 13:45 floored by one hour gives 13:00.
			// The result has DateTimeKind.Unspecified.
			return new DateTime(dateTime.Ticks / unit.Ticks * unit.Ticks);
		}
		///<summary>Rounds the DateTime up to an even interval.</summary>
		public static DateTime Ceiling(this DateTime dateTime, TimeSpan unit) {
			return new DateTime(((dateTime.Ticks + unit.Ticks - 1) / unit.Ticks) * unit.Ticks);
		}

		///<summary>Rounds the DateTime up or down to an even interval.</summary>
		public static DateTime Round(this DateTime dateTime, TimeSpan unit) {
			// Exact midpoints of an even unit round upward.
			return new DateTime(((dateTime.Ticks + unit.Ticks / 2) / unit.Ticks) * unit.Ticks);
		}


	}
}
