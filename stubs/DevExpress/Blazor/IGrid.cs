// Stands in for DevExpress.Blazor.IGrid: what the screens call on a grid they hold: the item on a row and an
// export of the shown rows to an Excel file the browser downloads.
namespace DevExpress.Blazor;

public interface IGrid
{
    object? GetDataItem(int visibleIndex);
    int GetVisibleRowCount();
    Task ExportToXlsxAsync(string fileName);
}
