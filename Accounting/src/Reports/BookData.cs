using Accounting.Data;
using Accounting.Models;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Reports;

/// <summary>
/// Everything the reports need, loaded once per request: the head masters, the vouchers
/// with their lines in date order, and the per-head opening balances.
/// </summary>
public sealed class BookData
{
    public FiscalYearInfo Year { get; init; } = null!;

    /// <summary>display name of the statement's cost centre (null when none is filtered)</summary>
    public string? CostCentreName { get; init; }
    public IReadOnlyDictionary<int, HeadInfo> Heads { get; init; } = new Dictionary<int, HeadInfo>();
    public IReadOnlyList<VoucherData> Vouchers { get; init; } = Array.Empty<VoucherData>();
    /// <summary>per-head debit-minus-credit of the opening balances (SIGNED)</summary>
    public IReadOnlyDictionary<int, decimal> OpeningNet { get; init; } = new Dictionary<int, decimal>();

    /// <summary>
    /// When <paramref name="costCentreId"/> is set, only the voucher lines carrying that
    /// centre are loaded, vouchers without such a line are left out, and no opening
    /// balances are loaded.
    /// </summary>
    public static async Task<BookData> LoadAsync(AccountingDbContext context, int? costCentreId = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // SingleAsync throws unless the FiscalYear table holds exactly one row.
        var year = await context.FiscalYear.AsNoTracking().SingleAsync(cancellationToken);
        var heads = await context.AccountHeads.AsNoTracking().Include(h => h.Group).ToListAsync(cancellationToken);
        // ToDictionaryAsync throws if two bank accounts share an account head.
        var banks = await context.BankAccounts.AsNoTracking().ToDictionaryAsync(b => b.AccountHeadId, cancellationToken);

        // Heads missing from BankAccounts get null bank name and account number; each head's bank
        // row is read from the dictionary once per field.
        var headInfos = heads.ToDictionary(h => h.Id, h => new HeadInfo(
            h.Id, h.Code, h.Name, h.AccountGroupId, h.Group.Code, h.Group.Name, h.Group.LegacyId,
            h.Group.AccountType, h.CashBankKind, h.LegacyGroupNo, h.LegacySubNo, h.IsActive,
            banks.GetValueOrDefault(h.Id)?.BankName, banks.GetValueOrDefault(h.Id)?.AccountNumber));

        var openingNet = new Dictionary<int, decimal>();
        // Opening balances carry no cost centre, so a cost-centre statement starts every head at
        // zero.
        if (costCentreId is null)
        {
            openingNet = await context.OpeningBalances.AsNoTracking()
                .GroupBy(o => o.AccountHeadId)
                .Select(g => new { Key = g.Key, Net = g.Sum(o => o.Debit) - g.Sum(o => o.Credit) })
                .ToDictionaryAsync(x => x.Key, x => x.Net, cancellationToken);
        }

        var rows = await (from v in context.Vouchers.AsNoTracking()
                              orderby v.Date, v.Id
                              select new
                              {
                                  v.Id, v.SerialNumber, v.Date, v.VoucherType, v.Narration, v.ReferenceNo, v.Status,
                                  Lines = (from l in v.Lines
                                           where costCentreId == null || l.CostCentreId == costCentreId
                                           orderby l.LineNo
                                           select new { l.LineNo, l.AccountHeadId, l.Debit, l.Credit, l.Narration }).ToList()
                              })
            .ToListAsync(cancellationToken);
        // a cc statement simply has no row for the vouchers that miss the centre
        var vouchers = rows.Where(r => r.Lines.Count > 0).Select(r => new VoucherData(
            r.Id, r.SerialNumber, r.Date, r.VoucherType, r.Narration, r.ReferenceNo, r.Status,
            r.Lines.Select(l => new LineData(l.LineNo, l.AccountHeadId, l.Debit, l.Credit, l.Narration)).ToList())).ToList();

        string? costCentreName = null;
        if (costCentreId is { } id)
        {
            // Stays null when no centre has the id, even though a filter was applied.
            costCentreName = await context.CostCentres.AsNoTracking().Where(c => c.Id == id)
                .Select(c => c.Name).FirstOrDefaultAsync(cancellationToken);
        }
        return new BookData { Year = year, Heads = headInfos, Vouchers = vouchers, OpeningNet = openingNet, CostCentreName = costCentreName };
    }

    /// <summary>running net balance per head of every voucher posted strictly before
    /// <paramref name="date"/> (opening balances included).</summary>
    public Dictionary<int, decimal> BalancesBefore(DateTime date)
    {
        // Starts from a copy of the opening balances so callers can change the result without
        // touching OpeningNet; with a cost centre this starts empty.
        var balances = new Dictionary<int, decimal>(OpeningNet);
        foreach (var voucher in Vouchers)
        {
            // Vouchers are ordered by date then id, so the first voucher on or after the cut-off
            // ends the scan; only the date part is compared, so the whole cut-off day is left out.
            if (voucher.Date.Date >= date.Date) break;
            foreach (var line in voucher.Lines)
                balances[line.HeadId] = balances.GetValueOrDefault(line.HeadId) + line.Debit - line.Credit;
        }

        return balances;
    }

    /// <summary>net of all cash heads: sum of debit - credit</summary>
    public decimal CashNet(IReadOnlyDictionary<int, decimal> balances) =>
        balances.Where(b => Heads.TryGetValue(b.Key, out var h) && h.IsCash).Sum(b => b.Value);

    /// <summary>
    /// Net of all bank heads, signed debit minus credit; balances for heads not in Heads are
    /// ignored.
    /// </summary>
    public decimal BankNet(IReadOnlyDictionary<int, decimal> balances) =>
        balances.Where(b => Heads.TryGetValue(b.Key, out var h) && h.IsBank).Sum(b => b.Value);

    /// <summary>
    /// Cash and bank head lists are recomputed on every enumeration.
    /// </summary>
    public IEnumerable<HeadInfo> CashHeads => Heads.Values.Where(h => h.IsCash);
    public IEnumerable<HeadInfo> BankHeads => Heads.Values.Where(h => h.IsBank);
}
