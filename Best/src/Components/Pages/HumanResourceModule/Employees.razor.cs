using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Unit = Best.Controls.EnumOption<HumanResource.Models.EmploymentType>;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>The employee-master page - identity, employment, pay rate and statutory setup.</summary>
[Authorize(Policy = "PageAccess")]
public partial class Employees : HrEntryPage<Employee>
{
    /// <inheritdoc />
    protected override string SequenceKey => "Employee";

    protected override string SerialPrefix => "E";

    protected override string EntityLabel => "employee";

    protected override string? DisplayName(Employee entity) => entity.Name;

    /// <summary>The departments, loaded once - fills the Department combo box.</summary>
    private List<Department> departments = [];

    /// <summary>
    /// The department choices - active ones, plus the employee's own department kept when it has since been made
    /// inactive, so that an untouched form never silently changes its value.
    /// </summary>
    private IEnumerable<Department> DepartmentChoices =>
        departments.Where(d => d.IsActive || d.Id == Entity.DepartmentId);

    /// <summary>The current photo's document id; null while there is none.</summary>
    private int? photoDocumentId;

    /// <summary>The employee's current photo for the identity pane; null while there is none.</summary>
    private int? ShownPhotoId => IsEditing ? photoDocumentId : null;

    /// <summary>The active ID card's card number - read-only; null while there is none.</summary>
    private string? currentCardNumber;

    /// <summary>The active ID card's number for the identity pane; null while there is none.</summary>
    private string? ShownCardNumber => IsEditing ? currentCardNumber : null;

    /// <summary>The word the pay-rate caption uses for the current pay period.</summary>
    private string PeriodWord => PeriodWordOf(Entity.PayPeriod);

    /// <summary>The period's word - "day", "week" or "month".</summary>
    private static string PeriodWordOf(PayPeriod period) => period switch
    {
        PayPeriod.Daily => "day",
        PayPeriod.Weekly => "week",
        _ => "month"
    };

    /// <summary>The address that streams a stored document's file - used for the photo.</summary>
    private static string PhotoUrl(int documentId) => $"/human-resource/employees/documents/{documentId}/file";

    protected override Employee CreateNew()
    {
        // New employees start as monthly-paid and joined today; PeriodWordOf also falls back to
        // "month" for any other period.
        return new Employee { JoinedDate = Today, PayPeriod = PayPeriod.Monthly };
    }

    /// <inheritdoc />
    // ASYNC: loads the department list (for the Department combo box and the quick add behind it)
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // AsNoTracking is used because the list only feeds the combo box, so the context can be
        // disposed without affecting it; inactive departments are loaded too so that
        // DepartmentChoices can keep the employee's own one.
        departments = await context.Departments.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
    }

    /// <summary>Refreshes the department list - after the quick add behind its combo box saved one.</summary>
    // ASYNC: re-queries - used after a record is saved behind a combo box's add button
    private async Task ReloadDepartmentsAsync()
    {
        // A short-lived context is created just for this reload, because the one given to
        // OnLoadedAsync during page load has already been disposed.
        await using var context = await DbFactory.CreateDbContextAsync();
        await OnLoadedAsync(context);
    }

    /// <inheritdoc />
    // ASYNC: tidies the entries, then checks them against the employee and statutory rules
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // The tidying runs before the rule checks, so the rules see the trimmed name and the
        // number fields with spaces removed or set to null, and a blank entry is never stored as
        // an empty string.
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        // UAN and ESI have every space removed, so a number typed in groups such as "1234 5678
        // 9012" is stored as one run of digits; the PF number is only trimmed at the ends.
        Entity.Uan = string.IsNullOrWhiteSpace(Entity.Uan) ? null : Entity.Uan.Replace(" ", string.Empty);
        Entity.PfNumber = string.IsNullOrWhiteSpace(Entity.PfNumber) ? null : Entity.PfNumber.Trim();
        Entity.EsiNumber = string.IsNullOrWhiteSpace(Entity.EsiNumber) ? null : Entity.EsiNumber.Replace(" ", string.Empty);

        // the employee rules' problems first, then the statutory ones.
        var problems = EmployeeRules.Problems(Entity).Concat(StatutoryRules.Problems(Entity)).ToList();
        // All problems from both rule sets are shown together in one message, so a single save
        // attempt reports every fault and the user does not have to fix them one at a time.
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        // an inactive department cannot be chosen anew - but the employee's own department, kept after it was
        // made inactive, re-saves fine
        if (Entity.DepartmentId is { } departmentId && departmentId != Original?.DepartmentId
            && departments.FirstOrDefault(d => d.Id == departmentId) is { IsActive: false } chosen)
        {
            ShowError($"The department {chosen.Name} is inactive - pick another.");
            return false;
        }

        // Nothing is awaited above this line, so this keeps the method a genuine async override
        // without changing its result; validation itself stays synchronous.
        await Task.CompletedTask;
        return true;
    }

    /// <inheritdoc />
    protected override void OnEntityLoaded() => _ = LoadExtrasAsync(Entity.Id);

    // ASYNC: the current photo's document id, and the active ID card's number
    private async Task LoadExtrasAsync(int employeeId)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // Ordering by descending Id means that if more than one photo is not superseded, the
        // newest one with a stored file is shown.
        photoDocumentId = await context.EmployeeDocuments.AsNoTracking()
            .Where(d => d.EmployeeId == employeeId && d.DocumentType == EmployeeDocumentType.Photo
                        && !d.IsSuperseded && d.StoredFileName != null)
            .OrderByDescending(d => d.Id).Select(d => (int?)d.Id).FirstOrDefaultAsync();

        // If an employee has no active card, this gives null and the form shows "none".
        currentCardNumber = await context.IdCards.AsNoTracking()
            .Where(c => c.EmployeeId == employeeId && c.Status == IdCardStatus.Active)
            .Select(c => c.CardNumber).FirstOrDefaultAsync();
        // InvokeAsync is needed because this method can finish after OnEntityLoaded has already
        // returned, outside the render cycle.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The photo or an ID card changed - reload the panes, the lookups and the grid's current page.</summary>
    // ASYNC: reloads the photo and card panes and the grid's data for the saved employee
    private async Task OnPanelChangedAsync()
    {
        // The panes reload first, then the lookups, then the grid page, so the grid row's photo
        // and card column match the panel that was just changed.
        await LoadExtrasAsync(Entity.Id);
        await ReloadLookupsAsync();
        await ReloadGridPageAsync();
    }

    /// <summary>Re-fetches the grid's current page - a panel has just changed what a row shows.</summary>
    // ASYNC: re-queries the current page of the grid
    private async Task ReloadGridPageAsync() => await GoToPageAsync(PageIndex);

    protected override IQueryable<Employee> ApplySearch(IQueryable<Employee> query, string text)
    {
        // EF.Functions.Like - translated to SQL - matches across the employee's fields, the department and the active card
        var pattern = LikePattern(text);
        return query.Where(e =>
            EF.Functions.Like(e.SerialNumber, pattern) ||
            EF.Functions.Like(e.Name, pattern) ||
            EF.Functions.Like(e.Phone!, pattern) ||
            EF.Functions.Like(e.Email!, pattern) ||
            EF.Functions.Like(e.Designation!, pattern) ||
            EF.Functions.Like(e.Address!, pattern) ||
            (e.Department != null && EF.Functions.Like(e.Department.Name, pattern)) ||
            e.IdCards.Any(c => c.Status == IdCardStatus.Active && EF.Functions.Like(c.CardNumber, pattern)));
    }

    /// <summary>
    /// Split queries keep the filtered ID-card and photo includes from multiplying the employee
    /// rows in a single joined query.
    /// </summary>
    protected override IQueryable<Employee> Query(HumanResourceDbContext context) => context.Employees
        .Include(e => e.Department)
        .Include(e => e.IdCards.Where(c => c.Status == IdCardStatus.Active))
        .Include(e => e.Documents.Where(d => d.DocumentType == EmployeeDocumentType.Photo && !d.IsSuperseded))
        .AsSplitQuery()
        .OrderByDescending(e => e.CreatedUtc).ThenByDescending(e => e.Id);

    /// <summary>
    /// Every scalar the screen edits has to be copied here, along with the audit and serial fields;
    /// a field that is left out would not be restored after a failed save.
    /// </summary>
    protected override Employee Clone(Employee source) => new()
    {
        // carried so a bad save can put them back; the navigations (department, ID cards, documents) are not
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        Name = source.Name,
        Phone = source.Phone,
        Email = source.Email,
        Address = source.Address,
        Designation = source.Designation,
        DepartmentId = source.DepartmentId,
        EmploymentType = source.EmploymentType,
        PayPeriod = source.PayPeriod,
        PayRate = source.PayRate,
        IsActive = source.IsActive,
        JoinedDate = source.JoinedDate,
        RelievedDate = source.RelievedDate,
        PfApplicable = source.PfApplicable,
        Uan = source.Uan,
        PfNumber = source.PfNumber,
        EsiApplicable = source.EsiApplicable,
        EsiNumber = source.EsiNumber,
        PtApplicable = source.PtApplicable,
        FestivalFundAmount = source.FestivalFundAmount,
        KittySavingsAmount = source.KittySavingsAmount,
        TaxRegime = source.TaxRegime,
        MonthlyTds = source.MonthlyTds,
        OvertimeRate = source.OvertimeRate
    };

    /// <summary>The values a screen can change, joined into one string.</summary>
    protected override string Fingerprint(Employee e) => string.Join('|',
        e.Name, e.Phone, e.Email, e.Address, e.Designation, e.DepartmentId, e.EmploymentType, e.PayPeriod,
        e.PayRate, e.IsActive, e.JoinedDate, e.RelievedDate, e.PfApplicable, e.Uan, e.PfNumber,
        e.EsiApplicable, e.EsiNumber, e.FestivalFundAmount, e.KittySavingsAmount, e.TaxRegime, e.MonthlyTds,
        e.OvertimeRate, e.PtApplicable);

    // ------------------------------------------------------------------
    // The export - one column per field, one employee per row. The ID Card column is the current card's
    // number (CurrentCardNumber).
    // ------------------------------------------------------------------
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Employee Code", e => e.SerialNumber),
        Col("Name", e => e.Name),
        Col("Department", e => e.DepartmentName),
        Col("Designation", e => e.Designation),
        Col("Mobile", e => e.Phone),
        Col("Email", e => e.Email),
        Col("ID Card", e => e.CurrentCardNumber),
        Col("Employment Type", e => Unit.Label(e.EmploymentType)),
        Col("Pay Period", e => Best.Controls.EnumOption<PayPeriod>.Label(e.PayPeriod)),
        Col("Pay Rate", e => e.PayRate),
        Col("Joined", e => e.JoinedDate),
        Col("Relieved", e => e.RelievedDate),
        Col("Active", e => e.IsActive),
        Col("Under PF", e => e.PfApplicable),
        Col("UAN", e => e.Uan),
        Col("PF number", e => e.PfNumber),
        Col("Under ESI", e => e.EsiApplicable),
        Col("ESI number", e => e.EsiNumber),
        Col("Professional tax", e => e.PtApplicable),
        Col("Festival fund a month", e => e.FestivalFundAmount),
        Col("Kitty savings a month", e => e.KittySavingsAmount),
        Col("TDS a month", e => e.MonthlyTds),
        Col("Overtime rate an hour", e => e.OvertimeRate),
        Col("Address", e => e.Address),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
