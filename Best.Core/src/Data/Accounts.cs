using Best.Core.Hosting;
using Best.Core.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Core.Data;

/// <summary>
/// Unlocks every account once per install and again for each new version, so an account an
/// earlier build locked is not left locked through an upgrade. The version last released is kept
/// in the data folder (the tenant's, under tenancy).
/// </summary>
public static class LockoutRelease
{
    public static async Task ReleaseOnceForVersionAsync(IServiceProvider services, string dataFolder, string version)
    {
        var marker = AppDataPaths.CombineForTenant(dataFolder, "lockout-release.txt");
        if (File.Exists(marker) && (await File.ReadAllTextAsync(marker)).Trim() == version) return;

        using var scope = services.CreateScope();
        await using var context = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<CoreDbContext>>().CreateDbContextAsync();
        await context.Users.ExecuteUpdateAsync(u => u.SetProperty(x => x.LockoutEnd, (DateTimeOffset?)null).SetProperty(x => x.AccessFailedCount, 0));

        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        await File.WriteAllTextAsync(marker, version);
    }
}

/// <summary>A user setting their own password: signed in, or from a reset link.</summary>
public sealed class UserPasswordResetService(UserManager<ApplicationUser> users)
{
    /// <summary>Checks the current password, sets the new one and clears a must-change mark.</summary>
    public async Task<IdentityResult> ChangeOwnPasswordAsync(string userId, string currentPassword, string newPassword)
    {
        var user = await users.FindByIdAsync(userId);
        if (user is null)
            return IdentityResult.Failed(new IdentityError { Code = "UnknownUser", Description = "The account no longer exists." });
        return await ClearMustChangeAsync(user, await users.ChangePasswordAsync(user, currentPassword, newPassword));
    }

    /// <summary>Sets the new password with a reset link's token (the forgotten-password page) and clears a must-change mark.</summary>
    public async Task<IdentityResult> ResetForgottenPasswordAsync(ApplicationUser user, string token, string newPassword) =>
        await ClearMustChangeAsync(user, await users.ResetPasswordAsync(user, token, newPassword));

    private async Task<IdentityResult> ClearMustChangeAsync(ApplicationUser user, IdentityResult result)
    {
        if (result.Succeeded && user.MustChangePassword)
        {
            user.MustChangePassword = false;
            result = await users.UpdateAsync(user);
        }
        return result;
    }
}
