using Best.ApiClient;

namespace Best.Mobile.Offline;

/// <summary>What one round of syncing did.</summary>
/// <param name="Pushed">Queued changes the office stored.</param>
/// <param name="Failed">Queued changes the office refused.</param>
/// <param name="Conflicts">Edits the office refused because someone else changed the record.</param>
/// <param name="Pulled">Records fetched from the office.</param>
/// <param name="Offline">The office could not be reached at all.</param>
/// <param name="Busy">Another sync was already running.</param>
public sealed record SyncReport(
    int Pushed, int Failed, int Conflicts, int Pulled,
    bool Offline, bool SignedOut, bool Busy, string? Error)
{
    /// <summary>
    /// Shared report returned when a sync is refused because one is already running; only Busy is
    /// set.
    /// </summary>
    public static SyncReport BusyNow { get; } = new(0, 0, 0, 0, false, false, true, null);

    /// <summary>
    /// Clean means nothing needs reporting; a Busy round is never clean even though it did no harm.
    /// </summary>
    public bool Clean => !Offline && !SignedOut && !Busy && Error is null && Failed == 0 && Conflicts == 0;
}

public sealed record SyncStatus(
    int Pending, int Failed, int Conflicts, DateTime? LastSyncUtc)
{
    /// <summary>Queued changes that need the user's attention: the failed and the conflicting ones.</summary>
    public int NeedsAttention => Failed + Conflicts;
}
