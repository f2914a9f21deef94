using System;

namespace Torbeno
{
    /// <summary>
    /// One row of the project's bank-holiday calendar ("GetBankHolidays"), used for the default
    /// deadline of a snag: the day off is Date (its time of day does not count).
    /// </summary>
    public class HoursBankHolyRow
    {
        public DateTime Date { get; set; }
    }
}
