/*
 * UtcNow passes straight through to DateTime.UtcNow. ToEpoch converts any DateTime to UTC, then
 * truncates its distance from 1970 to whole seconds.
 */
using System;

namespace Syromex.UpgradeWrap.Helpers {
    public static class OnlineDateTime {
        private static readonly DateTime epoch = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime UtcNow {
            get { return DateTime.UtcNow; }
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToEpoch (this DateTime This) {
            // The cast truncates toward zero, so 1.9 seconds after the epoch gives 1.
            return (long) (This.ToUniversalTime () - epoch).TotalSeconds;
        }
    }
}
