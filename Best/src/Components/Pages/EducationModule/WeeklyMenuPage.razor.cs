/*
 * Lets a user edit a kitchen's weekly menu as a grid of days by meals, where each cell holds free
 * text listing dishes. OnStartAsync loads the active kitchens and selects the first. LoadDataAsync
 * fills the cells dictionary for the selected kitchen, and picking another kitchen reloads it.
 * SaveAsync reconciles the grid against the stored MealMenu rows: blank cells delete a row, new
 * cells insert one and changed cells update it. The page renders only when the inherited Enabled
 * and switch checks pass, and it skips prerendering through its nested attribute.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Enabled, SwitchedOff, Loading, DbFactory, LoadAsync and the OnStartAsync and LoadDataAsync hooks
/// used below are inherited through EduViewPage.
/// </summary>
[Authorize(Policy="PageAccess")]
[Route("/education/weekly-menu")]
[WeeklyMenuPage.NoPrerender]
public class WeeklyMenuPage : EduViewPage
{
    /// <summary>
    /// Feeds the kitchen combo box. When it is empty, an empty-state message shows instead of the
    /// grid.
    /// </summary>
    List<Kitchen> kitchens = [];
    /// <summary>
    /// 0 means no kitchen is selected, which keeps the Save button disabled.
    /// </summary>
    int kitchenId;
    /// <summary>
    /// Keyed by (day, meal). A missing key renders as an empty cell, and each text box writes its
    /// edits straight into this map.
    /// </summary>
    Dictionary<(DayOfWeek Day, Meal Meal), string> cells = [];
    /// <summary>
    /// True while SaveAsync runs, so the Save button cannot start a second save.
    /// </summary>
    bool saving;
    /// <summary>
    /// Success text shown under the grid. Each load clears it.
    /// </summary>
    string? message;
    /// <summary>
    /// Lists Monday first, because the DayOfWeek enum starts at Sunday.
    /// </summary>
    static readonly DayOfWeek[] Days =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
        DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    ];
    /// <summary>
    /// Every Meal value in declaration order, one column each.
    /// </summary>
    static readonly Meal[] Meals = Enum.GetValues<Meal>();

    /// <summary>
    /// The page is switched on only when the hostels, mess and weekly menu settings are all
    /// enabled.
    /// </summary>
    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.HostelsEnabled && s.MessEnabled && s.WeeklyMenuEnabled;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position for Blazor's diffing, so loop bodies
        // reuse the same numbers on every pass.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        if (SwitchedOff)
        {
            builder.OpenComponent<EduSwitchedOff>(1);
            builder.AddComponentParameter(2, "Title", "Weekly Menu");
            builder.AddComponentParameter(3, "What", "The weekly menu");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(4);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, "Weekly Menu")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(7);
        builder.AddComponentParameter(8, "Title", "Weekly Menu");
        builder.CloseComponent();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "p-3");
        builder.AddAttribute(11, "id", "weeklyMenu");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex align-items-end gap-3 flex-wrap mb-3");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "style", "min-width: 280px;");
        builder.AddMarkupContent(16, "<label class=\"form-label mb-1 small\" for=\"weeklyMenuKitchenInput\">Kitchen</label>");
        builder.OpenComponent<DxComboBox<Kitchen, int>>(17);
        builder.AddComponentParameter(18, "Data", kitchens);
        builder.AddComponentParameter(19, "TextFieldName", "Display");
        builder.AddComponentParameter(20, "ValueFieldName", "Id");
        builder.AddComponentParameter(21, "Value", kitchenId);
        // Choosing another kitchen stores its id and reloads that kitchen's cells.
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<int>(this, KitchenChangedAsync));
        builder.AddComponentParameter(23, "InputId", "weeklyMenuKitchenInput");
        builder.AddComponentParameter(24, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(25, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(26, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<DxButton>(27);
        builder.AddComponentParameter(28, "Text", "Save");
        builder.AddComponentParameter(29, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(30, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Saving needs a selected kitchen and no save in progress.
        builder.AddComponentParameter(31, "Enabled", !saving && kitchenId > 0);
        builder.AddComponentParameter(32, "Id", "weeklyMenuSave");
        builder.AddComponentParameter(33, "CssClass", "save-btn ms-auto");
        builder.CloseComponent();
        builder.CloseElement();

        // While loading, a table skeleton replaces the grid.
        if (Loading)
        {
            builder.OpenComponent<Skeleton>(34);
            builder.AddComponentParameter(35, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(36, "Count", 1);
            builder.CloseComponent();
        }
        else if (kitchens.Count == 0)
        {
            builder.OpenComponent<EmptyState>(37);
            builder.AddComponentParameter(38, "Text", "Add a kitchen first under Kitchens & Dining.");
            builder.AddComponentParameter(39, "Id", "weeklyMenuNoKitchen");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "table-responsive");
            builder.OpenElement(42, "table");
            builder.AddAttribute(43, "class", "table table-sm align-middle edu-menu-table");
            builder.AddAttribute(44, "id", "weeklyMenuTable");

            builder.OpenElement(45, "thead");
            builder.OpenElement(46, "tr");
            builder.AddMarkupContent(47, "<th style=\"width: 110px;\">Day</th>");
            // Column headers show the enum names of the meals.
            foreach (var meal in Meals)
            {
                builder.OpenElement(48, "th");
                builder.AddContent(49, meal);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "tbody");
            foreach (var day in Days)
            {
                builder.OpenElement(51, "tr");
                builder.OpenElement(52, "td");
                builder.AddAttribute(53, "class", "fw-semibold");
                builder.AddContent(54, day);
                builder.CloseElement();
                foreach (var meal in Meals)
                {
                    // The key is taken fresh in each pass, so each TextChanged lambda writes to
                    // its own cell.
                    var key = (day, meal);
                    builder.OpenElement(55, "td");
                    builder.OpenComponent<DxTextBox>(56);
                    builder.AddComponentParameter(57, "Text", cells.GetValueOrDefault(key));
                    builder.AddComponentParameter(58, "TextChanged", EventCallback.Factory.Create<string>(this, text => cells[key] = text));
                    builder.AddComponentParameter(59, "ValidationEnabled", (bool?)false);
                    // The input id joins the day and meal names, giving each cell a distinct id.
                    builder.AddComponentParameter(60, "InputId", $"menu{day}{meal}");
                    builder.AddComponentParameter(61, "NullText", "#dishes");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Shown only after a successful save, until the next load clears it.
            if (message != null)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "small text-success");
                builder.AddAttribute(64, "id", "weeklyMenuSaved");
                builder.AddContent(65, message);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnStartAsync(EducationDbContext context)
    {
        // Only active kitchens are listed. Descending order on IsCommon puts common kitchens
        // first, then sorts by Code.
        kitchens = await context.Kitchens.AsNoTracking().Where(k => k.IsActive)
            .OrderByDescending(k => k.IsCommon).ThenBy(k => k.Code).ToListAsync();
        // With no kitchens the id stays 0 and the page shows the empty state.
        kitchenId = kitchens.FirstOrDefault()?.Id ?? 0;
    }

    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        message = null;
        var menus = await context.MealMenus.AsNoTracking().Where(m => m.KitchenId == kitchenId).ToListAsync();
        // ToDictionary throws if a kitchen has two rows for the same day and meal, so at most one
        // row per pair is expected.
        cells = menus.ToDictionary(m => (m.Day, m.Meal), m => m.Items);
    }

    async Task KitchenChangedAsync(int id)
    {
        // Set before LoadAsync because LoadDataAsync filters by this field.
        kitchenId = id;
        await LoadAsync();
    }

    async Task SaveAsync()
    {
        saving = true;
        // Kitchen and cells are copied first, so switching kitchens during an await cannot save
        // one kitchen's grid under another's id.
        var saveKitchenId = kitchenId;
        var saveCells = cells;
        try
        {
            // A fresh context with tracked queries, so changes to Items on loaded rows are written
            // by SaveChangesAsync.
            await using var context = await DbFactory.CreateDbContextAsync();
            var existing = await context.MealMenus.Where(m => m.KitchenId == saveKitchenId).ToListAsync();
            foreach (var day in Days)
                foreach (var meal in Meals)
                {
                    var items = saveCells.GetValueOrDefault((day, meal))?.Trim();
                    // Trimmed text that is blank becomes null and removes the row. Longer text is
                    // cut, so 320 characters are stored as the first 300.
                    items = string.IsNullOrEmpty(items) ? null : items.Length > 300 ? items[..300] : items;
                    var menu = existing.FirstOrDefault(m => m.Day == day && m.Meal == meal);
                    if (items == null)
                    {
                        if (menu != null) context.MealMenus.Remove(menu);
                    }
                    else if (menu == null)
                        context.MealMenus.Add(new MealMenu { KitchenId = saveKitchenId, Day = day, Meal = meal, Items = items });
                    else
                        menu.Items = items;
                }
            // A single SaveChangesAsync writes every insert, update and delete for the whole grid
            // together.
            await context.SaveChangesAsync();
            // The kitchen name comes from the loaded list. If that id is not found, the name part
            // is left blank.
            message = $"The menu of {kitchens.FirstOrDefault(k => k.Id == saveKitchenId)?.Name} is saved.";
        }
        finally
        {
            // Runs even when saving throws, so the button comes back. The exception still
            // propagates, and no success message is set.
            saving = false;
        }
    }

    /// <summary>
    /// Forces interactive rendering without prerendering for this page.
    /// </summary>
    sealed class NoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
