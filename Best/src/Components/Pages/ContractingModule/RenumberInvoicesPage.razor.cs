using Contracting.Data;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Renumbers the invoices of a date range into date order. An invoice already given to the
/// customer keeps the number printed on it, so the page says so where the user can see it.
/// </summary>
public partial class RenumberInvoicesPage
{
    [Inject] private ILogger<RenumberInvoicesPage> Logger { get; set; } = null!;
    [Inject] private IToastNotificationService ToastService { get; set; } = null!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = null!;

    // The financial year that is running now opens this page. The user changes the range by hand
    // whenever they want.
    private DateTime from = new(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
    /// <summary>
    /// Both ends follow today's month. On any day from January to March 2025, the range is 1 April
    /// 2024 to 31 March 2025.
    /// </summary>
    private DateTime to = new(DateTime.Today.Month >= 4 ? DateTime.Today.Year + 1 : DateTime.Today.Year, 3, 31);

    private List<InvoiceRenumberRow>? rows;
    private bool busy;
    private bool confirm;

    /// <summary>
    /// This is zero before the first preview, and the Apply button stays disabled while it is zero.
    /// </summary>
    private int Changed => rows?.Count(r => r.Changes) ?? 0;

    private async Task PreviewAsync()
    {
        // Only the dates are compared, so a From and To on the same day is allowed.
        if (to.Date < from.Date)
        {
            ToastService.ShowToast(new ToastOptions { Text = "The To date is before the From date.", RenderStyle = ToastRenderStyle.Warning });
            return;
        }
        busy = true;
        try
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            rows = await InvoiceRenumbering.PreviewAsync(context, from, to);
        }
        finally
        {
            busy = false;
        }
    }

    private async Task ApplyAsync()
    {
        // This is cleared first so the dialog closes on every path, including the early return and
        // a failure.
        confirm = false;
        if (rows is null) return;
        busy = true;
        try
        {
            // This applies the rows from the last preview, not a fresh read.
            var result = await InvoiceRenumbering.ApplyAsync(DbFactory, from, to, rows, DateTime.UtcNow);
            if (!result.Success)
            {
                ToastService.ShowToast(new ToastOptions { Text = result.Error, RenderStyle = ToastRenderStyle.Warning, ShowCloseButton = true });
                return;
            }
            // The log is written only after a successful apply, from the previewed rows before
            // they are reloaded.
            foreach (var row in rows.Where(r => r.Changes))
                Logger.LogInformation("Invoice {Id} dated {Date:d} renumbered {Old} -> {New}",
                    row.InvoiceId, row.Date, row.OldNumber, row.NewNumber);
            ToastService.ShowToast(new ToastOptions { Text = $"{result.Changed} invoice(s) renumbered in date order.", RenderStyle = ToastRenderStyle.Success });
            // The preview is reloaded so the grid shows the stored numbers and Changed drops to
            // what is still out of order.
            await using var context = await DbFactory.CreateDbContextAsync();
            rows = await InvoiceRenumbering.PreviewAsync(context, from, to);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Renumbering the invoices from {From:d} to {To:d} failed", from, to);
            ToastService.ShowToast(new ToastOptions
            {
                Text = "The invoices could not be renumbered: " + ex.GetBaseException().Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true
            });
        }
        finally
        {
            busy = false;
        }
    }

    // Marks the rows the apply step will actually change, so the user sees exactly what the
    // renumber does before pressing Apply.
    private void Highlight(GridCustomizeElementEventArgs e)
    {
        // Only data rows are styled. Group and header rows, and items that are not
        // InvoiceRenumberRow, are left unmarked.
        if (e.ElementType == GridElementType.DataRow && e.Grid.GetDataItem(e.VisibleIndex) is InvoiceRenumberRow row && row.Changes)
            e.CssClass = "renumber-changed";
    }
}
