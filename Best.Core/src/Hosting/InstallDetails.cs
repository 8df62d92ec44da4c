using System.Text.Json;
using Best.Core.Branding;
using Best.Licensing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Best.Core.Hosting;

/// <summary>
/// What the installer wrote for this machine (<c>install.json</c> in the data folder): the name the
/// customer sees, the company details, the SQL Server chosen and the product key typed in. A
/// missing file is no details; a broken one is ignored and its <see cref="Problem"/> told.
/// </summary>
public sealed class InstallDetails
{
    public string? Name { get; init; }

    public IReadOnlyDictionary<string, string> Company { get; init; } = new Dictionary<string, string>();

    /// <summary>The SQL Server instance the installer set up or was pointed at.</summary>
    public string? SqlServer { get; init; }

    public string? ProductKey { get; init; }

    public string? Problem { get; init; }

    public static InstallDetails LoadDefault(string dataFolder) => Load(AppDataPaths.Combine(dataFolder, "install.json"));

    public static InstallDetails Load(string file)
    {
        if (!File.Exists(file)) return new InstallDetails();
        try
        {
            return JsonSerializer.Deserialize<InstallDetails>(File.ReadAllText(file), BrandingOverlay.Json) ?? new InstallDetails();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new InstallDetails { Problem = $"{file}: {ex.Message}" };
        }
    }

    /// <summary>The overlay with the installer's name and company details laid over it.</summary>
    public BrandingOverlay Apply(BrandingOverlay overlay)
    {
        var company = new Dictionary<string, string>(overlay.Company);
        foreach (var (key, value) in Company)
            if (!string.IsNullOrWhiteSpace(value)) company[key] = value;
        return new BrandingOverlay
        {
            Folder = overlay.Folder,
            Name = string.IsNullOrWhiteSpace(Name) ? overlay.Name : Name,
            AccountDomain = overlay.AccountDomain,
            BrandColor = overlay.BrandColor,
            Company = company,
            Problem = overlay.Problem
        };
    }

    /// <summary>Points every connection string at the installer's SQL Server, when it names one.</summary>
    public SqlServerRewrite ApplySqlServer(IConfiguration configuration)
    {
        if (string.IsNullOrWhiteSpace(SqlServer)) return SqlServerRewrite.None;
        var server = SqlServer.Trim();
        var changed = new List<string>();
        try
        {
            foreach (var entry in configuration.GetSection("ConnectionStrings").GetChildren())
            {
                if (string.IsNullOrWhiteSpace(entry.Value)) continue;
                var builder = new SqlConnectionStringBuilder(entry.Value);
                if (string.Equals(builder.DataSource, server, StringComparison.OrdinalIgnoreCase)) continue;
                builder["Data Source"] = server;
                configuration[$"ConnectionStrings:{entry.Key}"] = builder.ConnectionString;
                changed.Add(entry.Key);
            }
        }
        catch (ArgumentException ex)
        {
            return new SqlServerRewrite(server, [], $"the connection strings could not be pointed at {server}: {ex.Message}");
        }
        return new SqlServerRewrite(server, changed, null);
    }

    /// <summary>Activates the installer's product key once, where licensing is on and no licence is held yet.</summary>
    public async Task ActivateKeyAsync(LicenseService? license, ILogger logger)
    {
        if (license is null || string.IsNullOrWhiteSpace(ProductKey)) return;
        if ((await license.GetStateAsync()).IsLicensed) return;
        var state = await license.ActivateAsync(ProductKey);
        if (state.IsLicensed)
            logger.LogInformation("The installer's product key was activated for {Customer}.", state.Payload!.Customer);
        else
            logger.LogWarning("The installer's product key was not accepted: {Problem}", state.Problem);
    }
}

/// <summary>Which connection strings were pointed at the installer's SQL Server.</summary>
public sealed record SqlServerRewrite(string? Server, IReadOnlyList<string> Connections, string? Problem)
{
    public static SqlServerRewrite None { get; } = new(null, [], null);

    /// <summary>A line for the log; null when nothing was asked.</summary>
    public string? Describe() =>
        Server is null ? null
        : Problem is not null ? $"SQL Server {Server}: {Problem}"
        : Connections.Count == 0 ? $"SQL Server {Server}: every connection already uses it."
        : $"SQL Server {Server}: {string.Join(", ", Connections)} now connect to it.";
}

/// <summary>Which databases kept an older build's name because only that one exists.</summary>
public sealed record DatabaseNameFallback(IReadOnlyList<(string Connection, string Database)> Kept, string? Problem)
{
    public static DatabaseNameFallback None { get; } = new([], null);

    public string? Describe() =>
        Problem is not null ? $"Database names: {Problem}"
        : Kept.Count == 0 ? null
        : "Database names: " + string.Join(", ", Kept.Select(k => $"{k.Connection} keeps the older database {k.Database}")) + ".";
}
