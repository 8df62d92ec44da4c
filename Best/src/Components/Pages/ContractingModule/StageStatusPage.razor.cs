/*
 * Lets the user pick a project, edit its stages' status, percentage, actual dates and remarks, and
 * save the changed ones. OnInitializedAsync loads the projects once and picks a start project.
 * LoadRowsAsync then reads that project's stages, spending and change log into StageRow objects
 * and HistoryLine records. Each edit handler runs Normalise, which passes the row through
 * StageRules.ApplyUpdate on a scratch ProjectStage and copies the result back. A row counts as
 * changed when it differs from its Original snapshot. SaveAsync sends only the changed rows to
 * StageService and reloads, and Undo also reloads; changing project is refused while any row is
 * changed.
 */
using System.Linq.Expressions;
using Best.Controls;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Updating the stages of a project - and watching how the work is going.
/// Each stage of a project carries the funds allocated to it. Here its
/// status, completion percentage, actual start and end dates and remarks
/// are changed.
/// From that comes the picture of the project: how far it is - the stages
/// weighted by their allocated funds - how much has been spent on the
/// stages against what is allocated, which stages are over their
/// allocation, and which one the work is on. Every change of a stage is
/// recorded with who made it and when, shown in a history below.
/// Changes stay on screen until they are saved ( Ctrl+S ) or undone.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/contracting/stage-status")]
[StageStatusPage.PageRenderMode]
public class StageStatusPage : ComponentBase
{
    /// <summary>
    /// A link can open the page with the project already chosen.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? PrefillProjectId { get; set; }

    [Inject] private ILogger<StageStatusPage> Logger { get; set; } = null!;

    /// <summary>
    /// Used only in OnAfterRenderAsync, to set up the keyboard helpers once and to focus the first
    /// field once.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private IToastNotificationService ToastService { get; set; } = null!;

    /// <summary>
    /// Each load and each save opens its own context and disposes it when the call ends, so no
    /// tracked entity outlives a single operation.
    /// </summary>
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// When no authentication state cascades down, SaveAsync passes a null user name to the update.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Stays true until OnInitializedAsync ends, whether loading worked or failed. It holds back
    /// the "no projects" message, the reaction to a changed query value and the first focus.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Lets the first-field focus happen once, on the first render after loading ends, even though
    /// firstRender usually comes earlier, while loading is still running.
    /// </summary>
    private bool focusPending = true;
    /// <summary>
    /// Passed both to the shell as its root id and to the JavaScript keyboard helpers, so the
    /// helpers find the same element the shell renders.
    /// </summary>
    private const string RootId = "stageStatusRoot";
    /// <summary>
    /// Loaded once, when the page opens. Every later lookup of a project by id is made against this
    /// list, not against the database.
    /// </summary>
    private List<Project> projects = new();

    /// <summary>The chosen project's stages as they are being changed.</summary>
    private List<StageRow> rows = new();

    /// <summary>
    /// A row of the stage grid - a stage of the project, with what has been
    /// spent on it and how it is going, as it is being changed.
    /// </summary>
    private sealed class StageRow
    {
        /// <summary>
        /// Used as the render key of the table row and to match the stage with its spending and its
        /// history lines.
        /// </summary>
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public decimal Allocated { get; init; }
        /// <summary>What has been spent on the stage. Read-only here.</summary>
        public decimal Spent { get; init; }
        /// <summary>
        /// Counted from the log as it was last loaded. A save changes it only through the reload
        /// that follows.
        /// </summary>
        public int HistoryCount { get; set; }
        /// <summary>Whether this is the stage the work is on today.</summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// The editable values below are written by the change handlers and then reshaped by
        /// Normalise. Remarks are the exception: they are set straight from the text box.
        /// </summary>
        public StageStatus Status { get; set; }
        public decimal Percent { get; set; }
        public DateTime? ActualStart { get; set; }
        public DateTime? ActualEnd { get; set; }
        public string? Remarks { get; set; }

        /// <summary>Whether more has been spent on the stage than is allocated to it.</summary>
        public bool IsOver => Spent > Allocated;

        /// <summary>
        /// The status as it is in the database - the rows that have changed
        /// are the ones that are saved.
        /// </summary>
        public (StageStatus Status, decimal Percent, DateTime? ActualStart, DateTime? ActualEnd, string? Remarks) Original { get; set; }

        /// <summary>
        /// Remarks are compared after trimming the edited text, and null counts as empty on both
        /// sides. So an original null against an edited "" is not a change, and "note" edited to "
        /// note " is not one either. Percent is a decimal comparison, so 50 and 50.00 are equal.
        /// </summary>
        public bool IsDirty =>
            Status != Original.Status
            || Percent != Original.Percent
            || ActualStart != Original.ActualStart
            || ActualEnd != Original.ActualEnd
            || (Remarks ?? string.Empty).Trim() != (Original.Remarks ?? string.Empty);
    }

    /// <summary>The history of the project's stages, as the grid shows it.</summary>
    private sealed record HistoryLine(int StageId, DateTime When, string Stage, string By, string Change);

    /// <summary>The page is rendered interactively, without prerendering.</summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }

    /// <summary>
    /// Newest first, as LoadRowsAsync orders the log. It covers every stage of the chosen project,
    /// and VisibleHistory filters it.
    /// </summary>
    private List<HistoryLine> history = new();
    /// <summary>
    /// 0 means no project is chosen. It is compared against picks and query values so that choosing
    /// the shown project again does nothing.
    /// </summary>
    private int projectId;
    /// <summary>
    /// The collapsed state of the two panes is kept here and handed back and forth with the shell
    /// through the two Changed callbacks.
    /// </summary>
    private bool formCollapsed;
    private bool gridCollapsed;
    /// <summary>
    /// The query value seen last. OnParametersSetAsync acts only when the query value differs from
    /// it, so the same value is never applied twice.
    /// </summary>
    private int? lastPrefill;

    /// <summary>
    /// Recounted on every read by scanning all rows. It enables Save and Undo, shows the unsaved
    /// count and blocks a change of project.
    /// </summary>
    private int DirtyCount => rows.Count(r => r.IsDirty);

    /// <summary>Whether a save is under way.</summary>
    private bool saving;
    /// <summary>
    /// Null until a project is chosen, or when the chosen id is missing from the list. RenderForm
    /// then stops after the project picker.
    /// </summary>
    private Project? project;

    /// <summary>
    /// Whether the stages together have spent more than is allocated to
    /// them.
    /// </summary>
    private bool Over => rows.Sum(r => r.Spent) > rows.Sum(r => r.Allocated) && rows.Sum(r => r.Allocated) > 0m;

    /// <summary>
    /// How far the whole project has gone - its stages weighted by the funds
    /// allotted to each .
    /// </summary>
    private decimal? Overall => StageRules.WeightedPercent(rows.Select(r => new ProjectStage { AllocatedAmount = r.Allocated, PercentComplete = r.Percent }));

    /// <summary>
    /// A new array is built on every render. Overall shows at most one decimal in the current
    /// culture: 40 gives "40%", 42.27 gives "42.3%", and null gives "-". The spent figure turns red
    /// when Over holds.
    /// </summary>
    private IEnumerable<ReportSummaryItem> SummaryFigures =>
    [
        new("Overall progress", Overall is decimal o ? o.ToString("0.#") + "%" : "-") { CssClass = "stage-overall", ValueId = "stageOverallPercent" },
        new("Allocated", IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Allocated))),
        new("Spent on stages", IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Spent)))
            { ValueCssClass = Over ? "text-danger" : null },
    ];

    /// <summary>
    /// Looked up in the current rows, so it is null both when no stage is chosen and when the
    /// chosen id is not among them. In either case the header says "all stages".
    /// </summary>
    private StageRow? historyStage =>
        historyStageId is int id ? rows.FirstOrDefault(r => r.Id == id) : null;

    /// <summary>Choosing a stage shows its own history - choosing it again, all of them.</summary>
    private int? historyStageId;

    /// <summary>
    /// A new filtered list is made on every read. RenderHistory reads it twice: once for the empty
    /// check and once for the grid items.
    /// </summary>
    private IReadOnlyList<HistoryLine> VisibleHistory =>
        historyStageId is int id ? history.Where(h => h.StageId == id).ToList() : history;

    /// <summary>A bar's width, from 0% to 100%.</summary>
    private static string Width(decimal percent) =>
        Math.Min(100m, Math.Max(0m, percent)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    #region The page ------>

    /// <summary>
    /// Blazor diffs the render tree by sequence number, so each call site keeps a fixed constant
    /// here. The page's own content reaches the shell as three fragments. AddNew is wired to
    /// StartNew, which only undoes changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Stage Status");
        builder.CloseComponent();

        builder.OpenComponent<SerialEntryShell>(2);
        builder.AddComponentParameter(3, "RootId", RootId);
        builder.AddComponentParameter(4, "IsLoading", isLoading);
        builder.AddComponentParameter(5, "EditPaneSize", "62%");
        builder.AddComponentParameter(6, "AddNew", EventCallback.Factory.Create(this, StartNew));
        builder.AddComponentParameter(7, "AddNewTitle", NewEntryTitle);
        builder.AddComponentParameter(8, "EditPaneCollapsed", formCollapsed);
        builder.AddComponentParameter(9, "EditPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => formCollapsed = v));
        builder.AddComponentParameter(10, "GridPaneCollapsed", gridCollapsed);
        builder.AddComponentParameter(11, "GridPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => gridCollapsed = v));
        builder.AddAttribute(12, "FormContent", (RenderFragment)RenderForm);
        builder.AddAttribute(13, "FormActions", (RenderFragment)RenderFormActions);
        builder.AddAttribute(14, "GridContent", (RenderFragment)RenderHistory);
        builder.CloseComponent();
    }

    /// <summary>The project chosen, its figures and the grid of its stages.</summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        // The project picker and status line always render. What follows depends on whether a
        // project is chosen and whether it has stages.
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenComponent<DxFormLayoutItem>(0);
            layout.AddComponentParameter(1, "Caption", "Project");
            layout.AddComponentParameter(2, "ColSpanMd", 8);
            // The fragment's context argument is not used; the combo reads the page's fields
            // directly.
            layout.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<LookupComboBox<Project>>(0);
                item.AddComponentParameter(1, "Data", (IEnumerable<Project>)projects);
                item.AddComponentParameter(2, "Value", projectId);
                // When OnProjectPickedAsync refuses a pick, projectId is left unchanged, and the
                // next render hands the old value back to the combo.
                item.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<int>(this, OnProjectPickedAsync));
                item.AddComponentParameter(4, "InputId", "stageStatusProjectInput");
                item.AddComponentParameter(5, "CssClass", "");
                item.AddComponentParameter(6, "NullText", "#pick the project");
                item.AddComponentParameter(7, "ItemLabel", "project");
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(4);
            layout.AddComponentParameter(5, "Caption", "Project status");
            layout.AddComponentParameter(6, "ColSpanMd", 4);
            layout.AddAttribute(7, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenElement(0, "div");
                item.AddAttribute(1, "class", "form-control-plaintext fw-semibold");
                item.AddAttribute(2, "id", "stageProjectStatus");
                item.AddContent(3, project == null ? "-" : EnumOption<ProjectStatus>.Label(project.Status));
                item.CloseElement();
            }));
            layout.CloseComponent();
        }));
        builder.CloseComponent();

        // With no project there are no figures and no table. The message only appears once loading
        // has finished, so it does not flash up while the list is still coming in.
        if (project == null)
        {
            if (!isLoading)
            {
                builder.OpenComponent<EmptyState>(4);
                builder.AddComponentParameter(5, "Id", "stageNoProject");
                builder.AddComponentParameter(6, "Small", false);
                builder.AddComponentParameter(7, "CssClass", "mt-3");
                builder.AddComponentParameter(8, "Text", "There are no projects yet. Add one on the Projects screen.");
                builder.CloseComponent();
            }
            return;
        }

        // The serial number is escaped, so any characters in it stay inside the open query value.
        var projectLink = "/contracting/projects?open=" + Uri.EscapeDataString(project.SerialNumber);

        builder.OpenElement(9, "div");
        // When Over is false the null adds nothing, and the class string just holds an extra
        // space.
        builder.AddAttribute(10, "class", "stages-allocation " + (Over ? "stages-over" : null) + " mt-2");
        builder.AddAttribute(11, "id", "stageSummary");
        builder.OpenComponent<ReportSummaryStrip>(12);
        builder.AddComponentParameter(13, "CssClass", "d-flex flex-wrap gap-4 align-items-end mb-1");
        builder.AddComponentParameter(14, "Items", SummaryFigures);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(strip =>
        {
            // The badge repeats, as text, the red colouring SummaryFigures gives the spent figure,
            // under the same Over test.
            if (Over)
            {
                strip.OpenComponent<StatusBadge>(0);
                strip.AddComponentParameter(1, "Tone", BadgeTone.Danger);
                strip.AddComponentParameter(2, "CssClass", "mb-1");
                strip.AddComponentParameter(3, "Id", "stageOverBadge");
                strip.AddComponentParameter(4, "Text", "Over budget");
                strip.CloseComponent();
            }

            strip.OpenElement(5, "span");
            strip.AddAttribute(6, "class", "ms-auto small");
            strip.OpenElement(7, "a");
            strip.AddAttribute(8, "href", projectLink);
            strip.AddAttribute(9, "id", "stageOpenProject");
            strip.AddContent(10, "Open project");
            strip.CloseElement();
            strip.CloseElement();
        }));
        builder.CloseComponent();

        // The fill width comes from Width, which clamps to 0–100 and uses the invariant culture so
        // CSS always gets a '.' decimal point. Overall 37.456 gives "37.46", 112 gives "100", and
        // a null Overall is drawn as 0.
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "stages-bar");
        builder.AddAttribute(18, "title", "Overall progress, weighted by each stage's allocated funds");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "stages-bar-fill stage-overall-fill");
        builder.AddAttribute(21, "style", "width: " + Width(Overall ?? 0m) + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The figures and bar above still render for a project with no stages, and then the table
        // is replaced by this message.
        if (rows.Count == 0)
        {
            builder.OpenComponent<EmptyState>(22);
            builder.AddComponentParameter(23, "Id", "stageNone");
            builder.AddComponentParameter(24, "Small", false);
            builder.AddComponentParameter(25, "CssClass", "mt-3");
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(empty =>
            {
                empty.AddContent(0, "This project has no stages yet. Define them in the Stages panel of ");
                empty.OpenElement(1, "a");
                empty.AddAttribute(2, "href", projectLink);
                empty.AddContent(3, "its project form");
                empty.CloseElement();
                empty.AddContent(4, " (there is a one-click standard construction set).");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "stages-table-wrap");
        builder.OpenElement(29, "table");
        builder.AddAttribute(30, "class", "table table-sm align-middle stages-table stage-status-table mt-3 mb-2");
        builder.AddAttribute(31, "id", "stageStatusTable");
        // Nine column widths, one for each header cell below, in the same order.
        builder.AddMarkupContent(32,
            "<colgroup><col style=\"width: 2.2rem\"><col><col style=\"width: 7rem\"><col style=\"width: 9.5rem\">"
            + "<col style=\"width: 6rem\"><col style=\"width: 10.2rem\"><col style=\"width: 10.2rem\"><col>"
            + "<col style=\"width: 6.5rem\"></colgroup>");
        builder.AddMarkupContent(33,
            "<thead><tr><th class=\"stages-no\">#</th>"
            + "<th class=\"stages-name\">Stage</th>"
            + "<th class=\"stages-spent text-end\">Spent</th>"
            + "<th class=\"stages-status-col\">Status</th>"
            + "<th class=\"stages-pctin\">% complete</th>"
            + "<th class=\"stages-date\">Actual start</th>"
            + "<th class=\"stages-date\">Actual end</th>"
            + "<th class=\"stages-remarks\">Remarks</th>"
            + "<th class=\"stages-actions\"></th></tr></thead>");
        builder.OpenElement(34, "tbody");

        for (var i = 0; i < rows.Count; i++)
        {
            // row is declared inside the loop, so each handler lambda below keeps its own row.
            // index is used only while this row renders: for the 1-based number and for the editor
            // ids, such as stagePercent0.
            var index = i;
            var row = rows[i];

            builder.OpenElement(35, "tr");
            // A row can be marked both as changed and as the stage whose history is shown.
            builder.AddAttribute(36, "class", (row.IsDirty ? "stage-row-dirty" : null) + " " + (row.Id == historyStageId ? "stage-row-selected" : null));
            builder.AddAttribute(37, "data-stage", row.Name);
            // Keying by stage id keeps each editor component tied to its stage when the rows list
            // is rebuilt by a reload.
            builder.SetKey(row.Id);

            builder.OpenElement(38, "td");
            builder.AddAttribute(39, "class", "stages-no");
            builder.AddContent(40, index + 1);
            builder.CloseElement();

            builder.OpenElement(41, "td");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "fw-semibold");
            builder.AddContent(44, row.Name);
            builder.CloseElement();
            if (row.IsCurrent)
            {
                builder.OpenComponent<StatusBadge>(45);
                builder.AddComponentParameter(46, "Tone", BadgeTone.Info);
                builder.AddComponentParameter(47, "CssClass", "ms-1");
                builder.AddComponentParameter(48, "Text", "current");
                builder.CloseComponent();
            }
            if (row.IsOver)
            {
                builder.OpenComponent<StatusBadge>(49);
                builder.AddComponentParameter(50, "Tone", BadgeTone.Danger);
                builder.AddComponentParameter(51, "CssClass", "ms-1");
                builder.AddComponentParameter(52, "Text", "over budget");
                builder.CloseComponent();
            }
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "text-muted small");
            builder.AddContent(55, "Allocated ");
            builder.AddContent(56, IndianCurrency.FormatWithSymbol(row.Allocated));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(57, "td");
            builder.AddAttribute(58, "class", "text-end " + (row.IsOver ? "text-danger fw-semibold" : null));
            builder.AddContent(59, IndianCurrency.Format(row.Spent));
            builder.CloseElement();

            builder.OpenElement(60, "td");
            builder.OpenComponent<EnumComboBox<StageStatus>>(61);
            builder.AddComponentParameter(62, "Value", row.Status);
            // The status change can also clear the percentage and dates, and Normalise then brings
            // the whole row into line.
            builder.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<StageStatus>(this, s => OnStatusChanged(row, s)));
            builder.AddComponentParameter(64, "InputId", $"stageStatus{index}");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(65, "td");
            builder.OpenComponent<DxSpinEdit<decimal>>(66);
            builder.AddComponentParameter(67, "InputId", $"stagePercent{index}");
            builder.AddComponentParameter(68, "ShowSpinButtons", false);
            builder.AddComponentParameter(69, "Value", row.Percent);
            // The editor limits input to 0–100, but Normalise may still change the value to fit
            // the status.
            builder.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<decimal>(this, p => OnPercentChanged(row, p)));
            builder.AddComponentParameter(71, "MinValue", 0m);
            builder.AddComponentParameter(72, "MaxValue", 100m);
            builder.AddComponentParameter(73, "DisplayFormat", "0.##");
            builder.AddComponentParameter(74, "CssClass", "amount-field");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(75, "td");
            builder.OpenComponent<AppDateEdit<DateTime?>>(76);
            builder.AddComponentParameter(77, "Date", row.ActualStart);
            // Each date editor passes the other date as it stands, so Normalise always sees both
            // dates together.
            builder.AddComponentParameter(78, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, d => OnDatesChanged(row, d, row.ActualEnd)));
            builder.AddComponentParameter(79, "InputId", $"stageActualStart{index}");
            builder.AddComponentParameter(80, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(81, "td");
            builder.OpenComponent<AppDateEdit<DateTime?>>(82);
            builder.AddComponentParameter(83, "Date", row.ActualEnd);
            builder.AddComponentParameter(84, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, d => OnDatesChanged(row, row.ActualStart, d)));
            builder.AddComponentParameter(85, "InputId", $"stageActualEnd{index}");
            // The end picker only stops a pick before the start. SaveAsync still checks the dates,
            // because a start can be moved past an end that is already set.
            builder.AddComponentParameter(86, "MinDate", row.ActualStart);
            builder.AddComponentParameter(87, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(88, "td");
            builder.OpenComponent<DxTextBox>(89);
            builder.AddComponentParameter(90, "InputId", $"stageRemarks{index}");
            builder.AddComponentParameter(91, "NullText", "#remarks");
            builder.AddComponentParameter(92, "Text", row.Remarks);
            // Remarks skip Normalise, and IsDirty compares them trimmed.
            builder.AddComponentParameter(93, "TextChanged", EventCallback.Factory.Create<string>(this, value => row.Remarks = value));
            builder.AddComponentParameter(94, "TextExpression", (Expression<Func<string>>)(() => row.Remarks!));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(95, "td");
            builder.AddAttribute(96, "class", "stages-actions text-nowrap");
            builder.OpenComponent<DxButton>(97);
            builder.AddComponentParameter(98, "Text", $"History ({row.HistoryCount})");
            builder.AddComponentParameter(99, "CssClass", "stage-history-btn");
            builder.AddComponentParameter(100, "tabindex", "-1");
            // ShowHistory toggles: with stage 5 shown, clicking row 5 goes back to all stages, and
            // clicking row 8 shows stage 8.
            builder.AddComponentParameter(101, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowHistory(row.Id)));
            builder.AddComponentParameter(102, "SizeMode", (SizeMode?)SizeMode.Small);
            builder.AddComponentParameter(103, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(104, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(105, "title", "Show the status history of this stage");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Saving and undoing the changes.</summary>
    private void RenderFormActions(RenderTreeBuilder builder)
    {
        // Save and Undo share the CSS classes that OnAfterRenderAsync passes to formKeyboard.init,
        // so renaming them here affects the keyboard wiring.
        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Text", "Save changes");
        builder.AddComponentParameter(2, "CssClass", "save-btn");
        builder.AddComponentParameter(3, "data-vk-primary", "true");
        builder.AddComponentParameter(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Greyed out while a save is running. SaveAsync still checks both conditions itself,
        // because the keyboard path can also start a save.
        builder.AddComponentParameter(5, "Enabled", DirtyCount > 0 && !saving);
        builder.AddComponentParameter(6, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(7, "title", "Save the changed stages (Ctrl+S)");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(8);
        builder.AddComponentParameter(9, "Text", "Undo");
        builder.AddComponentParameter(10, "CssClass", "reset-btn");
        builder.AddComponentParameter(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, RevertAsync));
        // Unlike Save, Undo does not check saving.
        builder.AddComponentParameter(12, "Enabled", DirtyCount > 0);
        builder.AddComponentParameter(13, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(14, "title", Best.Core.Entry.FormButtons.TipFor(true, DirtyCount > 0, null));
        builder.CloseComponent();

        if (DirtyCount > 0)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "text-muted small align-self-center");
            builder.AddAttribute(17, "id", "stageDirty");
            builder.AddContent(18, DirtyCount);
            builder.AddContent(19, " stage(s) changed - not saved yet.");
            builder.CloseElement();
        }
    }

    /// <summary>The history of the stages - of one, or of all of them.</summary>
    private void RenderHistory(RenderTreeBuilder builder)
    {
        // Lists the status changes of one chosen stage, or of all stages when none is chosen.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stage-history");
        builder.AddAttribute(2, "id", "stageHistory");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-items-center gap-2 mb-2");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "fw-semibold");
        builder.AddContent(7, "Status history - ");
        builder.AddContent(8, historyStage?.Name ?? "all stages");
        builder.CloseElement();
        // Passing null to ShowHistory always clears the choice, because historyStageId is not null
        // here.
        if (historyStageId.HasValue)
        {
            builder.OpenComponent<DxButton>(9);
            builder.AddComponentParameter(10, "Text", "Show all stages");
            builder.AddComponentParameter(11, "CssClass", "stage-history-all-btn");
            builder.AddComponentParameter(12, "SizeMode", (SizeMode?)SizeMode.Small);
            builder.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowHistory(null)));
            builder.AddComponentParameter(14, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(15, "RenderStyleMode", ButtonRenderStyleMode.Text);
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Shown both when the project has no logged changes and when the chosen stage has none.
        if (VisibleHistory.Count == 0)
        {
            builder.OpenComponent<EmptyState>(16);
            builder.AddComponentParameter(17, "Id", "stageHistoryNone");
            builder.AddComponentParameter(18, "Text", "No status changes have been recorded yet.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Best.Core.Components.Entry.StandardGrid<HistoryLine>>(19);
            builder.AddComponentParameter(20, "Items", VisibleHistory);
            builder.AddComponentParameter(21, "CssClass", "stage-history-grid");
            builder.AddComponentParameter(22, "FocusedRowEnabled", false);
            builder.AddAttribute(23, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DxGridDataColumn>(0);
                columns.AddComponentParameter(1, "FieldName", "When");
                columns.AddComponentParameter(2, "Width", "170px");
                // "g" is the general short date and short time format of the current culture.
                columns.AddComponentParameter(3, "DisplayFormat", "g");
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(4);
                columns.AddComponentParameter(5, "FieldName", "Stage");
                columns.AddComponentParameter(6, "MinWidth", 140);
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(7);
                columns.AddComponentParameter(8, "FieldName", "By");
                columns.AddComponentParameter(9, "Caption", "Changed by");
                columns.AddComponentParameter(10, "MinWidth", 150);
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(11);
                columns.AddComponentParameter(12, "FieldName", "Change");
                columns.AddComponentParameter(13, "Caption", "Change");
                columns.AddComponentParameter(14, "MinWidth", 240);
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    #endregion <------

    /// <summary>
    /// Fills the project list, then chooses and loads a project. Any failure is reported as a
    /// toast, and the page still stops loading.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The context is disposed at the end of the try block. SelectProjectAsync, inside the
            // block, opens a separate context for the stages.
            await using var context = await DbFactory.CreateDbContextAsync();

            // Running ones first : the projects being watched are the ones
            // on everybody's mind.
            projects = (await context.Projects.AsNoTracking().Include(p => p.Customer)
                .ToListAsync()).OrderBy(p => p.Status == ProjectStatus.Active ? 0 : 1).ThenByDescending(p => p.Id).ToList();

            // Arriving with a project asked for it is chosen already - else
            // the first one.
            var wanted = PrefillProjectId;
            // With PrefillProjectId 7 and project 7 in the list, 7 is chosen. With 7 missing, or
            // no value given, the first project in order is chosen. With no projects, 0 is used
            // and nothing is loaded.
            var start = wanted is int w && projects.Any(p => p.Id == w) ? w : projects.FirstOrDefault()?.Id ?? 0;
            // The value is recorded even when it was not used, so OnParametersSetAsync does not
            // try it again.
            lastPrefill = PrefillProjectId;
            if (start != 0)
                await SelectProjectAsync(start);
        }
        catch (Exception ex)
        {
            // A failure while reading the chosen project's stages also ends here, under the same
            // message about the projects.
            Logger.LogError(ex, "Opening Stage Status failed");
            ToastService.ShowToast(new ToastOptions
            {
                Text = "The projects could not be loaded: " + ex.GetBaseException().Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true,
            });
        }

        // Outside the try, so a failed load still ends the loading state and lets the empty
        // message show.
        isLoading = false;
    }

    /// <summary>
    /// On the first visit this runs after OnInitializedAsync has finished. At that point
    /// lastPrefill already equals the query value, so nothing happens again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Asked for again while this page is already open ( OnInitializedAsync
        // is not run again on the way in ). Only on a change of the requested
        // value - otherwise the project chosen here would be thrown away on
        // the next state change - and only once the page is set up.
        if (!isLoading && PrefillProjectId != lastPrefill)
        {
            lastPrefill = PrefillProjectId;
            // A request made while changes are unsaved, or for an unknown project, is dropped
            // without a message. lastPrefill already holds the value, so it is not retried.
            if (PrefillProjectId is int id && id != projectId && projects.Any(p => p.Id == id) && DirtyCount == 0)
                await SelectProjectAsync(id);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Passes the selectors of the Save and Undo buttons, which RenderFormActions renders
            // with these classes.
            await JS.InvokeVoidAsync("formKeyboard.init", RootId, ".save-btn", ".reset-btn");
        }

        if (focusPending && !isLoading)
        {
            focusPending = false;

            // Runs once, after the first render that follows loading.
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId, null);
        }
    }

    #region Selecting the project and reading its stages ------> 

    /// <summary>
    /// Another project is chosen - in place of the one being shown. With
    /// changes still to be saved, the choice is refused rather than
    /// throwing them away.
    /// </summary>
    private async Task OnProjectPickedAsync(int id)
    {
        // Choosing the shown project again does nothing, and does not trigger the unsaved-changes
        // warning.
        if (id == projectId)
            return;

        // Nothing is changed on refusal: projectId, rows and edits stay as they were.
        if (DirtyCount > 0)
        {
            ToastService.ShowToast(new ToastOptions
            {
                Text = "Save or reset the changed stages before choosing another project.",
                RenderStyle = ToastRenderStyle.Warning,
                ShowCloseButton = true,
            });
            return;
        }

        await SelectProjectAsync(id);
    }

    /// <summary>Shows a project - its stages as they stand and as they were kept.</summary>
    private async Task SelectProjectAsync(int id)
    {
        // The chosen stage is cleared before the reload, so the history starts on all stages for
        // the new project.
        projectId = id;
        historyStageId = null;
        project = projects.FirstOrDefault(p => p.Id == id);
        await LoadRowsAsync();
    }

    /// <summary>
    /// Reads the project's stages - and the log that says how each of them
    /// got to where it is.
    /// </summary>
    private async Task LoadRowsAsync()
    {
        // Emptied first, so a missing project leaves the table and history empty rather than
        // showing the previous project.
        rows = new();
        history = new();
        if (project == null) return;

        await using var context = await DbFactory.CreateDbContextAsync();

        var stages = await StageService.LoadAsync(context, project.Id);
        var spend = await StageService.SpendAsync(context, project.Id);
        var ids = stages.Select(s => s.Id).ToList();

        // Only log entries for the loaded stages are read, newest first, with Id breaking ties
        // between entries made at the same moment. With no stages the id list is empty and no
        // entries match.
        var log = await context.ProjectStageHistory.AsNoTracking()
            .Where(h => ids.Contains(h.StageId))
            .OrderByDescending(h => h.ChangedUtc).ThenByDescending(h => h.Id)
            .ToListAsync();

        // When no stage is current, every row shows without the "current" badge.
        var current = StageRules.CurrentStage(stages);

        // Each row starts with Original equal to its database values, so every row is clean right
        // after a load. That is how both save and undo clear changes. A stage with no spending
        // entry gets 0 spent.
        rows = stages
            .Select(s => new StageRow
            {
                Id = s.Id,
                Name = s.Name,
                Allocated = s.AllocatedAmount,
                Spent = spend.Stages.FirstOrDefault(x => x.StageId == s.Id)?.Spent ?? 0m,
                HistoryCount = log.Count(h => h.StageId == s.Id),
                IsCurrent = current != null && current.Id == s.Id,
                Status = s.Status,
                Percent = s.PercentComplete,
                ActualStart = s.ActualStart,
                ActualEnd = s.ActualEnd,
                Remarks = s.Remarks,
                Original = (s.Status, s.PercentComplete, s.ActualStart, s.ActualEnd, s.Remarks),
            }).ToList();

        // Maps stage id to name for the history lines, which show ChangedLocal while the log is
        // ordered by ChangedUtc.
        var names = stages.ToDictionary(s => s.Id, s => s.Name);
        history = log
            .Select(h => new HistoryLine(h.StageId, h.ChangedLocal,
                names.GetValueOrDefault(h.StageId, string.Empty), h.ChangedBy, StageRules.Describe(h)))
            .ToList();

    }

    /// <summary>
    /// Brings a row into line with the rules the stages follow.
    /// </summary>
    private static void Normalise(StageRow row)
    {
        // The rules are applied to a blank ProjectStage, with today's date, and only status,
        // percent and dates are copied back. Remarks stay exactly as typed.
        var probe = new ProjectStage();
        StageRules.ApplyUpdate(probe, row.Status, row.Percent,
            row.ActualStart, row.ActualEnd, row.Remarks, DateTime.Today);

        row.Status = probe.Status;
        row.Percent = probe.PercentComplete;
        row.ActualStart = probe.ActualStart;
        row.ActualEnd = probe.ActualEnd;
    }

    #endregion <------

    #region Editing - the status machine is inside the grid ------> 

    /// <summary>
    /// Called with the row captured at render time. It changes the row in place, and the next
    /// render shows the result.
    /// </summary>
    private static void OnStatusChanged(StageRow row, StageStatus status)
    {
        // Back to not started means nothing has been done against the
        // stage: the percentage and the dates fall away with the status.
        if (status == StageStatus.NotStarted && row.Status != StageStatus.NotStarted)
        {
            // Cleared only when a stage moves into NotStarted from another status. Choosing
            // NotStarted again leaves the values to Normalise.
            row.Percent = 0m;
            row.ActualStart = null;
            row.ActualEnd = null;
        }

        row.Status = status;
        Normalise(row);
    }

    /// <summary>
    /// The value, already limited to 0–100 by the editor, goes through Normalise, which may adjust
    /// it or the status.
    /// </summary>
    private static void OnPercentChanged(StageRow row, decimal percent)
    {
        row.Percent = percent;
        Normalise(row);
    }

    /// <summary>
    /// Both dates are set together before Normalise, so the rules never see one new date paired
    /// with a stale other one.
    /// </summary>
    private static void OnDatesChanged(StageRow row, DateTime? start, DateTime? end)
    {
        row.ActualStart = start;
        row.ActualEnd = end;
        Normalise(row);
    }

    #endregion
    
    #region History ------>

    /// <summary>Shows a stage's history - or, with none, all of them.</summary>
    private void ShowHistory(int? stageId) =>
        historyStageId = historyStageId == stageId ? null : stageId;

    #endregion <------
    
    #region The keyboard entry - a change underway is thrown away, or kept ------>

    // "New entry" here only undoes the unsaved changes : the changes of the
    // project in front are all there is to be typed.
    private string NewEntryTitle => "Undo the unsaved changes";

    /// <summary>
    /// Bound to the shell's AddNew and to its keyboard path, so "new entry" here only drops unsaved
    /// changes.
    /// </summary>
    private Task StartNew() => RevertAsync();

    /// <summary>
    /// The reload reads everything again, spending and history included, and leaves the history
    /// selection as it was.
    /// </summary>
    private async Task RevertAsync()
    {
        if (DirtyCount > 0)
            await LoadRowsAsync();
    }

    private async Task SaveAsync()
    {
        // Returns early on a second press while a save is still running, or when nothing has
        // changed.
        if (saving || DirtyCount == 0) return;

        // A date the wrong way round is named once - the whole lot is
        // cancelled, not just the one stage.
        var bad = rows.FirstOrDefault(r => r.IsDirty && r.ActualStart is DateTime s && r.ActualEnd is DateTime e && e.Date < s.Date);
        // Only changed rows are checked, and only by calendar date, so times of day are ignored.
        // An end one day before the start stops the whole save, and the first such stage in grid
        // order is named.
        if (bad != null)
        {
            ToastService.ShowToast(new ToastOptions
            {
                Text = bad.Name + ": the actual end is before the actual start.",
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true,
            });
            return;
        }

        // Set before the first await, so a second Ctrl+S during the save is turned away by the
        // guard above.
        saving = true;
        try
        {
            // Null when no authentication state cascades or the identity has no name. It is passed
            // on as it is.
            var user = AuthenticationStateTask is null ? null : (await AuthenticationStateTask).User.Identity?.Name;

            var updates = rows.Where(r => r.IsDirty)
                .Select(r => new StageUpdate(r.Id, r.Status, r.Percent, r.ActualStart, r.ActualEnd, r.Remarks)).ToList();

            await using var context = await DbFactory.CreateDbContextAsync();
            // Gets the UTC time of the change and the local date for the rules. The count it
            // returns is what the toast reports.
            var updated = await StageService.UpdateStatusesAsync(context, updates, user, DateTime.UtcNow, DateTime.Today);

            ToastService.ShowToast(new ToastOptions
            {
                Text = $"Stage status saved ({updated} stage(s) updated).",
                RenderStyle = ToastRenderStyle.Success,
                ShowCloseButton = true,
            });

            // After a successful save the rows are read again, which resets Original, the history
            // and the history counts.
            await LoadRowsAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Saving the stage status of project {ProjectId} failed", projectId);
            ToastService.ShowToast(new ToastOptions
            {
                Text = "The stage status could not be saved: " + ex.GetBaseException().Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true,
            });
        }
        finally
        {
            // Cleared whether the save worked or failed, so Save is enabled again once there are
            // changes.
            saving = false;
        }
    }

    #endregion <--- 
}
