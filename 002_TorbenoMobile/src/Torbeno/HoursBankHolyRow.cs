namespace Torbeno
{
    /// <summary>
    /// One row of the project's bank-holiday calendar ("GetBankHolidays"), used for the default
    /// deadline of a snag.
    /// </summary>
    public class HoursBankHolyRow
    {
    }
}
