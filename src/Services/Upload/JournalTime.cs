namespace Valdazo.Services.Upload;

/// <summary>Shows journal timestamps, stored in UTC, in a given time zone.</summary>
public static class JournalTime
{
    public static DateTime ToLocal(DateTime utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
}
