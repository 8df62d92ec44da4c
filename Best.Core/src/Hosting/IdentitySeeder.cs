using Best.Core.Branding;
using Best.Core.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Best.Core.Hosting;

/// <summary>
/// Writes the roles (SuperAdmin, Admin and the branding's extra roles) and, unless only roles are
/// asked for, the branding's seed accounts with the password the <c>Identity:SeedPassword</c>
/// setting gives. Accounts that exist are left as they are.
/// </summary>
public static class IdentitySeeder
{
    public static async Task SeedAsync(IServiceProvider services, bool rolesOnly)
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var branding = provider.GetRequiredService<AppBranding>();
        var roles = provider.GetRequiredService<RoleManager<IdentityRole>>();
        foreach (var role in new[] { "SuperAdmin", "Admin" }.Concat(branding.ExtraRoles).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!await roles.RoleExistsAsync(role))
                Check(await roles.CreateAsync(new IdentityRole(role)), $"role {role}");

        if (rolesOnly || branding.SeedUsers.Length == 0) return;
        var password = provider.GetRequiredService<IConfiguration>()["Identity:SeedPassword"];
        if (string.IsNullOrEmpty(password))
        {
            provider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(IdentitySeeder))
                .LogWarning("Identity:SeedPassword is not set: the seed accounts are not created.");
            return;
        }
        var users = provider.GetRequiredService<UserManager<ApplicationUser>>();
        foreach (var seed in branding.SeedUsers)
            await EnsureUserAsync(users, seed.Email, password, seed.Role);
    }

    /// <summary>Creates the account in the role, unless an account with the address exists.</summary>
    public static async Task EnsureUserAsync(UserManager<ApplicationUser> users, string email, string password, string role)
    {
        if (await users.FindByEmailAsync(email) is not null) return;
        var user = new ApplicationUser { UserName = email, Email = email, EmailConfirmed = true };
        Check(await users.CreateAsync(user, password), $"account {email}");
        Check(await users.AddToRoleAsync(user, role), $"account {email}");
    }

    private static void Check(IdentityResult result, string what)
    {
        if (!result.Succeeded)
            throw new InvalidOperationException($"Seeding {what} failed: {string.Join(" ", result.Errors.Select(e => e.Description))}");
    }
}
