using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Model;

/// <summary>Reads a record's fields the way the screens show them: a missing or null field reads as
/// empty, zero or no date; dates and money in the product's formats (<see cref="AppFormats"/>).
/// A value reads the same whether it came from the server's JSON or was put there in code.</summary>
public static class Values
{
    /// <summary>The field as text; empty when missing or null.</summary>
    public static string Text(JsonNode? o, string name) => TextOf(o?[name]);

    /// <summary>The field as a whole number, from a number or a numeric string; null otherwise.</summary>
    public static int? Int(JsonObject? o, string name) => IntOf(o?[name]);

    /// <summary>The field as a number, from a number or a numeric string; zero otherwise.</summary>
    public static decimal Number(JsonObject? o, string name) => NumberOf(o?[name]) ?? 0m;

    /// <summary>The field as a date; null when missing or not a date.</summary>
    public static DateTime? Date(JsonObject? o, string name) => o?[name] switch
    {
        JsonValue v when v.TryGetValue<DateTime>(out var d) => d,
        JsonValue v when v.GetValueKind() == JsonValueKind.String
            && DateTime.TryParse(TextOf(v), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) => d,
        _ => null,
    };

    /// <summary>True only for a JSON true or the text "true".</summary>
    public static bool Bool(JsonObject? o, string name) => BoolOf(o?[name]);

    /// <summary>An amount with the currency symbol and two decimals, e.g. ₹1,250.00.</summary>
    public static string Money(decimal amount) =>
        (amount < 0 ? "-" : string.Empty) + AppFormats.Symbol + Math.Abs(amount).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>The field as money; empty when the record has no value for it.</summary>
    public static string Money(JsonObject? o, string name) => o?[name] is JsonValue ? Money(Number(o, name)) : string.Empty;

    /// <summary>A date in the product's date pattern; empty for no date.</summary>
    public static string ShortDate(DateTime? date) =>
        date is { } d ? d.ToString(AppFormats.DatePattern, CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>The parts that hold text, joined by the separator.</summary>
    public static string Join(string separator, params string?[] parts) =>
        string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// <summary>A choice's stored word as people read it: "RegularEmployee" becomes "Regular Employee".</summary>
    public static string ChoiceText(string? choice)
    {
        if (string.IsNullOrEmpty(choice)) return string.Empty;
        var text = new System.Text.StringBuilder(choice.Length + 8);
        for (var i = 0; i < choice.Length; i++)
        {
            // A capital starts a word after a small letter or a digit, or after an acronym when a
            // small letter follows it ("GSTRate" reads "GST Rate").
            if (i > 0 && char.IsUpper(choice[i])
                && (char.IsLower(choice[i - 1]) || char.IsDigit(choice[i - 1]) || (i + 1 < choice.Length && char.IsLower(choice[i + 1]) && char.IsUpper(choice[i - 1]))))
                text.Append(' ');
            text.Append(choice[i]);
        }
        return text.ToString();
    }

    internal static string TextOf(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => JsonSerializer.Deserialize<string>(v.ToJsonString()) ?? string.Empty,
        JsonValue v => v.ToJsonString(),
        _ => string.Empty,
    };

    internal static decimal? NumberOf(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() is JsonValueKind.Number or JsonValueKind.String
            && decimal.TryParse(TextOf(v), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var d) ? d : null;

    internal static int? IntOf(JsonNode? node) =>
        NumberOf(node) is { } d && d == decimal.Truncate(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;

    internal static bool BoolOf(JsonNode? node) => node switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.True => true,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => bool.TryParse(TextOf(v), out var b) && b,
        _ => false,
    };
}
