/*
 * Converts between NTPTime and DateTime using the NTP epoch of 1 January 1900 UTC, with the
 * fraction counted in units of 1/2^32 second.
 */
using System;

namespace SDCardView
{
    static class DateTimeUtility
    {
        // One tick is 100 nanoseconds.
        // Ten million ticks per second
        // One billion nanoseconds per second
        public static DateTime GetTimeFromNTP(NTPTime ntp)
        {
            DateTime baseDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Integer division gives 429 fraction units per tick (4294967296 / 10000000,
            // truncated).
            long fractionMult = 0x100000000L / TimeSpan.TicksPerSecond;

            // timeSeconds is widened to long before the multiply, so it cannot overflow; a
            // fraction of 4290000 adds 10000 ticks, one millisecond.
            long ticksData = ntp.timeSeconds * TimeSpan.TicksPerSecond + ntp.timeSecFractional / fractionMult;
            TimeSpan span = new TimeSpan(ticksData);

            return baseDateTime + span;
        }

        public static NTPTime GetNTPFromTime(DateTime time)
        {
            DateTime baseDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Subtraction ignores DateTimeKind, so the result is a UTC-based NTP value only when
            // time is already UTC.
            TimeSpan span = time - baseDateTime;

            long fractionMult = 0x100000000L / TimeSpan.TicksPerSecond;


            uint timeSeconds = (uint)(span.Ticks / TimeSpan.TicksPerSecond);
            // The sub-second ticks are scaled back up by 429: half a second, 5000000 ticks, gives
            // a fraction of 2145000000.
            uint timeSecFractional = (uint)((span.Ticks % TimeSpan.TicksPerSecond) * fractionMult);

            return new NTPTime(timeSeconds, timeSecFractional);
        }
    }
}
