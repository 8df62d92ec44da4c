namespace Best.Controls;

/// <summary>
/// Strongly typed dependency item for draft create/edit dialogs.
/// </summary>
public sealed record DraftItem(
    int Id,
    string Label);
