namespace Best.Core.Branding;

/// <summary>An account seeded on the first run: its address and its role.</summary>
public sealed record SeedUser(string Email, string Role);

/// <summary>
/// What identifies a branded build: its name and links, where it keeps its data and databases,
/// the roles its staff get and the accounts seeded on the first run.
/// </summary>
public sealed class AppBranding
{
    public string Name { get; init; } = "Best";
    public string? HelpUrl { get; init; }
    public string? DocumentsUrl { get; init; }
    public string? Tagline { get; init; }
    public string? LogoUrl { get; init; }
    public string? MarkUrl { get; init; }
    public string? Developer { get; init; }
    public string? SupportPhone { get; init; }

    /// <summary>The data folder's name as set; read it through <see cref="DataFolderName"/>.</summary>
    public string? DataFolder { get; init; }
    public string? LegacyDataFolder { get; init; }
    public string? DatabasePrefix { get; init; }
    public string? LegacyDatabasePrefix { get; init; }

    /// <summary>The application name the data-protection keys are kept under, so cookies outlive a rename.</summary>
    public string? KeyRingName { get; init; }
    public string? ServiceName { get; init; }
    public string? HttpsCertificateSubject { get; init; }

    /// <summary>Roles beyond SuperAdmin and Admin.</summary>
    public string[] ExtraRoles { get; init; } = [];
    public SeedUser[] SeedUsers { get; init; } = [];
    public bool OpenBrowserOnStart { get; init; }

    /// <summary>The domain short sign-in names are completed with; the seeded accounts' domain when none is set.</summary>
    public string? AccountDomain
    {
        get => accountDomain ?? SeedUsers.Select(u => u.Email.Split('@')).FirstOrDefault(p => p.Length == 2)?[1];
        init => accountDomain = value;
    }
    private readonly string? accountDomain;

    /// <summary>The folder under the machine's data folder this build keeps its files in.</summary>
    public string DataFolderName => string.IsNullOrWhiteSpace(DataFolder) ? Name : DataFolder;

    /// <summary>The line crediting the developer, for the About box; null without a developer.</summary>
    public string? DeveloperCredit => string.IsNullOrWhiteSpace(Developer) ? null
        : string.IsNullOrWhiteSpace(SupportPhone) ? $"Developed by {Developer}" : $"Developed by {Developer} - {SupportPhone}";

    /// <summary>A sign-in name as typed, trimmed, with the account domain added to a name given without one.</summary>
    public string CompleteSignInName(string? typed)
    {
        var name = (typed ?? string.Empty).Trim();
        return name.Length == 0 || name.Contains('@') || string.IsNullOrEmpty(AccountDomain) ? name : $"{name}@{AccountDomain}";
    }

    /// <summary>This branding with the customer's overlay laid over it: its name and account domain where it gives them.</summary>
    public AppBranding WithOverlay(BrandingOverlay overlay)
    {
        return new AppBranding
        {
            Name = string.IsNullOrWhiteSpace(overlay.Name) ? Name : overlay.Name,
            HelpUrl = HelpUrl, DocumentsUrl = DocumentsUrl, Tagline = Tagline, LogoUrl = LogoUrl, MarkUrl = MarkUrl,
            Developer = Developer, SupportPhone = SupportPhone, DataFolder = DataFolderName, LegacyDataFolder = LegacyDataFolder,
            DatabasePrefix = DatabasePrefix, LegacyDatabasePrefix = LegacyDatabasePrefix, KeyRingName = KeyRingName,
            ServiceName = ServiceName, HttpsCertificateSubject = HttpsCertificateSubject, ExtraRoles = ExtraRoles,
            SeedUsers = SeedUsers, OpenBrowserOnStart = OpenBrowserOnStart,
            AccountDomain = string.IsNullOrWhiteSpace(overlay.AccountDomain) ? accountDomain : overlay.AccountDomain
        };
    }
}
