using HumanResource.Services;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace HumanResource;

/// <summary>
/// The Human Resource switch, decided once at start-up.
/// </summary>
public sealed record HumanResourceFeature(bool Enabled);

/// <summary>
/// Wiring for Best! Human Resource.
/// </summary>
public static class HumanResourceServices
{
    /// <summary>Human Resource turned off: a flag to read, and a database that does not exist.</summary>
    public static IServiceCollection AddHumanResourceDisabled(this IServiceCollection services)
    {
        // The flag is registered before the factory so code that reads it can skip Human Resource
        // work instead of asking for a database that is not there.
        services.AddSingleton(new HumanResourceFeature(false));
        // Callers still resolve a context factory by its usual type; this one stands in for the
        // real database.
        return services.AddSingleton<IDbContextFactory<Data.HumanResourceDbContext>,
            DisabledHumanResourceDbContextFactory>();
    }
}
