using Best.Core.Branding;
using Best.Core.Hosting;
using Best.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Core.Tenancy;

/// <summary>The registry's active tenants, read once and kept until <see cref="Invalidate"/>.</summary>
public sealed class TenantDirectory(TenancyOptions options)
{
    private IReadOnlyList<Tenant>? active;

    public void Invalidate() => active = null;

    public async Task<IReadOnlyList<TenantInfo>> ActiveAsync() =>
        (await LoadAsync()).Select(t => new TenantInfo(t.Code, t.Name)).ToList();

    /// <summary>The active tenant at a host name; null when none is.</summary>
    public async Task<TenantInfo?> ForHostAsync(string host) =>
        (await LoadAsync()).Where(t => string.Equals(t.Host, host, StringComparison.OrdinalIgnoreCase))
            .Select(t => new TenantInfo(t.Code, t.Name)).FirstOrDefault();

    private async Task<IReadOnlyList<Tenant>> LoadAsync()
    {
        if (active is { } known) return known;
        await using var registry = new TenancyDbContext(TenancyDbContext.Options(options.Connection));
        return active = await registry.Tenants.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.Code).ToListAsync();
    }
}

/// <summary>Gets a tenant's schemas ready (migrated, roles and seed accounts seeded); the host sets what that takes at start.</summary>
public sealed class TenantSchemaPreparer
{
    public Func<TenantInfo, Task>? Prepare { get; set; }

    public Task PrepareAsync(TenantInfo tenant) =>
        (Prepare ?? throw new InvalidOperationException("Tenant schemas cannot be prepared before the host has started."))(tenant);
}

/// <summary>
/// Sets tenants up. The vendor's own tenant (coded after the build's key ring: the maker's name)
/// is reached at the administration host and administered by the given account.
/// </summary>
public sealed class TenantProvisioningService(TenancyOptions options, TenantDirectory directory, TenantSchemaPreparer preparer,
    IServiceProvider services, AppBranding branding, TimeProvider clock)
{
    public string VendorCode => new string((branding.KeyRingName ?? branding.Name).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    public async Task EnsureVendorTenantAsync(string adminHost, string adminEmail, string? seedPassword)
    {
        if (string.IsNullOrWhiteSpace(adminHost))
            throw new InvalidOperationException("Tenancy is on but Tenancy:AdminHost is not set.");
        bool created;
        TenantInfo vendor;
        await using (var registry = new TenancyDbContext(TenancyDbContext.Options(options.Connection)))
        {
            var row = await registry.Tenants.FirstOrDefaultAsync(t => t.Code == VendorCode);
            created = row is null;
            row ??= registry.Tenants.Add(new Tenant { Code = VendorCode, Name = branding.Name, CreatedUtc = clock.GetUtcNow().UtcDateTime }).Entity;
            row.Host = adminHost.Trim();
            row.IsActive = true;
            await registry.SaveChangesAsync();
            vendor = new TenantInfo(row.Code, row.Name);
        }
        directory.Invalidate();

        using (TenantContext.Use(vendor))
        {
            if (created) await preparer.PrepareAsync(vendor);
            if (string.IsNullOrWhiteSpace(adminEmail) || string.IsNullOrEmpty(seedPassword)) return;
            using var scope = services.CreateScope();
            await IdentitySeeder.EnsureUserAsync(scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>(),
                adminEmail.Trim(), seedPassword, "SuperAdmin");
        }
    }
}

public static class TenantResolution
{
    /// <summary>Serves each request for the tenant at its host name; a host no tenant has answers 404.</summary>
    public static IApplicationBuilder UseTenantResolution(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            var tenant = await context.RequestServices.GetRequiredService<TenantDirectory>().ForHostAsync(context.Request.Host.Host);
            if (tenant is null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                await context.Response.WriteAsync("No company is set up at this address.");
                return;
            }
            using (TenantContext.Use(tenant)) await next(context);
        });
}
