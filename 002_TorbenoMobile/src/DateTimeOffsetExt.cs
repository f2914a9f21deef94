using System;
using System.Globalization;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Timestamps are kept in SQLite as round-trip strings ("o" format, with offset).
    /// </summary>
    public static class DateTimeOffsetExt
    {
        public static string ToRoundtripString(this DateTimeOffset value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        public static DateTimeOffset ToDateTimeOffset(this string value)
        {
            return DateTimeOffset.ParseExact(value, "o", CultureInfo.InvariantCulture);
        }
    }
}
