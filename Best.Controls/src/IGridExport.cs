namespace Best.Controls;

/// <summary>
/// <see cref="IGridPaging"/> plus the export-choice flow <see cref="ServerGridPage{T}"/> drives:
/// whether the choice modal is open, the whole-list count behind its “filtered · of N” suffix, the
/// chosen-option verb, and cancel.
/// </summary>
public interface IGridExport : IGridPaging
{
    /// <summary>True while the export-choice modal is open — the page-level overlay renders it.</summary>
    bool ExportChoiceOpen { get; }

    /// <summary>The whole (unfiltered) list's count — the “filtered · of N” suffix in the modal.</summary>
    int ExportAllCount { get; }

    /// <summary>Closes the export-choice modal without exporting.</summary>
    void CancelExportChoice();

    /// <summary>
    /// Exports the chosen rows — only the filtered list when <paramref name="filteredOnly"/> is true,
    /// otherwise the whole list.
    /// </summary>
    Task StartExportAsync(bool filteredOnly);
}
