namespace Contracting.Data;

/// <summary>One Projects Ledger row.</summary>
public sealed record ProjectProfitRow(
    int ProjectId,
    string ProjectNo,
    string Project,
    string Customer,
    string Category,
    string Status,
    decimal Quoted,
    decimal Invoiced,
    decimal Received,
    decimal Expenses,
    decimal PurchaseBills,
    bool QuotedConfirmed = false)
{
    /// <summary>Project expenses plus purchase bills.</summary>
    public decimal TotalCost => Expenses + PurchaseBills;
    /// <summary>Invoiced revenue minus cost.</summary>
    public decimal Profit => Invoiced - TotalCost;
    /// <summary>Cash position: what came in minus what went out.</summary>
    public decimal CashPosition => Received - TotalCost;
    /// <summary>Invoiced but not yet collected.</summary>
    public decimal Outstanding => Invoiced - Received;
    /// <summary>Earned margin; zero if nothing has been invoiced yet.</summary>
    public decimal MarginPercent => Invoiced == 0 ? 0m : Math.Round(Profit / Invoiced * 100m, 1);
}
