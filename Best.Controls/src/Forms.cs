/*
 * Converts times between UTC and the client's time zone. The zone is held in an AsyncLocal, so Use
 * sets it for the current async flow only, and code without one falls back to the server's local
 * zone.
 */
using System;
using System.Threading;

namespace Best.Controls;

public sealed record AccountHeadOption(string Code, string Text);

public static class ClientTime
{
    public const string CookieName = "best-tz";

    private static readonly AsyncLocal<TimeZoneInfo> Current = new();

    public static TimeZoneInfo Zone => Current.Value ?? TimeZoneInfo.Local;

    public static void Use(TimeZoneInfo zone) => Current.Value = zone;

    public static DateTime ToClient(this DateTime utc)
    {
        // Local times are converted to UTC; unspecified ones are taken as already UTC. A zone of
        // UTC+5:30 turns 10:00 UTC into 15:30.
        var moment = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(moment, Zone);
    }


    public static DateTime? ToClient(this DateTime? utc) => utc?.ToClient();


    public static DateTime ToClient(this DateTimeOffset moment) => TimeZoneInfo.ConvertTime(moment, Zone).DateTime;


    public static DateTime? ToClient(this DateTimeOffset? moment) => moment?.ToClient();

    /// <summary>
    /// The input is read as wall time in the client zone, whatever its Kind.
    /// </summary>
    public static DateTime FromClient(this DateTime clientTime) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(clientTime, DateTimeKind.Unspecified), Zone);

    public static DateTime Today => DateTime.UtcNow.ToClient().Date;

    public static TimeZoneInfo FromName(string name)
    {
        // Blank names or names over 64 characters give null before any lookup.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64) return null;
        name = Uri.UnescapeDataString(name.Trim());

        // A system zone id is tried first, then an IANA id mapped to a Windows id; null means
        // neither matched.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(name, out var zone)) return zone;
        return TimeZoneInfo.TryConvertIanaIdToWindowsId(name, out var other) &&
               TimeZoneInfo.TryFindSystemTimeZoneById(other, out zone) ? zone : null;
    }
}
