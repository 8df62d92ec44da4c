/*
 * Builds one cached option list per enum type, pairing each value with display text from Label.
 */
using System.Collections.Generic;
using System.Linq;

namespace Best.Controls;

public sealed record EnumOption<TEnum>(TEnum Value, string Text)
    where TEnum : struct, System.Enum
{
    private static readonly IReadOnlyList<EnumOption<TEnum>> all = [.. System.Enum.GetValues<TEnum>().Select(v => new EnumOption<TEnum>(v, Label(v)))];

    public static IReadOnlyList<EnumOption<TEnum>> All => all;

    /// <summary>
    /// A few names get fixed text; the rest get a space before each capital that follows a
    /// lowercase letter, so "CashInHand" becomes "Cash In Hand".
    /// </summary>
    public static string Label(TEnum value) => value.ToString() switch
    {
        "Upi" => "UPI",
        "LoadingUnloading" => "Loading / Unloading",
        "Bank" => "Bank Transfer",
        var name => System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " "),
    };
}
