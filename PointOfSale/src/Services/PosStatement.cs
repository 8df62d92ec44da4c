namespace PointOfSale.Services;

/// <summary>One line of a customer or supplier account statement. Debit/Credit are ACCOUNTING
/// figures (sale = debit the customer ↑ receivable; return = credit; receipt = credit; payment =
/// debit). Balance is the running balance — positive = a customer owes you (or a supplier is owed).</summary>
public sealed record PosStatementLine(DateTime Date, string Number, string What,
    decimal Debit, decimal Credit, decimal Balance);

/// <summary>A dated customer/supplier account statement: opening balance at <see cref="From"/>,
/// the transaction lines in date order, and the closing balance — the cashier replying
/// "What's the balance?" or printing a customer/supplier statement.</summary>
public sealed record PosStatement(PosPartyKind Kind, int PartyId, string Party, string Phone,
    DateTime From, DateTime To, decimal Opening, IReadOnlyList<PosStatementLine> Lines)
{
    /// <summary>
    /// Sums only the period's lines and excludes the opening balance, so Opening + TotalDebit −
    /// TotalCredit equals Closing only if each line's Balance was accumulated that way.
    /// </summary>
    public decimal TotalDebit => Lines.Sum(l => l.Debit);
    public decimal TotalCredit => Lines.Sum(l => l.Credit);
    /// <summary>
    /// With no lines the closing balance falls back to the opening, so an empty period reports the
    /// balance carried in rather than zero.
    /// </summary>
    public decimal Closing => Lines.Count > 0 ? Lines[^1].Balance : Opening;
}

/// <summary>Per-staff sales & returns for a report — a stored employee (<see cref="EmployeeId"/>)
/// or the bill's recorded salesperson name (<see cref="EmployeeId"/> null). Net = sales − returns;
/// the incentive is a percentage set on the employee card.</summary>
public sealed record StaffSales(int? EmployeeId, string Name, int Bills,
    decimal Sales, decimal Returns, decimal IncentivePercent)
{
    /// <summary>
    /// Can go negative when returns exceed sales; the incentive below clamps that to zero.
    /// </summary>
    public decimal NetSales => Sales - Returns;
    /// <summary>The earned incentive — a percent of net sales, none when net is zero or negative.</summary>
    public decimal Incentive => NetSales <= 0 ? 0m : decimal.Round(NetSales * IncentivePercent / 100m, 2, MidpointRounding.AwayFromZero);
}
