// Stands in for the DevExpress.Blazor template contexts and event arguments the screens read
// (row and cell contexts, grid row-click and customize-element arguments, tab closing, file upload).
using Microsoft.AspNetCore.Components.Forms;

namespace DevExpress.Blazor;

/// <summary>The context a popup or drop-down template gets; the callers read nothing from it.</summary>
public interface IPopupElementInfo { }

/// <summary>The context an accordion item's templates get; the callers read nothing from it.</summary>
public interface IAccordionItemInfo
{
    string? Text { get; }
    bool Expanded { get; }
}

/// <summary>One cell of a grid column's display template: the row's item and the column's value.</summary>
public sealed class GridDataColumnCellDisplayTemplateContext
{
    internal GridDataColumnCellDisplayTemplateContext(object dataItem, object? value, int visibleIndex, string displayText)
    {
        DataItem = dataItem;
        Value = value;
        VisibleIndex = visibleIndex;
        DisplayText = displayText;
    }

    public object DataItem { get; }
    public object? Value { get; }
    public int VisibleIndex { get; }
    public string DisplayText { get; }
}

public sealed class ListBoxItemDisplayTemplateContext<TData>
{
    internal ListBoxItemDisplayTemplateContext(TData dataItem, string? displayText)
    {
        DataItem = dataItem;
        DisplayText = displayText;
    }

    public TData DataItem { get; }
    public string? DisplayText { get; }
}

/// <summary>Raised for each data row the grid draws; a handler may add a CSS class to the row.</summary>
public sealed class GridCustomizeElementEventArgs
{
    internal GridCustomizeElementEventArgs(IGrid grid, GridElementType elementType, int visibleIndex)
    {
        Grid = grid;
        ElementType = elementType;
        VisibleIndex = visibleIndex;
    }

    public IGrid Grid { get; }
    public GridElementType ElementType { get; }
    public int VisibleIndex { get; }
    public string? CssClass { get; set; }
    public string? Style { get; set; }
}

public sealed class GridRowClickEventArgs
{
    internal GridRowClickEventArgs(IGrid grid, int visibleIndex, Microsoft.AspNetCore.Components.Web.MouseEventArgs mouse)
    {
        Grid = grid;
        VisibleIndex = visibleIndex;
        MouseEventArgs = mouse;
    }

    public IGrid Grid { get; }
    public int VisibleIndex { get; }
    public Microsoft.AspNetCore.Components.Web.MouseEventArgs MouseEventArgs { get; }
}

public sealed class TabCloseEventArgs
{
    internal TabCloseEventArgs(int tabIndex) => TabIndex = tabIndex;

    public int TabIndex { get; }
    public bool Cancel { get; set; }
}

/// <summary>The files picked in a <see cref="DxFileInput"/>, handed over as soon as they are chosen.</summary>
public sealed class FilesUploadingEventArgs
{
    internal FilesUploadingEventArgs(IReadOnlyList<IFileInputSelectedFile> files) => Files = files;

    public IReadOnlyList<IFileInputSelectedFile> Files { get; }
}

public interface IFileInputSelectedFile
{
    string Name { get; }
    long Size { get; }
    string Type { get; }
    CancellationTokenSource CancellationTokenSource { get; }
    Stream OpenReadStream(long maxAllowedSize, CancellationToken cancellationToken = default);
}

internal sealed class SelectedFile(IBrowserFile file) : IFileInputSelectedFile
{
    public string Name => file.Name;
    public long Size => file.Size;
    public string Type => file.ContentType;
    public CancellationTokenSource CancellationTokenSource { get; } = new();
    public Stream OpenReadStream(long maxAllowedSize, CancellationToken cancellationToken = default) =>
        file.OpenReadStream(maxAllowedSize, cancellationToken);
}
