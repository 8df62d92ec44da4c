namespace Best.PointOfSaleAccounting;

/// What a push did, for the screen's report.
public sealed class PosSyncResult
{
    public List<string> Posted { get; } = new();
    public List<string> Reversed { get; } = new();
    public List<string> Problems { get; } = new();

    /// Ledgers the push had to create itself. Reported separately rather
    /// than folded into `Posted`, since it isn't a transaction — it's a
    /// precondition.
    public List<string> CreatedAccounts { get; } = new();

    /// <summary>
    /// Ok is about problems only; created accounts or reversals don't make a push fail.
    /// </summary>
    public bool Ok => Problems.Count == 0;

    public void Add(PosSyncResult other)
    {
        Posted.AddRange(other.Posted);
        Reversed.AddRange(other.Reversed);
        Problems.AddRange(other.Problems);
        // Skips accounts already listed, so an account created in two merged pushes shows once;
        // Posted, Reversed and Problems keep duplicates.
        CreatedAccounts.AddRange(other.CreatedAccounts
            .Where(a => !CreatedAccounts.Contains(a)));
    }
}
