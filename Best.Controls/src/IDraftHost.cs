namespace Best.Controls;

/// <summary>The in-progress-draft surface a <see cref="ServerGridPage{T}"/> drives: the draft list,
/// the loaded draft's id, and the save / restore verbs.</summary>
public interface IDraftHost
{
    IReadOnlyList<DraftItem> DraftItems { get; }
    int? LoadedDraftId { get; }
    /// <summary>
    /// The notify flag is passed through to the implementation.
    /// </summary>
    Task SaveDraftAsync(bool notify);
    /// <summary>
    /// Drafts are addressed by int id; LoadedDraftId is null when none is loaded.
    /// </summary>
    Task LoadDraftAsync(int id);
    Task DiscardDraftAsync(int id);
    Task ClearAllDraftsAsync();
}
