using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>The daily meal count of a kitchen - per meal, how many students and guests ate.</summary>
public partial class MealCountPage
{
    private List<Kitchen> kitchens = [];
    private int kitchenId;
    private DateTime day;
    private int expected;
    private List<MealCount> rows = [];
    private Dictionary<Meal, string> menu = [];    // the week menu's items on each meal today
    private bool saving;
    private string? message;

    /// <summary>On only with hostels, the mess and the meal count all switched on.</summary>
    protected override Func<EduSettings, bool> SwitchedOnBy
        => s => s.HostelsEnabled && s.MessEnabled && s.MealCountEnabled;

    /// <summary>
    /// Today, and the active kitchens - the common ones first - with the first of them picked.
    /// </summary>
    protected override async Task OnStartAsync(EducationDbContext context)
    {
        day = Today;
        kitchens = await context.Kitchens.AsNoTracking()
            .Where(k => k.IsActive)
            .OrderByDescending(k => k.IsCommon)
            .ThenBy(k => k.Code)
            .ToListAsync();
        // Zero when there are no active kitchens, which keeps Save disabled.
        kitchenId = kitchens.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>The expected body count, and the day's rows - the saved one or a fresh one for each meal.</summary>
    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        message = null;
        // No kitchen picked (id 0) means nothing expected; the query then also finds no saved rows
        // or menus.
        expected = kitchenId > 0 ? await HostelRules.ExpectedAsync(context, kitchenId, day) : 0;
        var saved = await context.MealCounts.AsNoTracking()
            .Where(m => m.KitchenId == kitchenId && m.Date == day.Date)
            .ToListAsync();
        // One row per Meal value, in enum order; a saved row is reused as is, otherwise Served
        // starts at the expected count so only changes need typing.
        rows = (from meal in Enum.GetValues<Meal>()
                select saved.FirstOrDefault(s => s.Meal == meal) ?? new MealCount
                {
                    KitchenId = kitchenId, Date = day.Date, Meal = meal, Expected = expected,
                    Served = expected,
                }).ToList();

        // the week's menu, so the person counting knows what is on the menu of each meal today
        var inWeek = await context.MealMenus.AsNoTracking()
            .Where(m => m.KitchenId == kitchenId && m.Day == day.DayOfWeek)
            .ToListAsync();
        // ToDictionary throws if the kitchen has two menus for the same meal on this weekday.
        menu = inWeek.ToDictionary(m => m.Meal, m => m.Items);
    }

    /// <summary>A different kitchen - its count is loaded.</summary>
    private async Task KitchenChangedAsync(int id)
    {
        kitchenId = id;
        await LoadAsync();
    }

    /// <summary>A different day - its count is loaded.</summary>
    private async Task DayChangedAsync(DateTime value)
    {
        // Time of day is dropped so the query matches the stored Date.
        day = value.Date;
        await LoadAsync();
    }

    /// <summary>Save the day's counts – a fresh one per meal, an existing one updated.</summary>
    private async Task SaveAsync()
    {
        saving = true;
        try
        {
            var user = await SignedInUserAsync();
            await using var context = await DbFactory.CreateDbContextAsync();
            foreach (var count in rows)
            {
                count.Notes = string.IsNullOrWhiteSpace(count.Notes) ? null : count.Notes.Trim();
                count.UpdatedUtc = DateTime.UtcNow;
                count.UpdatedBy = user;
                // Clears the navigation so attaching this row does not also attach or overwrite a
                // Kitchen graph; the row is tied to its kitchen by KitchenId alone.
                count.Kitchen = null!;
                // Id 0 marks a row built fresh in LoadDataAsync rather than read from the
                // database, so it is inserted; any other row is updated in full.
                if (count.Id == 0)
                {
                    // A new row takes the current expected count at saving time; a saved row keeps
                    // the expected count it was stored with.
                    count.Expected = expected;
                    context.MealCounts.Add(count);
                }
                else
                {
                    context.MealCounts.Update(count);
                }
            }
            await context.SaveChangesAsync();
            message = $"The meal count of {day:dd MMM yyyy} is saved.";
        }
        finally
        {
            saving = false;
        }
    }
}
