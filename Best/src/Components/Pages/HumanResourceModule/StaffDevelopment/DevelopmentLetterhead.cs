using System.Security.Claims;

using Contracting.Data;
using Contracting.Reports;

using HumanResource.Reports.Development;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Resolves the letterhead for a Staff Development report: the company name and contact details
/// from the company profile, and the banner's band colour, falling back to the user's saved brand
/// colour or the standard purple.
/// </summary>
public static class DevelopmentLetterhead
{
    /// <summary>Builds the letterhead for <paramref name="user"/>'s report.</summary>
    public static async Task<ReportBrand> GetAsync(IServiceProvider services, ClaimsPrincipal user)
    {
        string name = string.Empty, details = string.Empty;

        // Without a registered context factory, name and details stay empty and the letterhead
        // still builds.
        if (services.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<ContractingDbContext>>() is { } factory)
        {
            // Any failure reading the profile is swallowed, leaving name and details empty rather
            // than failing the report.
            try
            {
                var profile = await CompanySettings.GetAsync(factory);
                name = profile.Name;
                // Blank parts are dropped, so a profile with only City gives just that city, with
                // no stray commas.
                var address = string.Join(", ", new[] { profile.AddressLine1, profile.AddressLine2, profile.City }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                var contact = string.Join("  ", new[] { profile.Phone, profile.Email }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                // The address and contact lines are joined only when non-empty, so details has no
                // blank line.
                details = string.Join(Environment.NewLine, new[] { address, contact }.Where(s => s.Length > 0));
            }
            catch (Exception) { }
        }

        string defaultAccent = services.GetService<Best.Core.Data.UserPreferencesCache>() is { } cache
            ? await Best.Printing.UserBrandColor.GetAsync(cache, user)
            : "#5F368D";

        // A non-empty band colour always wins; the saved or standard purple applies only
        // otherwise.
        string accent = ClientBrand.CurrentBandColor is { Length: > 0 } band ? band : defaultAccent;

        return new ReportBrand(name, details, accent, ClientBrand.BandPath());
    }

    /// <summary>True when the Human Resource feature is registered and enabled.</summary>
    public static bool Enabled(IServiceProvider services) =>
        services.GetService<HumanResource.HumanResourceFeature>() is { Enabled: true };
}
