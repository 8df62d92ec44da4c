using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace Best.Core.Validation;

/// <summary>
/// A phone number, if one is given: digits with spaces, dashes, dots, brackets or slashes between
/// them and a leading +, 6 to 15 digits in all ("+91 98765 43201", "0431-2345678").
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public partial class PhoneNumberAttribute : ValidationAttribute
{
    public PhoneNumberAttribute() : base("The {0} field is not a valid phone number.") { }

    public override bool IsValid(object? value)
    {
        if (value is not string text || string.IsNullOrWhiteSpace(text)) return true;
        var digits = text.Count(char.IsAsciiDigit);
        return Shape().IsMatch(text.Trim()) && digits is >= 6 and <= 15;
    }

    [GeneratedRegex(@"^\+?[0-9 ().\-/]+$")]
    private static partial Regex Shape();
}

/// <summary>An e-mail address, if one is given: blank passes, anything else must look like name@host.domain.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public partial class OptionalEmailAttribute : ValidationAttribute
{
    public OptionalEmailAttribute() : base("The {0} field is not a valid e-mail address.") { }

    public override bool IsValid(object? value) =>
        value is not string text || string.IsNullOrWhiteSpace(text) || Shape().IsMatch(text.Trim());

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex Shape();
}
