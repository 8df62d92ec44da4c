/*
 * Builds and keeps up the chart of account groups, heads, bank accounts and cost centres in a
 * year's AccountingDbContext. SeedDefaultAsync and CopyAsync stage many new rows and write them
 * with a single SaveChangesAsync at the end. EnsureHeadAsync and EnsureBankAsync first look a head
 * up by code and save only when they create one. Every new row gets a serial number from
 * SerialNumbers.NextAsync, keyed by the entity type's name and a two-letter prefix, before it is
 * added. Groups, heads and banks are linked through navigation properties rather than ids, so the
 * links resolve when the save assigns keys.
 */
using Accounting.Data;
using Accounting.Models;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>The ready-made chart of accounts - the heads of account and the groups they sit in.
/// Every year starts from this chart and may add to it; <see cref="CopyAsync"/> carries a chart
/// into a new year so a year opens without re-keying it.</summary>
public static class ChartOfAccounts
{
    /// <summary>The cash-in-hand group.</summary>
    public const string CashGroupCode = "1100";

    /// <summary>The bank-accounts group.</summary>
    public const string BankGroupCode = "1200";
    /// <summary>
    /// Head codes seeded by SeedDefaultAsync: 1101 sits under the 1100 cash group and 3001 under
    /// the 3000 capital group.
    /// </summary>
    public const string CashHeadCode = "1101";
    public const string AccumulatedSurplusCode = "3001";

    /// <summary>
    /// Stages the five root groups (1000 to 5000), the cash and bank subgroups under Assets, two
    /// system heads and the GEN cost centre, then saves them together. It does not look for
    /// existing rows first.
    /// </summary>
    public static async Task SeedDefaultAsync(AccountingDbContext context, CancellationToken cancellationToken = default)
    {
        // A returned group is kept only where a subgroup or head needs it as a parent; the groups
        // are still unsaved, so the links are made by object reference.
        AccountGroup assets = await AddGroupAsync(context, "1000", "Assets", AccountType.Asset, null, cancellationToken);
        AccountGroup cashGroup = await AddGroupAsync(context, CashGroupCode, "Cash in Hand", AccountType.Asset, assets, cancellationToken);
        await AddGroupAsync(context, BankGroupCode, "Bank Accounts", AccountType.Asset, assets, cancellationToken);
        await AddGroupAsync(context, "2000", "Liabilities", AccountType.Liability, null, cancellationToken);
        AccountGroup capital = await AddGroupAsync(context, "3000", "Capital and Funds", AccountType.Capital, null, cancellationToken);
        await AddGroupAsync(context, "4000", "Income", AccountType.Income, null, cancellationToken);
        await AddGroupAsync(context, "5000", "Expenses", AccountType.Expense, null, cancellationToken);

        await AddHeadAsync(context, CashHeadCode, "Cash in Hand", cashGroup, CashBankKind.Cash, cancellationToken);
        await AddHeadAsync(context, AccumulatedSurplusCode, "General Fund (Accumulated Surplus / Deficit)", capital, CashBankKind.None, cancellationToken);

        // Every year starts with one general cost centre.
        var general = new CostCentre { Code = "GEN", Name = "General", IsSystem = true };
        // The serial number is taken before Add, the same order every other new row in this class
        // follows.
        general.SerialNumber = await SerialNumbers.NextAsync(context, nameof(CostCentre), "CC");
        context.CostCentres.Add(general);

        // Nothing staged above reaches the database before this one save, which writes every
        // group, head and cost centre together.
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Returns the head with this code - creating and saving it, under the root group for its
    /// type, when it is not there. The boolean tells the caller whether it was created.</summary>
    public static async Task<(AccountHead Head, bool Created)> EnsureHeadAsync(
        AccountingDbContext context, string code, string name, AccountType type,
        CancellationToken cancellationToken = default, bool directExpense = false)
    {
        // An existing head is returned as found, with its group loaded, whatever its name or type;
        // name, type and directExpense are used only when creating.
        AccountHead? existing = await context.AccountHeads.Include(h => h.Group)
            .FirstOrDefaultAsync(h => h.Code == code, cancellationToken);
        if (existing is not null)
            return (existing, false);

        // The root group the chart seeds for the type; failing that, the first top-level group of the type.
        string rootCode = type switch
        {
            AccountType.Asset => "1000",
            AccountType.Liability => "2000",
            AccountType.Capital => "3000",
            AccountType.Income => "4000",
            _ => "5000",
        };
        // For example, an Income head looks for group 4000 of type Income. If 4000 is missing or
        // has another type, the lowest-Id top-level Income group is used, and with none the call
        // throws.
        AccountGroup? group = await context.AccountGroups
            .FirstOrDefaultAsync(g => g.Code == rootCode && g.AccountType == type, cancellationToken);
        group ??= await context.AccountGroups.Where(g => g.AccountType == type && g.ParentGroupId == null)
            .OrderBy(g => g.Id).FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException($"The chart of accounts has no {AccountTypes.Label(type)} group to put \"{name}\" in.");

        // IsDirectExpense can only be true for an Expense head; directExpense with any other type
        // gives false. Unlike seeded heads, this one is not marked IsSystem.
        var head = new AccountHead
        {
            Code = code,
            Name = name,
            Group = group,
            CashBankKind = CashBankKind.None,
            IsDirectExpense = directExpense && type == AccountType.Expense,
        };
        head.SerialNumber = await SerialNumbers.NextAsync(context, nameof(AccountHead), "AH");
        context.AccountHeads.Add(head);
        // Saves at once so the caller gets a head with its key set; any other pending changes on
        // the same context are saved with it.
        await context.SaveChangesAsync(cancellationToken);
        return (head, true);
    }

    /// <summary>Returns the bank head with this code - creating and saving it under the Bank Accounts
    /// group, with its bank account, when it is not there.</summary>
    public static async Task<AccountHead> EnsureBankAsync(
        AccountingDbContext context, string code, string bankName, string? branch, string? accountNumber, string? ifsc,
        CancellationToken cancellationToken = default)
    {
        // The found head is not checked to be a bank head, and when it exists the bank details
        // passed in are ignored.
        AccountHead? existing = await context.AccountHeads.FirstOrDefaultAsync(h => h.Code == code, cancellationToken);
        if (existing is not null)
            return existing;

        // The group is found by its code alone, without checking its account type.
        AccountGroup group = await context.AccountGroups.FirstOrDefaultAsync(g => g.Code == BankGroupCode, cancellationToken)
            ?? throw new InvalidOperationException($"The chart of accounts has no Bank Accounts group (code {BankGroupCode}).");
        var bank = new BankAccount { BankName = bankName, Branch = branch, AccountNumber = accountNumber, IfscCode = ifsc };
        // The head is named as the bank account shows, the bank and its number.
        var head = new AccountHead { Code = code, Name = bank.Display, Group = group, CashBankKind = CashBankKind.Bank };
        head.SerialNumber = await SerialNumbers.NextAsync(context, nameof(AccountHead), "AH");
        // The bank points to its head by navigation, so the head's generated key fills the bank's
        // foreign key when both are saved together.
        bank.AccountHead = head;
        bank.SerialNumber = await SerialNumbers.NextAsync(context, nameof(BankAccount), "BA");
        context.AccountHeads.Add(head);
        context.BankAccounts.Add(bank);
        await context.SaveChangesAsync(cancellationToken);
        return head;
    }

    /// <summary>
    /// Stages a system group without saving; the caller's SaveChangesAsync writes it. A null parent
    /// makes it a root group.
    /// </summary>
    private static async Task<AccountGroup> AddGroupAsync(
        AccountingDbContext context, string code, string name, AccountType type, AccountGroup? parent,
        CancellationToken cancellationToken)
    {
        var group = new AccountGroup { Code = code, Name = name, AccountType = type, Parent = parent, IsSystem = true };
        group.SerialNumber = await SerialNumbers.NextAsync(context, nameof(AccountGroup), "AG");
        context.AccountGroups.Add(group);
        return group;
    }

    // The caller saves once every group and head exists.
    private static async Task AddHeadAsync(AccountingDbContext context, string code, string name, AccountGroup group, CashBankKind kind,
        CancellationToken cancellationToken)
    {
        // Seeded heads are marked IsSystem, unlike heads made by EnsureHeadAsync.
        var head = new AccountHead { Code = code, Name = name, Group = group, CashBankKind = kind, IsSystem = true };
        head.SerialNumber = await SerialNumbers.NextAsync(context, nameof(AccountHead), "AH");
        context.AccountHeads.Add(head);
    }

    /// <summary>Copies a chart, with its cost centres and banks, into another year's database. The
    /// target is expected to hold nothing yet.</summary>
    public static async Task CopyAsync(AccountingDbContext source, AccountingDbContext target,
        CancellationToken cancellationToken = default)
    {
        // Reads are untracked because the rows are only copied; ordering by Id makes the target's
        // serial numbers follow the source order.
        List<AccountGroup> groups = await source.AccountGroups.AsNoTracking().OrderBy(g => g.Id).ToListAsync(cancellationToken);
        List<AccountHead> heads = await source.AccountHeads.AsNoTracking().OrderBy(h => h.Id).ToListAsync(cancellationToken);
        List<BankAccount> banks = await source.BankAccounts.AsNoTracking().OrderBy(b => b.Id).ToListAsync(cancellationToken);

        // Maps each source group Id to its copy, so parent links and head groups point at the new
        // unsaved objects rather than at source ids.
        var newGroups = new Dictionary<int, AccountGroup>();
        foreach (AccountGroup group in groups)
        {
            var copy = new AccountGroup
            {
                Code = group.Code,
                Name = group.Name,
                AccountType = group.AccountType,
                IsSystem = group.IsSystem,
                IsActive = group.IsActive,
                LegacyId = group.LegacyId,
            };
            copy.SerialNumber = await SerialNumbers.NextAsync(target, nameof(AccountGroup), "AG");
            newGroups[group.Id] = copy;
            target.AccountGroups.Add(copy);
        }
        // Parents are set in a second pass because a parent can come after its child in Id order
        // and may not be in the map during the first loop.
        foreach (AccountGroup group in groups.Where(g => g.ParentGroupId is not null))
            newGroups[group.Id].Parent = newGroups[group.ParentGroupId!.Value];

        var newHeads = new Dictionary<int, AccountHead>();
        foreach (AccountHead head in heads)
        {
            // The head's group comes from the map by its source group id; a group id not in the
            // map throws KeyNotFoundException.
            var copy = new AccountHead
            {
                Code = head.Code,
                Name = head.Name,
                Group = newGroups[head.AccountGroupId],
                CashBankKind = head.CashBankKind,
                IsDirectExpense = head.IsDirectExpense,
                IsSystem = head.IsSystem,
                IsActive = head.IsActive,
                Description = head.Description,
                LegacyGroupNo = head.LegacyGroupNo,
                LegacySubNo = head.LegacySubNo,
            };
            copy.SerialNumber = await SerialNumbers.NextAsync(target, nameof(AccountHead), "AH");
            newHeads[head.Id] = copy;
            target.AccountHeads.Add(copy);
        }

        foreach (BankAccount bank in banks)
        {
            // Each bank is tied to the copy of its head through newHeads, so the bank's key to its
            // head is filled when the target saves.
            var copy = new BankAccount
            {
                BankName = bank.BankName,
                Branch = bank.Branch,
                AccountNumber = bank.AccountNumber,
                IfscCode = bank.IfscCode,
                AccountHead = newHeads[bank.AccountHeadId],
                IsActive = bank.IsActive,
                LegacyId = bank.LegacyId,
            };
            copy.SerialNumber = await SerialNumbers.NextAsync(target, nameof(BankAccount), "BA");
            target.BankAccounts.Add(copy);
        }

        // Cost centres link to nothing else here, so they are copied last, field for field.
        List<CostCentre> centres = await source.CostCentres.AsNoTracking().OrderBy(c => c.Id).ToListAsync(cancellationToken);
        foreach (CostCentre centre in centres)
        {
            var copy = new CostCentre { Code = centre.Code, Name = centre.Name, IsSystem = centre.IsSystem, IsActive = centre.IsActive };
            copy.SerialNumber = await SerialNumbers.NextAsync(target, nameof(CostCentre), "CC");
            target.CostCentres.Add(copy);
        }

        // One save writes every copied row into the target; the source context is only read.
        await target.SaveChangesAsync(cancellationToken);
    }
}
