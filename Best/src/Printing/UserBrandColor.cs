using System.Security.Claims;

using Best.Core.Data;

namespace Best.Printing;

/// <summary>
/// The theme colour a printed document should bear for this user, taken from the
/// user's saved theme preference.
/// </summary>
public static class UserBrandColor
{
    public static async Task<string> GetAsync(UserPreferencesCache preferences, ClaimsPrincipal? user)
    {
        // An anonymous user, or one with no name identifier claim, skips the preference lookup and
        // gets the default theme colour.
        var userId = user?.FindFirstValue(ClaimTypes.NameIdentifier);
        var theme = userId is null ? null : (await preferences.GetAsync(userId)).Theme;
        return ThemeSkins.BrandColor(theme);
    }
}
