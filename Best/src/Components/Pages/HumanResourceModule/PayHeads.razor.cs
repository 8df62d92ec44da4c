namespace Best.Components.Pages.HumanResourceModule;

using Best.Controls;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Pay Heads - the named allowances, earnings and deductions. A monthly one applies to every
/// employee or to the ticked employees, each of them with an amount.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/pay-heads")]
public partial class PayHeads : HrEntryPage<PayHead>
{
    // the people a monthly pay head can be ticked for
    private List<Employee> employees = new();

    protected override string SequenceKey => "PayHead";

    protected override string SerialPrefix => "PH";

    protected override string EntityLabel => "pay head";

    protected override string DisplayName(PayHead entity) => entity.Name;

    private static readonly (string Field, string Locator)[] ValidatedFields = { ("Name", "#payHeadNameInput") };

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Pay Head No", e => e.SerialNumber), Col("Name", e => e.Name),
        Col("Kind", e => EnumOption<PayHeadKind>.Label(e.Kind)), Col("Amount / limit", e => e.Amount),
        Col("Every employee", e => e.AppliesToAll), Col("Employees", e => e.Employees.Count),
        Col("Notes", e => e.Notes), Col("Active", e => e.IsActive), Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>What the amount box means for this kind.</summary>
    private string AmountCaption => Entity.Kind == PayHeadKind.AllowanceClaim ? "Monthly limit (0 = none)" : "Amount a month";

    /// <summary>The explanation under the list.</summary>
    private string Hint => Entity.Kind switch
    {
        PayHeadKind.AllowanceClaim => "Allowance Claims offers this allowance. The claims of one employee under it in one month are approved up to the monthly limit in all.",
        PayHeadKind.MonthlyAllowance   => "Added to every employee's pay in each payroll run, as an earning with this name.",
        _                     => "Taken from every employee's pay in each payroll run, as a deduction with this name.",
    };

    /// <summary>Makes sure the default allowances exist and reads the people to offer a pay
    /// head to.</summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // Run before the list loads so the default allowances are there to be shown.
        await AllowanceClaims.EnsureDefaultsAsync(context, SignedInUser);
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();
    }

    private bool IsTicked(int employeeId) => Entity.Employees.Any(e => e.EmployeeId == employeeId);

    private void Tick(int employeeId, bool on)
    {
        // A second tick of the same employee adds nothing, so each employee appears at most once.
        if (on && !IsTicked(employeeId))
        {
            // A new row starts at the head's own amount, for example 500 when the head says 500,
            // and can be changed for that person alone.
            Entity.Employees.Add(new EmployeePayHead { EmployeeId = employeeId, Amount = Entity.Amount });
        }
        else if (!on)
        {
            Entity.Employees.RemoveAll(e => e.EmployeeId == employeeId);
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Trimmed before the uniqueness check, so " Uniform " and "Uniform" count as the same
        // name.
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        var problems = new List<string>();
        // Only a head for every employee needs its own amount; for ticked employees the per-row
        // amounts count, and an allowance may keep 0 as no limit.
        if (Entity.IsMonthly && Entity.AppliesToAll && Entity.Amount <= decimal.Zero)
        {
            problems.Add("Give the amount a month.");
        }

        if (Entity.IsMonthly && !Entity.AppliesToAll)
        {
            // A ticked employee with zero would be saved with nothing to pay or take; unticking is
            // the way to leave them out.
            if (Entity.Employees.Any(e => e.Amount <= decimal.Zero))
                problems.Add("Give every ticked employee an amount above zero (or untick them).");
        }

        // unique by name, ignoring the current row
        await using var context = await DbFactory.CreateDbContextAsync();
        // An empty name skips the lookup. Id is 0 on a new head, so every stored row is compared.
        var nameTaken = Entity.Name.Length > 0
            && await context.PayHeads.AnyAsync(h => h.Name == Entity.Name && h.Id != Entity.Id);
        if (nameTaken) problems.Add("There is already a pay head named " + Entity.Name + ".");

        if (problems.Count > 0)
        {
            // All problems show together in one message rather than stopping at the first.
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    /// <summary>What each kind leaves blank.</summary>
    protected override void PrepareForSave(PayHead entity)
    {
        base.PrepareForSave(entity);

        // only a monthly pay head names employees
        if (!entity.IsMonthly) entity.AppliesToAll = false;
        // An allowance, or a head for every employee, keeps no employee rows, so a list left from
        // an earlier setting is never saved.
        if (!entity.IsMonthly || entity.AppliesToAll) entity.Employees.Clear();
    }

    /// <summary>The detail rows are rewritten rather than tracked: the old rows are removed and
    /// the new rows go in with the parent, without their keys and navigations.</summary>
    protected override async Task UpdateAsync(HumanResourceDbContext context, PayHead entity)
    {
        // Old detail rows are deleted and the current list is inserted again, so an untick, a
        // re-tick or a changed amount all persist without diffing. Entity.Employees must hold the
        // full wanted set here.
        var old = await context.EmployeePayHeads
            .Where(e => e.PayHeadId == entity.Id).ToListAsync();
        context.EmployeePayHeads.RemoveRange(old);

        foreach (var row in entity.Employees)
        {
            // Zeroing the key makes every row count as new for the insert; a kept key would clash
            // with the row being removed in the same save.
            row.Id = 0;
            row.PayHeadId = entity.Id;
            // Dropping the navigations stops Update from attaching the Employee or PayHead
            // instances they point to.
            row.Employee = null;
            row.PayHead = null;
        }

        context.Update(entity);
    }

    protected override IQueryable<PayHead> ApplySearch(IQueryable<PayHead> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(h => EF.Functions.Like(h.SerialNumber, pattern)
                              || EF.Functions.Like(h.Name, pattern)
                              || EF.Functions.Like(h.Notes!, pattern));
    }

    /// <summary>A copy to resync against, and the fingerprint that decides an unsaved edit.</summary>
    protected override PayHead Clone(PayHead s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Name = s.Name, Kind = s.Kind, Amount = s.Amount, AppliesToAll = s.AppliesToAll,
        Notes = s.Notes, IsActive = s.IsActive,
        Employees = s.Employees.Select(e => new EmployeePayHead
            {
                Id = e.Id, PayHeadId = e.PayHeadId, EmployeeId = e.EmployeeId, Amount = e.Amount,
            })
            .ToList(),
    };

    /// <summary>
    /// Rows are ordered by employee so ticking the same people in another order still matches the
    /// saved copy. A change to any listed field, or to any employee amount, counts as an unsaved
    /// edit.
    /// </summary>
    protected override string Fingerprint(PayHead e) => string.Join("|", e.Name, e.Kind, e.Amount,
        e.AppliesToAll, e.Notes, e.IsActive,
        string.Join(",", e.Employees.OrderBy(x => x.EmployeeId).Select(x => $"{x.EmployeeId}:{x.Amount}")));

    /// <summary>The pay heads with their employees, by kind and then by name.</summary>
    protected override IQueryable<PayHead> Query(HumanResourceDbContext context) =>
        context.PayHeads.Include(h => h.Employees).OrderBy(h => h.Kind).ThenBy(h => h.Name);
}
