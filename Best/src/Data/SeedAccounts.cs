using Best.Core.Branding;

using Contracting.Data;

using HumanResource.Data;

namespace Best.Data;

/// <summary>
/// Addresses for the first-run seed users, which are seeded into each
/// backend's own context (<see cref="HumanResourceDbContext"/> and
/// <see cref="ContractingDbContext"/> each have their own identity tables).
/// </summary>
public static class SeedAccounts
{
    /// <summary>
    /// The host managing every tenant database; the domain used when the
    /// overlay gives nothing to derive one from.
    /// </summary>
    public const string DefaultDomain = "company.example";

    /// <summary>
    /// The superadmin account. Unlike the other seed accounts this one is the
    /// host's at every deployment — it administers every tenant — so it is
    /// never derived from the overlay.
    /// </summary>
    public const string DemoSuperAdmin = "superadmin@" + DefaultDomain;

    /// <summary>
    /// The address to seed under: the overlay's account domain when it names one,
    /// otherwise its <see cref="BrandingOverlay.Name"/> with letters and digits
    /// kept — what C# means by them, Unicode, not ASCII — and lower-cased, so
    /// "Best Project Management" becomes bestprojectmanagement.local, which no
    /// mail router reads as routable. Without any of these the
    /// <see cref="DefaultDomain"/> is used.
    /// </summary>
    public static string Domain(BrandingOverlay overlay)
    {
        // Returned as configured, with no trimming or lower-casing.
        if (!string.IsNullOrWhiteSpace(overlay?.AccountDomain)) return overlay.AccountDomain;

        // With no overlay, or a name with no letters or digits (e.g. "---"), the label is empty
        // and DefaultDomain is used.
        string label = new string((overlay?.Name ?? "")
            .Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        return label.Length == 0 ? DefaultDomain : label + ".local";
    }
}
