using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace Contracting.Models;

/// <summary>
/// Checks a string is a valid GSTIN: 15 characters - a two-digit state code, the PAN, a check
/// digit, 'Z', and one trailing check character (<c>33AABCD1234E1Z5</c>). The leading digits have
/// to be a state code - 01 to 38, 97 or 99. Blank values pass.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed partial class GstinAttribute : ValidationAttribute
{
    public GstinAttribute()
        : base("The {0} field is not a valid GSTIN (15 characters, like 33AABCD1111E1Z1).")
    {
    }

    /// <summary>
    /// Null and blank values pass, so a Required attribute must enforce presence. Text is trimmed
    /// before it is checked.
    /// </summary>
    public override bool IsValid(object? value) =>
        value is null || value is string text && (string.IsNullOrWhiteSpace(text) || IsGstin(text.Trim()));

    public static bool IsGstin(string gstin)
    {
        if (!Shape().IsMatch(gstin)) return false;
        // Parsing cannot fail here because Shape has already ensured two leading digits.
        int state = int.Parse(gstin[..2], System.Globalization.CultureInfo.InvariantCulture);
        return state is >= 1 and <= 38 or 97 or 99;
    }

    /// <summary>
    /// Letters of either case are accepted, including a lower-case 'z'.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{2}[A-Za-z]{5}[0-9]{4}[A-Za-z][1-9A-Za-z][Zz][0-9A-Za-z]$")]
    private static partial Regex Shape();
}
