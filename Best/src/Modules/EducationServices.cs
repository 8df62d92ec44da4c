using Education;
using Education.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Modules;

/// <summary>
/// Education's switched-off services: the feature marked off and a disabled DbContext factory. On,
/// <see cref="EducationModule.ConfigureServices"/> registers the real ones.
/// </summary>
public static partial class EducationServices
{
    /// <summary>Registers Education's switched-off services.</summary>
    public static IServiceCollection AddEducationDisabled(this IServiceCollection services)
    {
        // A feature marked off lets education's code test the switch instead of failing on a
        // missing service.
        services.AddSingleton(new EducationFeature(false));
        // The disabled factory stands in for the real one, so code that takes the factory still
        // resolves with education off.
        services.AddSingleton<IDbContextFactory<EducationDbContext>, DisabledEducationDbContextFactory>();
        // Returns the collection so calls can be chained.
        return services;
    }
}
