using Accounting.Data;
using Accounting.Models;
using Best.Controls;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// The entry lookups every voucher and master page uses: the chart of accounts split the
/// way each dropdown needs it. A voucher never offers a cash or bank head beside the
/// parties, and the cash sale bill offers cash or bank on its own.
/// </summary>
public static class AccountHeadOptions
{
    /// <summary>Every active account head, with its group.</summary>
    public static Task<List<AccountHead>> LoadActiveAsync(AccountingDbContext books) =>
        books.AccountHeads.AsNoTracking()
            .Include(h => h.Group)
            .Where(h => h.IsActive)
            .OrderBy(h => h.Code)
            .ToListAsync();

    /// <summary>
    /// Heads of one account type and nature - the cash and bank books are kind-flagged, so
    /// kind wins over the group type: a cash or bank head never appears under an asset name.
    /// </summary>
    public static List<AccountHeadOption> OfType(IEnumerable<AccountHead> heads, AccountType type) =>
        heads.Where(h => h.CashBankKind == CashBankKind.None && h.Group.AccountType == type)
            .Select(h => new AccountHeadOption(h.Code, h.Display))
            .ToList();

    /// <summary>The books the cash sale bill settles into: the cash groups and the banks.</summary>
    public static List<AccountHeadOption> CashAndBank(IEnumerable<AccountHead> heads) =>
        heads.Where(h => h.CashBankKind != CashBankKind.None)
            .Select(h => new AccountHeadOption(h.Code, h.Display))
            .ToList();

    /// <summary>
    /// Pins a stored head into an option list it has fallen out of - a credit card bank
    /// reclassified after posting, say - so the saved lines still bind back to their rows.
    /// </summary>
    public static void AddMissing(List<AccountHeadOption> list, string? code, Func<string, string> text)
    {
        // Code matching ignores case, so a stored code that differs only in case from a listed one
        // is not added twice; a null code adds nothing. The pinned head goes first, ahead of the
        // ordered heads.
        if (code is not null && !list.Any(h => string.Equals(h.Code, code, StringComparison.OrdinalIgnoreCase)))
            list.Insert(0, new AccountHeadOption(code, text(code)));
    }
}
