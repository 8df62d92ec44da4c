using System.Collections.Generic;
using System.Linq;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Tally of one payment mode within a shift: the number of bills and the amount.
/// </summary>
public sealed record ShiftModeTotal(PaymentMode Mode, int Bills, decimal Amount);

/// <summary>
/// Totals of one shift: the bill count, the sales, the tally per payment mode
/// and the terms of the cash reconciliation.
/// </summary>
public sealed record ShiftTotals(
    int Bills,
    decimal Sales,
    IReadOnlyList<ShiftModeTotal> ByMode,
    decimal CashFromBills,
    decimal CashCollections,
    decimal CashRefunds,
    decimal OpeningCash)
{
    /// <summary>Cash received on the bills of the shift.</summary>
    public decimal CashFromBills { get; init; } = CashFromBills;

    /// <summary>Net counter cash collected in the shift window.</summary>
    public decimal CashCollections { get; init; } = CashCollections;

    /// <summary>Cash paid out on refunds in the shift window.</summary>
    public decimal CashRefunds { get; init; } = CashRefunds;

    /// <summary>The drawer's starting float as the shift opens.</summary>
    public decimal OpeningCash { get; init; } = OpeningCash;

    /// <summary>
    /// Cash the shop ought to have at shift end: <see cref="OpeningCash"/>, plus
    /// <see cref="CashFromBills"/>, plus <see cref="CashCollections"/>, minus
    /// <see cref="CashRefunds"/>.
    /// </summary>
    public decimal ExpectedCash => OpeningCash + CashFromBills + CashCollections - CashRefunds;

    /// <summary>Amount tallied into the given payment modes.</summary>
    public decimal Of(params PaymentMode[] modes) =>
        ByMode.Where(m => modes.Contains(m.Mode)).Sum(m => m.Amount);
}
