/*
 * Shows, for a chosen committee date, the trainee cases in four collapsible panels: action,
 * information, surveillance and follow-up. If DevelopmentLetterhead reports the feature disabled,
 * only a not-found component is rendered. LoadAsync gets the visible trainee ids from TraineeScope
 * for the current user, opens a short-lived HumanResourceDbContext and stores the Agenda returned
 * by BeCases.LoadAsync. It runs on initialization, from the filter bar's load button and from each
 * grid's refresh. A skeleton is shown while agenda is null; once it is set, the summary strip,
 * panel headers and grids all read its lists.
 */
using System.Linq;
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using HumanResource.Data;
using HumanResource.Services.Development;
using static HumanResource.Services.Development.BeCases;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using Best.Core.Components.Layout;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// The page renders interactively without prerendering through the nested
/// InteractiveNoPrerenderModeAttribute declared at the end of the class.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/be-cases")]
[BeCasesPage.InteractiveNoPrerenderMode]
public class BeCasesPage : ComponentBase
{
    /// <summary>
    /// When no authentication state cascades in, LoadAsync falls back to an empty principal rather
    /// than failing.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// These are resolved from the provider on every access, and GetRequiredService throws if a
    /// service is not registered.
    /// </summary>
    private IDbContextFactory<HumanResourceDbContext> DbFactory => Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
    private TraineeScope Scope => Services.GetRequiredService<TraineeScope>();
    /// <summary>
    /// Checked on every render and before the first load, so the feature switch is read at each
    /// use.
    /// </summary>
    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    /// <summary>
    /// Bound two-way to the filter bar; changing it only updates the field, and the cases are
    /// reloaded only when the load button is pressed.
    /// </summary>
    private DateTime asOn = DateTime.Today;
    /// <summary>
    /// Null until the first load completes; the null state selects the skeleton and disables the
    /// create-meeting button.
    /// </summary>
    private Agenda? agenda;
    /// <summary>
    /// Expansion state lives on the page so panels keep their open or closed state across
    /// re-renders and reloads; follow-up starts collapsed.
    /// </summary>
    private bool actionOpen = true, infoOpen = true, surveilOpen = true, followOpen = false;

    /// <summary>
    /// Empty when nothing is loaded; the element ids give each count a fixed hook in the page
    /// markup.
    /// </summary>
    private IEnumerable<ReportSummaryItem> Summary => agenda is null ? [] :
    [
        new ReportSummaryItem("Action", agenda.Action.Count.ToString()) { Id = "beCountAction" },
        new ReportSummaryItem("Information", agenda.Information.Count.ToString()) { Id = "beCountInformation" },
        new ReportSummaryItem("Surveillance", agenda.Surveillance.Count.ToString()) { Id = "beCountSurveillance" },
        new ReportSummaryItem("Follow-up actions", agenda.FollowUp.Count.ToString()) { Id = "beCountFollowUp" },
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returns before any other output, so a disabled feature renders nothing but the not-found
        // content.
        if (!HrEnabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "BE Cases")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "BE Cases");
        builder.CloseComponent();

        builder.OpenComponent<DevelopmentSteps>(5);
        builder.AddComponentParameter(6, "Current", "BE Cases");
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "id", "beCasesRoot");

        builder.OpenComponent<ReportFilterBar<DateTime>>(9);
        builder.AddComponentParameter(10, "IdPrefix", "beCases");
        builder.AddComponentParameter(11, "AsOnCaption", "Committee date");
        // The load button and both grids' refresh all route through the same LoadAsync.
        builder.AddComponentParameter(12, "OnLoad", EventCallback.Factory.Create(this, new Func<Task>(LoadAsync)));
        builder.AddComponentParameter(13, "LoadText", "Show cases");
        builder.AddComponentParameter(14, "LoadCssClass", "save-btn");
        builder.AddComponentParameter(15, "AsOn", asOn);
        builder.AddComponentParameter(16, "AsOnChanged", EventCallback.Factory.Create<DateTime>(this, value => { asOn = value; }));
        // The expression lets the filter bar identify the bound field, following Blazor's value,
        // changed-callback and expression pattern.
        builder.AddComponentParameter(17, "AsOnExpression", (Expression<Func<DateTime>>)(() => asOn));
        builder.AddComponentParameter(18, "Filters", (RenderFragment)(filters =>
        {
            filters.OpenComponent<DxButton>(0);
            filters.AddComponentParameter(1, "Text", "Create committee meeting");
            // The link carries the current asOn in year-month-day form, which may differ from the
            // date of the loaded cases if the picker changed after loading.
            filters.AddComponentParameter(2, "NavigateUrl", $"/human-resource/committee-meetings?loadCases=1&date={asOn:yyyy-MM-dd}");
            filters.AddComponentParameter(3, "RenderStyle", ButtonRenderStyle.Info);
            // Enabled only after a load, and only when AllCases has at least one entry.
            filters.AddComponentParameter(4, "Enabled", agenda is not null && agenda.AllCases.Any());
            filters.AddComponentParameter(5, "CssClass", "be-create-meeting");
            filters.AddComponentParameter(6, "title", "Start a meeting with these cases on its agenda");
            filters.CloseComponent();
        }));
        builder.CloseComponent();

        if (agenda is null)
        {
            builder.OpenComponent<Skeleton>(19);
            builder.AddComponentParameter(20, "Count", 4);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<ReportSummaryStrip>(21);
            builder.AddComponentParameter(22, "Id", "beCasesSummary");
            builder.AddComponentParameter(23, "Items", Summary);
            builder.CloseComponent();

            // Each panel gets its own region number, so the fixed sequence numbers inside AddPanel
            // do not collide between panels.
            AddPanel(builder, 24, $"Action ({agenda.Action.Count}) - three or more BE reports", "beActionPanel",
                actionOpen, value => { actionOpen = value; }, CaseGrid(agenda.Action));
            AddPanel(builder, 25, $"Information ({agenda.Information.Count}) - a BE report, for the committee's information", "beInformationPanel",
                infoOpen, value => { infoOpen = value; }, CaseGrid(agenda.Information));
            AddPanel(builder, 26, $"Surveillance ({agenda.Surveillance.Count}) - improving since the action, not yet cleared", "beSurveillancePanel",
                surveilOpen, value => { surveilOpen = value; }, CaseGrid(agenda.Surveillance));
            AddPanel(builder, 27, $"Follow-up ({agenda.FollowUp.Count}) - open actions of earlier meetings", "beFollowUpPanel",
                followOpen, value => { followOpen = value; }, FollowUpGrid());
        }

        builder.CloseElement();
    }

    /// <summary>
    /// When the feature is disabled nothing is loaded and agenda stays null.
    /// </summary>
    protected override Task OnInitializedAsync() => HrEnabled ? LoadAsync() : Task.CompletedTask;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render, pointing the keyboard script at the root div and at
        // the buttons marked save-btn, which is the class given to the load button.
        if (firstRender)
            await JS.InvokeVoidAsync("formKeyboard.init", "beCasesRoot", ".save-btn", ".reset-btn");
    }

    private async Task LoadAsync()
    {
        // Awaiting the cascaded task yields the user; the scope then decides which trainee ids
        // this principal may see.
        var state = AuthenticationStateTask is null ? new System.Security.Claims.ClaimsPrincipal()
            : (await AuthenticationStateTask).User;
        var visible = await Scope.IdsForAsync(state);
        // The context is disposed when the method ends, after the agenda has been built from it.
        await using var context = await DbFactory.CreateDbContextAsync();
        agenda = await BeCases.LoadAsync(context, asOn, visible);
    }

    /// <summary>
    /// The region isolates sequence numbers 0 to 5 for each call; setExpanded writes the toggled
    /// value back to the matching page field.
    /// </summary>
    private void AddPanel(RenderTreeBuilder builder, int region, string header, string id,
        bool expanded, Action<bool> setExpanded, RenderFragment content)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<CollapsiblePanel>(0);
        builder.AddComponentParameter(1, "HeaderText", header);
        builder.AddComponentParameter(2, "id", id);
        builder.AddComponentParameter(3, "Expanded", expanded);
        builder.AddComponentParameter(4, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, setExpanded));
        builder.AddComponentParameter(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Caption, width and minimum width are added only when given, so omitted ones keep the
    /// column's own default; the region lets callers reuse sequence numbers.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder builder, int region, int visibleIndex, string fieldName,
        string? caption = null, string? width = null, int? minWidth = null)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        if (caption is not null)
            builder.AddComponentParameter(3, "Caption", caption);
        if (width is not null)
            builder.AddComponentParameter(4, "Width", width);
        if (minWidth is not null)
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Date fields use the DateColumn component instead of a plain data column, with a required
    /// caption.
    /// </summary>
    private static void AddDateColumn(RenderTreeBuilder builder, int region, int visibleIndex, string fieldName, string caption)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<DateColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        builder.AddComponentParameter(3, "Caption", caption);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The fragment runs only in the branch where agenda is not null, which the null-forgiving
    /// operator relies on.
    /// </summary>
    private RenderFragment FollowUpGrid() => builder =>
    {
        // With no follow-up rows, a small empty-state message replaces the grid.
        if (agenda!.FollowUp.Count == 0)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Text", "No actions are being followed up.");
            builder.AddComponentParameter(2, "Small", true);
            builder.CloseComponent();
            return;
        }

        // Sequence numbers continue from 3 because this branch follows the empty-state branch in
        // the same fragment.
        builder.OpenComponent<StandardGrid<FollowUpRow>>(3);
        builder.AddComponentParameter(4, "Items", (IReadOnlyList<FollowUpRow>)agenda.FollowUp);
        builder.AddComponentParameter(5, "OnRefresh", EventCallback.Factory.Create(this, new Func<Task>(LoadAsync)));
        builder.AddComponentParameter(6, "Columns", (RenderFragment)(columns =>
        {
            AddColumn(columns, 0, 0, "Action", width: "100px");
            AddColumn(columns, 1, 1, "Meeting", width: "100px");
            AddColumn(columns, 2, 2, "Trainee", minWidth: 150);
            AddColumn(columns, 3, 3, "Description", minWidth: 220);
            AddColumn(columns, 4, 4, "AssignedTo", caption: "Assigned to", width: "150px");
            AddDateColumn(columns, 5, 5, "DueDate", "Due");
            AddColumn(columns, 6, 6, "Status", width: "120px");
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The choice between the empty-state and the grid fragment is made when CaseGrid is called
    /// during rendering, using the row count at that moment.
    /// </summary>
    private RenderFragment CaseGrid(List<CaseRow> rows) => rows.Count == 0
        ? builder =>
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Text", "No cases.");
            builder.AddComponentParameter(2, "Small", true);
            builder.CloseComponent();
        }
        : builder =>
        {
            builder.OpenComponent<StandardGrid<CaseRow>>(0);
            builder.AddComponentParameter(1, "Items", (IReadOnlyList<CaseRow>)rows);
            builder.AddComponentParameter(2, "OnRefresh", EventCallback.Factory.Create(this, new Func<Task>(LoadAsync)));
            builder.AddComponentParameter(3, "Columns", (RenderFragment)(columns =>
            {
                // Visible indexes fix the column order: trainee, last report, plan, received,
                // rating, BE reports, good since, last meeting, supervisor.
                AddColumn(columns, 0, 0, "Trainee", minWidth: 160);

                columns.OpenRegion(1);
                columns.OpenComponent<DxGridDataColumn>(0);
                columns.AddComponentParameter(1, "VisibleIndex", 1);
                columns.AddComponentParameter(2, "FieldName", "Report");
                columns.AddComponentParameter(3, "Caption", "Last report");
                columns.AddComponentParameter(4, "Width", "105px");
                // A custom cell template turns the report value into a link that opens that report
                // on the progress-reports page.
                columns.AddComponentParameter(5, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                {
                    // The grid supplies each data item as an object, so it is cast back to CaseRow
                    // to read its Report.
                    var row = (CaseRow)context.DataItem;
                    cell.OpenElement(0, "a");
                    cell.AddAttribute(1, "href", "/human-resource/progress-reports?open=" + row.Report);
                    cell.AddContent(2, row.Report);
                    cell.CloseElement();
                }));
                columns.CloseComponent();
                columns.CloseRegion();

                AddColumn(columns, 2, 2, "Plan", width: "95px");
                AddDateColumn(columns, 3, 3, "ReceivedOn", "Received");
                AddColumn(columns, 4, 4, "Rating", width: "70px");
                AddColumn(columns, 5, 5, "BeCount", caption: "BE reports", width: "95px");
                AddColumn(columns, 6, 6, "SurveillanceCount", caption: "Good since", width: "95px");
                AddColumn(columns, 7, 7, "LastMeeting", caption: "Last meeting", width: "110px");
                AddColumn(columns, 8, 8, "Supervisor", width: "150px");
            }));
            builder.CloseComponent();
        };

    /// <summary>
    /// Supplies the InteractiveNoPrerender render mode to the attribute placed on the page class.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
