namespace Best.Controls;

/// <summary>
/// The editable-page surface <see cref="ServerGridPage{T}"/> binds its toolbar controls, paging strip
/// and the export modal to: its paging + export-choice members (IGridExport), the import contract
/// (ICsvImportHost), plus export / import affordance flags and the export verb.
/// </summary>
public interface IPagedEntryGrid : IGridExport, IGridPaging, ICsvImportHost
{
    /// <summary>This grid supports CSV export.</summary>
    bool CanExport { get; }

    /// <summary>This grid supports CSV import — page surfaces render the Import button only when it does.</summary>
    bool SupportsImport { get; }

    /// <summary>Starts a CSV export.</summary>
    Task ExportAsync();
}
