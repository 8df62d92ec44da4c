/*
 * Loads every employee from a new HR database context and returns them sorted by name, counting
 * each as active only when flagged active and without a relieved date.
 */
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.PointOfSaleStaff
{
    /// <summary>
    /// Employees for POS sales selection, flagged active when not relieved.
    /// </summary>
    public class PosStaffDirectory
    {
        private readonly IDbContextFactory<HumanResourceDbContext> _hrFactory;

        public PosStaffDirectory(IDbContextFactory<HumanResourceDbContext> hrFactory)
        {
            _hrFactory = hrFactory;
        }

        public async Task<List<PosStaffMember>> ListAsync(CancellationToken cancellationToken = default)
        {
            // Each call creates and disposes its own context.
            await using var db = await _hrFactory.CreateDbContextAsync(cancellationToken);

            // No filter here, so relieved employees are still listed.
            var rows = await db.Employees.AsNoTracking()
                .Select(e => new { e.Id, e.SerialNumber, e.Name, e.IsActive, e.RelievedDate })
                .ToListAsync(cancellationToken);

            // Sorting runs in memory; a relieved date overrides IsActive true.
            return rows
                .OrderBy(e => e.Name)
                .Select(e => new PosStaffMember(e.Id, e.SerialNumber, e.Name, e.IsActive && !e.RelievedDate.HasValue))
                .ToList();
        }
    }
}
