/*
 * A Blazor component that builds its render tree by hand to edit one project's stages as draft
 * rows held in memory, show how the project's funds are split among them, and save or discard that
 * draft. OnParametersSetAsync calls ReloadAsync when ProjectId changes, and ReloadAsync fills
 * rows, budget, spend, progress and templates through a new DbContext. Row editors, Add stage, Add
 * from template, Move and Remove change only the rows list and set dirty. SaveAsync sends the rows
 * to StageService.SaveAsync, reports the outcome in toasts, then reloads and raises OnChanged. The
 * header, badges, figures and bar are rebuilt from budget and rows through
 * StageRules.CheckAllocation on every render.
 */
using System.Linq.Expressions;
using Best.Controls;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule
{
    /// <summary>
    /// The collapsible Stages panel of the project edit form.
    /// Saving works on the draft rows: stages the user dropped are removed; expenses and
    /// purchase bills that were tagged to them are untagged by the service.
    /// </summary>
    public class ProjectStagesPanel : ComponentBase
    {
        /// <summary>
        /// Templates offered in the combo box, narrowed by ReloadAsync to those
        /// StageTemplateService.For returns for the project's category.
        /// </summary>
        private List<StageTemplate> templates = new();
        /// <summary>
        /// The draft being edited; the editors write straight into these objects, and a reload
        /// replaces the whole list with what the database holds.
        /// </summary>
        private List<ProjectStage> rows = new();
        /// <summary>
        /// Placeholder until the first load: a value of 0 makes every percentage show "-" and the
        /// bar width "0", and its basis text appears as the note under Project funds.
        /// </summary>
        private ProjectBudget budget = new(0m, "none yet");
        /// <summary>
        /// Tracks whether the panel is open; it starts from InitiallyExpanded and then follows the
        /// panel's ExpandedChanged callback.
        /// </summary>
        private bool expanded;
        /// <summary>
        /// Set by ReloadAsync even when loading fails, so the body renders (with the error) instead
        /// of staying empty.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// True once the draft differs from the last load; it enables Save and Revert and shows the
        /// unsaved-changes note.
        /// </summary>
        private bool dirty;
        private StageTemplate? chosenTemplate;
        /// <summary>
        /// Set for the whole of SaveAsync so a second click cannot start a second save.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Starts at 0, so OnParametersSetAsync loads only when ProjectId differs from it; a
        /// ProjectId of 0 never triggers a load.
        /// </summary>
        private int loadedProjectId;
        private string? error;
        /// <summary>
        /// Spending per stage and in total; null until a load has reached it, in which case the
        /// Spent cells show "-" or 0.
        /// </summary>
        private ProjectSpend? spend;
        /// <summary>
        /// Weighted progress of the loaded stages; when null the Overall progress figure is left
        /// out.
        /// </summary>
        private decimal? progress;

        /// <summary>
        /// When no authentication state cascades down, SaveAsync passes a null user name.
        /// </summary>
        [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ILogger<ProjectStagesPanel> Logger { get; set; } = default!;
        [Inject] private IToastNotificationService ToastService { get; set; } = default!;
        [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

        /// <summary>The project being edited.</summary>
        [Parameter, EditorRequired] public int ProjectId { get; set; }

        /// <summary>Whether the panel is open when the form first renders.</summary>
        [Parameter] public bool InitiallyExpanded { get; set; }

        /// <summary>Raised after the stages are saved, so the form can refresh its other panels.</summary>
        [Parameter] public EventCallback OnChanged { get; set; }

        /// <summary>
        /// Recomputed on every access from the current draft, so unsaved amounts show at once; one
        /// render calls CheckAllocation several times.
        /// </summary>
        private AllocationCheck Allocation => StageRules.CheckAllocation(budget.Value, rows);

        /// <summary>
        /// With three rows allocating 600,000 of a 1,000,000 budget, this reads "Stages (3) -
        /// allocated" plus the formatted 600,000, then "of" and the formatted 1,000,000; the "of"
        /// part is dropped when the budget is 0 or less.
        /// </summary>
        private string HeaderText => rows.Count == 0
            ? "Stages (0)"
            : $"Stages ({rows.Count}) - allocated {IndianCurrency.FormatWithSymbol(Allocation.Allocated)}"
                + (budget.Value > 0 ? " of " + IndianCurrency.FormatWithSymbol(budget.Value) : string.Empty);

        private string AllocationText => Allocation.Message;

        /// <summary>The allocation summary as report panels.</summary>
        private IEnumerable<ReportSummaryItem> AllocationFigures
        {
            // An iterator, so the figures are produced afresh each time the summary strip
            // enumerates them.
            get
            {
                yield return new ReportSummaryItem("Project funds", IndianCurrency.FormatWithSymbol(budget.Value))
                {
                    Note = budget.Basis,
                };
                yield return new ReportSummaryItem("Allocated to stages", IndianCurrency.FormatWithSymbol(Allocation.Allocated));
                // The label says "Over by" only in the Over state; Exact, Under and NoBudget all
                // read "Still to allocate". The value is shown without sign, so over-allocating a
                // 100,000 budget by 20,000 shows 20,000; NoBudget shows "-".
                yield return new ReportSummaryItem(
                    Allocation.State == AllocationState.Over ? "Over by" : "Still to allocate",
                    Allocation.State == AllocationState.NoBudget ? "-" : IndianCurrency.FormatWithSymbol(Math.Abs(Allocation.Difference)))
                {
                    ValueCssClass = "stages-difference",
                };
                // Formatted with the current culture and one optional decimal, so 66.67 shows as
                // "66.7%".
                if (progress is decimal percent)
                {
                    yield return new ReportSummaryItem("Overall progress", percent.ToString("0.#") + "%")
                    {
                        Note = "weighted by allocated funds",
                    };
                }
            }
        }

        /// <summary>
        /// Picks the colour class for the allocation block; NoBudget and any other state add no
        /// class.
        /// </summary>
        private string AllocationClass => Allocation.State switch
        {
            AllocationState.Over => "stages-over",
            AllocationState.Exact => "stages-exact",
            AllocationState.Under => "stages-under",
            _ => string.Empty,
        };

        /// <summary>The allocation bar's width (0-100).</summary>
        private string BarWidth => budget.Value <= 0 ? "0" : Math.Min(100m, Allocation.Allocated / budget.Value * 100m)
            .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Sequence numbers are fixed constants per source position so Blazor's diff can match
        /// frames between renders; the body and badges are passed as RenderFragment delegates that
        /// CollapsiblePanel calls when it renders them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CollapsiblePanel>(0);
            builder.AddComponentParameter(1, "CssClass", "stages-panel");
            builder.AddComponentParameter(2, "HeaderText", HeaderText);
            builder.AddComponentParameter(3, "data-vk-skip-autofocus", "true");
            builder.AddComponentParameter(4, "Expanded", expanded);
            // Keeping the panel's open state here lets OnAfterRenderAsync run the line script only
            // while the body is visible.
            builder.AddComponentParameter(5, "ExpandedChanged",
                EventCallback.Factory.Create<bool>(this, value => expanded = value));
            builder.AddComponentParameter(6, "HeaderBadges", (RenderFragment)RenderHeaderBadges);
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)RenderBody);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders nothing without rows; the NoBudget state matches no case, so no badge is shown
        /// then either.
        /// </summary>
        private void RenderHeaderBadges(RenderTreeBuilder builder)
        {
            if (rows.Count == 0)
            {
                return;
            }
            switch (Allocation.State)
            {
                case AllocationState.Over:
                    RenderAllocationBadge(builder, BadgeTone.Danger, "Over-allocated");
                    break;
                case AllocationState.Under:
                    RenderAllocationBadge(builder, BadgeTone.Warn, "Not fully allocated");
                    break;
                case AllocationState.Exact:
                    RenderAllocationBadge(builder, BadgeTone.Ok, "Fully allocated");
                    break;
            }
        }

        /// <summary>
        /// Static and called at most once per render, so the fixed sequence numbers and the fixed
        /// element id cannot clash.
        /// </summary>
        private static void RenderAllocationBadge(RenderTreeBuilder builder, BadgeTone tone, string text)
        {
            builder.OpenComponent<StatusBadge>(7);
            builder.AddComponentParameter(8, "Tone", tone);
            builder.AddComponentParameter(9, "CssClass", "ms-2");
            builder.AddComponentParameter(10, "Id", "stagesAllocationBadge");
            builder.AddComponentParameter(11, "Text", text);
            builder.CloseComponent();
        }

        /// <summary>
        /// Until the first load finishes only the empty wrapper div is rendered; after that the
        /// order is allocation block, error, empty state or table, then the action bar.
        /// </summary>
        private void RenderBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "stages-body");
            builder.AddAttribute(25, "id", "stagesBody");
            // Because loaded is also set when loading fails, the error appears above whatever rows
            // were already present, which is an empty list on the first load.
            if (loaded)
            {
                RenderAllocation(builder);

                if (!string.IsNullOrEmpty(error))
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "alert alert-danger py-2 mt-2 mb-2");
                    builder.AddAttribute(46, "id", "stagesError");
                    builder.AddAttribute(47, "role", "alert");
                    builder.AddContent(48, error);
                    builder.CloseElement();
                }

                if (rows.Count == 0)
                {
                    builder.OpenComponent<EmptyState>(49);
                    builder.AddComponentParameter(50, "CssClass", "related-records-empty");
                    builder.AddComponentParameter(51, "Text",
                        "No stages yet. Add the stages by hand, or pick a stage template and press Add from template.");
                    builder.CloseComponent();
                }
                else
                {
                    RenderTable(builder);
                    RenderUnassigned(builder);
                }

                RenderActions(builder);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the summary figures, a bar whose tooltip repeats the allocation message, and the
        /// message itself, inside a div carrying the state's colour class.
        /// </summary>
        private void RenderAllocation(RenderTreeBuilder builder)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "stages-allocation " + AllocationClass);
            builder.AddAttribute(28, "id", "stagesAllocation");

            builder.OpenComponent<ReportSummaryStrip>(29);
            builder.AddComponentParameter(30, "CssClass", "d-flex flex-wrap gap-4 mb-1");
            builder.AddComponentParameter(31, "Items", AllocationFigures);
            builder.CloseComponent();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "stages-bar");
            builder.AddAttribute(35, "title", AllocationText);
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "stages-bar-fill");
            // BarWidth caps the fill at 100 and uses the invariant culture so the CSS value keeps
            // a dot as decimal separator; 150,000 of 200,000 gives "75", and 250,000 gives "100".
            builder.AddAttribute(38, "style", "width: " + BarWidth + "%");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "small stages-message");
            builder.AddAttribute(42, "id", "stagesMessage");
            builder.AddContent(43, AllocationText);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The column group, header and footer each account for nine columns, so adding a column
        /// means changing all three together.
        /// </summary>
        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "stages-table-wrap");
            builder.OpenElement(54, "table");
            builder.AddAttribute(55, "class", "table table-sm align-middle stages-table mb-2");
            builder.AddMarkupContent(56,
                "<colgroup><col style=\"width: 2rem\"><col><col style=\"width: 8rem\"><col style=\"width: 4.4rem\">"
                + "<col style=\"width: 10.2rem\"><col style=\"width: 10.2rem\"><col style=\"width: 7.2rem\">"
                + "<col style=\"width: 8.4rem\"><col style=\"width: 6.6rem\"></colgroup>");
            builder.AddMarkupContent(57,
                "<thead><tr><th class=\"stages-no\">#</th>"
                + "<th class=\"stages-name\">Stage</th>"
                + "<th class=\"stages-money\">Allocated</th>"
                + "<th class=\"stages-pct\">% of funds</th>"
                + "<th class=\"stages-date\">Planned start</th>"
                + "<th class=\"stages-date\">Planned end</th>"
                + "<th class=\"stages-spent text-end\">Spent</th>"
                + "<th class=\"stages-status\">Status</th>"
                + "<th class=\"stages-actions\"></th></tr></thead>");

            builder.OpenElement(58, "tbody");
            for (var index = 0; index < rows.Count; index++)
            {
                RenderRow(builder, index);
            }
            builder.CloseElement();

            builder.OpenElement(143, "tfoot");
            builder.OpenElement(144, "tr");
            builder.AddMarkupContent(145, "<td></td>");
            builder.AddMarkupContent(146, "<td class=\"fw-semibold\">Total</td>");
            builder.OpenElement(147, "td");
            builder.AddAttribute(148, "class", "fw-semibold text-end");
            builder.AddContent(149, IndianCurrency.Format(Allocation.Allocated));
            builder.CloseElement();
            builder.OpenElement(151, "td");
            builder.AddAttribute(152, "class", "stages-pct fw-semibold text-muted");
            // Unlike the bar, this percentage is not capped: 250,000 of 200,000 shows "125%".
            builder.AddContent(153, budget.Value > 0 ? $"{Allocation.Allocated / budget.Value * 100m:0.#}%" : "-");
            builder.CloseElement();
            builder.AddMarkupContent(154, "<td colspan=\"2\"></td>");
            builder.OpenElement(155, "td");
            builder.AddAttribute(156, "class", "fw-semibold text-end");
            // Comes from the loaded spend figures rather than from the draft rows, and shows 0
            // before spend is loaded.
            builder.AddContent(157, IndianCurrency.Format(spend?.Spent ?? 0m));
            builder.CloseElement();
            builder.AddMarkupContent(158, "<td colspan=\"2\"></td>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Each editor callback captures the row object, so an edit lands on the right stage even
        /// after rows move; the move and remove callbacks capture the index, which is current
        /// because every change re-renders the table.
        /// </summary>
        private void RenderRow(RenderTreeBuilder builder, int index)
        {
            var row = rows[index];
            var rowSpend = SpendFor(row);

            builder.OpenElement(59, "tr");
            // Keying by the row instance lets Blazor move a row's editors with it when the order
            // changes, instead of rebinding them by position.
            builder.SetKey(row);

            builder.OpenElement(60, "td");
            builder.AddAttribute(61, "class", "stages-no");
            builder.AddContent(62, index + 1);
            builder.CloseElement();

            builder.OpenElement(64, "td");
            builder.OpenComponent<DxTextBox>(65);
            // Input ids carry the row position, so they change when a row is moved or removed.
            builder.AddComponentParameter(66, "InputId", $"stageName{index}");
            builder.AddComponentParameter(67, "CssClass", "required-field");
            builder.AddComponentParameter(68, "NullText", "#stage name");
            builder.AddComponentParameter(69, "Text", row.Name);
            builder.AddComponentParameter(70, "TextChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                row.Name = value;
                MarkDirty();
            }));
            // The expression tells the editor which property it is bound to, which form validation
            // uses to identify the field.
            builder.AddComponentParameter(71, "TextExpression", (Expression<Func<string>>)(() => row.Name));
            builder.CloseComponent();
            builder.OpenComponent<DxTextBox>(73);
            builder.AddComponentParameter(74, "InputId", $"stageDescription{index}");
            builder.AddComponentParameter(75, "CssClass", "stages-description");
            builder.AddComponentParameter(76, "NullText", "#what it covers (optional)");
            builder.AddComponentParameter(77, "Text", row.Description);
            builder.AddComponentParameter(78, "TextChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                row.Description = value;
                MarkDirty();
            }));
            builder.AddComponentParameter(79, "TextExpression", (Expression<Func<string>>)(() => row.Description));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(81, "td");
            // The amount is limited to between 0 and 9,999,999,999,999 and displayed with two
            // decimals.
            builder.OpenComponent<DxSpinEdit<decimal>>(82);
            builder.AddComponentParameter(83, "InputId", $"stageAmount{index}");
            builder.AddComponentParameter(84, "ShowSpinButtons", false);
            builder.AddComponentParameter(85, "MinValue", 0m);
            builder.AddComponentParameter(86, "MaxValue", 9999999999999m);
            builder.AddComponentParameter(87, "DisplayFormat", "N2");
            builder.AddComponentParameter(88, "CssClass", "amount-field");
            builder.AddComponentParameter(89, "Value", row.AllocatedAmount);
            builder.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
            {
                row.AllocatedAmount = value;
                MarkDirty();
            }));
            builder.AddComponentParameter(91, "ValueExpression", (Expression<Func<decimal>>)(() => row.AllocatedAmount));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(93, "td");
            builder.AddAttribute(94, "class", "stages-pct text-muted");
            // PercentOfFunds gives the row's share of the budget, e.g. 25,000 of 200,000 is
            // "12.5%".
            builder.AddContent(95, PercentOfFunds(row));
            builder.CloseElement();

            builder.OpenElement(97, "td");
            builder.OpenComponent<AppDateEdit<DateTime?>>(98);
            builder.AddComponentParameter(99, "InputId", $"stagePlannedStart{index}");
            builder.AddComponentParameter(100, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
            builder.AddComponentParameter(101, "Date", row.PlannedStart);
            builder.AddComponentParameter(102, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
            {
                row.PlannedStart = value;
                MarkDirty();
            }));
            builder.AddComponentParameter(103, "DateExpression", (Expression<Func<DateTime?>>)(() => row.PlannedStart));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(105, "td");
            builder.OpenComponent<AppDateEdit<DateTime?>>(106);
            builder.AddComponentParameter(107, "InputId", $"stagePlannedEnd{index}");
            // The picker's earliest date follows the row's current planned start, so changing the
            // start moves this limit on the next render.
            builder.AddComponentParameter(108, "MinDate", row.PlannedStart);
            builder.AddComponentParameter(109, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
            builder.AddComponentParameter(110, "Date", row.PlannedEnd);
            builder.AddComponentParameter(111, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
            {
                row.PlannedEnd = value;
                MarkDirty();
            }));
            builder.AddComponentParameter(112, "DateExpression", (Expression<Func<DateTime?>>)(() => row.PlannedEnd));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(114, "td");
            builder.AddAttribute(115, "class", "text-end");
            // Unsaved rows, and saved rows with no matching spend entry, show a muted "-".
            if (rowSpend is not null)
            {
                builder.OpenElement(116, "span");
                builder.AddAttribute(117, "class", rowSpend.IsOverBudget ? "text-danger fw-semibold" : null);
                builder.AddContent(118, IndianCurrency.Format(rowSpend.Spent));
                builder.CloseElement();
                if (rowSpend.IsOverBudget)
                {
                    builder.OpenElement(119, "div");
                    builder.OpenComponent<StatusBadge>(120);
                    builder.AddComponentParameter(121, "Tone", BadgeTone.Danger);
                    builder.AddComponentParameter(122, "Text", "over budget");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(123, "<span class=\"text-muted\">-</span>");
            }
            builder.CloseElement();

            builder.OpenElement(125, "td");
            builder.AddAttribute(126, "class", "small");
            // New rows read "New"; saved rows show the loaded status label and percent complete,
            // e.g. the label followed by "40%".
            builder.AddContent(127, row.Id == 0 ? "New" : $"{StageRules.Label(row.Status)} {row.PercentComplete:0.#}%");
            builder.CloseElement();

            builder.OpenElement(129, "td");
            builder.AddAttribute(130, "class", "stages-actions text-nowrap");
            builder.OpenComponent<RowMoveButtons>(131);
            builder.AddComponentParameter(132, "Move", EventCallback.Factory.Create<int>(this, step => Move(index, step)));
            // The first row cannot move up and the last cannot move down.
            builder.AddComponentParameter(133, "CanMoveUp", index > 0);
            builder.AddComponentParameter(134, "CanMoveDown", index < rows.Count - 1);
            builder.AddComponentParameter(135, "UpCssClass", "stage-move-up");
            builder.AddComponentParameter(136, "DownCssClass", "stage-move-down");
            builder.CloseComponent();
            builder.OpenComponent<RowRemoveButton>(138);
            builder.AddComponentParameter(139, "CssClass", "stage-remove doc-line-remove");
            // Removes the row at once with no confirmation; the change lasts only until Save or
            // Revert.
            builder.AddComponentParameter(140, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(index)));
            builder.AddComponentParameter(141, "Title", "Remove this stage (Ctrl+Delete)");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shown only when spend is loaded and some spending is tagged to no stage.
        /// </summary>
        private void RenderUnassigned(RenderTreeBuilder builder)
        {
            if (spend is null || spend.UnassignedTotal <= 0)
            {
                return;
            }
            builder.OpenElement(159, "p");
            builder.AddAttribute(160, "class", "text-muted small mb-2");
            builder.AddAttribute(161, "id", "stagesUnassigned");
            builder.AddContent(162, "Not tagged to any stage: ");
            builder.AddContent(163, IndianCurrency.FormatWithSymbol(spend.UnassignedTotal));
            builder.AddContent(164,
                " of expenses and purchase bills (tag them with the Stage box on the Expenses and Purchase Bills screens).");
            builder.CloseElement();
        }

        /// <summary>
        /// Holds the add, template, save and revert controls plus the two navigation links.
        /// </summary>
        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "d-flex gap-2 align-items-center flex-wrap");

            builder.OpenComponent<AddRowButton>(167);
            builder.AddComponentParameter(168, "Text", "Add stage");
            builder.AddComponentParameter(169, "CssClass", "add-stage-btn add-line-btn");
            builder.AddComponentParameter(170, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddStage));
            builder.AddComponentParameter(171, "Title", "Add stage (Ctrl+L)");
            builder.CloseComponent();

            builder.OpenComponent<DxComboBox<StageTemplate, StageTemplate>>(173);
            builder.AddComponentParameter(174, "Data", templates);
            builder.AddComponentParameter(175, "TextFieldName", "Display");
            builder.AddComponentParameter(176, "FilteringMode", DataGridFilteringMode.Contains);
            builder.AddComponentParameter(177, "NullText", "Stage template...");
            builder.AddComponentParameter(178, "CssClass", "stage-template-combo");
            builder.AddComponentParameter(179, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            builder.AddComponentParameter(180, "style", "min-width: 15rem");
            builder.AddComponentParameter(181, "Value", chosenTemplate);
            builder.AddComponentParameter(182, "ValueChanged",
                EventCallback.Factory.Create<StageTemplate>(this, value => chosenTemplate = value));
            // The null-forgiving operator only satisfies the expression type; chosenTemplate may
            // still be null, and the combo's clear button can set it to null.
            builder.AddComponentParameter(183, "ValueExpression", (Expression<Func<StageTemplate>>)(() => chosenTemplate!));
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(185);
            builder.AddComponentParameter(186, "Text", "Add from template");
            builder.AddComponentParameter(187, "CssClass", "add-template-stages-btn");
            builder.AddComponentParameter(188, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddFromTemplate));
            // Enabled only once a template is chosen; AddFromTemplate repeats the check.
            builder.AddComponentParameter(189, "Enabled", chosenTemplate is not null);
            builder.AddComponentParameter(190, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(191, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(192, "title",
                "Add the template's stages after the ones already here, with their shares of the project's funds");
            builder.CloseComponent();

            builder.AddMarkupContent(194,
                "<a class=\"small\" href=\"/contracting/stage-templates\" id=\"stageTemplatesLink\">Templates</a>");

            builder.OpenComponent<DxButton>(195);
            builder.AddComponentParameter(196, "Text", "Save stages");
            builder.AddComponentParameter(197, "CssClass", "save-stages-btn");
            builder.AddComponentParameter(198, "data-vk-primary", "true");
            builder.AddComponentParameter(199, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Save and Revert are both enabled only while the draft is dirty and no save is
            // running.
            builder.AddComponentParameter(200, "Enabled", dirty && !saving);
            builder.AddComponentParameter(201, "RenderStyle", ButtonRenderStyle.Primary);
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(203);
            builder.AddComponentParameter(204, "Text", "Revert");
            builder.AddComponentParameter(205, "CssClass", "revert-stages-btn");
            // Revert discards the draft by reading the stages back from the database.
            builder.AddComponentParameter(206, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
            builder.AddComponentParameter(207, "Enabled", dirty && !saving);
            builder.AddComponentParameter(208, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(209, "RenderStyleMode", ButtonRenderStyleMode.Text);
            builder.CloseComponent();

            if (dirty)
            {
                builder.AddMarkupContent(210,
                    "<span class=\"text-muted small\" id=\"stagesDirty\">Unsaved changes to the stages.</span>");
            }

            builder.OpenElement(211, "a");
            builder.AddAttribute(212, "class", "ms-auto small");
            // Carries the project id so the status screen opens on this project.
            builder.AddAttribute(213, "href", $"/contracting/stage-status?projectId={ProjectId}");
            builder.AddAttribute(214, "id", "stagesStatusLink");
            builder.AddContent(215, "Update stage status");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// InitiallyExpanded is read once here; later changes to that parameter do not reopen or
        /// close the panel.
        /// </summary>
        protected override void OnInitialized()
        {
            expanded = InitiallyExpanded;
        }

        /// <summary>
        /// Runs after every render, not only the first, so the script is called again on each
        /// render while the panel is open and loaded.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (expanded && loaded)
            {
                await JS.InvokeVoidAsync("documentLines.init", "stagesBody");
            }
        }

        /// <summary>
        /// Other parameter updates from the parent do not reload; only a different ProjectId does.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (ProjectId != loadedProjectId)
            {
                loadedProjectId = ProjectId;
                await ReloadAsync();
            }
        }

        /// <summary>
        /// Stages, budget and spend are all read before rows is replaced, so a failure in any of
        /// them leaves the draft and the dirty flag unchanged. A later failure while reading the
        /// category or templates comes after the rows are already replaced and dirty is cleared,
        /// leaving the previous template list.
        /// </summary>
        private async Task ReloadAsync()
        {
            error = null;
            try
            {
                await using var context = await DbFactory.CreateDbContextAsync();
                var stages = await StageService.LoadAsync(context, ProjectId);
                budget = await StageService.BudgetAsync(context, ProjectId);
                spend = await StageService.SpendAsync(context, ProjectId);
                rows = stages;
                // Progress is computed from the stages just loaded, not from later draft edits.
                progress = StageRules.WeightedPercent(stages);
                dirty = false;

                var category = await context.Projects.Where(p => p.Id == ProjectId)
                    .Select(p => p.Category).FirstOrDefaultAsync();
                // The template list is read through the factory passed in, separately from the
                // context above.
                var allTemplates = await StageTemplateService.ListAsync(DbFactory);
                templates = StageTemplateService.For(allTemplates, category);
                // Keeps the previous choice if it is still offered, otherwise the first template
                // of the project's category, otherwise the first in the list; with no templates
                // the choice becomes null.
                chosenTemplate = templates.FirstOrDefault(t => t.Id == chosenTemplate?.Id)
                    ?? templates.FirstOrDefault(t => t.Category == category)
                    ?? templates.FirstOrDefault();
                loaded = true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Loading the stages of project {ProjectId} failed", ProjectId);
                // GetBaseException reaches the innermost exception, whose message is usually the
                // most specific.
                error = "The stages could not be loaded: " + ex.GetBaseException().Message;
                loaded = true;
            }
        }

        private void MarkDirty() => dirty = true;

        /// <summary>The stage's spending, null for a stage not yet saved.</summary>
        private StageSpend? SpendFor(ProjectStage row) =>
            row.Id == 0 ? null : spend?.Stages.FirstOrDefault(s => s.StageId == row.Id);

        /// <summary>
        /// Uses the current culture and one optional decimal, and shows "-" when the budget is 0 or
        /// less.
        /// </summary>
        private string PercentOfFunds(ProjectStage row) =>
            budget.Value > 0 ? (row.AllocatedAmount / budget.Value * 100m).ToString("0.#") + "%" : "-";

        /// <summary>
        /// Appends a blank stage numbered one past the current count, so after three rows it
        /// becomes the fourth.
        /// </summary>
        private void AddStage()
        {
            rows.Add(new ProjectStage { ProjectId = ProjectId, Sequence = rows.Count + 1 });
            dirty = true;
        }

        /// <summary>Adds the template's stages after the ones already here, with their
        /// shares scaled to the project's funds.</summary>
        private void AddFromTemplate()
        {
            // With no template chosen, or a template without lines, nothing changes and the draft
            // stays clean.
            if (chosenTemplate is null || chosenTemplate.Lines.Count == 0)
            {
                return;
            }
            // The current row count is passed so the generated stages follow the existing ones;
            // their amounts come from the budget and each line's share.
            rows.AddRange(
                StageRules.BuildFromTemplate(ProjectId, budget.Value, chosenTemplate.Lines,
                    rows.Count, DateTime.UtcNow));
            dirty = true;
            // The stages are still added; the warning appears only when the budget is 0 or less
            // and at least one line carries a positive share that could not be turned into an
            // amount.
            if (budget.Value <= 0 && chosenTemplate.Lines.Any(l => l.Percent > 0))
            {
                ToastService.ShowToast(new ToastOptions
                {
                    Text = "The project has no contract value or estimate yet, so every stage starts at 0 - enter the allocations.",
                    RenderStyle = ToastRenderStyle.Warning,
                    ShowCloseButton = true,
                });
            }
        }

        /// <summary>
        /// Marks the draft dirty only when StageRules.Move reports that something moved, e.g. not
        /// for moving the first row up.
        /// </summary>
        private void Move(int index, int direction)
        {
            if (StageRules.Move(rows, index, direction))
            {
                dirty = true;
            }
        }

        /// <summary>
        /// Renumbering after the removal keeps the remaining stages' sequence numbers in step with
        /// their new positions.
        /// </summary>
        private void Remove(int index)
        {
            rows.RemoveAt(index);
            StageRules.Renumber(rows);
            dirty = true;
        }

        /// <summary>
        /// The saving flag is set before the first await, so a second call made while the first is
        /// awaiting returns at once. A rejected save shows the service's error and leaves the draft
        /// dirty, so it can be corrected and saved again.
        /// </summary>
        private async Task SaveAsync()
        {
            if (saving) return;
            error = null;
            saving = true;
            try
            {
                // The user name is read on each save, and is null when there is no state or no
                // identity.
                var user = AuthenticationStateTask is null ? null : (await AuthenticationStateTask).User.Identity?.Name;
                await using var context = await DbFactory.CreateDbContextAsync();
                var result = await StageService.SaveAsync(context, ProjectId, rows, user, DateTime.UtcNow);
                if (!result.Success)
                {
                    ToastService.ShowToast(new ToastOptions
                    {
                        Title = "Stages not saved",
                        Text = result.Error,
                        RenderStyle = ToastRenderStyle.Danger,
                        ShowCloseButton = true,
                    });
                    return;
                }

                var summary = $"Stages saved ({result.Added} added, {result.Updated} changed, {result.Removed} removed).";
                // The untagged count is mentioned only when the service untagged at least one
                // record.
                if (result.Untagged > 0)
                {
                    summary += $" {result.Untagged} expense/bill record(s) that were tagged to a removed "
                        + "stage are untagged now.";
                }
                ToastService.ShowToast(new ToastOptions
                {
                    Text = summary,
                    RenderStyle = ToastRenderStyle.Success,
                    ShowCloseButton = true,
                });

                // A separate warning after the success toast; the save has already gone through
                // even when the stages exceed the funds.
                if (result.Allocation.IsOver)
                {
                    ToastService.ShowToast(new ToastOptions
                    {
                        Text = "Warning: the stages are allocated "
                            + IndianCurrency.FormatWithSymbol(result.Allocation.Difference)
                            + " more than the project's funds.",
                        RenderStyle = ToastRenderStyle.Warning,
                        ShowCloseButton = true,
                    });
                }

                // Reloading first gives the saved stages their ids and fresh spend figures and
                // clears dirty before the parent form is told to refresh.
                await ReloadAsync();
                await OnChanged.InvokeAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Saving the stages of project {ProjectId} failed", ProjectId);
                ToastService.ShowToast(new ToastOptions
                {
                    Title = "Stages not saved",
                    Text = ex.GetBaseException().Message,
                    RenderStyle = ToastRenderStyle.Danger,
                    ShowCloseButton = true,
                });
            }
            finally
            {
                // Runs on every exit, including the early return after a rejected save, so the
                // Save button comes back.
                saving = false;
            }
        }
    }
}
