/*
 * Pages and searches an in-memory list for a grid. Load must run before rows or counts are read;
 * it resets the search and page and builds the filtered rows. The public Async methods wrap the
 * plain setters and then raise OnChanged; the plain setters do not raise it. Rows holds every
 * match, not just the current page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Best.Controls;

public sealed class ExtractPager<T> : IGridPaging
{
    private Func<T, string> Haystack;
    private IReadOnlyList<T> source;
    private IReadOnlyList<T> rows;

    /// <summary>The text each row is searched in.</summary>
    public ExtractPager(Func<T, string> haystack) => Haystack = haystack;

    public int PageIndex { get; set; }
    public int PageSize { get; private set; }
    public bool ShowSearch { get; private set; }
    public string Search { get; private set; }

    string IGridPaging.SearchText => Search;

    public Action OnChanged { set; get; }

    public IReadOnlyList<T> Rows => rows;
    public int Count => rows.Count;

    public int ItemCount => Count;

    public void UseDefaultPageSize(int size) => SetPageSize(size);

    public Task ToggleSearchAsync()
    {
        ToggleSearch();
        OnChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task SearchAsync(string text)
    {
        SetSearch(text);
        OnChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task GoToPageAsync(int index)
    {
        // Clamping keeps out-of-range requests on the first or last page.
        PageIndex = Math.Clamp(index, 0, PageCount - 1);
        OnChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task SetPageSizeAsync(int size)
    {
        SetPageSize(size);
        OnChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task RefreshAsync()
    {
        PageIndex = 0;
        Refresh();
        OnChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// PageSize starts at zero and is treated as one; with 25 rows and size 10 this gives ceil(2.5)
    /// = 3, and no rows still gives one page.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(Count / (double)Math.Max(1, PageSize)));

    public void Load(IReadOnlyList<T> all)
    {
        source = all;
        Search = null;
        PageIndex = 0;
        Refresh();
    }

    public void ToggleSearch()
    {
        ShowSearch = !ShowSearch;
        if (!ShowSearch) SetSearch(null);
    }

    public void SetSearch(string text)
    {
        var value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Blank text counts as no search, and an unchanged value skips the refilter and page
        // reset.
        if (string.Equals(value, Search, StringComparison.Ordinal)) return;
        Search = value;
        PageIndex = 0;
        Refresh();
    }

    public void SetPageSize(int size)
    {
        // Sizes below one are ignored; an accepted size returns to the first page without
        // refiltering.
        if (size < 1) return;
        PageSize = size;
        PageIndex = 0;
    }

    private void Refresh()
    {
        // With no search the source list is used as is; otherwise rows whose haystack contains the
        // text in any case are copied, and the page is pulled back inside the new page count.
        rows = Search is null ? source : [.. source.Where(r => Haystack(r).Contains(Search, StringComparison.OrdinalIgnoreCase))];
        PageIndex = Math.Clamp(PageIndex, 0, PageCount - 1);
    }
}
