using System.Collections.Concurrent;
using Accounting.Data;
using Accounting.Models;
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>The year everything posts into. The resolved current year is cached per organisation;
/// every context it creates is bound to that year's database. <see cref="Invalidate"/> makes the
/// next read resolve the year again.</summary>
public sealed class FinancialYearContext : IFinancialYearContext, IDbContextFactory<AccountingDbContext>
{
    private readonly IDbContextFactory<AccountingRegistryDbContext> _registry;
    private readonly IYearDatabaseProvider _provider;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, FinancialYear> _currentByTenant =
        new(StringComparer.Ordinal);

    /// <summary>The current year is one per organisation (under multi-organisation a tenant
    /// context is in force; otherwise the key is empty).</summary>
    private static string TenantKey => TenantContext.Current?.Code ?? string.Empty;

    public FinancialYearContext(IDbContextFactory<AccountingRegistryDbContext> registry, IYearDatabaseProvider provider)
    {
        _registry = registry;
        _provider = provider;
    }

    /// <summary>Raised after the cached year has been cleared (<see cref="Invalidate"/>).</summary>
    public event Action? Changed;

    public async Task<FinancialYear?> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        string key = TenantKey;
        // Null is cached as well, so "no current year" is not read again until Invalidate.
        if (_currentByTenant.TryGetValue(key, out var cached))
            return cached;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate so only one caller queries the registry for a tenant.
            if (!_currentByTenant.TryGetValue(key, out var year))
            {
                await using var context = await _registry.CreateDbContextAsync(cancellationToken);
                year = await context.FinancialYears.AsNoTracking().FirstOrDefaultAsync(y => y.IsCurrent, cancellationToken);
                _currentByTenant[key] = year;
            }
            return year;
        }
        finally { _gate.Release(); }
    }

    public async Task<AccountingDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        // With no current year, no context can be made.
        FinancialYear year = await GetCurrentAsync(cancellationToken) ?? throw new NoFinancialYearException();
        return await CreateDbContextForAsync(year, cancellationToken);
    }

    /// <summary>The synchronous factory path - the async one behind a blocking wait.</summary>
    public AccountingDbContext CreateDbContext()
        => CreateDbContextAsync().GetAwaiter().GetResult();

    public async Task<AccountingDbContext> CreateDbContextForAsync(FinancialYear year, CancellationToken cancellationToken = default)
    {
        // The year's database is migrated before each context is handed out.
        await _provider.EnsureMigratedAsync(year.DatabaseName, cancellationToken);
        return new AccountingDbContext(_provider.OptionsFor(year.DatabaseName));
    }

    /// <summary>Clears the cached binding so the next <see cref="GetCurrentAsync"/> re-reads the
    /// registry.</summary>
    public void Invalidate()
    {
        // Clears only the current tenant's entry; other organisations keep their cached year.
        _currentByTenant.TryRemove(TenantKey, out _);
        Changed?.Invoke();
    }
}
