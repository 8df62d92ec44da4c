/*
 * Shows one payroll run and lets the user act on it. The panel builds its markup by hand in
 * BuildRenderTree: a header, a set of action buttons, an optional reversal form, the totals, a
 * department grid, a pay-line grid with a detail pane for the clicked line, and the Accounting
 * postings. OnParametersSetAsync loads data only when RunId changes. That load goes through
 * ReloadAsync, which refreshes the run, the department totals, the on-hold employee set, the
 * sorted postings and the pending-post count, and then finds the selected line again by its id.
 * Every button runs through RunAsync. RunAsync sets the busy flag, shows service errors as toasts,
 * and the actions themselves reload and raise OnChanged once the service call has worked.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Payroll;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>The body of one payroll run: its lines, totals, extra earnings and deductions, and its postings to Accounting.</summary>
public class PayrollRunPanel : ComponentBase
{
    /// <summary>
    /// Data for the Kind combo box in the adjustment form. The combo shows each option's Text and
    /// writes its Value into newKind, so these two entries are the only kinds a user can pick
    /// there.
    /// </summary>
    private static readonly IReadOnlyList<KindOption> KindOptions =
    [
        new(PayrollAdjustmentKind.Earning, "Earning"),
        new(PayrollAdjustmentKind.Deduction, "Deduction")
    ];

    /// <summary>
    /// The combo box names these two properties by string through TextFieldName and ValueFieldName,
    /// so renaming either one breaks that binding without a compile error.
    /// </summary>
    private sealed record KindOption(PayrollAdjustmentKind Value, string Text);

    /// <summary>
    /// The run being shown. OnParametersSetAsync compares this with loadedFor, so only a change of
    /// RunId reloads the panel and resets its selection; setting the same value again does nothing.
    /// </summary>
    [Parameter, EditorRequired]
    public int RunId { get; set; }

    /// <summary>Whether this company's books are set to post to - the Post and Reverse buttons follow it.</summary>
    [Parameter]
    public bool AccountingEnabled { get; set; }

    /// <summary>
    /// Raised after each action that completes: generate, finalise, add or remove an adjustment,
    /// post, and reverse. It is not raised when RunAsync turns a service error into a toast.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Cascaded by the host. When it is absent, userName stays null and null is what the payroll
    /// and accounting services receive as the acting user.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [Inject] private System.TimeProvider Clock { get; set; } = default!;
    /// <summary>
    /// Used by the Toast helper and, directly, for the longer-lived toast that lists ledger
    /// accounts created while posting.
    /// </summary>
    [Inject] private IToastNotificationService Toasts { get; set; } = default!;
    /// <summary>
    /// Resolves PayrollAccountingService and the DbContext factory at the moment each is used,
    /// instead of injecting them as properties.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private PayrollService Payroll { get; set; } = default!;

    /// <summary>
    /// Null until the first load finishes, and again whenever LoadAsync returns null. While it is
    /// null, BuildRenderTree renders only the loading text.
    /// </summary>
    private PayrollRun? run;
    /// <summary>
    /// Filled from Payroll.DepartmentTotalsAsync on each successful reload and bound to the
    /// department grid.
    /// </summary>
    private List<DepartmentTotal> totals = [];
    /// <summary>
    /// Employee ids returned by ExitRules.OnHoldAsync for the run's PeriodEnd. A pay line whose
    /// EmployeeId is in this set gets a warning badge in the Employee column.
    /// </summary>
    private HashSet<int> onHold = [];
    /// <summary>
    /// The line whose detail pane is shown. It is always set together with selectedId, and
    /// ReloadAsync looks it up again from selectedId.
    /// </summary>
    private PayrollLine? selected;
    /// <summary>
    /// Id of the selected line, where 0 means nothing is selected. It outlives reloads, so the row
    /// highlight in OnCustomizeLine and the re-lookup in ReloadAsync both depend on it.
    /// </summary>
    private int selectedId;
    /// <summary>
    /// A sorted copy of run.Postings that the Accounting grid binds to. The check for an empty list
    /// in RenderPostings reads run.Postings instead.
    /// </summary>
    private List<PayrollPosting> postings = [];
    /// <summary>
    /// RunId of the last load. It starts at 0, so the first parameter set with a nonzero RunId
    /// triggers a load.
    /// </summary>
    private int loadedFor;
    /// <summary>
    /// Read once for each change of RunId and passed to every service call as the acting user.
    /// </summary>
    private string? userName;
    /// <summary>
    /// True while one RunAsync action is in flight. It disables the action buttons and makes a
    /// second call return at once.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Input state of the adjustment form. After a successful add, the description and amount are
    /// cleared, but the kind keeps its last choice.
    /// </summary>
    private PayrollAdjustmentKind newKind = PayrollAdjustmentKind.Earning;
    private string? newDescription;
    private decimal newAmount;
    /// <summary>
    /// When true, the reversal form is rendered under the action buttons. The Reverse posting
    /// button sets it, and Cancel or a successful reversal clears it.
    /// </summary>
    private bool reversing;
    /// <summary>
    /// Passed to ReverseAsync as it stands. The field's placeholder tells the user that leaving it
    /// empty means each voucher's own date.
    /// </summary>
    private DateTime? reversalDate;
    private string? reversalReason;

    /// <summary>
    /// Count from PendingCountAsync, refreshed on every reload, and 0 when accounting is off. The
    /// Post button is enabled only while this is above zero.
    /// </summary>
    private int pending;

    /// <summary>The vouchers the run's books still hold, whatever state the run is in.</summary>
    private int LiveCount => run?.Postings.Count(p => p.Status == PayrollPostingStatus.Posted) ?? 0;

    /// <summary>
    /// Sequence numbers are written by hand and must stay fixed for each source position so that
    /// Blazor's diff matches elements between renders. The helpers use ranges that do not overlap,
    /// and AddAmountColumn wraps its numbers in a region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (run is null)
        {
            builder.AddMarkupContent(0, "<p class=\"text-muted small\">Loading the run ...</p>");
            return;
        }

        // Copying run to a local means this render pass and the lambdas it creates, such as the
        // Remove button cells, work on one run object even if a later reload assigns a new value
        // to the field.
        var current = run;

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "hr-payroll-panel");
        builder.AddAttribute(3, "id", "payrollPanel");

        RenderHeader(builder, current);
        RenderActions(builder, current);

        // The reversal form sits between the action buttons and the lines. Its visibility depends
        // only on the reversing flag.
        if (reversing)
        {
            RenderReverseForm(builder, current);
        }

        // A run without lines shows only the empty-state hint. The totals, both grids and the
        // detail pane are skipped until Generate lines fills the run.
        if (current.Lines.Count == 0)
        {
            builder.OpenComponent<EmptyState>(114);
            builder.AddComponentParameter(115, "Id", "payrollNoLines");
            builder.AddComponentParameter(116, "Text", "No lines yet - choose Generate lines to work out every employee's pay for the month.");
            builder.CloseComponent();
        }
        else
        {
            RenderTotals(builder, current);
            RenderDepartmentTotals(builder);
            RenderLines(builder, current);

            // The detail pane appears only after a row click has set selected, and only while the
            // reloaded run still contains a line with that id.
            var line = selected;
            if (line is not null)
            {
                RenderLineDetail(builder, current, line);
            }
        }

        // A draft run that has never been posted shows no Accounting section at all. A finalised
        // run shows it even when empty, so the user sees the "not posted yet" note.
        if (AccountingEnabled && (current.IsFinalised || current.Postings.Count > 0))
        {
            RenderPostings(builder, current);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the serial number and period, and then either a Finalised badge with its time and user
    /// or a Draft badge. Both badges use the same element id so that one locator finds either
    /// state.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder builder, PayrollRun current)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center gap-2 flex-wrap mb-2");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "fw-semibold");
        builder.AddContent(8, current.SerialNumber);
        builder.AddContent(9, " - ");
        builder.AddContent(10, current.PeriodLabel);
        builder.CloseElement();

        if (current.IsFinalised)
        {
            builder.OpenComponent<StatusBadge>(11);
            builder.AddComponentParameter(12, "Tone", BadgeTone.Ok);
            builder.AddComponentParameter(13, "Id", "payrollStatus");
            builder.AddComponentParameter(14, "Text", "Finalised");
            builder.CloseComponent();

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "small text-muted");
            // The finalised time is converted through ClientTime.ToClient and formatted with the
            // general short pattern. A null FinalisedUtc adds no text, leaving just the separator
            // space.
            builder.AddContent(18, current.FinalisedUtc is { } finalised ? ClientTime.ToClient(finalised).ToString("g") : null);
            builder.AddContent(19, " ");
            // The "by" part is left out when FinalisedBy is null or empty, so the line then reads
            // only the time and "locked".
            builder.AddContent(20, string.IsNullOrEmpty(current.FinalisedBy) ? null : "by " + current.FinalisedBy);
            builder.AddContent(21, " - locked");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<StatusBadge>(22);
            builder.AddComponentParameter(23, "Tone", BadgeTone.Info);
            builder.AddComponentParameter(24, "Id", "payrollStatus");
            builder.AddComponentParameter(25, "Text", "Draft");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one of three button sets. A draft gets Generate and Finalise. A finalised run with
    /// accounting on gets Post, plus Reverse when live vouchers exist. A finalised run with
    /// accounting off gets an empty container.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder, PayrollRun current)
    {
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "d-flex gap-2 flex-wrap mb-2");
        builder.AddAttribute(29, "id", "payrollActions");

        if (!current.IsFinalised)
        {
            builder.OpenComponent<DxButton>(30);
            // The same button both creates lines and recalculates them; only its label changes,
            // depending on whether the run already has lines.
            builder.AddComponentParameter(31, "Text", current.Lines.Count == 0 ? "Generate lines" : "Recalculate lines");
            builder.AddComponentParameter(32, "CssClass", "payroll-generate-btn");
            builder.AddComponentParameter(33, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync));
            builder.AddComponentParameter(34, "Enabled", !busy);
            builder.AddComponentParameter(35, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(36, "SizeMode", (SizeMode?)SizeMode.Small);
            builder.AddComponentParameter(37, "title", "Works every employee's basic pay out again from the pay rate and the month's attendance; your extra lines are kept");
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(39);
            builder.AddComponentParameter(40, "Text", "Finalise payroll");
            builder.AddComponentParameter(41, "CssClass", "payroll-finalise-btn");
            builder.AddComponentParameter(42, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, FinaliseAsync));
            builder.AddComponentParameter(43, "Enabled", !busy);
            builder.AddComponentParameter(44, "RenderStyle", ButtonRenderStyle.Primary);
            builder.AddComponentParameter(45, "SizeMode", (SizeMode?)SizeMode.Small);
            builder.AddComponentParameter(46, "title", "Locks the run: nothing in it can change afterwards");
            builder.CloseComponent();
        }
        else if (AccountingEnabled)
        {
            builder.OpenComponent<DxButton>(47);
            builder.AddComponentParameter(48, "Text", "Post to Accounting");
            builder.AddComponentParameter(49, "CssClass", "payroll-post-btn");
            builder.AddComponentParameter(50, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, PostAsync));
            // Post stays disabled when PendingCountAsync reported nothing left to post. Because
            // pending is refetched on each reload, the button follows the state after every
            // action.
            builder.AddComponentParameter(51, "Enabled", !busy && pending > 0);
            builder.AddComponentParameter(52, "RenderStyle", ButtonRenderStyle.Primary);
            builder.AddComponentParameter(53, "SizeMode", (SizeMode?)SizeMode.Small);
            builder.AddComponentParameter(54, "title", "Makes one Journal voucher per cost centre in the books of the financial year that contains the pay date");
            builder.CloseComponent();

            // LiveCount counts postings whose status is Posted. When every voucher has been
            // reversed, the Reverse button disappears and only Post remains.
            if (LiveCount > 0)
            {
                builder.OpenComponent<DxButton>(55);
                builder.AddComponentParameter(56, "Text", "Reverse posting");
                builder.AddComponentParameter(57, "CssClass", "payroll-reverse-btn");
                // This only opens the reversal form. Nothing is reversed until the form's Reverse
                // button calls ReverseAsync.
                builder.AddComponentParameter(58, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { reversing = true; }));
                builder.AddComponentParameter(59, "Enabled", !busy);
                builder.AddComponentParameter(60, "RenderStyle", ButtonRenderStyle.Secondary);
                builder.AddComponentParameter(61, "SizeMode", (SizeMode?)SizeMode.Small);
                builder.AddComponentParameter(62, "title", "Reverses the vouchers so the run can be posted again");
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A small form for an optional reversal date and reason, with confirm and cancel buttons. Both
    /// inputs are bound straight to fields, so their values survive re-renders while the form is
    /// open.
    /// </summary>
    private void RenderReverseForm(RenderTreeBuilder builder, PayrollRun current)
    {
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "hr-card-form mb-2");
        builder.AddAttribute(65, "id", "payrollReverseForm");
        builder.AddAttribute(66, "data-vk-autofocus");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "fw-semibold mb-1");
        builder.AddContent(69, "Reverse the posting of ");
        builder.AddContent(70, current.SerialNumber);
        builder.CloseElement();

        builder.OpenComponent<DxFormLayout>(72);
        builder.AddComponentParameter(73, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(74, "CaptionPosition", CaptionPosition.Vertical);
        // Each editor is bound through a value parameter, a changed callback that writes the
        // field, and an expression that names the same field for the editor's field identity.
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayoutItem>(76);
            form.AddComponentParameter(77, "Caption", "Reversal date");
            form.AddComponentParameter(78, "ColSpanMd", 3);
            form.AddAttribute(79, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime?>>(80);
                item.AddComponentParameter(81, "InputId", "payrollReversalDateInput");
                item.AddComponentParameter(82, "Required", (bool?)false);
                item.AddComponentParameter(83, "NullText", "#each voucher's own date");
                item.AddComponentParameter(84, "Date", reversalDate);
                item.AddComponentParameter(85, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => { reversalDate = value; }));
                item.AddComponentParameter(86, "DateExpression", (Expression<Func<DateTime?>>)(() => reversalDate));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(88);
            form.AddComponentParameter(89, "Caption", "Reason");
            form.AddComponentParameter(90, "ColSpanMd", 9);
            form.AddAttribute(91, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(92);
                item.AddComponentParameter(93, "InputId", "payrollReversalReasonInput");
                item.AddComponentParameter(94, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(95, "NullText", "#optional");
                item.AddComponentParameter(96, "Text", reversalReason);
                item.AddComponentParameter(97, "TextChanged", EventCallback.Factory.Create<string>(this, value => { reversalReason = value; }));
                item.AddComponentParameter(98, "TextExpression", (Expression<Func<string?>>)(() => reversalReason));
                item.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "mt-2 d-flex gap-2");

        builder.OpenComponent<DxButton>(102);
        builder.AddComponentParameter(103, "Text", "Reverse");
        builder.AddComponentParameter(104, "CssClass", "payroll-reverse-confirm-btn");
        builder.AddComponentParameter(105, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ReverseAsync));
        builder.AddComponentParameter(106, "Enabled", !busy);
        builder.AddComponentParameter(107, "RenderStyle", ButtonRenderStyle.Primary);
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(109);
        builder.AddComponentParameter(110, "Text", "Cancel");
        builder.AddComponentParameter(111, "CssClass", "payroll-reverse-cancel-btn");
        // Cancel only hides the form. A date or reason already typed stays in the fields and
        // reappears when the form is opened again, because only a successful reversal clears them.
        // This button is not disabled by busy.
        builder.AddComponentParameter(112, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { reversing = false; }));
        builder.AddComponentParameter(113, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Every figure is summed over all lines on each render and formatted N2. For example, two
    /// lines with basic amounts 1000 and 1500 show "basic 2,500.00" in a culture that uses comma
    /// grouping.
    /// </summary>
    private static void RenderTotals(RenderTreeBuilder builder, PayrollRun current)
    {
        var lines = current.Lines;

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "small mb-1");
        builder.AddAttribute(119, "id", "payrollTotals");

        builder.OpenElement(120, "strong");
        builder.AddContent(121, lines.Count);
        builder.AddContent(122, " employees");
        builder.CloseElement();

        builder.AddContent(123, " - basic ");
        builder.AddContent(124, lines.Sum(l => l.BasicAmount).ToString("N2"));
        builder.AddContent(125, ", ");

        // The overtime figure appears only when at least one line has overtime above zero;
        // otherwise the text goes straight from basic to extra earnings.
        if (lines.Any(l => l.OvertimeAmount > 0))
        {
            builder.OpenElement(126, "span");
            builder.AddAttribute(127, "id", "payrollOvertime");
            builder.AddContent(128, "overtime ");
            builder.AddContent(129, lines.Sum(l => l.OvertimeAmount).ToString("N2"));
            builder.AddContent(130, ", ");
            builder.CloseElement();
        }

        builder.AddContent(131, "extra earnings ");
        builder.AddContent(132, lines.Sum(l => l.OtherEarnings).ToString("N2"));
        builder.AddContent(133, ", deductions ");
        builder.AddContent(134, lines.Sum(l => l.TotalDeductions).ToString("N2"));

        // If any one of the four automatic deductions is positive on any line, all four totals are
        // printed, including those that sum to zero.
        if (lines.Any(l => l.PfEsi > 0 || l.Savings > 0 || l.Tds > 0 || l.ProfessionalTax > 0))
        {
            builder.OpenElement(135, "span");
            builder.AddAttribute(136, "id", "payrollAutoDeductions");
            builder.AddContent(137, "(PF and ESI ");
            builder.AddContent(138, lines.Sum(l => l.PfEsi).ToString("N2"));
            builder.AddContent(139, ", professional tax ");
            builder.AddContent(140, lines.Sum(l => l.ProfessionalTax).ToString("N2"));
            builder.AddContent(141, ", savings ");
            builder.AddContent(142, lines.Sum(l => l.Savings).ToString("N2"));
            builder.AddContent(143, ", income tax ");
            builder.AddContent(144, lines.Sum(l => l.Tds).ToString("N2"));
            builder.AddContent(145, ")");
            builder.CloseElement();
        }

        // Savings paid back and allowance claims each appear only when some line has a positive
        // amount for them.
        if (lines.Any(l => l.SavingsPaidBack > 0))
        {
            builder.OpenElement(146, "span");
            builder.AddAttribute(147, "id", "payrollPaidBack");
            builder.AddContent(148, ", savings paid back ");
            builder.AddContent(149, lines.Sum(l => l.SavingsPaidBack).ToString("N2"));
            builder.CloseElement();
        }

        if (lines.Any(l => l.Reimbursements > 0))
        {
            builder.OpenElement(150, "span");
            builder.AddAttribute(151, "id", "payrollClaims");
            builder.AddContent(152, ", allowance claims ");
            builder.AddContent(153, lines.Sum(l => l.Reimbursements).ToString("N2"));
            builder.CloseElement();
        }

        builder.AddContent(154, " , ");
        builder.OpenElement(155, "strong");
        builder.AddContent(156, "net pay ");
        builder.AddContent(157, lines.Sum(l => l.NetPay).ToString("N2"));
        builder.CloseElement();

        // The employer's PF and ESI are printed after net pay, in muted text.
        if (lines.Any(l => l.EmployerContribution > 0))
        {
            builder.OpenElement(158, "span");
            builder.AddAttribute(159, "class", "text-muted");
            builder.AddAttribute(160, "id", "payrollEmployerShare");
            builder.AddContent(161, " - employer's PF and ESI on top ");
            builder.AddContent(162, lines.Sum(l => l.EmployerContribution).ToString("N2"));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Binds the totals field to a grid. The refresh command reloads the whole panel, and each
    /// FieldName must match a DepartmentTotal property name as a string.
    /// </summary>
    private void RenderDepartmentTotals(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(163, "<div class=\"fw-semibold mt-2\">Department totals</div>");

        builder.OpenComponent<StandardGrid<DepartmentTotal>>(164);
        builder.AddComponentParameter(165, "Items", (IReadOnlyList<DepartmentTotal>)totals);
        builder.AddComponentParameter(166, "OnRefresh", EventCallback.Factory.Create(this, ReloadAsync));
        builder.AddComponentParameter(167, "CssClass", "related-records-grid hr-payroll-totals");
        builder.AddComponentParameter(168, "FocusedRowEnabled", false);
        builder.AddAttribute(169, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(170);
            columns.AddComponentParameter(171, "FieldName", "DepartmentName");
            columns.AddComponentParameter(172, "Caption", "Department");
            columns.AddComponentParameter(173, "MinWidth", 160);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(175);
            columns.AddComponentParameter(176, "FieldName", "Employees");
            columns.AddComponentParameter(177, "Width", "100px");
            columns.AddComponentParameter(178, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();

            columns.OpenComponent<AmountColumn>(180);
            columns.AddComponentParameter(181, "FieldName", "Gross");
            columns.CloseComponent();

            columns.OpenComponent<AmountColumn>(183);
            columns.AddComponentParameter(184, "FieldName", "Deductions");
            columns.CloseComponent();

            columns.OpenComponent<AmountColumn>(186);
            columns.AddComponentParameter(187, "FieldName", "Net");
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The hint about clicking a line appears only on a draft run, because only a draft's detail
    /// pane has the add form and Remove buttons.
    /// </summary>
    private void RenderLines(RenderTreeBuilder builder, PayrollRun current)
    {
        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "fw-semibold mt-3");
        builder.AddContent(190, "Pay lines ");
        builder.AddContent(191, current.IsFinalised ? null : "- click a line to add earnings or deductions");
        builder.CloseElement();

        builder.OpenComponent<StandardGrid<PayrollLine>>(193);
        builder.AddComponentParameter(194, "Items", (IReadOnlyList<PayrollLine>)current.Lines);
        builder.AddComponentParameter(195, "OnRefresh", EventCallback.Factory.Create(this, ReloadAsync));
        builder.AddComponentParameter(196, "CssClass", "related-records-grid hr-payroll-lines");
        builder.AddComponentParameter(197, "FocusedRowEnabled", false);
        // A row click sets the selection, and CustomizeElement then highlights the row whose Id
        // equals selectedId.
        builder.AddComponentParameter(198, "RowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, OnLineClick));
        builder.AddComponentParameter(199, "CustomizeElement", new Action<GridCustomizeElementEventArgs>(OnCustomizeLine));
        // Builds one text for each line from the code, name, basis and N2 amounts. This is the
        // only text the SearchText parameter receives about a line.
        builder.AddComponentParameter(200, "SearchText", new Func<PayrollLine, string>(l =>
            $"{l.Employee?.SerialNumber} {l.Employee?.Name} {BasisText(l)} {l.BasicAmount:N2} {l.OtherEarnings:N2} {l.TotalDeductions:N2} {l.NetPay:N2}"));
        builder.AddAttribute(201, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(202);
            columns.AddComponentParameter(203, "Caption", "Code");
            columns.AddComponentParameter(204, "Width", "90px");
            columns.AddAttribute(205, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                content.AddContent(206, ((PayrollLine)cell.DataItem).Employee?.SerialNumber);
            }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(208);
            columns.AddComponentParameter(209, "Caption", "Employee");
            columns.AddComponentParameter(210, "MinWidth", 150);
            columns.AddAttribute(211, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                var line = (PayrollLine)cell.DataItem;
                content.AddContent(212, line.Employee?.Name);
                // The badge depends on onHold, which is evaluated at the run's PeriodEnd during
                // reload, not at the time of rendering.
                if (onHold.Contains(line.EmployeeId))
                {
                    content.OpenComponent<StatusBadge>(213);
                    content.AddComponentParameter(214, "Tone", BadgeTone.Warn);
                    content.AddComponentParameter(215, "Text", "Hold - no due pending");
                    content.AddComponentParameter(216, "CssClass", "ms-1");
                    content.CloseComponent();
                }
            }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(218);
            columns.AddComponentParameter(219, "Caption", "Basis");
            columns.AddComponentParameter(220, "MinWidth", 200);
            columns.AddAttribute(221, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                content.AddContent(222, BasisText((PayrollLine)cell.DataItem));
            }));
            columns.CloseComponent();

            // Each call gets a starting sequence five apart. AddAmountColumn's region restarts the
            // inner numbering, so these outer values only need to be distinct from one another.
            AddAmountColumn(columns, 224, "BasicAmount", "Basic", "110px");
            AddAmountColumn(columns, 229, "OvertimeAmount", "Overtime", "100px");
            AddAmountColumn(columns, 234, "OtherEarnings", "Earnings", "110px");
            AddAmountColumn(columns, 239, "PfEsi", "PF + ESI", "100px");
            AddAmountColumn(columns, 244, "ProfessionalTax", "Prof. tax", "95px");
            AddAmountColumn(columns, 249, "Savings", "Savings", "100px");
            AddAmountColumn(columns, 254, "Tds", "TDS", "95px");
            AddAmountColumn(columns, 259, "TotalDeductions", "Deductions", "110px");
            AddAmountColumn(columns, 264, "SavingsPaidBack", "Paid back", "100px");
            AddAmountColumn(columns, 269, "Reimbursements", "Claims", "95px");

            columns.OpenComponent<AmountColumn>(274);
            columns.AddComponentParameter(275, "FieldName", "NetPay");
            columns.AddComponentParameter(276, "Caption", "Net pay");
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region gives the inner sequence numbers 0 to 3 their own scope. That lets the same
    /// helper be called many times in one fragment without repeating a sequence number at the same
    /// level.
    /// </summary>
    private static void AddAmountColumn(RenderTreeBuilder columns, int sequence, string fieldName, string caption, string width)
    {
        columns.OpenRegion(sequence);
        columns.OpenComponent<AmountColumn>(0);
        columns.AddComponentParameter(1, "FieldName", fieldName);
        columns.AddComponentParameter(2, "Caption", caption);
        columns.AddComponentParameter(3, "Width", width);
        columns.CloseComponent();
        columns.CloseRegion();
    }

    /// <summary>
    /// Shows what the run itself worked out for the line, then the user-added adjustments, then the
    /// add form if the run is still a draft.
    /// </summary>
    private void RenderLineDetail(RenderTreeBuilder builder, PayrollRun current, PayrollLine line)
    {
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "class", "hr-card-form mt-2");
        builder.AddAttribute(279, "id", "payrollLineDetail");

        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "fw-semibold mb-1");
        builder.AddContent(282, line.Employee?.SerialNumber);
        builder.AddContent(283, " ");
        builder.AddContent(284, line.Employee?.Name);
        builder.AddContent(285, " - earnings and deductions");
        builder.CloseElement();

        // The "worked out by the run" strip is rendered only when one of these eight amounts is
        // positive. Inside it, each part still checks its own amount.
        if (line.PfEsi > 0 || line.ProfessionalTax > 0 || line.Savings > 0 || line.Tds > 0
            || line.SavingsPaidBack > 0 || line.EmployerContribution > 0 || line.Reimbursements > 0 || line.OvertimeAmount > 0)
        {
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "small text-muted mb-1");
            builder.AddAttribute(288, "id", "payrollLineAutomatic");
            builder.AddContent(289, "Worked out by the run: ");

            // Overtime hours use the "0.##" format, so 2.5 hours shows as "2.5" and 3 hours as
            // "3".
            if (line.OvertimeAmount > 0)
            {
                builder.OpenElement(290, "span");
                builder.AddContent(291, "Overtime ");
                builder.AddContent(292, line.OvertimeHours.ToString("0.##"));
                builder.AddContent(293, " hour(s) = ");
                builder.AddContent(294, line.OvertimeAmount.ToString("N2"));
                builder.AddContent(295, "; ");
                builder.CloseElement();
            }

            // PF and ESI are each shown with the wages they were computed on, taken from PfWages
            // and EsiWages.
            if (line.PfEmployee > 0)
            {
                builder.OpenElement(296, "span");
                builder.AddContent(297, "PF ");
                builder.AddContent(298, line.PfEmployee.ToString("N2"));
                builder.AddContent(299, " (on ");
                builder.AddContent(300, line.PfWages.ToString("N2"));
                builder.AddContent(301, "); ");
                builder.CloseElement();
            }

            if (line.EsiEmployee > 0)
            {
                builder.OpenElement(302, "span");
                builder.AddContent(303, "ESI ");
                builder.AddContent(304, line.EsiEmployee.ToString("N2"));
                builder.AddContent(305, " (on ");
                builder.AddContent(306, line.EsiWages.ToString("N2"));
                builder.AddContent(307, "); ");
                builder.CloseElement();
            }

            // Professional tax is shown against the line's gross amount.
            if (line.ProfessionalTax > 0)
            {
                builder.OpenElement(308, "span");
                builder.AddContent(309, "Professional tax ");
                builder.AddContent(310, line.ProfessionalTax.ToString("N2"));
                builder.AddContent(311, " (on gross ");
                builder.AddContent(312, line.Gross.ToString("N2"));
                builder.AddContent(313, "); ");
                builder.CloseElement();
            }

            if (line.FestivalFund > 0)
            {
                builder.OpenElement(314, "span");
                builder.AddContent(315, "Festival fund ");
                builder.AddContent(316, line.FestivalFund.ToString("N2"));
                builder.AddContent(317, "; ");
                builder.CloseElement();
            }

            if (line.KittySavings > 0)
            {
                builder.OpenElement(318, "span");
                builder.AddContent(319, "Kitty savings ");
                builder.AddContent(320, line.KittySavings.ToString("N2"));
                builder.AddContent(321, "; ");
                builder.CloseElement();
            }

            if (line.Tds > 0)
            {
                builder.OpenElement(322, "span");
                builder.AddContent(323, "Income tax (TDS) ");
                builder.AddContent(324, line.Tds.ToString("N2"));
                builder.AddContent(325, "; ");
                builder.CloseElement();
            }

            if (line.FestivalFundPayout > 0)
            {
                builder.OpenElement(326, "span");
                builder.AddContent(327, "Festival fund paid back ");
                builder.AddContent(328, line.FestivalFundPayout.ToString("N2"));
                builder.AddContent(329, "; ");
                builder.CloseElement();
            }

            if (line.KittySavingsPayout > 0)
            {
                builder.OpenElement(330, "span");
                builder.AddContent(331, "Kitty savings paid back ");
                builder.AddContent(332, line.KittySavingsPayout.ToString("N2"));
                builder.AddContent(333, "; ");
                builder.CloseElement();
            }

            if (line.Reimbursements > 0)
            {
                builder.OpenElement(334, "span");
                builder.AddContent(335, "Allowance claims ");
                builder.AddContent(336, line.Reimbursements.ToString("N2"));
                builder.AddContent(337, "; ");
                builder.CloseElement();
            }

            // The condition uses the combined EmployerContribution, but the text shows the PF and
            // ESI parts separately.
            if (line.EmployerContribution > 0)
            {
                builder.OpenElement(338, "span");
                builder.AddContent(339, "employer's PF ");
                builder.AddContent(340, line.PfEmployer.ToString("N2"));
                builder.AddContent(341, " and ESI ");
                builder.AddContent(342, line.EsiEmployer.ToString("N2"));
                builder.AddContent(343, " on top.");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Adjustments are read from the loaded line, so a newly added or removed adjustment shows
        // here only after ReloadAsync.
        if (line.Adjustments.Count == 0)
        {
            builder.OpenComponent<EmptyState>(344);
            builder.AddComponentParameter(345, "CssClass", "mb-1");
            builder.AddComponentParameter(346, "Text", "None added.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<DxGrid>(347);
            builder.AddComponentParameter(348, "TextWrapEnabled", false);
            builder.AddComponentParameter(349, "Data", line.Adjustments);
            builder.AddComponentParameter(350, "CssClass", "related-records-grid");
            builder.AddComponentParameter(351, "PagerVisible", false);
            builder.AddComponentParameter(352, "ShowFilterRow", false);
            builder.AddComponentParameter(353, "FocusedRowEnabled", false);
            builder.AddAttribute(354, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DxGridDataColumn>(355);
                columns.AddComponentParameter(356, "Caption", "Kind");
                columns.AddComponentParameter(357, "Width", "110px");
                columns.AddAttribute(358, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                {
                    content.AddContent(359, ((PayrollAdjustment)cell.DataItem).Kind);
                }));
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(361);
                columns.AddComponentParameter(362, "FieldName", "Description");
                columns.AddComponentParameter(363, "MinWidth", 200);
                columns.CloseComponent();

                columns.OpenComponent<AmountColumn>(365);
                columns.AddComponentParameter(366, "FieldName", "Amount");
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(368);
                columns.AddComponentParameter(369, "Caption", " ");
                columns.AddComponentParameter(370, "Width", "100px");
                columns.AddAttribute(371, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                {
                    // On a finalised run the action cell stays empty, so there is no Remove
                    // button. The captured current decides this for the render pass that built the
                    // cell.
                    if (current.IsFinalised)
                    {
                        return;
                    }

                    var adjustment = (PayrollAdjustment)cell.DataItem;
                    content.OpenComponent<DxButton>(372);
                    content.AddComponentParameter(373, "Text", "Remove");
                    content.AddComponentParameter(374, "CssClass", "payroll-adjustment-remove-btn");
                    content.AddComponentParameter(375, "SizeMode", (SizeMode?)SizeMode.Small);
                    // The adjustment is captured for each cell, so the click removes that row's Id
                    // even after the grid re-renders.
                    content.AddComponentParameter(376, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAdjustmentAsync(adjustment.Id)));
                    content.AddComponentParameter(377, "RenderStyle", ButtonRenderStyle.Secondary);
                    content.AddComponentParameter(378, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                    content.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        if (!current.IsFinalised)
        {
            RenderAdjustmentForm(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The three inputs write newKind, newDescription and newAmount. Add line passes them, with the
    /// selected line's Id, to AddAdjustmentAsync.
    /// </summary>
    private void RenderAdjustmentForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(379);
        builder.AddComponentParameter(380, "CssClass", "w-100 floating-form mt-2");
        builder.AddComponentParameter(381, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(382, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayoutItem>(383);
            form.AddComponentParameter(384, "Caption", "Kind");
            form.AddComponentParameter(385, "ColSpanMd", 3);
            form.AddAttribute(386, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxComboBox<KindOption, PayrollAdjustmentKind>>(387);
                item.AddComponentParameter(388, "Data", KindOptions);
                item.AddComponentParameter(389, "TextFieldName", "Text");
                item.AddComponentParameter(390, "ValueFieldName", "Value");
                item.AddComponentParameter(391, "InputId", "adjustmentKindInput");
                item.AddComponentParameter(392, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(393, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                item.AddComponentParameter(394, "FilteringMode", DataGridFilteringMode.Contains);
                item.AddComponentParameter(395, "Value", newKind);
                item.AddComponentParameter(396, "ValueChanged", EventCallback.Factory.Create<PayrollAdjustmentKind>(this, value => { newKind = value; }));
                item.AddComponentParameter(397, "ValueExpression", (Expression<Func<PayrollAdjustmentKind>>)(() => newKind));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(399);
            form.AddComponentParameter(400, "Caption", "Description");
            form.AddComponentParameter(401, "ColSpanMd", 6);
            form.AddAttribute(402, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(403);
                item.AddComponentParameter(404, "InputId", "adjustmentDescriptionInput");
                item.AddComponentParameter(405, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(406, "NullText", "#e.g. Overtime, Advance recovered");
                item.AddComponentParameter(407, "Text", newDescription);
                item.AddComponentParameter(408, "TextChanged", EventCallback.Factory.Create<string>(this, value => { newDescription = value; }));
                item.AddComponentParameter(409, "TextExpression", (Expression<Func<string?>>)(() => newDescription));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(411);
            form.AddComponentParameter(412, "Caption", "Amount");
            form.AddComponentParameter(413, "ColSpanMd", 3);
            form.AddAttribute(414, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxSpinEdit<decimal>>(415);
                // The editor allows only amounts from 0 up to 9999999999999. Whether an entry is
                // an earning or a deduction is chosen separately through Kind.
                item.AddComponentParameter(416, "MinValue", 0m);
                item.AddComponentParameter(417, "MaxValue", 9999999999999m);
                item.AddComponentParameter(418, "DisplayFormat", "N2");
                item.AddComponentParameter(419, "ShowSpinButtons", false);
                item.AddComponentParameter(420, "InputId", "adjustmentAmountInput");
                item.AddComponentParameter(421, "CssClass", "amount-field");
                item.AddComponentParameter(422, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(423, "Value", newAmount);
                item.AddComponentParameter(424, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { newAmount = value; }));
                item.AddComponentParameter(425, "ValueExpression", (Expression<Func<decimal>>)(() => newAmount));
                item.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(427, "div");
        builder.AddAttribute(428, "class", "mt-2");
        builder.OpenComponent<DxButton>(429);
        builder.AddComponentParameter(430, "Text", "Add line");
        builder.AddComponentParameter(431, "CssClass", "payroll-adjustment-add-btn");
        builder.AddComponentParameter(432, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdjustmentAsync));
        builder.AddComponentParameter(433, "Enabled", !busy);
        builder.AddComponentParameter(434, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(435, "SizeMode", (SizeMode?)SizeMode.Small);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The empty check reads run.Postings, while the grid binds the sorted postings list that
    /// ReloadAsync built from the same collection.
    /// </summary>
    private void RenderPostings(RenderTreeBuilder builder, PayrollRun current)
    {
        builder.AddMarkupContent(436, "<div class=\"fw-semibold mt-3\">Accounting</div>");

        if (current.Postings.Count == 0)
        {
            builder.AddMarkupContent(437, "<p class=\"text-muted small\" id=\"payrollNotPosted\">Not posted to Accounting yet.</p>");
            return;
        }

        builder.OpenComponent<StandardGrid<PayrollPosting>>(438);
        builder.AddComponentParameter(439, "Items", (IReadOnlyList<PayrollPosting>)postings);
        builder.AddComponentParameter(440, "OnRefresh", EventCallback.Factory.Create(this, ReloadAsync));
        builder.AddComponentParameter(441, "CssClass", "related-records-grid hr-payroll-postings");
        builder.AddComponentParameter(442, "FocusedRowEnabled", false);
        builder.AddAttribute(443, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(444);
            columns.AddComponentParameter(445, "Caption", "Voucher");
            columns.AddComponentParameter(446, "Width", "130px");
            columns.AddAttribute(447, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                var posting = (PayrollPosting)cell.DataItem;
                content.OpenElement(448, "a");
                content.AddAttribute(449, "class", "payroll-voucher-link");
                // The voucher number is escaped with EscapeDataString so that characters such as a
                // slash or ampersand survive in the query string of the journal link.
                content.AddAttribute(450, "href", "/accounting/journal?open=" + Uri.EscapeDataString(posting.VoucherNumber));
                content.AddAttribute(451, "title", "Open the voucher (in the current financial year's books)");
                content.AddContent(452, posting.VoucherNumber);
                content.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(454);
            columns.AddComponentParameter(455, "FieldName", "CostCentreName");
            columns.AddComponentParameter(456, "Caption", "Cost centre");
            columns.AddComponentParameter(457, "MinWidth", 140);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(459);
            columns.AddComponentParameter(460, "FieldName", "YearName");
            columns.AddComponentParameter(461, "Caption", "Year");
            columns.AddComponentParameter(462, "Width", "90px");
            columns.CloseComponent();

            columns.OpenComponent<DateColumn>(464);
            columns.AddComponentParameter(465, "FieldName", "VoucherDate");
            columns.AddComponentParameter(466, "Caption", "Date");
            columns.CloseComponent();

            columns.OpenComponent<AmountColumn>(468);
            columns.AddComponentParameter(469, "FieldName", "Amount");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(471);
            columns.AddComponentParameter(472, "Caption", "Status");
            columns.AddComponentParameter(473, "Width", "170px");
            columns.AddAttribute(474, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                var posting = (PayrollPosting)cell.DataItem;
                // Any status other than Posted is drawn as a danger badge reading "Reversed", with
                // the reversal voucher's number in brackets.
                if (posting.Status == PayrollPostingStatus.Posted)
                {
                    content.OpenComponent<StatusBadge>(475);
                    content.AddComponentParameter(476, "Tone", BadgeTone.Ok);
                    content.AddComponentParameter(477, "data-status", "posted");
                    content.AddComponentParameter(478, "Text", "Posted");
                    content.CloseComponent();
                    return;
                }

                content.OpenComponent<StatusBadge>(479);
                content.AddComponentParameter(480, "Tone", BadgeTone.Danger);
                content.AddComponentParameter(481, "data-status", "reversed");
                content.AddAttribute(482, "ChildContent", (RenderFragment)(badge =>
                {
                    badge.AddContent(483, "Reversed (");
                    badge.AddContent(484, posting.ReversalVoucherNumber);
                    badge.AddContent(485, ")");
                }));
                content.CloseComponent();
            }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(487);
            columns.AddComponentParameter(488, "Caption", "By");
            columns.AddComponentParameter(489, "MinWidth", 130);
            columns.AddAttribute(490, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                content.AddContent(491, ((PayrollPosting)cell.DataItem).PostedBy);
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The RunId guard stops ordinary parent re-renders from reloading the panel or dropping the
    /// user's selection. Only a new RunId clears the selection and the reversal form, reads the
    /// user name, and reloads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (loadedFor == RunId)
        {
            return;
        }

        loadedFor = RunId;
        selected = null;
        selectedId = 0;
        reversing = false;

        // The user name is taken from the cascaded authentication state, and Identity may be null,
        // in which case userName stays null.
        if (AuthenticationStateTask is not null)
        {
            var state = await AuthenticationStateTask;
            userName = state.User.Identity?.Name;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Refreshes everything the render reads. The pending count comes first and is fetched even if
    /// the run is later found missing. The other fields keep their previous values when LoadAsync
    /// returns null.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Resolving PayrollAccountingService only when accounting is on means a panel without
        // accounting never asks the container for it.
        pending = AccountingEnabled ? await Services.GetRequiredService<PayrollAccountingService>().PendingCountAsync(RunId) : 0;

        run = await Payroll.LoadAsync(RunId);
        // A null run switches the view back to the loading text. Totals, on-hold ids and postings
        // from the previous load stay in their fields.
        if (run is null)
        {
            return;
        }

        // Department totals come from their own service call, not from summing run.Lines here.
        totals = await Payroll.DepartmentTotalsAsync(RunId);

        // A short-lived DbContext from the factory serves only the on-hold query, and await using
        // disposes it before the postings are sorted.
        await using (var editor = await Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>().CreateDbContextAsync())
        {
            onHold = await HumanResource.Services.ExitRules.OnHoldAsync(editor, run.PeriodEnd);
        }

        // Postings are ordered by the Status enum's order, then by cost-centre code, and the
        // newest first within the same cost centre. For example, two Posted vouchers for one cost
        // centre list the later PostedUtc first.
        postings = run.Postings
            .OrderBy(p => p.Status)
            .ThenBy(p => p.CostCentreCode)
            .ThenByDescending(p => p.PostedUtc)
            .ToList();
        // The selection is looked up again in the reloaded run. If no line has that id any more,
        // for example after a recalculation, the detail pane hides but selectedId is kept.
        selected = selectedId == 0 ? null : run.Lines.FirstOrDefault(l => l.Id == selectedId);
    }

    /// <summary>Says what pay a line was worked from, in words an accountant follows.</summary>
    private static string BasisText(PayrollLine line)
        => line.PayPeriod switch
        {
            PayPeriod.Daily => $"{line.Units:0.##} days x {line.PayRate:N2}",
            PayPeriod.Weekly => $"{line.Units:0.##} weeks x {line.PayRate:N2}",
            _ => $"Monthly {line.PayRate:N2}",
        };

    /// <summary>
    /// Only a row whose data item is a PayrollLine changes the selection. No data is loaded; the
    /// event's re-render shows the detail pane from the line already held.
    /// </summary>
    private void OnLineClick(GridRowClickEventArgs e)
    {
        if (e.Grid.GetDataItem(e.VisibleIndex) is PayrollLine line)
        {
            selected = line;
            selectedId = line.Id;
        }
    }

    /// <summary>
    /// Only data rows are considered. The row whose line Id equals selectedId gets the editing
    /// class, which marks whose detail pane is open.
    /// </summary>
    private void OnCustomizeLine(GridCustomizeElementEventArgs e)
    {
        if (e.ElementType != GridElementType.DataRow)
        {
            return;
        }

        if (e.Grid.GetDataItem(e.VisibleIndex) is PayrollLine line && line.Id == selectedId)
        {
            e.CssClass = "grid-row-editing";
        }
    }

    /// <summary>
    /// Lets only one action run at a time: a second click while busy returns without doing
    /// anything. PayrollException and PayrollPostingException become danger toasts; any other
    /// exception propagates. The finally block clears busy in every case.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        if (busy)
        {
            return;
        }

        busy = true;
        try
        {
            await work();
        }
        catch (Exception exception) when (exception is PayrollException or PayrollPostingException)
        {
            Toast(exception.Message, ToastRenderStyle.Danger);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Regenerates the lines, reloads so the toast can count the reloaded run.Lines, and then
    /// notifies the parent. If the reload found no run, the count in the message is empty.
    /// </summary>
    private Task GenerateAsync() => RunAsync(async () =>
    {
        await Payroll.GenerateAsync(RunId, userName);
        await ReloadAsync();
        Toast($"Lines worked out for {run?.Lines.Count} employees.", ToastRenderStyle.Success);
        await OnChanged.InvokeAsync();
    });

    /// <summary>
    /// Locks the run through the service, then reloads. The reload makes the header show Finalised
    /// and turns the action buttons into the Post and Reverse set.
    /// </summary>
    private Task FinaliseAsync() => RunAsync(async () =>
    {
        await Payroll.FinaliseAsync(RunId, userName);
        await ReloadAsync();
        Toast($"Payroll {run?.SerialNumber} finalised - it is now locked.", ToastRenderStyle.Success);
        await OnChanged.InvokeAsync();
    });

    /// <summary>
    /// Does nothing when no line is selected. Description and amount are cleared only after the
    /// service accepted the adjustment; when a service error is toasted, the user's input stays in
    /// the form.
    /// </summary>
    private Task AddAdjustmentAsync() => RunAsync(async () =>
    {
        if (selected is null)
        {
            return;
        }

        await Payroll.AddAdjustmentAsync(selected.Id, newKind, newDescription, newAmount, userName);
        newDescription = null;
        newAmount = 0;
        await ReloadAsync();
        await OnChanged.InvokeAsync();
    });

    /// <summary>
    /// Removes the adjustment by id and reloads, so the detail pane and the totals both reflect the
    /// change.
    /// </summary>
    private Task RemoveAdjustmentAsync(int adjustmentId) => RunAsync(async () =>
    {
        await Payroll.RemoveAdjustmentAsync(adjustmentId, userName);
        await ReloadAsync();
        await OnChanged.InvokeAsync();
    });

    /// <summary>
    /// Posts the run and builds one success message from the result. With two new vouchers the
    /// message lists both as "number (cost centre)" separated by commas, and then appends any cost
    /// centres reported as already posted.
    /// </summary>
    private Task PostAsync() => RunAsync(async () =>
    {
        var service = Services.GetRequiredService<PayrollAccountingService>();
        var result = await service.PostAsync(RunId, userName);
        await ReloadAsync();

        // An empty Posted list still counts as success; the message then says that every cost
        // centre was already posted.
        var message = result.Posted.Count == 0
            ? "Nothing new to post - every cost centre of this run is already posted."
            : "Posted to Accounting: " + string.Join(", ", result.Posted.Select(p => $"{p.VoucherNumber} ({p.CostCentreName})")) + ".";
        if (result.AlreadyPosted.Count > 0)
        {
            message += " Already posted: " + string.Join(", ", result.AlreadyPosted) + ".";
        }

        Toast(message, ToastRenderStyle.Success);
        // Created ledger accounts get a separate info toast that stays for 15 seconds and has a
        // close button.
        if (result.CreatedAccounts.Count > 0)
        {
            // Left standing for a while, so somebody who reads slowly still sees it.
            Toasts.ShowToast(new ToastOptions
            {
                Text = "Ledger accounts created in the books because they were missing: "
                     + string.Join("; ", result.CreatedAccounts) + ". You can rename them under Accounting > Ledger Accounts.",
                RenderStyle = ToastRenderStyle.Info,
                ShowCloseButton = true,
                DisplayTime = TimeSpan.FromSeconds(15),
            });
        }

        await OnChanged.InvokeAsync();
    });

    /// <summary>
    /// Reverses through the accounting service with the optional date and reason. Only after
    /// success does it close the form and clear both fields. On a service error the form stays open
    /// with the user's values for another try.
    /// </summary>
    private Task ReverseAsync() => RunAsync(async () =>
    {
        var service = Services.GetRequiredService<PayrollAccountingService>();
        var reversed = await service.ReverseAsync(RunId, reversalDate, reversalReason, userName);
        reversing = false;
        reversalDate = null;
        reversalReason = null;
        await ReloadAsync();
        // The message names the voucher number of each posting that ReverseAsync returned.
        Toast("Reversed " + string.Join(", ", reversed.Select(p => p.VoucherNumber)) + ". The run can be posted again.",
            ToastRenderStyle.Success);
        await OnChanged.InvokeAsync();
    });

    /// <summary>
    /// Every toast from this helper has a close button and the service's default display time. Only
    /// the created-accounts notice in PostAsync sets its own time.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style)
        => Toasts.ShowToast(new ToastOptions { Text = text, RenderStyle = style, ShowCloseButton = true });
}
