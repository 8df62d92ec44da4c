/*
 * Implements the tenant company store by passing each load and save straight to CompanySettings,
 * together with the injected context factory.
 */
using Best.Core.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>
/// <see cref="ITenantCompanyStore"/> backed by <see cref="CompanySettings"/>.
/// </summary>
public sealed class TenantCompanyStore : ITenantCompanyStore
{
    /// <summary>
    /// Both methods share this field; it holds a factory rather than a live context, so the store
    /// keeps no context of its own between calls.
    /// </summary>
    private readonly IDbContextFactory<ContractingDbContext> _dbFactory;

    public TenantCompanyStore(IDbContextFactory<ContractingDbContext> dbFactory)
        => _dbFactory = dbFactory;

    public Task<TenantCompanyDetails> LoadAsync(string companyName)
        => CompanySettings.LoadTenantDetailsAsync(_dbFactory);

    public Task SaveAsync(string companyName, TenantCompanyDetails details)
        => CompanySettings.SaveTenantDetailsAsync(_dbFactory, companyName, details);
}
