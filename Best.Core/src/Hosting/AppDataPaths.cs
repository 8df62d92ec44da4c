using Best.Core.Tenancy;

namespace Best.Core.Hosting;

/// <summary>
/// Where the application keeps its files (documents, report layouts, backups): a folder of its own
/// under the machine's data folder on Windows, under the user's data folder elsewhere.
/// </summary>
public static class AppDataPaths
{
    /// <summary>The application's own data folder.</summary>
    public static string Root(string dataFolder) =>
        Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData), dataFolder);

    /// <summary>A path inside the data folder.</summary>
    public static string Combine(string dataFolder, params string[] parts) =>
        Path.Combine([Root(dataFolder), .. parts]);

    /// <summary>A path inside the current tenant's own folder; outside tenancy the same as <see cref="Combine"/>.</summary>
    public static string CombineForTenant(string dataFolder, params string[] parts) =>
        TenantContext.Current is { } tenant
            ? Combine(dataFolder, ["Tenants", tenant.Code, .. parts])
            : Combine(dataFolder, parts);
}
