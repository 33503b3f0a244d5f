namespace Acars.Models.SimClient;

/// <summary>The sim's UTC date; the zeros a sim reports before a flight is loaded give none.</summary>
internal static class SimDate
{
    public static DateTime? From(int year, int month, int day, int hour, int minute, int second)
    {
        try
        {
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public static DateTime? FromDayOfYear(int year, int dayOfYear, int hour, int minute, int second) =>
        dayOfYear < 1 ? null : From(year, 1, 1, hour, minute, second)?.AddDays(dayOfYear - 1);
}
