using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torbeno
{
    /// <summary>
    /// Default dates of date fields from the field's default function (Tree3Info.Field.DefaultFunc),
    /// counted from today (UTC):
    /// "AddDays(n)" is n calendar days later; "AddWorkDays(n)" is n working days later, where
    /// Saturdays, Sundays and the bank holidays of the list are no working days.
    /// </summary>
    public static class UtilAddDayNet6
    {
        private static readonly Regex FunctionPattern = new Regex(@"^\s*(AddDays|AddWorkDays)\s*\(\s*([+-]?\d+)\s*\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The date at midnight, or null for a function of another form (the caller then takes
        /// its own default).
        /// </summary>
        public static DateTime? GetDateDefault(string defaultFunc, List<HoursBankHolyRow> holidays)
        {
            var match = FunctionPattern.Match(defaultFunc ?? "");
            if (!match.Success)
            {
                return null;
            }

            var days = int.Parse(match.Groups[2].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            var date = DateTime.UtcNow.Date;
            if (match.Groups[1].Value.Equals("AddDays", StringComparison.OrdinalIgnoreCase))
            {
                return date.AddDays(days);
            }

            var daysOff = new HashSet<DateTime>(holidays.Select(h => h.Date.Date));
            var step = days < 0 ? -1 : 1;
            for (var left = Math.Abs(days); left > 0; )
            {
                date = date.AddDays(step);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday && !daysOff.Contains(date))
                {
                    left--;
                }
            }
            return date;
        }
    }
}
