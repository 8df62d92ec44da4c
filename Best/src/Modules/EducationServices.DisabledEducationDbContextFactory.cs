/*
 * Stands in for the Education database context factory: every CreateDbContext call throws
 * InvalidOperationException, so code needing that context fails at once.
 */
using Microsoft.EntityFrameworkCore;

namespace Best.Modules;

public static partial class EducationServices
{
    private sealed class DisabledEducationDbContextFactory : IDbContextFactory<Education.Data.EducationDbContext>
    {
        public Education.Data.EducationDbContext CreateDbContext()
            => throw new InvalidOperationException("The Education module is switched off (Features:Education).");
    }
}
