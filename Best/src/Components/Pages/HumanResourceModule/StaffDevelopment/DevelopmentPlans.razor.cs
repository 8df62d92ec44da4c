/*
 * Runs the data-entry screen for development plans, built by hand as a Blazor render tree over the
 * shared `DevelopmentEntryPage` base. `OnLoadedAsync` fills the trainee and milestone pick lists
 * and a map from milestone id to years. Edits bind straight to `Entity` and its milestone lines.
 * Changing the start date or a line's milestone, or removing a line, calls `SuggestFinish`, which
 * recalculates the finish date from the milestones' years until the user types a finish date
 * (`finishTyped`). On save, `ValidateBeforeSaveAsync` checks the lines and the one-open-plan rule,
 * `PrepareForSave` renumbers the lines and fills a missing finish date, and `UpdateAsync` deletes
 * stored lines that left the plan; edits to an existing plan then go to `DevelopmentWorkflow`.
 */
using System.Linq.Expressions;
using Best.Components.Pages.HumanResourceModule;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// The development plan: who is on it, for what - a JD or a competency - and its milestones,
/// each with a target (all add up to 100%), the dates it runs and the achievement.
/// Only one plan per trainee may be open at a time.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/development-plans")]
[DevelopmentPlans.InteractiveNoPrerenderMode]
public class DevelopmentPlans : DevelopmentEntryPage<DevelopmentPlan>
{
    /// <summary>
    /// Caption/selector pairs passed to `EntryScreen`; the selectors must match the `InputId`
    /// values given to the trainee and plan-type editors in `BuildFields`, so renaming one side
    /// means renaming the other.
    /// </summary>
    private static readonly (string Caption, string Selector)[] ValidatedFields =
    [
        ("TraineeId", "#planTraineeInput"),
        ("PlanType", "#planTypeInput"),
    ];

    /// <summary>
    /// Read from the query string, for example `?traineeId=12`. `CreateNew` uses it to preselect
    /// the trainee; when it is absent, the new plan starts with trainee id 0.
    /// </summary>
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "traineeId")]
    public int? TraineeIdFromQuery { get; set; }

    /// <summary>
    /// Trainee options for the combo box, also used by `DisplayName` to turn a trainee id into
    /// readable text.
    /// </summary>
    private List<PickItem> trainees = [];
    /// <summary>
    /// Milestone options shared by every line's combo box; they are reloaded when a milestone is
    /// quick-added from a line.
    /// </summary>
    private List<PickItem> milestones = [];
    /// <summary>
    /// Milestone id to years, loaded once in `OnLoadedAsync`. `Years()` reads it with
    /// `GetValueOrDefault`, so an id not in the map, including 0 for an unpicked line, counts as 0
    /// years.
    /// </summary>
    private Dictionary<int, decimal> milestoneYears = new();
    /// <summary>
    /// When true, `SuggestFinish` leaves `FinishDate` alone. It is set by typing in the finish
    /// editor, or by `OnEntityLoaded` when a stored finish date differs from the calculated one.
    /// </summary>
    private bool finishTyped;

    /// <summary>
    /// Sum of the lines' targets, for example 40 + 35 + 25 = 100. An empty line list gives 0. It
    /// drives the target badge's tone and the 100% check at save.
    /// </summary>
    private decimal TargetTotal => Entity.Milestones.Sum(m => m.TargetPercent);

    /// <summary>
    /// Keys the base page reads for serial numbering and messages; the serial field's hint tells
    /// the user a number is given on save when left blank.
    /// </summary>
    protected override string SequenceKey => "DevPlan";
    protected override string SerialPrefix => "DP";
    protected override string EntityLabel => "development plan";

    /// <summary>
    /// Each `Col` pairs an export header with a selector. The trainee name uses null-conditional
    /// access, so a plan whose `Trainee` or `Employee` is not loaded exports an empty cell instead
    /// of failing, and an unset approval step exports null.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Plan No", e => e.SerialNumber),
        Col("Trainee", e => e.Trainee?.Employee?.Name),
        Col("Type", e => EnumOption<PlanType>.Label(e.PlanType)),
        Col("Start", e => e.StartDate),
        Col("Finish", e => e.FinishDate),
        Col("approval step", e => e.ApprovalStep is { } step ? DevelopmentText.Text(step) : null),
        Col("Target %", e => e.TargetTotal),
        Col("Achieved %", e => e.AchievedTotal),
        Col("Open", e => e.IsActive),
        Col("Closed on", e => e.ClosedOn),
    ];

    /// <summary>
    /// Blazor diffing matches frames by these hand-written sequence numbers, so each one must stay
    /// fixed for its position in the code. A disabled page renders only `NotFoundContent` and
    /// returns before the entry screen is built.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Development Plans");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // The header shows the development steps strip with this page marked as current, plus a
        // link back to `ReturnUrl` under `ReturnCaption`, both taken from the base page.
        builder.AddComponentParameter(5, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<DevelopmentSteps>(6);
            header.AddComponentParameter(7, "Current", "Development Plans");
            header.CloseComponent();
            header.OpenComponent<BackToSourceLink>(9);
            header.AddComponentParameter(10, "Url", ReturnUrl);
            header.AddComponentParameter(11, "Caption", ReturnCaption);
            header.CloseComponent();
        }));
        builder.AddComponentParameter(12, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(210, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds, in order: the header form layout, a status strip of badges, the milestone table with
    /// one row per `Entity.Milestones` entry, and the add-row button.
    /// </summary>
    private void BuildFields(RenderTreeBuilder fields)
    {
        fields.OpenComponent<DxFormLayout>(13);
        fields.AddComponentParameter(14, "CssClass", "w-100 floating-form");
        fields.AddComponentParameter(15, "CaptionPosition", CaptionPosition.Horizontal);
        fields.AddComponentParameter(16, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenComponent<DxFormLayoutItem>(17);
            layout.AddComponentParameter(18, "Caption", "Plan No");
            layout.AddComponentParameter(19, "ColSpanMd", 2);
            layout.AddComponentParameter(20, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(21);
                // `SerialInputId` comes from the base page. The text is bound two-way, so a typed
                // serial goes straight into `Entity.SerialNumber`.
                item.AddComponentParameter(22, "InputId", SerialInputId);
                item.AddComponentParameter(23, "NullText", "#auto on save - or type one + Enter");
                item.AddComponentParameter(24, "Text", Entity.SerialNumber);
                item.AddComponentParameter(25, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                item.AddComponentParameter(26, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(28);
            layout.AddComponentParameter(29, "Caption", "Trainee");
            layout.AddComponentParameter(30, "ColSpanMd", 4);
            layout.AddComponentParameter(31, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Binds the trainee id as an int, where 0 means none picked. The
                // `ValidationMessage` that follows shows errors raised for that same `TraineeId`
                // expression.
                item.OpenComponent<LookupComboBox<PickItem>>(32);
                item.AddComponentParameter(33, "Data", trainees);
                item.AddComponentParameter(34, "InputId", "planTraineeInput");
                item.AddComponentParameter(35, "NullText", "#whose plan");
                item.AddComponentParameter(36, "ItemLabel", "trainee");
                item.AddComponentParameter(37, "Value", Entity.TraineeId);
                item.AddComponentParameter(38, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => Entity.TraineeId = value));
                item.AddComponentParameter(39, "ValueExpression", (Expression<Func<int>>)(() => Entity.TraineeId));
                item.CloseComponent();
                item.OpenComponent<ValidationMessage<int>>(41);
                item.AddComponentParameter(42, "For", (Expression<Func<int>>)(() => Entity.TraineeId));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(44);
            layout.AddComponentParameter(45, "Caption", "Plan Type");
            layout.AddComponentParameter(46, "ColSpanMd", 2);
            layout.AddComponentParameter(47, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // The plan type editor carries the `required-field` class and the `planTypeInput`
                // id that `ValidatedFields` points at.
                item.OpenComponent<EnumComboBox<PlanType>>(48);
                item.AddComponentParameter(49, "InputId", "planTypeInput");
                item.AddComponentParameter(50, "CssClass", "required-field");
                item.AddComponentParameter(51, "NullText", "#JD or competency");
                item.AddComponentParameter(52, "Value", Entity.PlanType);
                item.AddComponentParameter(53, "ValueChanged",
                    EventCallback.Factory.Create<PlanType>(this, value => Entity.PlanType = value));
                item.AddComponentParameter(54, "ValueExpression", (Expression<Func<PlanType>>)(() => Entity.PlanType));
                item.CloseComponent();
                item.OpenComponent<ValidationMessage<PlanType>>(56);
                item.AddComponentParameter(57, "For", (Expression<Func<PlanType>>)(() => Entity.PlanType));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(59);
            layout.AddComponentParameter(60, "Caption", "Start");
            layout.AddComponentParameter(61, "ColSpanMd", 2);
            layout.AddComponentParameter(62, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime?>>(63);
                item.AddComponentParameter(64, "InputId", "planStartInput");
                item.AddComponentParameter(65, "Required", (bool?)true);
                item.AddComponentParameter(66, "Date", Entity.StartDate);
                // Setting the start date also calls `SuggestFinish`, so the finish date moves with
                // the start, for example one year later, unless the finish was typed over.
                item.AddComponentParameter(67, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
                {
                    Entity.StartDate = value;
                    SuggestFinish();
                }));
                item.AddComponentParameter(68, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.StartDate));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(70);
            layout.AddComponentParameter(71, "Caption", "Finish");
            layout.AddComponentParameter(72, "ColSpanMd", 2);
            layout.AddComponentParameter(73, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime?>>(74);
                item.AddComponentParameter(75, "InputId", "planFinishInput");
                // `MinDate` keeps the picker from offering dates before the start; the save check
                // still rejects a finish earlier than the start if one gets in.
                item.AddComponentParameter(76, "MinDate", Entity.StartDate);
                item.AddComponentParameter(77, "NullText", "#start + milestone years");
                item.AddComponentParameter(78, "Date", Entity.FinishDate);
                // Any change here, even clearing the date, sets `finishTyped` for the rest of the
                // edit. A cleared finish is then refilled with the calculated date by
                // `PrepareForSave`.
                item.AddComponentParameter(79, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
                {
                    Entity.FinishDate = value;
                    finishTyped = true;
                }));
                item.AddComponentParameter(80, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.FinishDate));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(82);
            layout.AddComponentParameter(83, "Caption", "Notice Date");
            layout.AddComponentParameter(84, "ColSpanMd", 2);
            layout.AddComponentParameter(85, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // The notice date is stored as entered; nothing else on this page reads it or
                // derives it.
                item.OpenComponent<AppDateEdit<DateTime?>>(86);
                item.AddComponentParameter(87, "InputId", "planNoticeInput");
                item.AddComponentParameter(88, "Date", Entity.NoticeDate);
                item.AddComponentParameter(89, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, value => Entity.NoticeDate = value));
                item.AddComponentParameter(90, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.NoticeDate));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(92);
            layout.AddComponentParameter(93, "Caption", "Notes");
            layout.AddComponentParameter(94, "ColSpanMd", 7);
            layout.AddComponentParameter(95, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(96);
                item.AddComponentParameter(97, "InputId", "planNotesInput");
                item.AddComponentParameter(98, "NullText", "#anything the plan document should say");
                item.AddComponentParameter(99, "Text", Entity.Notes);
                item.AddComponentParameter(100, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
                item.AddComponentParameter(101, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
                item.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<DxFormLayoutItem>(103);
            layout.AddComponentParameter(104, "ColSpanMd", 3);
            layout.AddComponentParameter(105, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Two-way bound to `RedesignationRequired`; it is also part of `Fingerprint`.
                item.OpenComponent<DxCheckBox<bool>>(106);
                item.AddComponentParameter(107, "LabelPosition", LabelPosition.Left);
                item.AddComponentParameter(108, "CssClass", "mt-4");
                item.AddComponentParameter(109, "Checked", Entity.RedesignationRequired);
                item.AddComponentParameter(110, "CheckedChanged",
                    EventCallback.Factory.Create<bool>(this, value => Entity.RedesignationRequired = value));
                item.AddComponentParameter(111, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.RedesignationRequired));
                item.AddComponentParameter(112, "ChildContent",
                    (RenderFragment)(label => label.AddContent(113, "Redesignation required")));
                item.CloseComponent();
            }));
            layout.CloseComponent();
        }));
        fields.CloseComponent();

        // The target badge is `Ok` only when the total is exactly 100 and `Warn` otherwise. The
        // `0.##` format trims trailing zeros, so 100.00 shows as "Target 100%" and 99.5 shows as
        // "Target 99.5%".
        fields.OpenElement(115, "div");
        fields.AddAttribute(116, "class", "d-flex align-items-center gap-2 mt-2 mb-1");
        fields.AddAttribute(117, "id", "planStatusStrip");
        fields.AddMarkupContent(118, "<strong>Milestones</strong>");
        fields.OpenComponent<StatusBadge>(119);
        fields.AddComponentParameter(120, "Tone", TargetTotal == 100 ? BadgeTone.Ok : BadgeTone.Warn);
        fields.AddComponentParameter(121, "Text", $"Target {TargetTotal:0.##}%");
        fields.AddComponentParameter(122, "Id", "planTargetBadge");
        fields.CloseComponent();
        // The achieved, open/closed and approval badges appear only when an existing plan is being
        // edited. A closed plan's badge appends `ClosedReason` to "Closed - ".
        if (IsEditing)
        {
            fields.OpenComponent<StatusBadge>(123);
            fields.AddComponentParameter(124, "Tone", BadgeTone.Info);
            fields.AddComponentParameter(125, "Text", $"Achieved {Entity.AchievedTotal:0.##}%");
            fields.AddComponentParameter(126, "Id", "planAchievedBadge");
            fields.CloseComponent();
            fields.OpenComponent<StatusBadge>(128);
            fields.AddComponentParameter(129, "Tone", Entity.IsActive ? BadgeTone.Ok : BadgeTone.Muted);
            fields.AddComponentParameter(130, "Text", Entity.IsActive ? "Open" : "Closed - " + Entity.ClosedReason);
            fields.AddComponentParameter(131, "Id", "planOpenBadge");
            fields.CloseComponent();
            // The approval badge appears only when a step is set; `Approved` shows as `Ok` and
            // every other step as `Warn`.
            if (Entity.ApprovalStep is { } step)
            {
                fields.OpenComponent<StatusBadge>(132);
                fields.AddComponentParameter(133, "Tone", step == PlanApprovalStep.Approved ? BadgeTone.Ok : BadgeTone.Warn);
                fields.AddComponentParameter(134, "Text", DevelopmentText.Text(step));
                fields.AddComponentParameter(135, "Id", "planApprovalBadge");
                fields.CloseComponent();
            }
        }
        fields.CloseElement();

        fields.OpenElement(137, "div");
        fields.AddAttribute(138, "class", "table-responsive");
        fields.OpenElement(139, "table");
        fields.AddAttribute(140, "class", "table table-sm align-middle doc-lines plan-milestones");
        fields.AddAttribute(141, "id", "planMilestones");
        // The header markup has eight columns, one for each of the eight cells every row below
        // emits; adding a cell means adding a header here too.
        fields.AddMarkupContent(142,
            "<thead><tr><th style=\"width:2.5rem\">#</th><th>Milestone</th><th style=\"width:7rem\">Target %</th>" +
            "<th style=\"width:9rem\">From</th><th style=\"width:9rem\">To</th>" +
            "<th class=\"text-end\" style=\"width:7rem\">Achieved %</th><th style=\"width:6rem\"></th><th style=\"width:2.5rem\"></th></tr></thead>");
        fields.OpenElement(143, "tbody");
        // Rows carry no key, so after a removal Blazor reuses row components by position, and each
        // row's callbacks are rebuilt on the next render.
        for (var i = 0; i < Entity.Milestones.Count; i++)
        {
            // Copies the counter because a `for` variable is shared across iterations. Without the
            // copy, every remove button would capture the final count instead of its own row
            // index.
            var index = i;
            var line = Entity.Milestones[index];
            fields.OpenElement(144, "tr");
            fields.AddAttribute(145, "class", "plan-milestone-row");

            fields.OpenElement(146, "td");
            fields.AddContent(147, index + 1);
            fields.CloseElement();

            fields.OpenElement(149, "td");
            // Each line's milestone picker. `Added` reloads the lookups after a quick-add,
            // `AddContent` hosts `MilestoneQuickAdd` with the combo box's save callback, and a
            // change of milestone calls `SuggestFinish` because the years depend on which
            // milestone is picked.
            fields.OpenComponent<LookupComboBox<PickItem>>(150);
            fields.AddComponentParameter(151, "Data", milestones);
            fields.AddComponentParameter(152, "InputId", $"planMilestone{index}");
            fields.AddComponentParameter(153, "NullText", "#milestone - or + to add");
            fields.AddComponentParameter(154, "ItemLabel", "milestone");
            fields.AddComponentParameter(155, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            fields.AddComponentParameter(156, "Value", line.MilestoneId);
            fields.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
            {
                line.MilestoneId = value;
                SuggestFinish();
            }));
            fields.AddComponentParameter(158, "ValueExpression", (Expression<Func<int>>)(() => line.MilestoneId));
            fields.AddComponentParameter(159, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
            {
                add.OpenComponent<MilestoneQuickAdd>(160);
                add.AddComponentParameter(161, "OnSaved", saved);
                add.CloseComponent();
            }));
            fields.CloseComponent();
            fields.CloseElement();

            fields.OpenElement(163, "td");
            // Each target is held to 0–100 on its own. Whether the total reaches exactly 100 is
            // only checked at save.
            fields.OpenComponent<DxSpinEdit<decimal>>(164);
            fields.AddComponentParameter(165, "MinValue", 0m);
            fields.AddComponentParameter(166, "MaxValue", 100m);
            fields.AddComponentParameter(167, "DisplayFormat", "0.##");
            fields.AddComponentParameter(168, "ShowSpinButtons", false);
            fields.AddComponentParameter(169, "CssClass", "amount-field plan-target");
            fields.AddComponentParameter(170, "Value", line.TargetPercent);
            fields.AddComponentParameter(171, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => line.TargetPercent = value));
            fields.AddComponentParameter(172, "ValueExpression", (Expression<Func<decimal>>)(() => line.TargetPercent));
            fields.CloseComponent();
            fields.CloseElement();

            fields.OpenElement(174, "td");
            // Line dates are free-standing: changing them does not call `SuggestFinish`, because
            // the finish date comes only from the milestones' years.
            fields.OpenComponent<AppDateEdit<DateTime?>>(175);
            fields.AddComponentParameter(176, "InputId", $"planMilestoneFrom{index}");
            fields.AddComponentParameter(177, "Date", line.StartDate);
            fields.AddComponentParameter(178, "DateChanged",
                EventCallback.Factory.Create<DateTime?>(this, value => line.StartDate = value));
            fields.AddComponentParameter(179, "DateExpression", (Expression<Func<DateTime?>>)(() => line.StartDate));
            fields.CloseComponent();
            fields.CloseElement();

            fields.OpenElement(181, "td");
            fields.OpenComponent<AppDateEdit<DateTime?>>(182);
            fields.AddComponentParameter(183, "InputId", $"planMilestoneTo{index}");
            // The To picker's minimum follows the same line's From date.
            fields.AddComponentParameter(184, "MinDate", line.StartDate);
            fields.AddComponentParameter(185, "Date", line.EndDate);
            fields.AddComponentParameter(186, "DateChanged",
                EventCallback.Factory.Create<DateTime?>(this, value => line.EndDate = value));
            fields.AddComponentParameter(187, "DateExpression", (Expression<Func<DateTime?>>)(() => line.EndDate));
            fields.CloseComponent();
            fields.CloseElement();

            // The achieved figure is shown read-only here, formatted with `0.##`, for example
            // 62.50 as 62.5.
            fields.OpenElement(189, "td");
            fields.AddAttribute(190, "class", "text-end");
            fields.AddContent(191, line.AchievedPercent.ToString("0.##"));
            fields.CloseElement();

            fields.OpenElement(193, "td");
            // The cell is always emitted to keep the column count, but it holds a badge only for a
            // completed line.
            if (line.IsComplete)
            {
                fields.OpenComponent<StatusBadge>(194);
                fields.AddComponentParameter(195, "Tone", BadgeTone.Ok);
                fields.AddComponentParameter(196, "Text", "Complete");
                fields.CloseComponent();
            }
            fields.CloseElement();

            fields.OpenElement(198, "td");
            // Disabled while only one line remains, so the form always keeps at least one row.
            fields.OpenComponent<RowRemoveButton>(199);
            fields.AddComponentParameter(200, "CssClass", "doc-line-remove");
            fields.AddComponentParameter(201, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLine(index)));
            fields.AddComponentParameter(202, "Enabled", Entity.Milestones.Count > 1);
            fields.AddComponentParameter(203, "Title", "Remove this milestone (Ctrl+Delete)");
            fields.CloseComponent();
            fields.CloseElement();

            fields.CloseElement();
        }
        fields.CloseElement();
        fields.CloseElement();
        fields.CloseElement();

        // Calls `AddLine`, which gives the new row the remaining target, for example 100 − 70 =
        // 30, or 0 once the total already reaches 100.
        fields.OpenComponent<AddRowButton>(205);
        fields.AddComponentParameter(206, "Text", "Add milestone");
        fields.AddComponentParameter(207, "CssClass", "add-line-btn");
        fields.AddComponentParameter(208, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
        fields.AddComponentParameter(209, "Title", "Add a milestone (Ctrl+L)");
        fields.CloseComponent();
    }

    /// <summary>
    /// The grid columns for the plan list. The approval step and achieved columns render through
    /// templates with no `FieldName`, so sorting is turned off for them.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DxGridDataColumn>(211);
        columns.AddComponentParameter(212, "VisibleIndex", 0);
        columns.AddComponentParameter(213, "FieldName", "SerialNumber");
        columns.AddComponentParameter(214, "Caption", "Plan No");
        columns.AddComponentParameter(215, "Width", "100px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(217);
        columns.AddComponentParameter(218, "VisibleIndex", 1);
        columns.AddComponentParameter(219, "FieldName", "Trainee.Employee.Name");
        columns.AddComponentParameter(220, "Caption", "Trainee");
        columns.AddComponentParameter(221, "MinWidth", 170);
        columns.CloseComponent();

        columns.OpenComponent<EnumColumn<PlanType>>(223);
        columns.AddComponentParameter(224, "VisibleIndex", 2);
        columns.AddComponentParameter(225, "FieldName", "PlanType");
        columns.AddComponentParameter(226, "Caption", "Type");
        columns.AddComponentParameter(227, "Width", "140px");
        columns.CloseComponent();

        columns.OpenComponent<DateColumn>(229);
        columns.AddComponentParameter(230, "VisibleIndex", 3);
        columns.AddComponentParameter(231, "FieldName", "StartDate");
        columns.AddComponentParameter(232, "Caption", "Start");
        columns.CloseComponent();

        columns.OpenComponent<DateColumn>(234);
        columns.AddComponentParameter(235, "VisibleIndex", 4);
        columns.AddComponentParameter(236, "FieldName", "FinishDate");
        columns.AddComponentParameter(237, "Caption", "Finish");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(239);
        columns.AddComponentParameter(240, "VisibleIndex", 5);
        columns.AddComponentParameter(241, "Caption", "approval step");
        columns.AddComponentParameter(242, "MinWidth", 170);
        columns.AddComponentParameter(243, "AllowSort", (bool?)false);
        columns.AddComponentParameter(244, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            // Shows "-" when the plan has no step or when `DevelopmentText.Text` returns null for
            // it.
            var step = ((DevelopmentPlan)context.DataItem).ApprovalStep;
            cell.AddContent(245, (step.HasValue ? DevelopmentText.Text(step.Value) : null) ?? "-");
        }));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(247);
        columns.AddComponentParameter(248, "VisibleIndex", 6);
        columns.AddComponentParameter(249, "Caption", "Achieved");
        columns.AddComponentParameter(250, "Width", "95px");
        columns.AddComponentParameter(251, "AllowSort", (bool?)false);
        columns.AddComponentParameter(252, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            // Renders the achieved total plus a percent sign, for example 62.5 as "62.5%".
            cell.AddContent(253, ((DevelopmentPlan)context.DataItem).AchievedTotal.ToString("0.##"));
            cell.AddContent(254, "%");
        }));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(256);
        columns.AddComponentParameter(257, "VisibleIndex", 7);
        columns.AddComponentParameter(258, "FieldName", "IsActive");
        columns.AddComponentParameter(259, "Caption", "Open");
        columns.AddComponentParameter(260, "Width", "70px");
        columns.CloseComponent();

        // Each row links to the print page for that plan, built from its `Id`.
        columns.OpenComponent<PrintColumn<DevelopmentPlan>>(262);
        columns.AddComponentParameter(263, "HrefFor",
            new Func<DevelopmentPlan, string>(p => $"/human-resource/development-print/plan/{p.Id}"));
        columns.AddComponentParameter(264, "Title", "Preview and print the plan (Ctrl+P)");
        columns.CloseComponent();

        columns.OpenComponent<AuditColumns>(266);
        columns.CloseComponent();
    }

    /// <summary>
    /// Falls back to the serial number when the trainee is not in the loaded pick list, for example
    /// when it falls outside the list returned by `TraineePicksAsync`.
    /// </summary>
    protected override string DisplayName(DevelopmentPlan entity) =>
        trainees.FirstOrDefault(d => d.Id == entity.TraineeId)?.Display ?? entity.SerialNumber;

    /// <summary>
    /// A new plan starts today with one empty line numbered 1, so the table is never blank. The
    /// trainee is preset only when the page was opened with a `traineeId` in the query string.
    /// </summary>
    protected override DevelopmentPlan CreateNew() => new()
    {
        TraineeId = TraineeIdFromQuery ?? 0,
        StartDate = Today,
        Milestones = [new PlanMilestone { Sequence = 1 }],
    };

    /// <summary>
    /// Loads all three lookups with the context the base page supplies. The years map is read with
    /// `AsNoTracking` because it is only ever looked up, never saved.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        trainees = await TraineePicksAsync(context);
        milestones = await DevelopmentPicks.MilestonesAsync(context);
        milestoneYears = await context.Milestones.AsNoTracking()
            .ToDictionaryAsync(m => m.Id, m => m.Years);
    }

    /// <summary>
    /// Marks the finish date as typed whenever the stored value differs from what start plus years
    /// gives, so later edits will not overwrite a hand-entered date. A stored finish that matches
    /// the calculation keeps following edits.
    /// </summary>
    protected override void OnEntityLoaded() =>
        finishTyped = Entity.FinishDate != PlanProgress.FinishDate(Entity.StartDate, Years());

    /// <summary>The milestones' years, in plan order - what the finish date is calculated from.</summary>
    private IEnumerable<decimal> Years() =>
        Entity.Milestones.Select(m => milestoneYears.GetValueOrDefault(m.MilestoneId));

    /// <summary>The finish date comes from the milestones' years - until it is typed over.</summary>
    private void SuggestFinish()
    {
        // Only a finish date that has not been typed over is replaced. Once `finishTyped` is set,
        // start and milestone changes leave it alone.
        if (!finishTyped)
        {
            Entity.FinishDate = PlanProgress.FinishDate(Entity.StartDate, Years());
        }
    }

    /// <summary>A new line takes the rest of the target and starts the day after the last line ends.</summary>
    private void AddLine() =>
        Entity.Milestones.Add(new PlanMilestone
        {
            Sequence = Entity.Milestones.Count + 1,
            TargetPercent = Math.Max(0, 100 - TargetTotal),
            StartDate = Entity.Milestones.LastOrDefault()?.EndDate?.AddDays(1),
        });

    /// <summary>
    /// `index` is the row's captured position. Removing a line changes the years sum, so the finish
    /// date is recalculated straight away.
    /// </summary>
    private void RemoveLine(int index)
    {
        Entity.Milestones.RemoveAt(index);
        SuggestFinish();
    }

    /// <summary>
    /// The checks before anything is stored: every line names its milestone, no
    /// milestone twice, the targets add up to 100%, the dates run forwards - and only one
    /// open plan per trainee.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A milestone id of 0 means the line's picker was left empty. The zero-count check covers
        // a plan whose lines were all removed by other means.
        if (Entity.Milestones.Count == 0 || Entity.Milestones.Any(m => m.MilestoneId == 0))
        {
            ShowError("Pick the milestone on every line (or remove the empty line).");
            return false;
        }

        // Grouping by milestone id finds any id on two or more lines, for example two lines both
        // naming milestone 7.
        if (Entity.Milestones.GroupBy(m => m.MilestoneId).Any(g => g.Count() > 1))
        {
            ShowError("A milestone is on the plan twice.");
            return false;
        }

        // The comparison is exact decimal equality, so 33.33 three times (99.99) is rejected with
        // the total shown in the message.
        if (TargetTotal != 100)
        {
            ShowError($"The milestones' targets add up to {TargetTotal:0.##}% - they must add up to 100%.");
            return false;
        }

        // Only checked when both dates are present; a missing finish is filled in later by
        // `PrepareForSave`.
        if (Entity.StartDate is not null && Entity.FinishDate is not null && Entity.FinishDate < Entity.StartDate)
        {
            ShowError("The finish date is before the start.");
            return false;
        }

        // The one-open-plan check runs only for new plans, using a fresh context. Any active plan
        // for the same trainee blocks the save, and its serial number is quoted in the message.
        if (!IsEditing)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            var open = await context.DevelopmentPlans
                .Where(p => p.TraineeId == Entity.TraineeId && p.IsActive)
                .Select(p => p.SerialNumber)
                .FirstOrDefaultAsync();
            if (open is { })
            {
                ShowError($"This trainee already has an open plan ({open}). Close it (all milestones complete, or a completed confirmation) first.");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Renumbers lines from their on-screen order, so removing the middle of three lines leaves
    /// sequences 1 and 2. It points each line at the plan's `Id` and fills an empty finish date
    /// from start plus years.
    /// </summary>
    protected override void PrepareForSave(DevelopmentPlan entity)
    {
        base.PrepareForSave(entity);
        for (var i = 0; i < entity.Milestones.Count; i++)
        {
            entity.Milestones[i].Sequence = i + 1;
            entity.Milestones[i].DevelopmentPlanId = entity.Id;
        }

        entity.FinishDate ??= PlanProgress.FinishDate(entity.StartDate, Years());
    }

    /// <summary>Milestone lines that were removed go too - and the plan itself is updated.</summary>
    protected override async Task UpdateAsync(HumanResourceDbContext context, DevelopmentPlan entity)
    {
        // `kept` holds the ids of the lines stored for this plan. `remaining` holds the ids still
        // on the form; new lines have `Id` 0 and match no stored row.
        var kept = await context.PlanMilestones.Where(m => m.DevelopmentPlanId == entity.Id)
            .Select(m => m.Id).ToListAsync();
        var remaining = entity.Milestones.Select(m => m.Id).ToHashSet();
        foreach (var id in kept.Where(id => !remaining.Contains(id)))
        {
            // Deletes by attaching a stub that carries only the key, so the removed line does not
            // have to be loaded first.
            context.Remove(new PlanMilestone { Id = id });
        }

        // EF Core's `Update` walks the graph: lines with a set key are marked modified, and lines
        // whose store-generated key is still 0 are marked added.
        context.Update(entity);
    }

    /// <summary>
    /// Only edits of an existing plan reach the workflow, with a fresh context, the plan id and the
    /// trainee; creating a plan triggers nothing here.
    /// </summary>
    protected override async Task AfterSavedAsync(DevelopmentPlan entity, bool wasEditing)
    {
        if (wasEditing)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            await DevelopmentWorkflow.AfterProgressSavedAsync(context, entity.Id, entity.TraineeId);
        }
    }

    /// <summary>
    /// `LikePattern` from the base page turns the search text into a LIKE pattern, which is matched
    /// against the serial number, the trainee's employee name and the notes.
    /// </summary>
    protected override IQueryable<DevelopmentPlan> ApplySearch(IQueryable<DevelopmentPlan> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(p =>
            EF.Functions.Like(p.SerialNumber, pattern) ||
            EF.Functions.Like(p.Trainee.Employee.Name, pattern) ||
            EF.Functions.Like(p.Notes, pattern));
    }

    /// <summary>
    /// Loads the trainee, the employee and the milestone lines for the grid, exports and display.
    /// Trainee id is the key `InScope` filters on. Newest plans come first, with `Id` breaking ties
    /// between equal `CreatedUtc` values.
    /// </summary>
    protected override IQueryable<DevelopmentPlan> Query(HumanResourceDbContext context) =>
        InScope(context.DevelopmentPlans.Include(p => p.Trainee).ThenInclude(t => t!.Employee)
                .Include(p => p.Milestones), p => p.TraineeId)
        .OrderByDescending(p => p.CreatedUtc)
        .ThenByDescending(p => p.Id);

    /// <summary>
    /// Builds a separate copy of the plan with new line objects, so form edits do not change the
    /// original. The lines are put in `Sequence` order whatever order they were loaded in.
    /// </summary>
    protected override DevelopmentPlan Clone(DevelopmentPlan p) => new()
    {
        Id = p.Id,
        SerialNumber = p.SerialNumber,
        CreatedUtc = p.CreatedUtc,
        CreatedBy = p.CreatedBy,
        UpdatedUtc = p.UpdatedUtc,
        UpdatedBy = p.UpdatedBy,
        TraineeId = p.TraineeId,
        PlanType = p.PlanType,
        StartDate = p.StartDate,
        FinishDate = p.FinishDate,
        NoticeDate = p.NoticeDate,
        RedesignationRequired = p.RedesignationRequired,
        IsActive = p.IsActive,
        ClosedOn = p.ClosedOn,
        ClosedReason = p.ClosedReason,
        ApprovalStep = p.ApprovalStep,
        Notes = p.Notes,
        Milestones = p.Milestones.OrderBy(m => m.Sequence).Select(m => new PlanMilestone
        {
            Id = m.Id,
            DevelopmentPlanId = m.DevelopmentPlanId,
            Sequence = m.Sequence,
            MilestoneId = m.MilestoneId,
            TargetPercent = m.TargetPercent,
            AchievedPercent = m.AchievedPercent,
            IsComplete = m.IsComplete,
            StartDate = m.StartDate,
            EndDate = m.EndDate,
        }).ToList(),
    };

    /// <summary>
    /// Joins the user-editable fields and each line's milestone, target and dates into one string,
    /// with dates in round-trip "o" format. The serial, audit fields, approval, closure and
    /// achieved figures are left out, so changes to them do not alter the result.
    /// </summary>
    protected override string Fingerprint(DevelopmentPlan e) =>
        string.Join('|', e.TraineeId, e.PlanType, e.StartDate?.ToString("o"), e.FinishDate?.ToString("o"),
            e.NoticeDate?.ToString("o"), e.RedesignationRequired, e.Notes,
            string.Join(";", e.Milestones.Select(m =>
                $"{m.MilestoneId}:{m.TargetPercent}:{m.StartDate:o}:{m.EndDate:o}")));

    /// <summary>
    /// Lets the page carry `[DevelopmentPlans.InteractiveNoPrerenderMode]`, which applies
    /// `RenderModes.InteractiveNoPrerender` to it.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
