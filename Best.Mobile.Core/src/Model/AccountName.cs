using Best.ApiClient;

namespace Best.Mobile.Core.Model;

/// <summary>
/// How an operator sees the sign-in name the server actually checks. Every account on a
/// company server is an email, but the company's own domain and <c>superadmin</c> are
/// known already - so the screen shows the bare name, and the full address is only ever
/// pieced back together here, never typed by hand as one long thing to fumble.
/// </summary>
public static class AccountName
{
    /// <summary>The operator name every company has, shown as the word rather than the email.</summary>
    public const string Default = "superadmin";

    /// <summary>
    /// The sign-in name the server checks: <c>{name}@{domain}</c>. A name that already
    /// carries an <c>@</c> is an address the operator chose and passes through untouched,
    /// so the fixed domain can only ever be appended once.
    /// </summary>
    public static string Full(string? typed, string? domain)
    {
        var name = (typed ?? string.Empty).Trim();
        // Blank input stays blank; it is not turned into superadmin here.
        return name.Length switch
        {
            0 => name,
            _ when name.Contains('@') || string.IsNullOrWhiteSpace(domain) => name,
            _ => $"{name}@{domain!.Trim()}",
        };
    }

    /// <summary>
    /// The name in the shape the operator recognises: a full address under the fixed
    /// company domain becomes the bare local part, a blank name becomes <c>superadmin</c>,
    /// and anything else - somebody else's address, a different domain - is shown exactly
    /// as it is.
    /// </summary>
    public static string Shown(string? email, string? domain)
    {
        var name = (email ?? string.Empty).Trim();
        if (name.Length == 0)
            return Default;
        if (string.IsNullOrWhiteSpace(domain) || !name.EndsWith("@" + domain.Trim(), StringComparison.OrdinalIgnoreCase))
            return name;
        return name[..^(domain.Trim().Length + 1)];
    }

    /// <summary>
    /// The <c>https://</c> the operator's <i>typed</i> company code resolves to in the
    /// server box, or <c>null</c> when there is nothing to say yet.
    /// </summary>
    public static string? CompanyPrefix(string? typed) =>
        (typed ?? string.Empty).Trim() switch
        {
            { Length: 0 } => null,
            { } text when text.Contains("://", StringComparison.Ordinal) => null,
            { } text when BestApi.ServerUrl(CompanyAddress.Resolve(text)).StartsWith("https://", StringComparison.OrdinalIgnoreCase) => "https://",
            _ => null,
        };
}
