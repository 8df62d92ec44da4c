/*
 * Shows a project profit and loss report for an optional date range, with totals, a paged grid,
 * Excel export and a print link. The first load runs during initialization, and later loads run
 * when the filter bar's load button fires. Each load gets rows from ProjectProfitReport through a
 * fresh DbContext and hands the same list to the shared pager, whose OnChanged callback rerenders
 * the page. The summary strip and grid render only after a load succeeds. Export works through the
 * grid reference captured while rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Contracting.Data;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.ContractingModule;

[Authorize(Policy = "PageAccess")]
[Route("/reports/project-profit")]
[ProjectProfitPage.NoPrerenderModeAttribute]
public class ProjectProfitPage : ComponentBase
{
    /// <summary>
    /// Each name must match a ProjectProfitRow property, because BuildTotalSummary adds a Sum
    /// footer per entry. Quoted, Expenses, Purchase Bills and Margin % columns get no footer.
    /// </summary>
    private static readonly string[] SummedFields =
        { "Invoiced", "Received", "Outstanding", "TotalCost", "Profit", "CashPosition" };

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// The selector joins five text fields of a row with spaces, so amounts are never part of the
    /// pager's per-row string.
    /// </summary>
    private readonly ExtractPager<ProjectProfitRow> pager = new(r => $"{r.ProjectNo} {r.Project} {r.Customer} {r.Category} {r.Status}");
    /// <summary>
    /// Null means the range is open on that side, and the filter bar shows "Start" or "Today" in
    /// place of a value.
    /// </summary>
    private DateTime? from, to;
    private List<ProjectProfitRow> rows = new();
    /// <summary>
    /// Stays false until a load finishes without throwing, which keeps the summary strip and grid
    /// out of the tree.
    /// </summary>
    private bool loaded;
    private bool isLoading;
    /// <summary>
    /// Filled by the reference capture on the DxGrid, so it stays null until the first successful
    /// load renders the grid.
    /// </summary>
    private IGrid? grid;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders. The
    /// filter bar and grid render inside the loading panel as its child content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Project Profit / Loss");
        builder.CloseComponent();

        builder.OpenComponent<GridPageSizeSync>(2);
        builder.AddComponentParameter(3, "SizeChanged", EventCallback.Factory.Create<int>(this, ApplyPageSize));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "p-3 project-profit");
        builder.OpenComponent<ReportLoadingPanel>(6);
        builder.AddComponentParameter(7, "Visible", isLoading);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildPanelContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildPanelContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ReportFilterBar<DateTime?>>(0);
        builder.AddComponentParameter(1, "IdPrefix", "profit");
        builder.AddComponentParameter(2, "FromNullText", "Start");
        builder.AddComponentParameter(3, "ToNullText", "Today");
        builder.AddComponentParameter(4, "OnLoad", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(5, "LoadButtonId", "load-profit-btn");
        // Disabling load while isLoading is set stops a second query from starting during the
        // first.
        builder.AddComponentParameter(6, "LoadEnabled", !isLoading);
        builder.AddComponentParameter(7, "OnExport", EventCallback.Factory.Create(this, ExportAsync));
        builder.AddComponentParameter(8, "ExportButtonId", "export-profit-btn");
        builder.AddComponentParameter(9, "ExportEnabled", rows.Count > 0);
        builder.AddComponentParameter(10, "PrintUrl", PrintUrl);
        builder.AddComponentParameter(11, "PrintButtonId", "print-profit-btn");
        builder.AddComponentParameter(12, "PrintEnabled", rows.Count > 0);
        builder.AddComponentParameter(13, "From", from);
        // The value, change callback and expression together give the filter bar two-way binding
        // on the private from and to fields.
        builder.AddComponentParameter(14, "FromChanged", EventCallback.Factory.Create<DateTime?>(this, v => from = v));
        builder.AddComponentParameter(15, "FromExpression", (Expression<Func<DateTime?>>)(() => from));
        builder.AddComponentParameter(16, "To", to);
        builder.AddComponentParameter(17, "ToChanged", EventCallback.Factory.Create<DateTime?>(this, v => to = v));
        builder.AddComponentParameter(18, "ToExpression", (Expression<Func<DateTime?>>)(() => to));
        builder.CloseComponent();

        if (loaded)
        {
            builder.OpenComponent<ReportSummaryStrip>(19);
            builder.AddComponentParameter(20, "Items", Summary);
            builder.CloseComponent();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "grid-pane-content");

            builder.OpenComponent<GridToolbar>(23);
            builder.AddComponentParameter(24, "Paging", (IGridPaging)pager);
            builder.CloseComponent();

            builder.OpenComponent<DxGrid>(25);
            // The grid is given pager.Rows, not rows, and its own pager is hidden. Paging is
            // driven by GridToolbar and by the PageIndex value written back into the pager.
            builder.AddComponentParameter(26, "Data", pager.Rows);
            builder.AddComponentParameter(27, "TextWrapEnabled", false);
            builder.AddComponentParameter(28, "PageSize", pager.PageSize);
            builder.AddComponentParameter(29, "PageIndex", pager.PageIndex);
            builder.AddComponentParameter(30, "PageIndexChanged", EventCallback.Factory.Create<int>(this, v => pager.PageIndex = v));
            builder.AddComponentParameter(31, "PagerVisible", false);
            builder.AddComponentParameter(32, "ShowFilterRow", true);
            builder.AddComponentParameter(33, "CssClass", "extract-grid profit-grid");
            builder.AddComponentParameter(34, "CustomizeElement", new Action<GridCustomizeElementEventArgs>(OnCustomizeElement));
            builder.AddAttribute(35, "Columns", (RenderFragment)BuildColumns);
            builder.AddAttribute(36, "TotalSummary", (RenderFragment)BuildTotalSummary);
            builder.AddComponentReferenceCapture(37, value => grid = (DxGrid)value);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// MarginPercent is built inline with sequences 13 to 18 because it needs a display format and
    /// alignment that AddColumn cannot pass. CashPosition therefore continues at 19.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        AddColumn<DxGridDataColumn>(builder, 0, "ProjectNo", caption: "Project No", width: "100px");
        AddColumn<DxGridDataColumn>(builder, 1, "Project", minWidth: 160);
        AddColumn<DxGridDataColumn>(builder, 2, "Customer", minWidth: 140);
        AddColumn<DxGridDataColumn>(builder, 3, "Category", width: "110px");
        AddColumn<DxGridDataColumn>(builder, 4, "Status", width: "100px");
        AddColumn<AmountColumn>(builder, 5, "Quoted");
        AddColumn<AmountColumn>(builder, 6, "Invoiced");
        AddColumn<AmountColumn>(builder, 7, "Received");
        AddColumn<AmountColumn>(builder, 8, "Outstanding");
        AddColumn<AmountColumn>(builder, 9, "Expenses");
        AddColumn<AmountColumn>(builder, 10, "PurchaseBills", caption: "Purchase Bills");
        AddColumn<AmountColumn>(builder, 11, "TotalCost", caption: "Total Cost");
        AddColumn<AmountColumn>(builder, 12, "Profit");

        builder.OpenComponent<DxGridDataColumn>(13);
        builder.AddComponentParameter(14, "FieldName", "MarginPercent");
        builder.AddComponentParameter(15, "Caption", "Margin %");
        builder.AddComponentParameter(16, "Width", "90px");
        builder.AddComponentParameter(17, "DisplayFormat", "N1");
        builder.AddComponentParameter(18, "TextAlignment", GridTextAlignment.Right);
        builder.CloseComponent();

        AddColumn<AmountColumn>(builder, 19, "CashPosition", caption: "Cash Position");
    }

    private static void AddColumn<TColumn>(RenderTreeBuilder builder, int sequence, string fieldName,
        string? caption = null, string? width = null, int? minWidth = null)
        where TColumn : notnull, IComponent
    {
        // The region gives each column its own sequence space, so the inner numbers 0 to 4 can
        // repeat across calls. Skipped optional parameters just leave gaps.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TColumn>(0);
        builder.AddComponentParameter(1, "FieldName", fieldName);
        if (caption is not null)
            builder.AddComponentParameter(2, "Caption", caption);
        if (width is not null)
            builder.AddComponentParameter(3, "Width", width);
        if (minWidth.HasValue)
            builder.AddComponentParameter(4, "MinWidth", minWidth.Value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void BuildTotalSummary(RenderTreeBuilder builder)
    {
        foreach (var field in SummedFields)
        {
            builder.OpenComponent<DxGridSummaryItem>(0);
            builder.AddComponentParameter(1, "SummaryType", GridSummaryItemType.Sum);
            builder.AddComponentParameter(2, "FieldName", field);
            // Formats each sum with two decimals and group separators, for example 1234.5 shows as
            // 1,234.50 under an English culture.
            builder.AddComponentParameter(3, "DisplayText", "{0:N2}");
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// OnInitialized runs before OnInitializedAsync, so this callback is already set when the first
    /// load calls pager.Load.
    /// </summary>
    protected override void OnInitialized() => pager.OnChanged = StateHasChanged;

    private void ApplyPageSize(int size)
    {
        pager.UseDefaultPageSize(size);
        StateHasChanged();
    }

    /// <summary>
    /// Rebuilt on every render from the full row list, not the current page. Costs sums TotalCost,
    /// and the Profit item also carries the raw sum as SignedAmount.
    /// </summary>
    private IEnumerable<ReportSummaryItem> Summary => new[]
    {
        new ReportSummaryItem("Invoiced", IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Invoiced))),
        new ReportSummaryItem("Received", IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Received))),
        new ReportSummaryItem("Costs", IndianCurrency.FormatWithSymbol(rows.Sum(r => r.TotalCost))),
        new ReportSummaryItem("Profit", IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Profit))) { SignedAmount = rows.Sum(r => r.Profit) }
    };

    private string PrintUrl
    {
        get
        {
            var url = "/reports/project-profit/print";
            // With only one bound set, the other formats as empty, so only from gives
            // "?from=<date>&to=" with an empty to.
            if (from.HasValue || to.HasValue)
                url += $"?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";
            return url;
        }
    }

    /// <summary>
    /// The first load runs with both bounds null.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // The component rerenders when this method first yields, so the panel shows and the load
        // button is disabled during the query.
        isLoading = true;
        try
        {
            // A new context per load, disposed when the method leaves this scope.
            await using var context = await DbFactory.CreateDbContextAsync();
            rows = await ProjectProfitReport.LoadAsync(context, from, to);
            pager.Load(rows);
            // If the query throws, rows, pager and loaded keep their previous values and only
            // isLoading is reset by the finally block.
            loaded = true;
        }
        finally
        {
            isLoading = false;
        }
    }

    private void OnCustomizeElement(GridCustomizeElementEventArgs e)
    {
        // Only data rows whose item is a ProjectProfitRow with negative Profit get the loss class.
        // A Profit of exactly zero is not marked.
        if (e.ElementType == GridElementType.DataRow
            && e.Grid.GetDataItem(e.VisibleIndex) is ProjectProfitRow row
            && row.Profit < 0)
        {
            e.CssClass = "profit-loss-row";
        }
    }

    private async Task ExportAsync()
    {
        // Before the first successful load the grid is null and export does nothing. The file name
        // carries today's date as yyyy-MM-dd.
        if (grid is not null)
            await grid.ExportToXlsxAsync($"ProjectProfit-{DateTime.Today:yyyy-MM-dd}");
    }

    /// <summary>
    /// Used only by the class attribute above, and returns the interactive no-prerender mode from
    /// RenderModes.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
