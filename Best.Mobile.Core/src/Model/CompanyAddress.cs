using System.Text.RegularExpressions;
using Best.ApiClient;

namespace Best.Mobile.Core.Model;

/// <summary>
/// How an operator sees the company address the server box sits on. A company code
/// stands for <c>https://&lt;code&gt;.rennedor.com</c>, so the box shows the bare word the
/// operator types; any other address is shown whole.
/// </summary>
public static partial class CompanyAddress
{
    /// <summary>Rendered as <c>{code}.{HostedDomain}</c> once the operator names a company.</summary>
    public const string HostedDomain = "rennedor.com";

    /// <summary>The demo company every install is pointed at until it says otherwise.</summary>
    public const string DefaultShown = "demo.rennedor.com";

    /// <summary>The company written as the code or the address, resolved to the API root.</summary>
    public static string Resolve(string? typed)
    {
        var text = (typed ?? string.Empty).Trim();
        return IsCode(text.ToLowerInvariant()) ? $"https://{text.ToLowerInvariant()}.{HostedDomain}" : BestApi.ServerUrl(text);
    }

    /// <summary>
    /// What to show for an API root: an <c>https://</c> root that resolves back from its own
    /// host is shown as that host; any other root - a dev port, an internal name - is the
    /// whole answer.
    /// </summary>
    public static string Shown(string? server)
    {
        var text = (server ?? string.Empty).Trim().TrimEnd('/');
        if (text.Length == 0)
            return DefaultShown;
        if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var host = text["https://".Length..];
            // A host is shown bare only if resolving it gives back exactly this root, so what the
            // box shows can always be turned back into the same server.
            if (BestApi.ServerUrl(host).Equals(text, StringComparison.OrdinalIgnoreCase))
                return host;
        }
        return text;
    }

    /// <summary>
    /// <c>demo</c> - a lowercase letter followed by two to nineteen lowercase letters or
    /// digits.
    /// </summary>
    private static bool IsCode(string text) => CodePattern().IsMatch(text);

    /// <summary>
    /// The code is three to twenty characters long and is anchored at both ends, so a dotted host
    /// or an address with a port never counts as a code.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]{2,19}$")]
    private static partial Regex CodePattern();
}
