/*
 * Shows a dashboard card that lists the progress reports due among the trainees the signed-in user
 * may see, with the render tree built by hand instead of in markup. OnInitializedAsync loads the
 * data once, and only when an authentication state is cascaded and the HR feature is enabled.
 * LoadAsync gets the visible trainee ids from TraineeScope, queries ProgressReminders, and fills
 * rows and overdue. BuildRenderTree reads only those two fields and emits nothing until rows holds
 * at least one entry. The grid's refresh callback runs LoadAsync again, and because the callback
 * targets this component, it is re-rendered afterwards.
 */
using Best.Core.Components.Entry;
using DevExpress.Blazor;
using Best.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using HumanResource.Data;
using HumanResource.Services.Development;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// §3.10 — progress reports that are due (or overdue) among the current
/// user's trainees, as a collapsible card on the dashboard. Shown only to
/// users that have such trainees; hidden when there are none, so it never
/// clutters an ordinary home page.
/// </summary>
public class ProgressDueSection : ComponentBase
{
    /// <summary>
    /// Starts true so the card first appears open, and ExpandedChanged writes back to it so later
    /// re-renders keep the user's collapse choice.
    /// </summary>
    private bool expanded = true;
    /// <summary>
    /// Stays null until a load completes; null and empty both make the component render nothing.
    /// </summary>
    private List<Row>? rows;
    /// <summary>
    /// Derived from rows in LoadAsync; it drives the red header badge.
    /// </summary>
    private int overdue;

    /// <summary>
    /// Resolved from the provider on each access; every LoadAsync opens and disposes its own
    /// short-lived context from it.
    /// </summary>
    private IDbContextFactory<HumanResourceDbContext> DbFactory =>
        Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
    private TraineeScope Scope => Services.GetRequiredService<TraineeScope>();
    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Inject] private IServiceProvider Services { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // One local feeds both the header count and the grid's Items, so both describe the same
        // list.
        var current = rows;
        if (current is null || current.Count == 0) return;

        builder.OpenComponent<CollapsiblePanel>(0);
        // For example, three rows give the header "Progress reports due (3)".
        builder.AddComponentParameter(1, "HeaderText", $"Progress reports due ({current.Count})");
        builder.AddComponentParameter(2, "CssClass", "dev-due-panel");
        builder.AddComponentParameter(3, "id", "progressDuePanel");
        builder.AddComponentParameter(4, "Expanded", expanded);
        builder.AddComponentParameter(5, "ExpandedChanged",
            EventCallback.Factory.Create<bool>(this, (Action<bool>)(value => expanded = value)));
        // The fragment is always passed, but it emits a badge only when at least one row is
        // overdue.
        builder.AddAttribute(6, "HeaderBadges", (RenderFragment)(badges =>
        {
            if (overdue > 0)
            {
                badges.OpenComponent<StatusBadge>(7);
                badges.AddComponentParameter(8, "Tone", BadgeTone.Danger);
                badges.AddComponentParameter(9, "Text", $"{overdue} overdue");
                badges.AddComponentParameter(10, "CssClass", "ms-2");
                badges.CloseComponent();
            }
        }));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<StandardGrid<Row>>(12);
            // The cast matches the grid's parameter type, which List implements.
            content.AddComponentParameter(13, "Items", (IReadOnlyList<Row>)current);
            content.AddComponentParameter(14, "OnRefresh",
                EventCallback.Factory.Create(this, new Func<Task>(LoadAsync)));
            content.AddAttribute(15, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DxGridDataColumn>(16);
                columns.AddComponentParameter(17, "VisibleIndex", 0);
                columns.AddComponentParameter(18, "FieldName", "Serial");
                columns.AddComponentParameter(19, "Caption", "Report");
                columns.AddComponentParameter(20, "Width", "100px");
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(22);
                columns.AddComponentParameter(23, "VisibleIndex", 1);
                columns.AddComponentParameter(24, "FieldName", "Trainee");
                columns.AddComponentParameter(25, "MinWidth", 160);
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(27);
                columns.AddComponentParameter(28, "VisibleIndex", 2);
                columns.AddComponentParameter(29, "FieldName", "ReportNo");
                columns.AddComponentParameter(30, "Caption", "No");
                columns.AddComponentParameter(31, "Width", "60px");
                columns.CloseComponent();

                columns.OpenComponent<DateColumn>(33);
                columns.AddComponentParameter(34, "VisibleIndex", 3);
                columns.AddComponentParameter(35, "FieldName", "DueDate");
                columns.AddComponentParameter(36, "Caption", "Due");
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(38);
                columns.AddComponentParameter(39, "VisibleIndex", 4);
                columns.AddComponentParameter(40, "FieldName", "Days");
                columns.AddComponentParameter(41, "Caption", "Days");
                columns.AddComponentParameter(42, "Width", "110px");
                columns.AddAttribute(43, "CellDisplayTemplate",
                    (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                    {
                        // The cast holds because every item handed to the grid is a Row.
                        var row = (Row)context.DataItem;
                        cell.OpenComponent<StatusBadge>(44);
                        // Overdue rows get the danger tone and other due rows the warning tone,
                        // and the cell shows the preformatted Days text rather than a number.
                        cell.AddComponentParameter(45, "Tone", row.Overdue ? BadgeTone.Danger : BadgeTone.Warn);
                        cell.AddComponentParameter(46, "Text", row.Days);
                        cell.CloseComponent();
                    }));
                columns.CloseComponent();
            }));
            content.CloseComponent();
            // Sits below the grid and links to the full reminders page.
            content.AddMarkupContent(48,
                "<div class=\"mt-2\"><a href=\"/human-resource/progress-reminders\" id=\"progressDueAll\">All reminders</a></div>");
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // When the user has no cascaded auth state or HR is disabled, rows stays null and the card
        // never appears.
        if (AuthenticationStateTask is null || !HrEnabled) return;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The guard is repeated here because the grid's refresh can call this method directly,
        // outside OnInitializedAsync.
        if (AuthenticationStateTask is null) return;

        var scope = Scope;
        var auth = await AuthenticationStateTask;
        // These ids limit the query to trainees the current user is allowed to see.
        var visible = await scope.IdsForAsync(auth.User);
        await using var context = await DbFactory.CreateDbContextAsync();
        // Reports are taken relative to the server's local date, looking ahead by the default
        // number of days.
        var all = await ProgressReminders.LoadAsync(context, visible, DateTime.Today, ProgressReminders.DefaultDaysAhead);
        rows = all
            .Select(r => new Row(r.Serial, r.Trainee, r.ReportNo, r.DueDate, r.DaysText, r.IsOverdue))
            .ToList();
        // Counted after the projection, so the badge and the per-row tones use the same Overdue
        // flag.
        overdue = rows.Count(r => r.Overdue);
    }

    /// <summary>
    /// The property names must match the FieldName strings of the grid columns, or those columns
    /// stay blank.
    /// </summary>
    private sealed record Row(
        string Serial, string Trainee, int ReportNo, DateTime? DueDate, string Days, bool Overdue);
}
