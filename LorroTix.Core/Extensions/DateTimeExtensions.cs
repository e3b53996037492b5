/*
 * Converts a DateTime to Unix seconds and snaps DateTime and TimeSpan values to a multiple of a
 * precision, rounding to nearest, down or up. Each overload divides tick counts by the precision's
 * ticks with integer division and multiplies back. The base-date overloads count multiples from a
 * given origin instead of tick zero. A zero precision returns the input unchanged, and DateTime
 * results keep the input's Kind.
 */
using System;

namespace LorroTix.Core.Extensions
{
    public static class DateTimeExtensions
    {
        public static long ToUnixTimestamp(this DateTime d)
        {
            // DateTime subtraction ignores Kind, so the input's clock reading is treated as UTC,
            // and the cast drops fractional seconds toward zero.
            return (long)(d - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }
        public static DateTime Round(this DateTime date, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return date;
            
            long unit = (date.Ticks + (precision.Ticks/2) + 1)/precision.Ticks;
            return new DateTime(unit*precision.Ticks, date.Kind);
        }

        public static DateTime Round(this DateTime date, DateTime baseDateTime, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return date;
            
            // Measuring from baseDateTime moves the grid to start at the base: with a base at
            // 00:07 and a 15-minute precision, results fall on 00:07, 00:22, 00:37 and so on.
            long delta = date.Ticks - baseDateTime.Ticks;
            long unit = (delta + (precision.Ticks/2) + 1)/precision.Ticks;

            return new DateTime(baseDateTime.Ticks + unit*precision.Ticks, date.Kind);
        }

        public static DateTime Floor(this DateTime date, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return date;
            
            // Integer division drops the remainder: at a precision of 10 ticks, 19 ticks gives
            // unit 1 and so 10 ticks.
            long unit = date.Ticks/precision.Ticks;
            return new DateTime(unit*precision.Ticks, date.Kind);
        }

        public static DateTime Floor(this DateTime date, DateTime baseDateTime, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return date;
            
            long delta = date.Ticks - baseDateTime.Ticks;

            long unit = delta/precision.Ticks;
            return new DateTime(baseDateTime.Ticks + unit*precision.Ticks, date.Kind);
        }

        public static DateTime Ceil(this DateTime date, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return date;
            
            // Adding precision minus one rounds up but leaves exact multiples alone: 11 ticks at
            // precision 10 gives (11+9)/10 = 2, so 20, and 10 ticks gives 19/10 = 1, so 10.
            long unit = (date.Ticks + precision.Ticks - 1)/precision.Ticks;
            return new DateTime(unit*precision.Ticks, date.Kind);
        }

        public static DateTime Ceil(this DateTime date, DateTime baseDateTime, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return date;
            
            long delta = date.Ticks - baseDateTime.Ticks;
            long unit = (delta + precision.Ticks - 1)/precision.Ticks;

            return new DateTime(baseDateTime.Ticks + unit*precision.Ticks, date.Kind);
        }

        public static TimeSpan Round(this TimeSpan timeSpan, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return timeSpan;
            
            long unit = (timeSpan.Ticks + (precision.Ticks / 2) + 1) / precision.Ticks;
            return new TimeSpan(unit * precision.Ticks);
        }

        public static TimeSpan Floor(this TimeSpan timeSpan, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return timeSpan;
            
            long unit = timeSpan.Ticks / precision.Ticks;
            return new TimeSpan(unit * precision.Ticks);
        }

        public static TimeSpan Ceil(this TimeSpan timeSpan, TimeSpan precision)
        {
            if (precision == TimeSpan.Zero) return timeSpan;
            
            long unit = (timeSpan.Ticks + precision.Ticks - 1) / precision.Ticks;
            return new TimeSpan(unit * precision.Ticks);
        }
    }
}
