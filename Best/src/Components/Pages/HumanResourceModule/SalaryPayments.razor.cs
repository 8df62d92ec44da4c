/*
 * A Blazor page for entering and browsing salary payments, built in code with RenderTreeBuilder
 * instead of markup. BuildRenderTree passes an EntryScreen this page as IEntryScreen, with the
 * form (BuildFields) and grid (BuildColumns) as render fragments. The overridden hooks of
 * HrEntryPage supply defaults, the list query, search, cloning, change fingerprints and export
 * columns. OnLoadedAsync fills the employee list that the employee combo and DisplayName read.
 * Before saving, ValidateBeforeSaveAsync checks the form and then the database, and PrepareForSave
 * strips time parts and rounds the amount.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Salary Payments. HR's record of every salary paid out: to employees (or just
/// advances), for any period, fully or partly.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/salary-payments")]
[InteractiveNoPrerender]
public class SalaryPayments : HrEntryPage<SalaryPayment>
{
    protected override string SequenceKey => "SalaryPayment";
    protected override string SerialPrefix => "SP";
    protected override string EntityLabel => "salary payment";

    /// <summary>
    /// Uses the Employee navigation when it is loaded, otherwise looks the id up in the loaded
    /// employees list. An id missing from both, such as 0 on a new record, gives an empty string.
    /// Clone does not copy Employee, so clones always go through the lookup.
    /// </summary>
    protected override string DisplayName(SalaryPayment entity) =>
        entity.Employee?.Name ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name ?? string.Empty;

    /// <summary>
    /// Filled by OnLoadedAsync with every employee, inactive ones included, so existing payments
    /// still find their employee's name.
    /// </summary>
    private List<Employee> employees = [];

    // No DxFormLayout field-to-id binding - the head names its spin edit input.
    private static readonly (string Field, string Target)[] ValidatedFields =
        [("Amount", "#paymentAmountInput")];

    // People who left keep their record, never get picked again.
    private IEnumerable<Employee> EmployeeChoices => employees
        .Where(e => e.IsActive || e.Id == Entity.EmployeeId);

    /// <summary>
    /// When Disabled, only NotFoundContent is rendered and the form and grid are never built.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The fields and columns are passed as delegates, so EntryScreen decides when they render.
        // Each render reads the current Entity.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Salary Payments");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each FormItem call takes a block of four sequence numbers from its base, so bases stepping
    /// by 10 never overlap.
    /// </summary>
    private void BuildFields(RenderTreeBuilder form)
    {
        form.OpenComponent<DxFormLayout>(0);
        form.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        form.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        form.AddComponentParameter(3, "ChildContent", (RenderFragment)(items =>
        {
            FormItem(items, 10, "Payment No", 3, TextBox(SerialInputId,
                "#auto on save - or type one + Enter to open it",
                () => Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));

            // Field validation is off here. An unpicked employee (id 0) is reported by
            // ValidateBeforeSaveAsync through ShowError instead.
            FormItem(items, 20, "Employee", 6, field =>
            {
                field.OpenComponent<LookupComboBox<Employee>>(0);
                field.AddComponentParameter(1, "Data", EmployeeChoices);
                field.AddComponentParameter(2, "InputId", "paymentEmployeeInput");
                field.AddComponentParameter(3, "NullText", "#pick the employee");
                field.AddComponentParameter(4, "ItemLabel", "employee");
                field.AddComponentParameter(5, "ValidationEnabled", false);
                field.AddComponentParameter(6, "Value", Entity.EmployeeId);
                field.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, v => Entity.EmployeeId = v));
                field.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
                field.CloseComponent();
            });

            FormItem(items, 30, "Kind", 3, EnumCombo("paymentKindInput",
                () => Entity.Kind, v => Entity.Kind = v, () => Entity.Kind));

            FormItem(items, 40, "Period from", 3, DateEdit("paymentFromInput", null,
                () => Entity.PeriodStart, v => Entity.PeriodStart = v, () => Entity.PeriodStart));

            // MinDate is read from PeriodStart on every render, so the picker follows a changed
            // start date. ValidateBeforeSaveAsync still checks the order of the two dates.
            FormItem(items, 50, "Period to", 3, DateEdit("paymentToInput", () => Entity.PeriodStart,
                () => Entity.PeriodEnd, v => Entity.PeriodEnd = v, () => Entity.PeriodEnd));

            FormItem(items, 60, "Paid on", 3, DateEdit("paymentPaidInput", null,
                () => Entity.PaidDate, v => Entity.PaidDate = v, () => Entity.PaidDate));

            // The spin edit stops values below 0, but zero itself is allowed here and is rejected
            // only on save.
            FormItem(items, 70, "Amount", 3, field =>
            {
                field.OpenComponent<DxSpinEdit<decimal>>(0);
                field.AddComponentParameter(1, "MinValue", 0m);
                field.AddComponentParameter(2, "MaxValue", 9999999999999m);
                field.AddComponentParameter(3, "DisplayFormat", "N2");
                field.AddComponentParameter(4, "ShowSpinButtons", false);
                field.AddComponentParameter(5, "InputId", "paymentAmountInput");
                field.AddComponentParameter(6, "CssClass", "required-field amount-field");
                field.AddComponentParameter(7, "Value", Entity.Amount);
                field.AddComponentParameter(8, "ValueChanged",
                    EventCallback.Factory.Create<decimal>(this, v => Entity.Amount = v));
                field.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.Amount));
                field.CloseComponent();

                // Shows edit-context messages bound to Entity.Amount under the input. This is the
                // one field listed in ValidatedFields.
                field.OpenComponent<ValidationMessage<decimal>>(10);
                field.AddComponentParameter(11, "For", (Expression<Func<decimal>>)(() => Entity.Amount));
                field.CloseComponent();
            });

            FormItem(items, 80, "Paid by", 4, EnumCombo("paymentMethodInput",
                () => Entity.PaymentMethod, v => Entity.PaymentMethod = v, () => Entity.PaymentMethod));

            FormItem(items, 90, "Reference", 8, TextBox("paymentReferenceInput", "#cheque no, UTR or voucher no",
                () => Entity.Reference, v => Entity.Reference = v, () => Entity.Reference));

            FormItem(items, 100, "Note", 12, TextBox("paymentNoteInput", "#optional",
                () => Entity.Note, v => Entity.Note = v, () => Entity.Note));
        }));
        form.CloseComponent();
    }

    /// <summary>
    /// Takes the four sequence numbers sequence through sequence+3, e.g. base 70 takes 70–73.
    /// </summary>
    private static void FormItem(RenderTreeBuilder items, int sequence, string caption, int colSpan, RenderFragment content)
    {
        items.OpenComponent<DxFormLayoutItem>(sequence);
        items.AddComponentParameter(sequence + 1, "Caption", caption);
        items.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
        // The layout item expects a RenderFragment<object>; its context argument is ignored and
        // the same content is returned.
        items.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        items.CloseComponent();
    }

    /// <summary>
    /// The value getter is called inside the fragment, so it sees the Entity at render time, not
    /// when the fragment was created. Passing this as the callback receiver makes Blazor re-render
    /// this page after each change.
    /// </summary>
    private RenderFragment TextBox(string inputId, string nullText, Func<string> text, Action<string> setText,
        Expression<Func<string>> expression) => field =>
    {
        field.OpenComponent<DxTextBox>(0);
        field.AddComponentParameter(1, "InputId", inputId);
        field.AddComponentParameter(2, "NullText", nullText);
        field.AddComponentParameter(3, "Text", text());
        field.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, setText));
        field.AddComponentParameter(5, "TextExpression", expression);
        field.CloseComponent();
    };

    /// <summary>
    /// The struct/Enum constraint matches EnumComboBox&lt;TEnum&gt; and lets the Kind and
    /// PaymentMethod fields share one builder.
    /// </summary>
    private RenderFragment EnumCombo<TEnum>(string inputId, Func<TEnum> value, Action<TEnum> setValue,
        Expression<Func<TEnum>> expression) where TEnum : struct, Enum => field =>
    {
        field.OpenComponent<EnumComboBox<TEnum>>(0);
        field.AddComponentParameter(1, "InputId", inputId);
        field.AddComponentParameter(2, "ValidationEnabled", false);
        field.AddComponentParameter(3, "Value", value());
        field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TEnum>(this, setValue));
        field.AddComponentParameter(5, "ValueExpression", expression);
        field.CloseComponent();
    };

    /// <summary>
    /// A null minDate leaves the MinDate parameter unset rather than passing null. Skipping
    /// sequence 2 is fine, because sequence numbers only need to stay fixed per code position.
    /// </summary>
    private RenderFragment DateEdit(string inputId, Func<DateTime>? minDate, Func<DateTime> value,
        Action<DateTime> setValue, Expression<Func<DateTime>> expression) => field =>
    {
        field.OpenComponent<AppDateEdit<DateTime>>(0);
        field.AddComponentParameter(1, "InputId", inputId);
        if (minDate is not null)
            field.AddComponentParameter(2, "MinDate", (DateTime?)minDate());
        field.AddComponentParameter(3, "Date", value());
        field.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, setValue));
        field.AddComponentParameter(5, "DateExpression", expression);
        field.CloseComponent();
    };

    /// <summary>
    /// Grid columns in display order. The Employee and Period columns have no FieldName and draw
    /// their cells from the row object.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DxGridDataColumn>(0);
        columns.AddComponentParameter(1, "FieldName", "SerialNumber");
        columns.AddComponentParameter(2, "Caption", "Payment No");
        columns.AddComponentParameter(3, "Width", "115px");
        columns.CloseComponent();

        columns.OpenComponent<DateColumn>(4);
        columns.AddComponentParameter(5, "FieldName", "PaidDate");
        columns.AddComponentParameter(6, "Caption", "Paid on");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(7);
        columns.AddComponentParameter(8, "Caption", "Employee");
        columns.AddComponentParameter(9, "MinWidth", 170);
        // Shows Employee.Display, which Query's Include loads. A null Employee renders an empty
        // cell.
        columns.AddComponentParameter(10, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, ((SalaryPayment)context.DataItem).Employee?.Display)));
        columns.CloseComponent();

        columns.OpenComponent<EnumColumn<SalaryPaymentKind>>(11);
        columns.AddComponentParameter(12, "FieldName", "Kind");
        columns.AddComponentParameter(13, "Width", "100px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(14);
        columns.AddComponentParameter(15, "Caption", "Period");
        columns.AddComponentParameter(16, "Width", "190px");
        // Both dates use the culture's short date pattern, joined by " - ", e.g. start and end of
        // a month on one line.
        columns.AddComponentParameter(17, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                var payment = (SalaryPayment)context.DataItem;
                cell.AddContent(0, payment.PeriodStart.ToString("d"));
                cell.AddContent(1, " - ");
                cell.AddContent(2, payment.PeriodEnd.ToString("d"));
            }));
        columns.CloseComponent();

        columns.OpenComponent<AmountColumn>(18);
        columns.AddComponentParameter(19, "FieldName", "Amount");
        columns.AddComponentParameter(20, "Width", "110px");
        columns.CloseComponent();

        columns.OpenComponent<EnumColumn<SalaryPaymentMethod>>(21);
        columns.AddComponentParameter(22, "FieldName", "PaymentMethod");
        columns.AddComponentParameter(23, "Caption", "Paid by");
        columns.AddComponentParameter(24, "Width", "120px");
        columns.CloseComponent();

        columns.OpenComponent<AuditColumns>(25);
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(26);
        columns.AddComponentParameter(27, "Caption", " ");
        columns.AddComponentParameter(28, "Width", "64px");
        columns.AddComponentParameter(29, "AllowSort", (bool?)false);
        columns.CloseComponent();
    }

    /// <summary>
    /// A new payment covers the period PayrollCalculator.MonthOf returns for Today and is dated
    /// Today. The employee, amount and kind keep their defaults.
    /// </summary>
    protected override SalaryPayment CreateNew()
    {
        var (from, to) = PayrollCalculator.MonthOf(Today);
        return new SalaryPayment { PeriodStart = from, PeriodEnd = to, PaidDate = Today };
    }

    /// <summary>
    /// Read untracked and sorted by employee serial number. This is the list the combo and
    /// DisplayName use.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context) =>
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();

    /// <summary>
    /// All form problems are collected first, so the user sees every one in a single message. For
    /// example, no employee and a zero amount show "Pick the employee. The Amount must be more than
    /// zero."
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        var problems = new List<string>();
        if (Entity.EmployeeId <= 0) problems.Add("Pick the employee.");
        if (Entity.Amount <= 0) problems.Add("The Amount must be more than zero.");
        if (Entity.PeriodEnd.Date < Entity.PeriodStart.Date)
            problems.Add("The period cannot end before it starts.");

        // Database checks run only once the form is consistent, so they never see an employee id
        // of 0 or a reversed period. They use their own context, which await using disposes.
        if (problems.Count == 0)
        {
            await using var context = await DbFactory.CreateDbContextAsync();

            // Fund → the cash position says so; advance while owing a hold exists.
            if (await SavingsFunds.PayoutProblemAsync(context, Entity) is { } fundProblem)
                problems.Add(fundProblem);
            // The salary hold check applies only to advances and is asked about PeriodEnd. Fund
            // payouts are checked for every kind.
            if (Entity.Kind == SalaryPaymentKind.Advance &&
                await ExitRules.SalaryHoldAsync(context, Entity.EmployeeId, Entity.PeriodEnd) is { } hold)
                problems.Add(hold);
        }

        // Returning false stops the save. All messages are joined with spaces into one ShowError
        // call.
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    /// <summary>
    /// The base preparation runs first, then the date fields lose their time part, matching the
    /// .Date comparisons in Fingerprint and the validation. The amount is rounded by
    /// PayrollCalculator.Round before it is stored.
    /// </summary>
    protected override void PrepareForSave(SalaryPayment entity)
    {
        base.PrepareForSave(entity);
        entity.PeriodStart = entity.PeriodStart.Date;
        entity.PeriodEnd = entity.PeriodEnd.Date;
        entity.PaidDate = entity.PaidDate.Date;
        entity.Amount = PayrollCalculator.Round(entity.Amount);
    }

    /// <summary>
    /// One LIKE pattern is tested against the payment number, the employee's name and code, the
    /// reference and the note. A match in any of them keeps the row.
    /// </summary>
    protected override IQueryable<SalaryPayment> ApplySearch(IQueryable<SalaryPayment> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(p =>
            EF.Functions.Like(p.SerialNumber, pattern) ||
            EF.Functions.Like(p.Employee.Name, pattern) ||
            EF.Functions.Like(p.Employee.SerialNumber, pattern) ||
            EF.Functions.Like(p.Reference, pattern) ||
            EF.Functions.Like(p.Note, pattern));
    }

    /// <summary>
    /// Newest rows come first. Id breaks ties between rows with the same CreatedUtc, so the order
    /// stays stable across pages. Employee is included for the grid template and the export
    /// columns.
    /// </summary>
    protected override IQueryable<SalaryPayment> Query(HumanResourceDbContext context) =>
        context.SalaryPayments.Include(p => p.Employee)
            .OrderByDescending(p => p.CreatedUtc).ThenByDescending(p => p.Id);

    /// <summary>
    /// Copies the scalar and audit fields but not the Employee navigation, so the copy does not
    /// share that object with the source.
    /// </summary>
    protected override SalaryPayment Clone(SalaryPayment source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        EmployeeId = source.EmployeeId,
        PeriodStart = source.PeriodStart,
        PeriodEnd = source.PeriodEnd,
        Amount = source.Amount,
        PaymentMethod = source.PaymentMethod,
        PaidDate = source.PaidDate,
        Kind = source.Kind,
        Reference = source.Reference,
        Note = source.Note,
    };

    /// <summary>
    /// Joins only the user-editable fields with "|", so audit fields, Id and SerialNumber never
    /// change it. Dates use .Date, so a changed time of day alone does not count as an edit.
    /// </summary>
    protected override string Fingerprint(SalaryPayment e) => string.Join("|",
        e.EmployeeId, e.PeriodStart.Date, e.PeriodEnd.Date, e.Amount, e.PaymentMethod,
        e.PaidDate.Date, e.Kind, e.Reference, e.Note);

    /// <summary>
    /// Enum values are exported through their labels rather than raw names. Employee fields use
    /// null-conditionals, so a row without a loaded employee exports blanks.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Payment No", e => e.SerialNumber),
        Col("Paid on", e => e.PaidDate),
        Col("Employee Code", e => e.Employee?.SerialNumber),
        Col("Employee", e => e.Employee?.Name),
        Col("Kind", e => EnumOption<SalaryPaymentKind>.Label(e.Kind)),
        Col("Period from", e => e.PeriodStart),
        Col("Period to", e => e.PeriodEnd),
        Col("Amount", e => e.Amount),
        Col("Paid by", e => EnumOption<SalaryPaymentMethod>.Label(e.PaymentMethod)),
        Col("Reference", e => e.Reference),
        Col("Note", e => e.Note),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Lets the page declare RenderModes.InteractiveNoPrerender as an attribute. Being private and
    /// nested, it is usable only on this class.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
