namespace Best.Controls;

/// <summary>
/// The grid-local paging + quick-search surface <see cref="ServerGridPage{T}"/>’s chrome binds to:
/// page size / index, the filtered-list count, quick-search state, and the paging verbs. No export,
/// import, or draft surface — the unit a read-only server grid presents, without editable-grid machinery.
/// </summary>
public interface IGridPaging
{
    /// <summary>Rows per page (0 = show all).</summary>
    int PageSize { get; }

    /// <summary>Zero-based current page.</summary>
    int PageIndex { get; }

    /// <summary>List size after the quick-search filter — the paging bind target.</summary>
    int ItemCount { get; }

    /// <summary>Page count under the current page size.</summary>
    int PageCount { get; }

    /// <summary>True while the inline quick-search box is up — drives the quick-search toolbar button’s latch.</summary>
    bool ShowSearch { get; }

    /// <summary>Current quick-search text.</summary>
    string SearchText { get; }

    /// <summary>Opens/closes the inline quick-search box.</summary>
    Task ToggleSearchAsync();

    /// <summary>Quick-searches the current list/filter by <paramref name="text"/>.</summary>
    Task SearchAsync(string text);

    /// <summary>Jumps to page <paramref name="index"/> (0-based).</summary>
    Task GoToPageAsync(int index);

    /// <summary>Sets the rows-per-page.</summary>
    Task SetPageSizeAsync(int size);

    /// <summary>Re-applies the current filter/paging over an updated list.</summary>
    Task RefreshAsync();
}
