using System;

namespace ZentaNor.MileVio.ServerHost.Helpers
{
    /// <summary>
    /// Cuts the parts of a time below a unit, for comparing file times with times of other precision.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The time in whole seconds.
        /// </summary>
        public static DateTime TrimMilliseconds(this DateTime dateTime) => new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, dateTime.Kind);

        /// <summary>
        /// The time in whole milliseconds.
        /// </summary>
        public static DateTime TrimMicroseconds(this DateTime dateTime) => new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerMillisecond, dateTime.Kind);
    }
}
