/*
 * Runs the entry screen for employees' requests to withdraw a savings fund balance: a form, a
 * grid, search, export and save hooks, all plugged into HrEntryPage. OnLoadedAsync fills the
 * employee list once. The form then keeps the displayed held balance in step through
 * LoadHeldAsync, which runs on load of a record, on each employee or fund change and after a save.
 * Saving passes through ValidateBeforeSaveAsync, PrepareForSave, UpdateAsync and AfterSavedAsync.
 * Balances and request rules come from SavingsFunds, and each lookup uses its own context from
 * DbFactory. A Paid request gets a read-only hint, a locked Status editor and a rejected save.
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
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// A fund withdrawal request - an employee asking for their held savings / deposit
/// balance back. Saving only records the request: the next payroll run generated on
/// or after the request date pays it with the employee's pay, up to the balance held
/// then.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/savings-withdrawals")]
[SavingsWithdrawals.InteractiveNoPrerenderMode]
public class SavingsWithdrawals : HrEntryPage<SavingsWithdrawal>
{
    /// <summary>
    /// No conditionally-shown fields to validate.
    /// </summary>
    private static readonly (string Field, string InputId)[] ValidatedFields = [];

    /// <summary>
    /// The selected employee's held balance in the chosen fund - refreshed on every
    /// employee / fund change, when a record is loaded and after a save.
    /// </summary>
    private decimal held;

    /// <summary>
    /// The employee combo's data source - populated in
    /// <see cref="OnLoadedAsync(HumanResourceDbContext)" />, ordered by employee code.
    /// </summary>
    private List<Employee> employees = [];

    /// <summary>
    /// Each Col pairs a header with a value selector. A request whose Employee navigation is not
    /// loaded exports empty employee cells instead of failing, because of the null-conditional
    /// access. The fund goes through SavingsFunds.Name and the status through its enum name.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Request No", (SavingsWithdrawal e) => e.SerialNumber),
        Col("Requested", (SavingsWithdrawal e) => e.RequestedOn),
        Col("Employee Code", (SavingsWithdrawal e) => e.Employee?.SerialNumber),
        Col("Employee", (SavingsWithdrawal e) => e.Employee?.Name),
        Col("Fund", (SavingsWithdrawal e) => SavingsFunds.Name(e.Fund)),
        Col("Full balance", (SavingsWithdrawal e) => e.FullBalance),
        Col("Amount", (SavingsWithdrawal e) => e.Amount),
        Col("Status", (SavingsWithdrawal e) => e.Status.ToString()),
        Col("Paid", (SavingsWithdrawal e) => e.PaidAmount),
        Col("Payroll run", (SavingsWithdrawal e) => e.PayrollRunNumber),
        Col("Paid on", (SavingsWithdrawal e) => e.PaidOn),
        Col("Notes", (SavingsWithdrawal e) => e.Notes),
        Col("Created", (SavingsWithdrawal e) => e.CreatedLocal),
        Col("Updated", (SavingsWithdrawal e) => e.UpdatedLocal)
    ];

    /// <summary>
    /// The employee choices for the combo: active employees, plus the viewed record's
    /// own employee even if they are deactivated, so an existing request never loses
    /// its employee from view.
    /// </summary>
    private IEnumerable<Employee> EmployeeChoices =>
        employees.Where(e => e.IsActive || e.Id == Entity.EmployeeId);

    protected override string SequenceKey => "SavingsWithdrawal";

    /// <summary>
    /// Prefix handed to the base page alongside SequenceKey for request numbers.
    /// </summary>
    protected override string SerialPrefix => "SW";

    protected override string EntityLabel => "request";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Disabled, only NotFoundContent renders. LoadHeldAsync checks the same flag and
        // returns early, so no database work happens either.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // EntryScreen receives this page as its IEntryScreen, plus the form and grid fragments
        // built below.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Savings Withdrawals");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// The entry form plus the hint on how (or whether) the request gets paid.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "text-muted small mt-2 mb-0");
        builder.AddAttribute(6, "id", "withdrawalHint");
        // The hint has three cases. Paid reads like "Paid 1,200.00 with payroll run X on
        // 05-Mar-2024". A non-Paid request carrying a non-empty PayrollRunNumber is on a draft
        // run. Anything else gets the generic explanation.
        if (Entity.Status == SavingsWithdrawalStatus.Paid)
        {
            builder.OpenElement(7, "span");
            builder.AddContent(8, $"Paid {Entity.PaidAmount.ToString("N2")} with payroll run {Entity.PayrollRunNumber} on {Entity.PaidOn?.ToString("dd-MMM-yyyy")} - it can only be read.");
            builder.CloseElement();
        }
        else if (Entity.PayrollRunNumber is { Length: > 0 } runNumber)
        {
            builder.OpenElement(9, "span");
            builder.AddContent(10, $"On draft payroll run {runNumber} for {Entity.PaidAmount.ToString("N2")} - it is paid when that run is finalised.");
            builder.CloseElement();
        }
        else
        {
            // The text is a fixed literal with no user data, so adding it as markup needs no
            // encoding.
            builder.AddMarkupContent(11, "<span>The next payroll run generated on or after the request date pays it with the employee's pay - up to what is held then.</span>");
        }

        builder.CloseElement();
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // Item sequences step by 10 because AddItem uses sequence to sequence+3 for its own
        // frames, and the gaps keep those numbers from overlapping.
        AddItem(builder, 0, "Request No", 2, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", SerialInputId);
            b.AddComponentParameter(2, "NullText", "#auto on save");
            b.AddComponentParameter(3, "Text", Entity.SerialNumber);
            // Each editor writes its value straight back to Entity. The matching Expression
            // parameter lets the editor find the bound field.
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        });

        AddItem(builder, 10, "Employee", 5, b =>
        {
            b.OpenComponent<LookupComboBox<Employee>>(0);
            // EmployeeChoices is re-evaluated on each render, so it follows Entity.EmployeeId as
            // records change.
            b.AddComponentParameter(1, "Data", EmployeeChoices);
            b.AddComponentParameter(2, "InputId", "withdrawalEmployeeInput");
            b.AddComponentParameter(3, "NullText", "#pick the employee");
            b.AddComponentParameter(4, "ItemLabel", "employee");
            b.AddComponentParameter(5, "ValidationEnabled", false);
            b.AddComponentParameter(6, "Value", Entity.EmployeeId);
            // Returning the task lets the EventCallback await the held refresh before the
            // component re-renders.
            b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
            {
                Entity.EmployeeId = value;
                return LoadHeldAsync();
            }));
            b.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
            b.CloseComponent();
        });

        AddItem(builder, 20, "Fund", 3, b =>
        {
            b.OpenComponent<EnumComboBox<SavingsFundKind>>(0);
            b.AddComponentParameter(1, "InputId", "withdrawalFundInput");
            b.AddComponentParameter(2, "ValidationEnabled", false);
            b.AddComponentParameter(3, "Value", Entity.Fund);
            // A fund switch changes which balance is held, so it triggers the same refresh as an
            // employee change.
            b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<SavingsFundKind>(this, value =>
            {
                Entity.Fund = value;
                return LoadHeldAsync();
            }));
            b.AddComponentParameter(5, "ValueExpression", (Expression<Func<SavingsFundKind>>)(() => Entity.Fund));
            b.CloseComponent();
        });

        AddItem(builder, 30, "Held for the employee", 2, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            // Shows the page's held field, which is never written to the request; it is display
            // only.
            b.AddComponentParameter(1, "Text", held.ToString("N2"));
            b.AddComponentParameter(2, "ReadOnly", true);
            b.AddComponentParameter(3, "ValidationEnabled", (bool?)false);
            b.AddComponentParameter(4, "InputId", "withdrawalHeldInput");
            b.AddComponentParameter(5, "CssClass", "amount-field");
            b.CloseComponent();
        });

        AddItem(builder, 40, "Requested on", 2, b =>
        {
            b.OpenComponent<AppDateEdit<DateTime>>(0);
            b.AddComponentParameter(1, "InputId", "withdrawalDateInput");
            b.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
            b.AddComponentParameter(3, "Date", Entity.RequestedOn);
            b.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.RequestedOn = value));
            b.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.RequestedOn));
            b.CloseComponent();
        });

        // No caption is passed, so the check box's own "Full balance" label is the only text
        // shown.
        AddItem(builder, 50, null, 2, b =>
        {
            b.OpenComponent<DxCheckBox<bool>>(0);
            b.AddComponentParameter(1, "InputId", "withdrawalFullInput");
            b.AddComponentParameter(2, "LabelPosition", LabelPosition.Left);
            b.AddComponentParameter(3, "Checked", Entity.FullBalance);
            b.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.FullBalance = value));
            b.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.FullBalance));
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Full balance")));
            b.CloseComponent();
        });

        AddItem(builder, 60, "Amount", 3, b =>
        {
            b.OpenComponent<DxSpinEdit<decimal>>(0);
            b.AddComponentParameter(1, "MinValue", 0m);
            b.AddComponentParameter(2, "MaxValue", 9999999999999m);
            b.AddComponentParameter(3, "DisplayFormat", "N2");
            b.AddComponentParameter(4, "ShowSpinButtons", false);
            b.AddComponentParameter(5, "InputId", "withdrawalAmountInput");
            // The amount is locked while FullBalance is ticked. PrepareForSave zeroes Amount in
            // that case anyway.
            b.AddComponentParameter(6, "Enabled", !Entity.FullBalance);
            b.AddComponentParameter(7, "CssClass", "amount-field");
            b.AddComponentParameter(8, "Value", Entity.Amount);
            b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Entity.Amount = value));
            b.AddComponentParameter(10, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.Amount));
            b.CloseComponent();
        });

        AddItem(builder, 70, "Status", 2, b =>
        {
            b.OpenComponent<EnumComboBox<SavingsWithdrawalStatus>>(0);
            b.AddComponentParameter(1, "InputId", "withdrawalStatusInput");
            b.AddComponentParameter(2, "ValidationEnabled", false);
            // Once Paid, the status cannot be edited here; the save path rejects Paid requests as
            // well.
            b.AddComponentParameter(3, "Enabled", Entity.Status != SavingsWithdrawalStatus.Paid);
            b.AddComponentParameter(4, "Value", Entity.Status);
            b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<SavingsWithdrawalStatus>(this, value => Entity.Status = value));
            b.AddComponentParameter(6, "ValueExpression", (Expression<Func<SavingsWithdrawalStatus>>)(() => Entity.Status));
            b.CloseComponent();
        });

        AddItem(builder, 80, "Notes", 3, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", "withdrawalNotesInput");
            b.AddComponentParameter(2, "NullText", "#why - optional");
            b.AddComponentParameter(3, "Text", Entity.Notes);
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
            b.CloseComponent();
        });
    }

    /// <summary>
    /// One form layout item; an item without a caption shows its editor's own label.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
    {
        // Opens one DxFormLayoutItem. Its caption, column span and content take the sequences that
        // follow the one passed in.
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        if (caption is not null)
        {
            // The caption is skipped for null, which lets the editor's own label stand in.
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
        }

        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
        // The item template ignores its context argument and always renders the given fragment.
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Request No");
        builder.AddComponentParameter(4, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 1);
        builder.AddComponentParameter(7, "FieldName", "RequestedOn");
        builder.AddComponentParameter(8, "Caption", "Requested");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(9);
        builder.AddComponentParameter(10, "VisibleIndex", 2);
        builder.AddComponentParameter(11, "Caption", "Employee");
        builder.AddComponentParameter(12, "MinWidth", 170);
        // This column has no FieldName, so its text comes only from the template via the Employee
        // navigation loaded in Query.
        builder.AddComponentParameter(13, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((SavingsWithdrawal)context.DataItem).Employee?.Display)));
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<SavingsFundKind>>(14);
        builder.AddComponentParameter(15, "VisibleIndex", 3);
        builder.AddComponentParameter(16, "FieldName", "Fund");
        builder.AddComponentParameter(17, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(18);
        builder.AddComponentParameter(19, "VisibleIndex", 4);
        builder.AddComponentParameter(20, "Caption", "Asked");
        builder.AddComponentParameter(21, "Width", "120px");
        // The cell shows derived text rather than a single field, so sorting is turned off.
        builder.AddComponentParameter(22, "AllowSort", (bool?)false);
        builder.AddComponentParameter(23, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            SavingsWithdrawal withdrawal = (SavingsWithdrawal)context.DataItem;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "d-block text-end");
            // For example, FullBalance true shows "Full balance", while Amount 350 with
            // FullBalance false shows "350.00".
            cell.AddContent(2, withdrawal.FullBalance ? "Full balance" : withdrawal.Amount.ToString("N2"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<SavingsWithdrawalStatus>>(24);
        builder.AddComponentParameter(25, "VisibleIndex", 5);
        builder.AddComponentParameter(26, "FieldName", "Status");
        builder.AddComponentParameter(27, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(28);
        builder.AddComponentParameter(29, "VisibleIndex", 6);
        builder.AddComponentParameter(30, "FieldName", "PaidAmount");
        builder.AddComponentParameter(31, "Caption", "Paid");
        builder.AddComponentParameter(32, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(33);
        builder.AddComponentParameter(34, "VisibleIndex", 7);
        builder.AddComponentParameter(35, "FieldName", "PayrollRunNumber");
        builder.AddComponentParameter(36, "Caption", "Payroll run");
        builder.AddComponentParameter(37, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(38);
        builder.AddComponentParameter(39, "VisibleIndex", 8);
        builder.AddComponentParameter(40, "FieldName", "PaidOn");
        builder.AddComponentParameter(41, "Caption", "Paid on");
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(42);
        builder.CloseComponent();
    }

    /// <summary>
    /// Prefers the loaded navigation, then the cached employee list, and finally an empty string
    /// when neither has the employee.
    /// </summary>
    protected override string DisplayName(SavingsWithdrawal entity) =>
        entity.Employee?.Name ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name ?? string.Empty;

    /// <summary>
    /// New requests default to today's date and the KittySavings fund, with every other field at
    /// its type default.
    /// </summary>
    protected override SavingsWithdrawal CreateNew() =>
        new() { RequestedOn = Today, Fund = SavingsFundKind.KittySavings };

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Loads all employees, inactive ones included, untracked and ordered by code.
        // EmployeeChoices filters them down for the combo.
        employees = await context.Employees.AsNoTracking()
            .OrderBy(e => e.SerialNumber)
            .ToListAsync();
    }

    /// <summary>
    /// Starts the refresh without awaiting it. The result reaches the screen through
    /// InvokeAsync(StateHasChanged) inside LoadHeldAsync.
    /// </summary>
    protected override void OnEntityLoaded() => _ = LoadHeldAsync();

    /// <summary>
    /// Recomputes the selected employee's held balance in the chosen fund, on its own
    /// short-lived context.
    /// </summary>
    private async Task LoadHeldAsync()
    {
        if (Disabled)
        {
            return;
        }

        await using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        // No employee picked (EmployeeId 0) means nothing is queried and held shows 0.00.
        held = Entity.EmployeeId > 0
            ? await SavingsFunds.HeldAsync(context, Entity.EmployeeId, Entity.Fund)
            : 0;

        // Marshals the re-render onto the renderer's context, which matters when the call did not
        // start from a UI event.
        await InvokeAsync(StateHasChanged);
    }

    /// <inheritdoc />
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Requests already paid are read-only.
        if (Original is not null && Original.Status == SavingsWithdrawalStatus.Paid)
        {
            // This check runs against Original, the record as loaded, so editing a Paid record in
            // the form cannot get past it.
            ShowError($"Request {Entity.SerialNumber} was paid with payroll run {Entity.PayrollRunNumber} - it can only be read.");
            return false;
        }

        // A request becomes Paid only by being settled in a finalised payroll run.
        if (Entity.Status == SavingsWithdrawalStatus.Paid)
        {
            // This rejects a user choosing Paid on a record that was not already Paid.
            ShowError("A request becomes Paid by itself when its payroll run is finalised - leave it Requested.");
            return false;
        }

        await using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        // The remaining business checks live in SavingsFunds. Each problem is a sentence, and they
        // are joined with spaces into one error message.
        List<string> problems = await SavingsFunds.RequestProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Normalises the request before it is written: the request date loses its time of
    /// day, a full-balance request drops its amount, and a Cleared request drops its
    /// settlement.
    /// </summary>
    protected override void PrepareForSave(SavingsWithdrawal entity)
    {
        // The base preparation runs first, then the request-specific normalising below.
        base.PrepareForSave(entity);

        // Any time of day means the same request as midnight.
        entity.RequestedOn = entity.RequestedOn.Date;

        // A whole-balance request is exactly that - a leftover Amount from an earlier
        // switch of FullBalance would just be stale.
        if (entity.FullBalance)
        {
            // For example, a request saved with Amount 250 and FullBalance ticked is stored with
            // Amount 0.
            entity.Amount = 0;
        }

        // A Cleared request keeps no settlement columns.
        if (entity.Status == SavingsWithdrawalStatus.Cancelled)
        {
            // This clears the run link, run number and paid amount, so a cancelled request no
            // longer points at any payroll run.
            entity.PayrollRunId = null;
            entity.PayrollRunNumber = null;
            entity.PaidAmount = 0;
        }
    }

    /// <inheritdoc />
    protected override Task UpdateAsync(HumanResourceDbContext context, SavingsWithdrawal entity)
    {
        // context.Update attaches every entity reachable from the one passed in. Nulling the
        // navigation keeps the loaded employee out of the update, and EmployeeId still carries the
        // link.
        entity.Employee = null;   // detach the navigation the form binds, never saved as-is
        context.Update(entity);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tells the user when a Requested request will be paid, then updates the displayed
    /// held balance.
    /// </summary>
    protected override async Task AfterSavedAsync(SavingsWithdrawal entity, bool wasEditing)
    {
        // Only Requested requests get the reminder. A draft run already generated does not pick
        // the request up until its lines are generated again.
        if (entity.Status == SavingsWithdrawalStatus.Requested)
        {
            ShowInfo($"Request {entity.SerialNumber} saved - the next payroll run pays it with the employee's pay. Generate the run's lines again if a draft run is already open.");
        }

        // Saving can change what the employee holds in the fund, so the shown balance is reloaded.
        await LoadHeldAsync();
    }

    protected override IQueryable<SavingsWithdrawal> ApplySearch(IQueryable<SavingsWithdrawal> query, string text)
    {
        // LikePattern builds the pattern from the user's text. The same pattern is tested against
        // the request number, employee name and code, run number and notes.
        string pattern = LikePattern(text);
        // The null-forgiving operators only satisfy the compiler. The query becomes SQL LIKE,
        // where a null column simply fails to match that term.
        return query.Where(w =>
            EF.Functions.Like(w.SerialNumber, pattern) ||
            EF.Functions.Like(w.Employee!.Name, pattern) ||
            EF.Functions.Like(w.Employee!.SerialNumber, pattern) ||
            EF.Functions.Like(w.PayrollRunNumber!, pattern) ||
            EF.Functions.Like(w.Notes!, pattern));
    }

    /// <summary>
    /// Newest request date comes first. Within one date, the higher Id comes first, so rows sharing
    /// a date keep a fixed order.
    /// </summary>
    protected override IQueryable<SavingsWithdrawal> Query(HumanResourceDbContext context) =>
        context.SavingsWithdrawals.Include(w => w.Employee)
            .OrderByDescending(w => w.RequestedOn).ThenByDescending(w => w.Id);

    /// <summary>
    /// Copies every scalar column, including audit and settlement fields, but not the Employee
    /// navigation.
    /// </summary>
    protected override SavingsWithdrawal Clone(SavingsWithdrawal s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        EmployeeId = s.EmployeeId,
        Fund = s.Fund,
        RequestedOn = s.RequestedOn,
        FullBalance = s.FullBalance,
        Amount = s.Amount,
        Status = s.Status,
        PayrollRunId = s.PayrollRunId,
        PayrollRunNumber = s.PayrollRunNumber,
        PaidAmount = s.PaidAmount,
        PaidOn = s.PaidOn,
        Notes = s.Notes
    };

    /// <summary>
    /// The fingerprint covers only the fields a user edits on the form, with the date reduced to
    /// its day. Serial number, settlement and audit fields are left out, so changes to them do not
    /// alter it.
    /// </summary>
    protected override string Fingerprint(SavingsWithdrawal e) => string.Join("|", e.EmployeeId, e.Fund, e.RequestedOn.Date, e.FullBalance, e.Amount, e.Status, e.Notes);

    /// <summary>
    /// Supplies RenderModes.InteractiveNoPrerender as this page's render mode through the attribute
    /// on the class.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
