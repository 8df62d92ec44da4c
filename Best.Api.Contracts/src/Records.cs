using System.Globalization;

namespace Best.Api.Contracts;

/// <summary>
/// The optimistic concurrency version: the number of ticks of the record's last change —
/// <c>UpdatedUtc</c> if it was ever edited, else <c>CreatedUtc</c>.
/// </summary>
public static class RecordVersion
{
    /// <summary>The version of a record created at <paramref name="createdUtc"/> and last edited at <paramref name="updatedUtc"/>.</summary>
    public static long Of(DateTime createdUtc, DateTime? updatedUtc) => (updatedUtc ?? createdUtc).Ticks;

    /// <summary>The version as an HTTP ETag value (a quoted string).</summary>
    public static string Header(long version) => "\"" + version.ToString(CultureInfo.InvariantCulture) + "\"";

    /// <summary>The version carried by an <c>If-Match</c> header, or <c>null</c> when it isn't one.</summary>
    public static long? Parse(string? header)
    {
        // NumberStyles.None admits digits only, so a sign, whitespace inside the quotes, a weak
        // "W/" prefix or a wildcard "*" all yield null; surrounding quotes and outer whitespace
        // are stripped first, so "\"638000000000000000\"" parses. A null or empty header also
        // yields null.
        return long.TryParse(header?.Trim().Trim('"'), NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }
}

/// <summary>A single option for a dropdown: id plus display label.</summary>
public sealed record LookupItem(int Id, string? SerialNumber, string Display);
