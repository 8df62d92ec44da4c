using System;
using System.Threading;
using System.Threading.Tasks;
using Accounting.Data;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>
/// The "current financial year" — which single Accounting database is active right now — and a factory
/// for contexts on it. <see cref="GetCurrentAsync"/> returns the current year;
/// <see cref="CreateDbContextForAsync"/> opens a context on a given year. <see cref="Changed"/> fires when
/// the current year changes so anything holding a cached display copy can refresh.
/// </summary>
public interface IFinancialYearContext : IDbContextFactory<AccountingDbContext>
{
    /// <summary>
    /// Returns the year whose database is active now; callers refresh their copy when Changed
    /// fires.
    /// </summary>
    Task<FinancialYear> GetCurrentAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Opens a context on the given year's database, which may differ from the current year.
    /// </summary>
    Task<AccountingDbContext> CreateDbContextForAsync(FinancialYear year, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lets the next read fetch the current year again instead of a cached one.
    /// </summary>
    void Invalidate();

    /// <summary>Fired after the current year changes; the receiver should clear its cache and re-read.</summary>
    event Action? Changed;
}
