/*
 * Holds an unposted education transaction plus a sync summary whose lists of posted, reversed,
 * problem and created-account entries can be merged from several runs.
 */
namespace Best.EducationAccounting;

/// <summary>One unposted education transaction.</summary>
public sealed record EduPendingItem(string Kind, int SourceId, string Serial, DateTime Date, decimal Amount, string State)
{
    public string KindLabel => Education.Services.EduBooks.KindLabel(Kind);
    public string DocumentKind => EduAccountingService.DocumentKindOf(Kind);
}

public sealed class EduSyncResult
{
    public List<string> Posted { get; } = new();
    public List<string> Reversed { get; } = new();
    public List<string> Problems { get; } = new();
    public List<string> CreatedAccounts { get; } = new();

    /// <summary>
    /// Success depends only on Problems; posted or reversed entries don't affect it.
    /// </summary>
    public bool Ok => Problems.Count == 0;

    public void Add(EduSyncResult other)
    {
        Posted.AddRange(other.Posted);
        Reversed.AddRange(other.Reversed);
        Problems.AddRange(other.Problems);
        // Accounts already listed here are skipped, so merged results keep each created account
        // once.
        CreatedAccounts.AddRange(other.CreatedAccounts.Where(a => !CreatedAccounts.Contains(a)));
    }
}
