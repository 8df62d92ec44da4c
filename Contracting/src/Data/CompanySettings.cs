/*
 * Reads, caches and seeds the single company profile row held in each tenant's database. Reads
 * take the row with the lowest Id and keep it in a process-wide memory cache for ten minutes,
 * keyed per context-options instance. Write paths open their own context from the factory, change
 * or add that first row, save, and then clear the whole cache so the next read reloads it. A row
 * is treated as the migration seed only when its name, GSTIN and bank account number all equal the
 * Seed constants, and the setup methods overwrite only such a row or a missing one.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Best.Core.Tenancy;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Contracting.Data;

public static class CompanySettings
{
    /// <summary>
    /// Absolute expiry for each cached profile; changes made outside this class stay unseen until
    /// it lapses.
    /// </summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);
    public const string SeedName = "Vee Kay";
    public const string SeedGstin = "33AAAAA0000A1Z0";
    public const string SeedBankAccount = "00000000000";
    /// <summary>
    /// Shared by every tenant and context in the process; entries are told apart only by the key
    /// from CacheKey.
    /// </summary>
    private static readonly MemoryCache cache = new(new MemoryCacheOptions());
    /// <summary>
    /// Gives each distinct IDbContextOptions instance its own random id, so contexts built from the
    /// same options share one cache entry. The weak table does not keep the options alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IDbContextOptions, string> optionIds = new();

    public static async Task<CompanyProfile> GetAsync(ContractingDbContext context)
    {
        string key = CacheKey(context);
        if (cache.TryGetValue(key, out CompanyProfile? cached) && cached != null) return cached;
        // An empty table yields a fresh default profile, and that default is cached too, so a row
        // inserted later is not seen until expiry or Invalidate.
        CompanyProfile profile = await context.CompanyProfiles.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync() ?? new();
        cache.Set(key, profile, CacheFor);
        return profile;
    }

    public static async Task<CompanyProfile> GetAsync(IDbContextFactory<ContractingDbContext> dbFactory)
    {
        // The context lives only for this read; the profile is loaded without tracking, so the
        // result is detached from it.
        await using ContractingDbContext context = await dbFactory.CreateDbContextAsync();
        return await GetAsync(context);
    }

    /// <summary>
    /// Empties the cache for every tenant, not only the one just written.
    /// </summary>
    public static void Invalidate() => cache.Clear();

    // True when the tenant's company profile is already cached.
    public static bool IsCached(ContractingDbContext context)
        => cache.TryGetValue(CacheKey(context), out _);

    private static string CacheKey(ContractingDbContext context)
        => TenantCache.Key(optionIds.GetValue(context.GetService<IDbContextOptions>(), _ => Guid.NewGuid().ToString("N")));

    // Fills the profile from the supplied company details, but only while the database
    // still holds the seed row. Real profile edits are never overwritten.
    public static async Task<bool> ApplyClientDefaultsAsync(
        IDbContextFactory<ContractingDbContext> dbFactory,
        IReadOnlyDictionary<string, string> company)
    {
        // Returns false without touching the database unless at least one of address1, gstin or
        // phone holds a non-blank value.
        if (company.Count == 0 ||
            (!HasValue(company, "address1") && !HasValue(company, "gstin") && !HasValue(company, "phone")))
            return false;

        await using ContractingDbContext context = await dbFactory.CreateDbContextAsync();
        CompanyProfile? existing = await context.CompanyProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync();
        // A row that no longer matches the seed counts as a real edit and is left alone.
        if (existing != null && !IsMigrationSeed(existing)) return false;

        // Missing keys become empty strings, so absent entries blank out the matching seed fields.
        string V(string key) => company.TryGetValue(key, out string? value) ? value : string.Empty;
        CompanyProfile next = new()
        {
            Name = V("name") is { Length: > 0 } name ? name : "Company",
            Tagline = V("tagline"),
            AddressLine1 = V("address1"),
            AddressLine2 = V("address2"),
            City = V("city"),
            Phone = V("phone"),
            Email = V("email"),
            Gstin = V("gstin"),
            IsGstRegistered = V("gstin").Length > 0,
            LegalName = V("legalName"),
            Constitution = V("constitution"),
            StateName = V("stateName"),
            StateCode = V("stateCode"),
            PrincipalPlaceOfBusiness = V("principalPlaceOfBusiness"),
            BankAccountName = V("bankAccountName"),
            BankName = V("bankName"),
            BankBranch = V("bankBranch"),
            BankAccountNumber = V("bankAccountNumber"),
            BankIfsc = V("bankIfsc"),
            UpiId = V("upiId"),
        };

        // A seed row is updated in place through CopyFrom, which keeps its existing Id and row.
        if (existing == null) context.CompanyProfiles.Add(next);
        else existing.CopyFrom(next);

        await context.SaveChangesAsync();
        // Clears the cache only after the save succeeds; a throwing save leaves the cached copy in
        // place.
        Invalidate();
        return true;
    }

    // Persist the first-run company-details form into the tenant's own database.
    // The name is only replaced when it is empty or still the seed value.
    public static async Task SaveTenantDetailsAsync(
        IDbContextFactory<ContractingDbContext> dbFactory,
        string companyName,
        TenantCompanyDetails details)
    {
        await using ContractingDbContext context = await dbFactory.CreateDbContextAsync();
        CompanyProfile? existing = await context.CompanyProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (existing == null)
        {
            existing = new CompanyProfile();
            context.CompanyProfiles.Add(existing);
        }
        else if (IsMigrationSeed(existing))
        {
            // Clear the seed's legal / state / tagline values so they don't stick around
            // next to the tenant's own details.
            existing.Tagline = existing.LegalName = existing.Constitution = existing.StateName =
                existing.StateCode = existing.PrincipalPlaceOfBusiness = string.Empty;
        }

        // This runs before Gstin and BankAccountNumber are overwritten below, so a seed row still
        // matches here and its name is replaced by companyName.
        if (string.IsNullOrWhiteSpace(existing.Name) || IsMigrationSeed(existing))
            existing.Name = companyName;

        existing.AddressLine1 = details.AddressLine1.Trim();
        existing.AddressLine2 = details.AddressLine2.Trim();
        existing.City = details.City.Trim();
        existing.Phone = details.Phone.Trim();
        existing.Email = details.Email.Trim();
        // GSTIN and IFSC are stored upper-cased; for example " ab12 " becomes "AB12".
        existing.Gstin = details.Gstin.Trim().ToUpperInvariant();
        // Registration follows the stored GSTIN: empty after trimming means not registered.
        existing.IsGstRegistered = existing.Gstin.Length > 0;
        existing.BankAccountName = details.BankAccountName.Trim();
        existing.BankName = details.BankName.Trim();
        existing.BankBranch = details.BankBranch.Trim();
        existing.BankAccountNumber = details.BankAccountNumber.Trim();
        existing.BankIfsc = details.BankIfsc.Trim().ToUpperInvariant();
        existing.UpiId = details.UpiId.Trim();

        await context.SaveChangesAsync();
        Invalidate();
    }

    // Returns the tenant's currently saved company details so the first-run
    // company-details window can open pre-filled. Seed values are skipped and
    // yield empty details.
    public static async Task<TenantCompanyDetails> LoadTenantDetailsAsync(
        IDbContextFactory<ContractingDbContext> dbFactory)
    {
        await using ContractingDbContext context = await dbFactory.CreateDbContextAsync();
        CompanyProfile? existing = await context.CompanyProfiles.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync();
        // Both a missing row and an untouched seed row return default details, so the form never
        // shows the seed values.
        return existing == null || IsMigrationSeed(existing)
            ? new()
            : new TenantCompanyDetails
            {
                AddressLine1 = existing.AddressLine1,
                AddressLine2 = existing.AddressLine2,
                City = existing.City,
                Phone = existing.Phone,
                Email = existing.Email,
                Gstin = existing.Gstin,
                BankAccountName = existing.BankAccountName,
                BankName = existing.BankName,
                BankBranch = existing.BankBranch,
                BankAccountNumber = existing.BankAccountNumber,
                BankIfsc = existing.BankIfsc,
                UpiId = existing.UpiId,
            };
    }

    // For tenants other than the seed tenant (and not on the server copy), replace a
    // remaining seed profile with the tenant's name and empty details.
    public static async Task ClearSeedForTenantAsync(
        IDbContextFactory<ContractingDbContext> dbFactory, TenantInfo tenant)
    {
        // Does nothing for the tenant with this code and when ServerCopyGuard reports a server
        // copy.
        if (tenant.Code == "taltanex" || ServerCopyGuard.IsServerCopy) return;
        await using ContractingDbContext context = await dbFactory.CreateDbContextAsync();
        CompanyProfile? existing = await context.CompanyProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync();
        // Only a row that still matches the seed is replaced; a real or missing profile is left as
        // it is.
        if (existing == null || !IsMigrationSeed(existing)) return;
        // Uses a second context inside SaveTenantDetailsAsync. The seed name is replaced by the
        // tenant name, and the other fields take the values of a default-constructed details
        // object.
        await SaveTenantDetailsAsync(dbFactory, tenant.Name, new TenantCompanyDetails());
    }

    /// <summary>
    /// All three fields must match, so editing any one of them stops the row from being treated as
    /// the seed.
    /// </summary>
    private static bool IsMigrationSeed(CompanyProfile row)
        => row.Name == SeedName && row.Gstin == SeedGstin && row.BankAccountNumber == SeedBankAccount;

    /// <summary>
    /// Whitespace-only values count as absent.
    /// </summary>
    internal static bool HasValue(IReadOnlyDictionary<string, string> c, string key)
        => c.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value);
}
