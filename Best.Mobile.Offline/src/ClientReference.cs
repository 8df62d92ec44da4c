using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Best.Mobile.Offline;

/// <summary>
/// Provisional keys the client mints while offline and reconciliation presents into the register's
/// existing client-key columns and audit events. They are recognisable so the UI can show "made
/// offline on {device} at {time}" against any row. Format:
/// <c>{Prefix}-{yyMMddHHmmssfff}-{device}-{address}-{counter}</c>.
/// </summary>
public static class ClientReference
{
    public const int MaxLength = 64;

    /// <summary>A compact random device identity of six hex digits.</summary>
    public static string NewDeviceId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(3));

    /// <summary>Builds a reference; the station address is folded as hex.</summary>
    public static string Create(string prefix, DateTime utcNow, string deviceId, string? ipAddress, int counter)
    {
        // Prefix and deviceId must not contain '-', or Parse will no longer find exactly five
        // parts. The counter wraps to three hex digits, so 4100 is written as "004" and uniqueness
        // comes only from the timestamp and device together.
        return string.Create(CultureInfo.InvariantCulture, $"{prefix}-{utcNow.ToUniversalTime():yyMMddHHmmssfff}-{deviceId.ToUpperInvariant()}-{IpToHex(ipAddress)}-{counter % 4096:X3}");
    }

    /// <summary>Parses a provisional reference, or null when the string is not one.</summary>
    public static ClientReferenceParts? Parse(string? reference)
    {
        // A null reference gives null parts and is rejected below, not thrown.
        var parts = reference?.Split('-');
        // The length checks match what Create writes: 15 timestamp digits, a six-digit device id
        // and eight hex digits for the address.
        if (parts is null || parts.Length != 5
            || parts[1].Length != 15 || !DateTime.TryParseExact(parts[1], "yyMMddHHmmssfff",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created)
            || parts[2].Length != 6 || parts[3].Length != 8
            || !int.TryParse(parts[4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var counter))
        {
            return null;
        }

        // The counter is read back after wrapping, so it is never above 0xFFF for references
        // Create made.
        return new ClientReferenceParts(parts[0], created, parts[2], HexToIp(parts[3]), counter);
    }

    /// <summary>True when the text is one of the provisional references this client mints.</summary>
    public static bool IsProvisional(string? serial) => Parse(serial) is not null;

    private static string IpToHex(string? ipAddress)
    {
        // A missing or unparseable address is written as all zeros, which HexToIp turns back into
        // null.
        if (IPAddress.TryParse(ipAddress, out var parsed) && parsed.MapToIPv4() is { AddressFamily: AddressFamily.InterNetwork } v4)
        {
            return Convert.ToHexString(v4.GetAddressBytes());
        }

        return "00000000";
    }

    private static string? HexToIp(string hex)
    {
        // All zeros is the marker for "no address", so it decodes to null rather than to an
        // address.
        if (hex == "00000000")
        {
            return null;
        }

        // Eight characters passed the length check but may still not be hex.
        try
        {
            return new IPAddress(Convert.FromHexString(hex)).ToString();
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>The decoded pieces of a provisional client reference.</summary>
public sealed record ClientReferenceParts(string Prefix, DateTime CreatedUtc, string DeviceId, string? IpAddress, int Counter)
{
    /// <summary>A wording a clerk can read back: "made offline on {date UTC} by device {id} ({address})".</summary>
    public string Describe() =>
        $"Made offline on {CreatedUtc.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)} UTC by device {DeviceId}" +
        (IpAddress is null ? string.Empty : $" ({IpAddress})");
}
