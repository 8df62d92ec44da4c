using System.Globalization;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Data;

/// <summary>
/// The date format and currency symbol chosen in Settings (kept as the settings
/// <see cref="DatePatternKey"/> and <see cref="CurrencySymbolKey"/>), over Indian English.
/// </summary>
public sealed class AppFormatSettingsService(IDbContextFactory<CoreDbContext> factory)
{
    public const string DatePatternKey = "Formats:DatePattern";
    public const string CurrencySymbolKey = "Formats:CurrencySymbol";

    /// <summary>The culture the application formats with; set by <see cref="LoadAndApplyAsync"/>.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>Reads the chosen formats and makes them the culture of every thread.</summary>
    public async Task LoadAndApplyAsync()
    {
        await using var context = await factory.CreateDbContextAsync();
        var settings = await context.Set<AppSetting>().AsNoTracking()
            .Where(s => s.Key == DatePatternKey || s.Key == CurrencySymbolKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value);

        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-IN").Clone();
        if (settings.GetValueOrDefault(DatePatternKey) is { Length: > 0 } pattern) culture.DateTimeFormat.ShortDatePattern = pattern;
        if (settings.GetValueOrDefault(CurrencySymbolKey) is { Length: > 0 } symbol) culture.NumberFormat.CurrencySymbol = symbol;

        Culture = CultureInfo.ReadOnly(culture);
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }
}
