/*
 * Converts between DateTime and the uint Unix seconds used on the wire, and snaps times onto a
 * grid of a given interval while keeping their Kind.
 */
using System;

namespace AlleRen
{
    /// <summary>
    /// Times on the wire are UTC Unix seconds in a uint.
    /// </summary>
    public static class DateTimeExtensions
    {
        public static DateTime FromUInt(this uint seconds) => DateTime.UnixEpoch.AddSeconds(seconds);

        public static uint GetUInt(this DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }
            // Unspecified times are taken as UTC unchanged, and sub-second ticks are cut off
            // rather than rounded.
            return (uint)((time.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond);
        }

        public static DateTime RoundDown(this DateTime time, TimeSpan interval) =>
            new DateTime(time.Ticks - time.Ticks % interval.Ticks, time.Kind);

        public static DateTime RoundToNearest(this DateTime time, TimeSpan interval)
        {
            long rest = time.Ticks % interval.Ticks;
            long down = time.Ticks - rest;
            // A time exactly halfway rounds up: with a 10-minute interval, 12:05 gives 12:10 and
            // 12:04:59 gives 12:00.
            return new DateTime(rest * 2 >= interval.Ticks ? down + interval.Ticks : down, time.Kind);
        }
    }
}
