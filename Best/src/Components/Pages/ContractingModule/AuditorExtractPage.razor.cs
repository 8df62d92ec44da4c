/*
 * A Blazor page, built in code through RenderTreeBuilder, that loads and shows an auditor's
 * extract for a date range. OnInitializedAsync links all three pagers to StateHasChanged and sets
 * their page size from the user's saved grid setting. LoadAsync checks the range, queries through
 * a fresh DbContext and fills each pager from the loaded result, which then drives the summary
 * strip, the tabs and the action buttons. Each grid's reference is captured as it renders and is
 * what its own Excel export works on. The workbook and zip exports work off the stored result and
 * reach the browser through the vkDownload.save JavaScript function.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Data;
using Contracting.Data;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Best.Core.Data;

namespace Best.Components.Pages.ContractingModule;

// Given a date range, pulls three schedules — invoices raised (GST-split),
// purchase bills and receipts — and shows them in tabs, with Excel exports per
// schedule and for everything in one workbook, plus a zip of the purchase
// bills' scans (which can't ride in a spreadsheet).
[Authorize(Policy = "PageAccess")]
[Route("/contracting/auditor-extract")]
[AuditorExtractPage.NoPrerenderRenderMode]
public class AuditorExtractPage : ComponentBase
{
    /// <summary>
    /// A context factory rather than one context, so each load opens its own short-lived context
    /// and disposes it when the query is done.
    /// </summary>
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;
    [Inject] private IToastNotificationService ToastService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthProvider { get; set; } = default!;
    [Inject] private UserGridSettings GridSettings { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PurchaseBillDocumentStore DocumentStore { get; set; } = default!;

    /// <summary>
    /// Null when no authentication state cascades down; the page size is then looked up with a null
    /// user identifier.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Financial years begin on 1 April: a day in March of year Y gives 1 April of Y−1, while any
    /// day from April onward gives 1 April of Y.
    /// </summary>
    private static DateTime FinancialYearStart(DateTime today) =>
        new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);

    /// <summary>
    /// The range starts out as the current financial year up to today; nothing loads until the Load
    /// button is pressed.
    /// </summary>
    private DateTime from = FinancialYearStart(DateTime.Today);
    private DateTime to = DateTime.Today;

    /// <summary>
    /// Null until the first successful load; while null, BuildPanel renders only the filter bar and
    /// BuildActions renders no buttons.
    /// </summary>
    private AuditorExtractResult? result;
    /// <summary>
    /// Shows the loading panel and disables the Load button while a query runs.
    /// </summary>
    private bool isLoading;

    // Each schedule pages independently, sized from the user's grid setting or
    // the page-size selector at the top. The pagers are IGridPaging — the
    // GridToolbar above each grid pages the one it is handed — so the three
    // grids work off whole result lists.
    private readonly ExtractPager<InvoiceExtractRow> invoices = new(r =>
        $"{r.InvoiceNo} {r.Customer} {r.CustomerGstin} {r.Project}");

    /// <summary>
    /// Like the invoice pager, each pager is given a function that joins a row's fields into a
    /// single string.
    /// </summary>
    private readonly ExtractPager<PurchaseBillExtractRow> bills = new(r =>
        $"{r.EntryNo} {r.Supplier} {r.SupplierBillNo} {r.Project} {r.Customer} {r.Description}");

    private readonly ExtractPager<ReceiptExtractRow> receipts = new(r =>
        $"{r.ReceiptNo} {r.Customer} {r.Project} {r.AgainstInvoice} {r.PaymentMode} {r.RefNo} {r.Towards}");

    /// <summary>
    /// Set by the reference capture in SchedulePane once that grid renders; ExportAsync does
    /// nothing while its grid is still null.
    /// </summary>
    private IGrid? invoiceGrid;
    private IGrid? billGrid;
    private IGrid? receiptGrid;

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff sees the same tree shape on every render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Auditor Extract");
        builder.CloseComponent();

        builder.OpenComponent<GridPageSizeSync>(2);
        // A change from the page-size selector goes to ApplyPageSize, which resizes every
        // schedule.
        builder.AddComponentParameter(3, "SizeChanged", EventCallback.Factory.Create<int>(this, ApplyPageSize));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "p-3 auditor-extract");
        builder.OpenComponent<ReportLoadingPanel>(6);
        builder.AddComponentParameter(7, "Visible", isLoading);
        // The panel is passed as child content so the loading overlay covers the filter bar and
        // the results together.
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildPanel);
        builder.CloseComponent();
        builder.CloseElement();
    }

    // The filter bar with its actions, then the summary and the three schedules.
    private void BuildPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ReportFilterBar<DateTime>>(0);
        builder.AddComponentParameter(1, "IdPrefix", "audit");
        builder.AddComponentParameter(2, "OnLoad", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(3, "LoadCssClass", "load-extract-btn");
        builder.AddComponentParameter(4, "LoadEnabled", !isLoading);
        builder.AddComponentParameter(5, "From", from);
        // Editing a date only updates the field; the data stays as loaded until Load is pressed
        // again.
        builder.AddComponentParameter(6, "FromChanged", EventCallback.Factory.Create<DateTime>(this, value => from = value));
        // The expression points at the field itself, which is how Blazor input components identify
        // the bound value.
        builder.AddComponentParameter(7, "FromExpression", (Expression<Func<DateTime>>)(() => from));
        builder.AddComponentParameter(8, "To", to);
        builder.AddComponentParameter(9, "ToChanged", EventCallback.Factory.Create<DateTime>(this, value => to = value));
        builder.AddComponentParameter(10, "ToExpression", (Expression<Func<DateTime>>)(() => to));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)BuildActions);
        builder.CloseComponent();

        // Copied to a local so the tab lambda captures the extract used for this render.
        var extract = result;
        if (extract is null) return;

        builder.OpenComponent<ReportSummaryStrip>(12);
        builder.AddComponentParameter(13, "Items", Summary(extract));
        builder.CloseComponent();

        builder.OpenComponent<DxTabs>(14);
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(tabs => BuildTabs(tabs, extract)));
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        if (result is null) return;

        builder.OpenComponent<DxButton>(0);
        builder.AddComponentParameter(1, "Text", "Export all to Excel");
        builder.AddComponentParameter(2, "CssClass", "export-all-btn");
        builder.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ExportWorkbookAsync));
        builder.AddComponentParameter(4, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(5, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        builder.AddAttribute(6, "title", "One workbook: a sheet each for invoices, purchase bills and receipts");
        builder.CloseComponent();

        // The zip button appears only when at least one loaded bill has a scan.
        if (result.PurchaseBills.Any(bill => bill.HasScan))
        {
            builder.OpenComponent<DxButton>(7);
            builder.AddComponentParameter(8, "Text", "Download bill scans (zip)");
            builder.AddComponentParameter(9, "CssClass", "scans-zip-link");
            builder.AddComponentParameter(10, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ExportScansZipAsync));
            builder.AddComponentParameter(11, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(12, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.CloseComponent();
        }
    }

    private void BuildTabs(RenderTreeBuilder builder, AuditorExtractResult extract)
    {
        builder.OpenComponent<DxTabPage>(0);
        builder.AddComponentParameter(1, "Text", $"Invoices ({extract.Invoices.Count})");
        // Each tab passes its own pager, its export, a setter that keeps its grid reference, its
        // columns and its totals; bills and receipts share the single Amount total.
        builder.AddComponentParameter(2, "ChildContent", SchedulePane(invoices,
            () => ExportAsync(invoiceGrid, "Invoices"), grid => invoiceGrid = grid, InvoiceColumns, InvoiceTotals));
        builder.CloseComponent();

        builder.OpenComponent<DxTabPage>(3);
        builder.AddComponentParameter(4, "Text", $"Purchase Bills ({extract.PurchaseBills.Count})");
        builder.AddComponentParameter(5, "ChildContent", SchedulePane(bills,
            () => ExportAsync(billGrid, "PurchaseBills"), grid => billGrid = grid, BillColumns, AmountTotal));
        builder.CloseComponent();

        builder.OpenComponent<DxTabPage>(6);
        builder.AddComponentParameter(7, "Text", $"Receipts ({extract.Receipts.Count})");
        builder.AddComponentParameter(8, "ChildContent", SchedulePane(receipts,
            () => ExportAsync(receiptGrid, "Receipts"), grid => receiptGrid = grid, ReceiptColumns, AmountTotal));
        builder.CloseComponent();
    }

    // A schedule's pane: its toolbar (paging and the Excel export) over its grid.
    private RenderFragment SchedulePane<TRow>(ExtractPager<TRow> pager, Func<Task> export, Action<IGrid> keepGrid,
        RenderFragment columns, RenderFragment totals) where TRow : class => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid-pane-content");

        builder.OpenComponent<GridToolbar>(2);
        // The toolbar takes the pager through IGridPaging and moves pages on it, not on the grid.
        builder.AddComponentParameter(3, "Paging", (IGridPaging)pager);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<DxButton>(0);
            toolbar.AddComponentParameter(1, "Text", "Export to Excel");
            toolbar.AddComponentParameter(2, "SizeMode", (SizeMode?)SizeMode.Small);
            // The export delegate is wrapped as a click callback with this page as receiver.
            toolbar.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, export));
            toolbar.AddComponentParameter(4, "RenderStyle", ButtonRenderStyle.Secondary);
            toolbar.AddComponentParameter(5, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGrid>(5);
        builder.AddComponentParameter(6, "TextWrapEnabled", false);
        // The grid gets the pager's whole row list and shows the page picked by PageIndex, with
        // its own pager hidden in favour of the toolbar.
        builder.AddComponentParameter(7, "Data", pager.Rows);
        builder.AddComponentParameter(8, "PageSize", pager.PageSize);
        builder.AddComponentParameter(9, "PagerVisible", false);
        builder.AddComponentParameter(10, "CssClass", "extract-grid");
        builder.AddComponentParameter(11, "PageIndex", pager.PageIndex);
        // Keeps the pager in step when the grid changes page itself, so the toolbar shows the same
        // page.
        builder.AddComponentParameter(12, "PageIndexChanged", EventCallback.Factory.Create<int>(this, index => pager.PageIndex = index));
        builder.AddComponentParameter(13, "Columns", columns);
        builder.AddComponentParameter(14, "TotalSummary", totals);
        // Hands the rendered grid back to the caller so the schedule's Excel export can reach it.
        builder.AddComponentReferenceCapture(15, component => keepGrid((IGrid)component));
        builder.CloseComponent();

        builder.CloseElement();
    };

    private static void InvoiceColumns(RenderTreeBuilder builder)
    {
        // Each column gets its own sequence number, which Column turns into a region.
        Column<DxGridDataColumn>(builder, 0, "InvoiceNo", "Invoice No", "100px");
        Column<DateColumn>(builder, 1, "Date", width: "110px");
        Column<DxGridDataColumn>(builder, 2, "Customer", minWidth: 140);
        Column<DxGridDataColumn>(builder, 3, "CustomerGstin", "Customer GSTIN", "150px");
        Column<DxGridDataColumn>(builder, 4, "Project", minWidth: 140);
        // A plain data column, so GST shows the field's value as it is and not in amount format.
        Column<DxGridDataColumn>(builder, 5, "GstCharged", "GST", "70px");
        Column<AmountColumn>(builder, 6, "SubTotal");
        Column<AmountColumn>(builder, 7, "Cgst", "CGST", "100px");
        Column<AmountColumn>(builder, 8, "Sgst", "SGST", "100px");
        Column<AmountColumn>(builder, 9, "Igst", "IGST", "100px");
        Column<AmountColumn>(builder, 10, "OtherCharges", "Other tax / charges", "110px");
        Column<AmountColumn>(builder, 11, "RoundOff", "Round off", "90px");
        Column<AmountColumn>(builder, 12, "Total");
        Column<AmountColumn>(builder, 13, "Received");
        Column<AmountColumn>(builder, 14, "Balance");
    }

    private static void InvoiceTotals(RenderTreeBuilder builder)
    {
        // Sums of Total, CGST, SGST, IGST, Received and Balance; SubTotal and the other amount
        // columns get no footer total.
        SumOf(builder, 0, "Total");
        SumOf(builder, 1, "Cgst");
        SumOf(builder, 2, "Sgst");
        SumOf(builder, 3, "Igst");
        SumOf(builder, 4, "Received");
        SumOf(builder, 5, "Balance");
    }

    private static void BillColumns(RenderTreeBuilder builder)
    {
        Column<DxGridDataColumn>(builder, 0, "EntryNo", "Entry No", "100px");
        Column<DateColumn>(builder, 1, "BillDate", "Bill Date", "110px");
        Column<DxGridDataColumn>(builder, 2, "Supplier", minWidth: 140);
        Column<DxGridDataColumn>(builder, 3, "SupplierBillNo", "Supplier Bill No", "130px");
        Column<DxGridDataColumn>(builder, 4, "Project", minWidth: 130);
        Column<DxGridDataColumn>(builder, 5, "Customer", minWidth: 130);
        Column<DxGridDataColumn>(builder, 6, "Description", minWidth: 160);
        Column<AmountColumn>(builder, 7, "BasicAmount", "Amount");
        Column<AmountColumn>(builder, 8, "Discount", width: "100px");
        Column<AmountColumn>(builder, 9, "Cgst", "CGST", "100px");
        Column<AmountColumn>(builder, 10, "Sgst", "SGST", "100px");
        Column<AmountColumn>(builder, 11, "Igst", "IGST", "100px");
        Column<DxGridDataColumn>(builder, 12, "OtherLabel", "Other tax / charges", "140px");
        Column<AmountColumn>(builder, 13, "OtherAmount", "Other", "100px");
        Column<AmountColumn>(builder, 14, "RoundOff", "Round off", "90px");
        Column<AmountColumn>(builder, 15, "Amount", "Total");

        // The scan, when there is one, opens in a new tab.
        builder.OpenComponent<DxGridDataColumn>(16);
        builder.AddComponentParameter(17, "FieldName", "HasScan");
        builder.AddComponentParameter(18, "Caption", "Scan");
        builder.AddComponentParameter(19, "Width", "80px");
        builder.AddComponentParameter(20, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            // DataItem is the row object from the pager, so this cast holds only because the
            // grid's Data is the bill pager's rows.
            var bill = (PurchaseBillExtractRow)context.DataItem;
            // Bills without a scan leave the cell empty.
            if (!bill.HasScan) return;

            cell.OpenElement(0, "a");
            // The link is built from the bill's Id and opens in a new tab with noopener set.
            cell.AddAttribute(1, "href", $"/contracting/purchase-bills/{bill.Id}/document");
            cell.AddAttribute(2, "target", "_blank");
            cell.AddAttribute(3, "rel", "noopener");
            cell.AddContent(4, "View");
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private static void ReceiptColumns(RenderTreeBuilder builder)
    {
        Column<DxGridDataColumn>(builder, 0, "ReceiptNo", "Receipt No", "100px");
        Column<DateColumn>(builder, 1, "Date", width: "110px");
        Column<DxGridDataColumn>(builder, 2, "Customer", minWidth: 140);
        Column<DxGridDataColumn>(builder, 3, "Project", minWidth: 130);
        Column<DxGridDataColumn>(builder, 4, "AgainstInvoice", "Invoice", "100px");
        Column<DxGridDataColumn>(builder, 5, "PaymentMode", "Mode", "100px");
        Column<DxGridDataColumn>(builder, 6, "RefNo", "Ref No", "130px");
        Column<DxGridDataColumn>(builder, 7, "Towards", minWidth: 160);
        Column<AmountColumn>(builder, 8, "Amount");
    }

    private static void AmountTotal(RenderTreeBuilder builder) => SumOf(builder, 0, "Amount");

    /// <summary>
    /// Opening a region lets every column reuse the inner sequence numbers 0 to 4 without clashing
    /// with the other columns in the same grid.
    /// </summary>
    private static void Column<TColumn>(RenderTreeBuilder builder, int sequence, string field,
        string? caption = null, string? width = null, int? minWidth = null) where TColumn : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TColumn>(0);
        builder.AddComponentParameter(1, "FieldName", field);
        // Caption, width and minimum width are set only when given, so the column keeps its own
        // defaults otherwise; a column with no caption shows its field name as set by the grid.
        if (caption is not null) builder.AddComponentParameter(2, "Caption", caption);
        if (width is not null) builder.AddComponentParameter(3, "Width", width);
        if (minWidth is not null) builder.AddComponentParameter(4, "MinWidth", minWidth.Value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same region scheme as Column, with one region per summary item.
    /// </summary>
    private static void SumOf(RenderTreeBuilder builder, int sequence, string field)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridSummaryItem>(0);
        builder.AddComponentParameter(1, "SummaryType", GridSummaryItemType.Sum);
        builder.AddComponentParameter(2, "FieldName", field);
        // N2 gives two decimals with group separators, so a sum of 1234.5 shows as 1,234.50 under
        // the default grouping.
        builder.AddComponentParameter(3, "DisplayText", "{0:N2}");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // A single assignment chain gives all three pagers the same callback, so a page change in
        // any schedule re-renders the page.
        invoices.OnChanged = bills.OnChanged = receipts.OnChanged = StateHasChanged;

        // The user's NameIdentifier claim is the key for the saved page size.
        var nameIdentifier = AuthenticationStateTask is null ? null
            : (await AuthenticationStateTask).User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // One size is read and applied to all three pagers alike.
        var pageSize = await GridSettings.GetPageSizeAsync(nameIdentifier);
        invoices.UseDefaultPageSize(pageSize);
        bills.UseDefaultPageSize(pageSize);
        receipts.UseDefaultPageSize(pageSize);
    }

    // The page-size selector at the top adjusts every schedule at once.
    private void ApplyPageSize(int size)
    {
        invoices.UseDefaultPageSize(size);
        bills.UseDefaultPageSize(size);
        receipts.UseDefaultPageSize(size);
        // Re-renders so every grid picks up the new page size.
        StateHasChanged();
    }

    private async Task LoadAsync()
    {
        // Only a To date earlier than From is refused; equal dates make a valid one-day range.
        if (to < from)
        {
            ToastService.ShowToast(new ToastOptions
            {
                Text = "The To date is before the From date.",
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true,
            });
            return;
        }

        // Set before the first await so the render that happens during the query shows the overlay
        // and a disabled Load button.
        isLoading = true;
        try
        {
            // The context lives only for this query and is disposed when the try block ends.
            await using var db = await DbFactory.CreateDbContextAsync();
            // If the query throws, result and the pagers keep the previous extract, the finally
            // block still clears isLoading, and the exception goes on to the caller.
            result = await AuditorExtract.LoadAsync(db, from, to);

            // Client-side paging — the whole range is already in hand.
            invoices.Load(result.Invoices);
            bills.Load(result.PurchaseBills);
            receipts.Load(result.Receipts);
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Each item shows a count and a total with the currency symbol; only the invoice item carries
    /// a note, which gives its GST total.
    /// </summary>
    private static IEnumerable<ReportSummaryItem> Summary(AuditorExtractResult result) =>
    [
        new ReportSummaryItem("Invoices", $"{result.Invoices.Count} · {IndianCurrency.FormatWithSymbol(result.InvoiceTotal)}")
        {
            Note = $"GST {IndianCurrency.Format(result.InvoiceGst)}",
        },
        new ReportSummaryItem("Purchase bills", $"{result.PurchaseBills.Count} · {IndianCurrency.FormatWithSymbol(result.PurchaseTotal)}"),
        new ReportSummaryItem("Receipts", $"{result.Receipts.Count} · {IndianCurrency.FormatWithSymbol(result.ReceiptTotal)}"),
    ];

    /// <summary>
    /// Produces names of the form Invoices-yyyy-MM-dd-to-yyyy-MM-dd from the dates in the filter
    /// bar at the moment of export.
    /// </summary>
    private string FileName(string what) => $"{what}-{from:yyyy-MM-dd}-to-{to:yyyy-MM-dd}";

    private async Task ExportAsync(IGrid? grid, string what)
    {
        // No grid reference means no export and no toast.
        if (grid is null) return;

        var fileName = FileName(what);
        await grid.ExportToXlsxAsync(fileName);
        // The toast adds ".xlsx" to the name that was passed to the grid's export.
        ShowExportedToast(fileName + ".xlsx");
    }

    // One workbook carrying all three schedules — the file the auditor is
    // after. The workbook is built off the UI thread (it's a CPU burst for a
    // year of invoices), then handed over as a stream.
    private async Task ExportWorkbookAsync()
    {
        if (result is null) return;

        var fileName = $"auditor-extract-{from:yyyy-MM-dd}-to-{to:yyyy-MM-dd}.xlsx";
        // AuditorWorkbook.Build runs on a thread-pool thread and its byte array is awaited here.
        var bytes = await Task.Run(() => AuditorWorkbook.Build(result));

        // The bytes are wrapped in a stream reference and streamed to vkDownload.save with the
        // file name and MIME type; the stream and the reference are disposed once the call
        // returns.
        await using var stream = new MemoryStream(bytes);
        using var streamRef = new DotNetStreamReference(stream);
        await JS.InvokeVoidAsync("vkDownload.save", fileName, streamRef,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

        ShowExportedToast(fileName);
    }

    // The purchase bills' scans, zipped — they can't ride in the spreadsheet.
    private async Task ExportScansZipAsync()
    {
        if (result is null) return;

        var fileName = $"purchase-bill-scans-{from:yyyy-MM-dd}-to-{to:yyyy-MM-dd}.zip";
        // Built from the loaded result and the document store, and awaited directly rather than
        // through Task.Run.
        var bytes = await AuditorScans.BuildZipAsync(result, DocumentStore);

        await using var stream = new MemoryStream(bytes);
        using var streamRef = new DotNetStreamReference(stream);
        // The download goes the same way as the workbook, with the zip MIME type.
        await JS.InvokeVoidAsync("vkDownload.save", fileName, streamRef, "application/zip");

        ShowExportedToast(fileName);
    }

    /// <summary>
    /// A success toast, shared by every export, that stays up for eight seconds and can be closed
    /// sooner.
    /// </summary>
    private void ShowExportedToast(string fileName)
    {
        ToastService.ShowToast(new ToastOptions
        {
            Text = $"Downloaded {fileName}.",
            RenderStyle = ToastRenderStyle.Success,
            ShowCloseButton = true,
            DisplayTime = TimeSpan.FromSeconds(8),
        });
    }

    /// <summary>
    /// Gives the page interactive rendering with prerendering turned off, so the component is
    /// initialised only when it runs interactively.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
