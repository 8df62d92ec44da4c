using Accounting.Models;

namespace Accounting.Services;

/// <summary>
/// Builds receipt / payment / contra / journal <see cref="VoucherRequest"/>s from the simple shapes the screens collect:
/// a cash/bank account, a couple of party or expense lines, a date, a narration and optionally a cost centre.
/// </summary>
public static class VoucherBuilder
{
    /// <summary>Money received into a cash or bank account, from lines without a cost centre of their own.</summary>
    public static VoucherRequest Receipt(DateTime date, int cashOrBankHeadId,
        IEnumerable<(int HeadId, decimal Amount, string? Narration)> credits, string? narration = null, string? referenceNo = null,
        int? costCentreId = null) =>
        Receipt(date, cashOrBankHeadId, credits.Select(e => (e.HeadId, e.Amount, e.Narration, (int?)null)), narration, referenceNo, costCentreId);

    /// <summary>Money received into a cash or bank account - one cash/bank debit, credits to whoever sent it (party ledgers, income heads).
    /// A credit line without a cost centre takes the voucher's.</summary>
    public static VoucherRequest Receipt(DateTime date, int cashOrBankHeadId,
        IEnumerable<(int HeadId, decimal Amount, string? Narration, int? CostCentreId)> credits, string? narration = null, string? referenceNo = null,
        int? costCentreId = null)
    {
        // Materialised once because the credits are read twice, for the cash/bank total and for
        // the credit lines; a lazy sequence would run twice. An empty list gives one zero debit
        // line, which ShapeProblems then refuses.
        var entries = credits.ToList();
        // The cash/bank debit comes first and carries the sum of the credits, so the voucher
        // balances by construction: credits 1,200 and 300 give a 1,500 debit.
        var lines = new List<VoucherLineRequest>
        {
            new(cashOrBankHeadId, entries.Sum(e => e.Amount), 0m, narration, costCentreId),
        };
        // A line's own cost centre wins; only a null one falls back to the voucher's.
        lines.AddRange(entries.Select(e => new VoucherLineRequest(e.HeadId, 0m, e.Amount, e.Narration, e.CostCentreId ?? costCentreId)));
        return new VoucherRequest(VoucherType.Receipt, date, lines, narration, referenceNo);
    }

    /// <summary>Money paid out of a cash or bank account, to lines without a cost centre of their own.</summary>
    public static VoucherRequest Payment(DateTime date, int cashOrBankHeadId,
        IEnumerable<(int HeadId, decimal Amount, string? Narration)> debits, string? narration = null, string? referenceNo = null,
        int? costCentreId = null) =>
        Payment(date, cashOrBankHeadId, debits.Select(e => (e.HeadId, e.Amount, e.Narration, (int?)null)), narration, referenceNo, costCentreId);

    /// <summary>Money paid out of a cash or bank account - debits to whoever is paid (party ledgers, expense heads), one cash/bank credit.
    /// A debit line without a cost centre takes the voucher's.</summary>
    public static VoucherRequest Payment(DateTime date, int cashOrBankHeadId,
        IEnumerable<(int HeadId, decimal Amount, string? Narration, int? CostCentreId)> debits, string? narration = null, string? referenceNo = null,
        int? costCentreId = null)
    {
        // Materialised once because the debits are read twice, for the debit lines and for the
        // cash/bank total.
        var entries = debits.ToList();
        var lines = entries.Select(e => new VoucherLineRequest(e.HeadId, e.Amount, 0m, e.Narration, e.CostCentreId ?? costCentreId)).ToList();
        // The single cash/bank credit goes last and equals the sum of the debits, the mirror of
        // Receipt's line order.
        lines.Add(new VoucherLineRequest(cashOrBankHeadId, 0m, entries.Sum(e => e.Amount), narration, costCentreId));
        return new VoucherRequest(VoucherType.Payment, date, lines, narration, referenceNo);
    }

    /// <summary>Cash &lt;-&gt; bank movement: one cash/bank account is debited, the other credited.</summary>
    public static VoucherRequest Contra(DateTime date, int fromHeadId, int toHeadId, decimal amount,
        string? narration = null, string? referenceNo = null, int? costCentreId = null) =>
        new(VoucherType.Contra, date,
            new[]
            {
                new VoucherLineRequest(toHeadId, amount, 0m, narration, costCentreId),
                new VoucherLineRequest(fromHeadId, 0m, amount, narration, costCentreId)
            },
            narration, referenceNo);

    /// <summary>A journal voucher - the lines as they come from the journal screen; a line without a cost centre takes the voucher's.</summary>
    public static VoucherRequest Journal(DateTime date, IEnumerable<VoucherLineRequest> lines,
        string? narration = null, string? referenceNo = null, int? costCentreId = null) =>
        new(VoucherType.Journal, date,
            lines.Select(l => l.CostCentreId.HasValue || !costCentreId.HasValue ? l : l with { CostCentreId = costCentreId }).ToList(),
            narration, referenceNo);
}
