namespace Best.Controls;

/// <summary>A Bootstrap contextual tone used by <see cref="AppBadge"/> (text-* and badge palettes).</summary>
public enum BadgeTone
{
    /// <summary>
    /// Each tone maps to the Bootstrap contextual name in its comment, for text and badge classes.
    /// </summary>
    Ok,      // success — done / present / duplicates
    Warn,    // warning — flagged / missing / unmatched
    Danger,  // danger — problems / rejections
    Muted,   // secondary — low-confidence / de-emphasised in context
    Info     // info — informational
}
