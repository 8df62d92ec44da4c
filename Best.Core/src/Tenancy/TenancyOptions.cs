using Microsoft.Extensions.Configuration;

namespace Best.Core.Tenancy;

/// <summary>
/// Whether one server keeps many tenants (the "Tenancy" settings): the registry's connection and
/// the vendor tenant's host name and administrator.
/// </summary>
public sealed class TenancyOptions
{
    public bool Enabled { get; init; }

    public string Connection { get; init; } = string.Empty;

    public string AdminHost { get; init; } = string.Empty;

    public string AdminEmail { get; init; } = string.Empty;

    public static TenancyOptions From(IConfiguration configuration)
    {
        var section = configuration.GetSection("Tenancy");
        return new TenancyOptions
        {
            Enabled = bool.TryParse(section["Enabled"], out var enabled) && enabled,
            Connection = section["Connection"] ?? string.Empty,
            AdminHost = section["AdminHost"] ?? string.Empty,
            AdminEmail = section["AdminEmail"] ?? string.Empty
        };
    }
}
