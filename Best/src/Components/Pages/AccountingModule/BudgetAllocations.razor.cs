/*
 * Supplies the budget-line specifics to the shared accounting entry page. It loads income and
 * expense accounts and all cost centres as lookups, and builds the pick lists the form binds to
 * from them. It checks a line through Budgets.ProblemsAsync and strips navigation objects so that
 * only their ids go to the save. It also defines search, listing order, the copy, the change
 * fingerprint and the export columns.
 */
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Core;
using Best.Core.Components.Entry;
using DevExpress.Data.Filtering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Budget Allocations — what the budget holder believes the year will cost (or bring in), one account a
/// line.
/// </summary>
[Authorize(Policy = "PageAccess")]
public partial class BudgetAllocations : AccountingEntryPage<BudgetLine>
{
    /// <summary>
    /// Pairs each validated BudgetLine property name with the selector of the form input for that
    /// field.
    /// </summary>
    private static readonly (string Property, string Field)[] ValidatedFields =
    [
        (nameof(BudgetLine.AccountHeadId), "#budgetAccountInput"),
        (nameof(BudgetLine.Amount), "#budgetAmountInput")
    ];

    private List<AccountHead> accounts = [];
    private List<CostCentre> centres = [];

    /// <summary>Active accounts, plus the one currently picked even when it is inactive.</summary>
    private IEnumerable<AccountHead> AccountChoices =>
        accounts.Where(a => a.IsActive || a.Id == Entity.AccountHeadId);

    /// <summary>Active cost centres, plus the one currently picked; none picked is a budget for every cost centre.</summary>
    private IEnumerable<CostCentre> CentreChoices =>
        centres.Where(c => c.IsActive || c.Id == Entity.CostCentreId);

    /// <summary>
    /// The form's Module box: "Every module" first, then each voucher source except <c>Import</c>.
    /// </summary>
    private static readonly List<ModuleChoice> ModuleChoices = new[] { new ModuleChoice(0, "Every module") }
        .Concat(Enum.GetValues<VoucherSource>().Where(s => s != VoucherSource.Import)
            .Select(s => new ModuleChoice((int)s, Budgets.ModuleName(s))))
        .ToList();

    /// <summary>
    /// Reads the type of the picked account's group. The result is empty when no account is picked
    /// or the id is not among the loaded accounts.
    /// </summary>
    private string KindText => accounts.FirstOrDefault(a => a.Id == Entity.AccountHeadId)?.Group?.AccountType switch
    {
        AccountType.Income => "Income target",
        AccountType.Expense => "Expense limit",
        _ => ""
    };
    protected override string SequenceKey => "Budget";
    protected override string SerialPrefix => "BG";
    protected override string EntityLabel => "budget";

    /// <summary>
    /// Falls back to the serial number when the line's account is not among the loaded income and
    /// expense accounts.
    /// </summary>
    protected override string DisplayName(BudgetLine entity) =>
        accounts.FirstOrDefault(a => a.Id == entity.AccountHeadId)?.Name ?? entity.SerialNumber;

    protected override async Task LoadLookupsAsync(AccountingDbContext context)
    {
        // Group is included because the filter below reads h.Group.AccountType in memory, after
        // every account head has been loaded.
        var loaded = await context.AccountHeads.AsNoTracking()
            .Include(h => h.Group).OrderBy(h => h.Code).ToListAsync();
        accounts = loaded
            .Where(h => h.Group.AccountType is AccountType.Income or AccountType.Expense).ToList();
        centres = await context.CostCentres.AsNoTracking().OrderBy(c => c.Code).ToListAsync();
    }

    protected override async Task<bool> ValidateEntityAsync()
    {
        // Each validation opens its own context, which is disposed when the method ends.
        await using var context = await DbFactory.CreateDbContextAsync();
        var problems = await Budgets.ProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            // All problems are shown together as one space-joined message, and returning false
            // reports the line as invalid.
            ShowError(string.Join(" ", problems));
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(BudgetLine entity)
    {
        base.PrepareForSave(entity);
        // Clearing the navigation objects leaves AccountHeadId and CostCentreId as the only links
        // to write. Blank notes become null and other notes are trimmed, so "  rent " is stored as
        // "rent".
        entity.AccountHead = null!;
        entity.CostCentre = null;
        entity.Notes = string.IsNullOrWhiteSpace(entity.Notes) ? null : entity.Notes.Trim();
    }

    protected override IQueryable<BudgetLine> ApplySearch(IQueryable<BudgetLine> query, string text)
    {
        var like = LikePattern(text);
        // Matches the text against the serial number, the account name or code, the cost centre
        // name, or the notes.
        return query.Where(b => EF.Functions.Like(b.SerialNumber, like) || EF.Functions.Like(b.AccountHead.Name, like)
            || EF.Functions.Like(b.AccountHead.Code, like) || EF.Functions.Like(b.CostCentre!.Name, like)
            || EF.Functions.Like(b.Notes!, like));
    }

    /// <summary>
    /// The includes give the list and the export columns the account and cost centre names.
    /// Ordering by Id after account code keeps lines under the same account in a fixed order.
    /// </summary>
    protected override IQueryable<BudgetLine> Query(AccountingDbContext context) =>
        context.BudgetLines.Include(b => b.AccountHead).ThenInclude(h => h.Group).Include(b => b.CostCentre)
            .OrderBy(b => b.AccountHead.Code).ThenBy(b => b.Id);

    /// <summary>
    /// Copies only the scalar fields and leaves the navigation objects unset.
    /// </summary>
    protected override BudgetLine Clone(BudgetLine s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Module = s.Module, AccountHeadId = s.AccountHeadId, CostCentreId = s.CostCentreId,
        Amount = s.Amount, Notes = s.Notes
    };

    /// <summary>
    /// Joins the editable fields with "|", with nulls written as empty. For example, account 14
    /// with no cost centre, amount 5000 and no notes ends in "|14||5000|".
    /// </summary>
    protected override string Fingerprint(BudgetLine e) =>
        $"{e.Module}|{e.AccountHeadId}|{e.CostCentreId}|{e.Amount}|{e.Notes}";

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Budget No", e => e.SerialNumber), Col("Account code", e => e.AccountHead?.Code),
        Col("Account", e => e.AccountHead?.Name), Col("Module", e => Budgets.ModuleName(e.Module)),
        Col("Cost centre", e => e.CostCentre?.Name), Col("Amount", e => e.Amount),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal), Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// A Value of 0 stands for every module, and any other Value is the integer of a VoucherSource.
    /// </summary>
    public sealed record ModuleChoice(int Value, string Text);
}
