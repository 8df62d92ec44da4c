/*
 * Implements EF Core's context factory so each context is created for the financial year fixed at
 * construction and then given the stored user name.
 */
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Payroll;

internal sealed class FixedYearDbContextFactory(
    IFinancialYearContext years, FinancialYear year, string? userName)
    : IDbContextFactory<AccountingDbContext>
{
    /// <summary>
    /// Blocks on the async path, so both creation paths share one setup.
    /// </summary>
    public AccountingDbContext CreateDbContext()
        => CreateDbContextAsync().GetAwaiter().GetResult();

    public async Task<AccountingDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        var db = await years.CreateDbContextForAsync(year, cancellationToken);
        db.UserNameProvider = () => userName;
        return db;
    }
}
