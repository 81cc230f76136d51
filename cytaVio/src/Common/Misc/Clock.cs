/*
 * Supplies the current time from the system clock or from a simulated clock. Set pins a simulated
 * start to the real UTC moment with a rate; UtcNow then advances from it by scaled elapsed time,
 * and Reset returns to the system clock.
 */
using System;

namespace cytaVio.Common.Misc {
	internal class Clock {
		private bool _isRealTime = true;
		private double _timeScale = Double.NaN;
		private DateTime _startTimeReal;
		private DateTime _startTimeFake;

		public DateTime Now {
			//We don't use Utc and ToLocal for speed.
			get {
				if (_isRealTime) {
					return DateTime.Now;
				}
				return UtcNow.ToLocalTime();
			}
		}
		public DateTime UtcNow {
			get {
				var realTimeNow = DateTime.UtcNow;
				if (_isRealTime) {
					return realTimeNow;
				}

				// With a rate of 2 and 10 real seconds elapsed, 20 seconds are added to the fake
				// start.
				var fakeTimeElapsed = (realTimeNow - _startTimeReal).Scale(_timeScale);
				var fakeTimeNow = _startTimeFake.Add(fakeTimeElapsed);
				return fakeTimeNow;
			}
		}

		public void Set(DateTime dateTime, double timeScale) {
			_startTimeReal = DateTime.UtcNow;
			_startTimeFake = dateTime;
			_timeScale = timeScale;
			_isRealTime = false;
		}

		public void Reset() {
			_isRealTime = true;
			_timeScale = Double.NaN;
			_startTimeFake = DateTime.MinValue;
			_startTimeReal = DateTime.MaxValue;
		}
	}
}
