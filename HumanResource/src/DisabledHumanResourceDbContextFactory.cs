using HumanResource.Data;
using Microsoft.EntityFrameworkCore;

namespace HumanResource;

/// <summary>Inert design-time factory — the host wires the context against its own connection.</summary>
public sealed class DisabledHumanResourceDbContextFactory : IDbContextFactory<HumanResourceDbContext>
{
    /// <summary>
    /// This always throws, so any code path that asks this factory for a context fails rather than
    /// connecting while the module is off.
    /// </summary>
    public HumanResourceDbContext CreateDbContext() =>
        throw new InvalidOperationException("The Human Resource module is switched off (Features:HumanResource).");
}
