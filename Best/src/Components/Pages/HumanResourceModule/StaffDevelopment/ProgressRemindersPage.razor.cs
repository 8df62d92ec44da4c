/*
 * Lists the progress reports due within a chosen number of days for the trainees the current user
 * may see, with the page built by hand in BuildRenderTree. When the HR feature is on, LoadAsync
 * runs at initialisation: it takes the user from the cascading authentication state, asks
 * TraineeScope for the visible trainee ids, opens a short-lived DbContext and fills rows through
 * ProgressReminders.LoadAsync with today's date and the days window. Rendering branches on rows:
 * null shows a skeleton, empty shows an empty state, and otherwise a summary strip and a grid. The
 * Show button and the grid refresh both rerun LoadAsync with the current days value, and clicking
 * a row navigates to that report.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using static HumanResource.Services.Development.ProgressReminders;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>Which trainees' progress reports are due or overdue - the
/// supervisor's chase-up. Opening a row jumps to that
/// report with a return banner, so dismissing a reminder is one path:
/// enter the report, save it.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/progress-reminders")]
[ProgressRemindersPage.NoPrerenderMode]
public class ProgressRemindersPage : ComponentBase
{
    /// <summary>
    /// Resolved from the service provider on each access; LoadAsync creates one context per load
    /// and disposes it when the load ends.
    /// </summary>
    private IDbContextFactory<HumanResourceDbContext> DbFactory => Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;

    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private TraineeScope Scope => Services.GetRequiredService<TraineeScope>();
    /// <summary>
    /// Gates both rendering and the initial load, so with the feature off the page shows not-found
    /// content and never queries.
    /// </summary>
    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    /// <summary>
    /// The window handed to ProgressReminders.LoadAsync, starting at 7 and bounded 0 to 365 by the
    /// spin edit; editing it alone does not reload the list.
    /// </summary>
    private int days = 7;
    /// <summary>
    /// Null until the first load finishes, which is what selects the skeleton; only LoadAsync
    /// assigns it.
    /// </summary>
    private List<Reminder>? rows;

    /// <summary>
    /// Each figure is recounted from rows on every access; with 2 overdue and 3 not overdue rows it
    /// yields "2" and "3". The danger class applies only when at least one row is overdue, and the
    /// received count can overlap both of the other counts.
    /// </summary>
    private IEnumerable<ReportSummaryItem> Summary => rows is null
        ? []
        : [
            new("Overdue", rows.Count(r => r.IsOverdue).ToString()) { Id = "remindersOverdue", ValueCssClass = rows.Any(r => r.IsOverdue) ? "text-danger" : null },
            new("Due soon", rows.Count(r => !r.IsOverdue).ToString()) { Id = "remindersDueSoon" },
            new("Received, to complete", rows.Count(r => r.ReceivedOn is not null).ToString()) { Id = "remindersToComplete" },
        ];

    /// <summary>
    /// Sequence numbers are fixed constants per call site so the diff can match frames between
    /// renders; gaps between them are harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!HrEnabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Progress Reminders")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Progress Reminders");
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "id", "remindersRoot");
        BuildToolbar(builder);

        if (rows is null)
        {
            builder.OpenComponent<Skeleton>(29);
            builder.AddComponentParameter(30, "Count", 5);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<ReportSummaryStrip>(31);
            builder.AddComponentParameter(32, "Id", "remindersSummary");
            builder.AddComponentParameter(33, "Items", Summary);
            builder.CloseComponent();

            if (rows.Count == 0)
            {
                builder.OpenComponent<EmptyState>(34);
                builder.AddComponentParameter(35, "Text", "Nothing due - every progress report is on time.");
                builder.AddComponentParameter(36, "Id", "remindersEmpty");
                builder.CloseComponent();
            }
            else
            {
                BuildGrid(builder, rows);
            }
        }

        // Closes the remindersRoot div, which wraps the toolbar too, so the Show button lies
        // inside the element passed to formKeyboard.init.
        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex flex-wrap align-items-end gap-3 mb-2");

        builder.OpenElement(12, "div");
        // The label's for value matches the InputId given to the spin edit below.
        builder.AddMarkupContent(13, "<label class=\"form-label small mb-1\" for=\"remindersDaysInput\">Due within (days)</label>");
        builder.OpenComponent<DxSpinEdit<int>>(14);
        builder.AddComponentParameter(15, "InputId", "remindersDaysInput");
        builder.AddComponentParameter(16, "MinValue", 0);
        builder.AddComponentParameter(17, "MaxValue", 365);
        builder.AddComponentParameter(18, "Width", "8rem");
        builder.AddComponentParameter(19, "Value", days);
        // Only stores the value; the list changes when Show or the grid refresh calls LoadAsync.
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<int>(this, value => days = value));
        // Together with Value and ValueChanged this forms the same parameter trio that @bind-Value
        // would generate.
        builder.AddComponentParameter(21, "ValueExpression", (Expression<Func<int>>)(() => days));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<DxButton>(23);
        builder.AddComponentParameter(24, "Text", "Show");
        // The mouse arguments are ignored; LoadAsync reads days directly.
        builder.AddComponentParameter(25, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(26, "RenderStyle", ButtonRenderStyle.Primary);
        // save-btn is the selector passed as the second argument to formKeyboard.init.
        builder.AddComponentParameter(27, "CssClass", "save-btn");
        builder.AddComponentParameter(28, "title", "List the reminders (Ctrl+S)");
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildGrid(RenderTreeBuilder builder, List<Reminder> items)
    {
        builder.OpenComponent<StandardGrid<Reminder>>(37);
        // The List is passed as it is, so a reload replaces the grid's items by assigning a new
        // list to rows.
        builder.AddComponentParameter(38, "Items", (IReadOnlyList<Reminder>)items);
        builder.AddComponentParameter(39, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(40, "RowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, OpenAsync));
        builder.AddComponentParameter(41, "FocusedRowEnabled", false);
        builder.AddAttribute(42, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder columns)
    {
        // Each FieldName string must match a Reminder property name, because the grid binds
        // columns by name.
        columns.OpenComponent<DxGridDataColumn>(43);
        columns.AddComponentParameter(44, "VisibleIndex", 0);
        columns.AddComponentParameter(45, "FieldName", "Serial");
        columns.AddComponentParameter(46, "Caption", "Report");
        columns.AddComponentParameter(47, "Width", "100px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(49);
        columns.AddComponentParameter(50, "VisibleIndex", 1);
        columns.AddComponentParameter(51, "FieldName", "Trainee");
        columns.AddComponentParameter(52, "MinWidth", 160);
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(54);
        columns.AddComponentParameter(55, "VisibleIndex", 2);
        columns.AddComponentParameter(56, "FieldName", "Plan");
        columns.AddComponentParameter(57, "Width", "95px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(59);
        columns.AddComponentParameter(60, "VisibleIndex", 3);
        columns.AddComponentParameter(61, "FieldName", "ReportNo");
        columns.AddComponentParameter(62, "Caption", "No");
        columns.AddComponentParameter(63, "Width", "55px");
        columns.CloseComponent();

        columns.OpenComponent<DateColumn>(65);
        columns.AddComponentParameter(66, "VisibleIndex", 4);
        columns.AddComponentParameter(67, "FieldName", "DueDate");
        columns.AddComponentParameter(68, "Caption", "Due");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(70);
        columns.AddComponentParameter(71, "VisibleIndex", 5);
        columns.AddComponentParameter(72, "FieldName", "DaysText");
        columns.AddComponentParameter(73, "Caption", "When");
        columns.AddComponentParameter(74, "Width", "120px");
        // Replaces the plain DaysText cell with a badge: overdue rows get the danger tone and
        // every other row the warning tone, with the same text.
        columns.AddAttribute(75, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            // DataItem is typed as object, and this grid is bound only to Reminder items, so the
            // cast holds for its rows.
            var reminder = (Reminder)context.DataItem;
            cell.OpenComponent<StatusBadge>(76);
            cell.AddComponentParameter(77, "Tone", reminder.IsOverdue ? BadgeTone.Danger : BadgeTone.Warn);
            cell.AddComponentParameter(78, "Text", reminder.DaysText);
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(80);
        columns.AddComponentParameter(81, "VisibleIndex", 6);
        columns.AddComponentParameter(82, "FieldName", "Stage");
        columns.AddComponentParameter(83, "Width", "170px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(85);
        columns.AddComponentParameter(86, "VisibleIndex", 7);
        columns.AddComponentParameter(87, "FieldName", "Supervisor");
        columns.AddComponentParameter(88, "Width", "150px");
        columns.CloseComponent();
    }

    /// <summary>
    /// With the feature off, nothing is loaded and rows stays null, but that branch of rendering
    /// never reads it.
    /// </summary>
    protected override Task OnInitializedAsync() => HrEnabled ? LoadAsync() : Task.CompletedTask;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render, so the keyboard script receives the root id and
        // button selectors after the markup has been rendered.
        if (firstRender)
            // The Reset seam has nothing to wire here - the page is read-only.
            await JS.InvokeVoidAsync("formKeyboard.init", "remindersRoot", ".save-btn", ".reset-btn");
    }

    private async Task LoadAsync()
    {
        // Without a cascading authentication state, an empty principal with no identity is passed
        // on to TraineeScope.
        var user = AuthenticationStateTask is null
            ? new ClaimsPrincipal()
            : (await AuthenticationStateTask).User;
        var visible = await Scope.IdsForAsync(user);
        await using var db = await DbFactory.CreateDbContextAsync();
        // Fully qualified because this class's own LoadAsync would otherwise take the name over
        // the statically imported one; DateTime.Today is the server's local date.
        rows = await HumanResource.Services.Development.ProgressReminders.LoadAsync(db, visible, DateTime.Today, days);
    }

    private void OpenAsync(GridRowClickEventArgs e)
    {
        // Quietly ignores a click whose visible index does not resolve to a Reminder.
        if (e.Grid.GetDataItem(e.VisibleIndex) is not Reminder r)
            return;
        // The return URL and caption are escaped so that each one arrives as a single query value
        // for the progress reports page to use for its return banner.
        Navigation.NavigateTo(
            $"/human-resource/progress-reports?open={r.Serial}" +
            $"&returnUrl={Uri.EscapeDataString("/human-resource/progress-reminders")}" +
            $"&returnCaption={Uri.EscapeDataString("Progress Reminders")}");
    }

    /// <summary>
    /// Supplies the render mode used by the attribute on the page class: interactive, with no
    /// prerender pass.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
