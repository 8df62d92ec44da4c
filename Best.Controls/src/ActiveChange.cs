namespace Best.Controls;

/// <summary>
/// Strongly typed event argument used by <see cref="HeaderActiveBadge"/>.
/// </summary>
public sealed record ActiveChange(
    object Item,
    bool IsActive);
