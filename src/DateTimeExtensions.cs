/*
 * Converts a DateTime to Unix epoch milliseconds via DateTimeOffset.
 */
namespace LanroVia;

public static class DateTimeExtensions
{
    public static long GetEpochMilliseconds(this DateTime dateTime)
    {
        return new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
    }
}
