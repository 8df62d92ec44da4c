/*
 * A routed report page, built in code rather than markup, that loads per-day totals for a date
 * range and shows them as a summary strip and a paged grid with Excel export. On first
 * initialization it loads from the start of the current financial year to today. Each later Load
 * button press reruns the query for whatever From/To the filter bar has written back. The pager is
 * wired to StateHasChanged before that first load; it then supplies the grid its current page
 * rows, size and index. The grid's own pager stays hidden. Export goes through the grid reference
 * captured while rendering.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Contracting.Data;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.ContractingModule
{
    /// <summary>
    /// The nested attribute defined at the end of this class supplies the page's render mode.
    /// </summary>
    [Authorize(Policy = Best.Core.Modules.PageAccessService.PolicyName)]
    [Route("/reports/day-book")]
    [DayBookPage.NoPrerenderRenderModeAttribute]
    public class DayBookPage : ComponentBase
    {
        [Inject]
        private IDbContextFactory<ContractingDbContext> DbFactory
        {
            get; set;
        } = default!;

        /// <summary>
        /// The pager is given a function that turns each row into its date in the current culture's
        /// short date pattern.
        /// </summary>
        private readonly ExtractPager<DayBookRow>
            pager = new(r => r.Date.ToString("d"));

        /// <summary>
        /// A day in January to March gives 1 April of the previous year; a day from April onward
        /// gives 1 April of the same year.
        /// </summary>
        private DateTime from = FinancialYearStart(DateTime.Today);
        private DateTime to = DateTime.Today;

        private static DateTime FinancialYearStart(DateTime today)
        {
            return new DateTime(today.Month >= 4 ? today.Year : today.Year - 1,
                4, 1);
        }

        /// <summary>
        /// Starts empty, so before any load the Export button is disabled and every summary sum is
        /// zero.
        /// </summary>
        private List<DayBookRow> rows = [];

        /// <summary>
        /// loaded turns true after the first successful load and never goes back; isLoading is only
        /// true while a query is running.
        /// </summary>
        private bool loaded;
        private bool isLoading;
        /// <summary>
        /// Set by the reference capture when the grid renders; stays null until rows exist and the
        /// grid appears.
        /// </summary>
        private IGrid? grid;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageHeader>(0);
            builder.AddComponentParameter(1, "Title", "Day Book");
            builder.CloseComponent();

            // The size reported through SizeChanged goes to ApplyPageSize.
            builder.OpenComponent<GridPageSizeSync>(2);
            builder.AddComponentParameter(3, "SizeChanged",
                EventCallback.Factory.Create<int>(this, ApplyPageSize));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "p-3 day-book");
            builder.OpenComponent<ReportLoadingPanel>(6);
            builder.AddComponentParameter(7, "Visible", isLoading);
            // The whole report is passed as child content, so the loading panel wraps the filter
            // bar and grid.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildReport);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildReport(RenderTreeBuilder builder)
        {
            // Each From/FromChanged/FromExpression trio is the two-way binding shape; the
            // callbacks only assign the field, and nothing reloads until Load is pressed.
            builder.OpenComponent<ReportFilterBar<DateTime>>(0);
            builder.AddComponentParameter(1, "IdPrefix", "dayBook");
            builder.AddComponentParameter(2, "OnLoad",
                EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(3, "LoadButtonId", "load-daybook-btn");
            builder.AddComponentParameter(4, "LoadEnabled", !isLoading);
            builder.AddComponentParameter(5, "OnExport",
                EventCallback.Factory.Create(this, ExportAsync));
            builder.AddComponentParameter(6, "ExportButtonId", "export-daybook-btn");
            builder.AddComponentParameter(7, "ExportEnabled", rows.Count > 0);
            builder.AddComponentParameter(8, "From", from);
            builder.AddComponentParameter(9, "FromChanged",
                EventCallback.Factory.Create<DateTime>(this, value => from = value));
            builder.AddComponentParameter(10, "FromExpression",
                (Expression<Func<DateTime>>)(() => from));
            builder.AddComponentParameter(11, "To", to);
            builder.AddComponentParameter(12, "ToChanged",
                EventCallback.Factory.Create<DateTime>(this, value => to = value));
            builder.AddComponentParameter(13, "ToExpression",
                (Expression<Func<DateTime>>)(() => to));
            builder.CloseComponent();

            // Until the first load finishes, only the filter bar is shown.
            if (!loaded)
                return;

            builder.OpenComponent<ReportSummaryStrip>(14);
            builder.AddComponentParameter(15, "Items", Summary);
            builder.CloseComponent();

            // A finished load with no rows shows a message instead of the toolbar and grid.
            if (rows.Count == 0)
            {
                builder.OpenComponent<EmptyState>(16);
                builder.AddComponentParameter(17, "Small", false);
                builder.AddComponentParameter(18, "Text",
                    "Nothing was processed in this period.");
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "grid-pane-content");

            builder.OpenComponent<GridToolbar>(21);
            // The toolbar drives the same pager object the grid reads, which is why the grid's
            // built-in pager is hidden below.
            builder.AddComponentParameter(22, "Paging", (IGridPaging)pager);
            builder.CloseComponent();

            builder.OpenComponent<DxGrid>(23);
            builder.AddComponentParameter(24, "TextWrapEnabled", false);
            builder.AddComponentParameter(25, "Data", pager.Rows);
            builder.AddComponentParameter(26, "PageSize", pager.PageSize);
            builder.AddComponentParameter(27, "PagerVisible", false);
            builder.AddComponentParameter(28, "ShowFilterRow", false);
            builder.AddComponentParameter(29, "CssClass", "extract-grid day-book-grid");
            builder.AddComponentParameter(30, "CustomizeElement",
                (Action<GridCustomizeElementEventArgs>)OnCustomizeElement);
            builder.AddComponentParameter(31, "PageIndex", pager.PageIndex);
            // Page changes made inside the grid are written back to the pager, keeping the toolbar
            // and grid in step.
            builder.AddComponentParameter(32, "PageIndexChanged",
                EventCallback.Factory.Create<int>(this, value => pager.PageIndex = value));
            builder.AddAttribute(33, "Columns", (RenderFragment)BuildColumns);
            builder.AddAttribute(34, "TotalSummary", (RenderFragment)BuildTotals);
            builder.AddComponentReferenceCapture(35, value => grid = (DxGrid)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

        private static void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DateColumn>(0);
            builder.AddComponentParameter(1, "FieldName", "Date");
            builder.AddComponentParameter(2, "Width", "120px");
            builder.CloseComponent();

            // AddAmountColumn reuses sequence numbers 0 to 3 on every call, so each call gets its
            // own region to keep those numbers distinct for diffing.
            builder.OpenRegion(3);
            AddAmountColumn(builder, "PurchaseBills", "Purchase Bills");
            builder.CloseRegion();
            builder.OpenRegion(4);
            AddAmountColumn(builder, "Sales", null);
            builder.CloseRegion();
            builder.OpenRegion(5);
            AddAmountColumn(builder, "Receipts", null);
            builder.CloseRegion();
            builder.OpenRegion(6);
            AddAmountColumn(builder, "Expenses", null);
            builder.CloseRegion();
            builder.OpenRegion(7);
            AddAmountColumn(builder, "NetCashFlow", "Net Cash Flow");
            builder.CloseRegion();
        }

        private static void AddAmountColumn(RenderTreeBuilder builder,
            string fieldName, string? caption)
        {
            builder.OpenComponent<AmountColumn>(0);
            builder.AddComponentParameter(1, "FieldName", fieldName);
            // With no caption, the column's default caption is kept.
            if (caption is not null)
                builder.AddComponentParameter(2, "Caption", caption);
            builder.AddComponentParameter(3, "Width", "140px");
            builder.CloseComponent();
        }

        private static void BuildTotals(RenderTreeBuilder builder)
        {
            // These names must match the column field names above, or a total will not line up
            // with its column.
            string[] fields =
                ["PurchaseBills", "Sales", "Receipts", "Expenses", "NetCashFlow"];
            foreach (var field in fields)
            {
                builder.OpenComponent<DxGridSummaryItem>(0);
                builder.AddComponentParameter(1, "SummaryType", GridSummaryItemType.Sum);
                builder.AddComponentParameter(2, "FieldName", field);
                // Shows each sum with two decimals and group separators.
                builder.AddComponentParameter(3, "DisplayText", "{0:N2}");
                builder.CloseComponent();
            }
        }

        protected override void OnInitialized()
        {
            // Set before the first load, so any pager change re-renders the page.
            pager.OnChanged = StateHasChanged;
        }

        private void ApplyPageSize(int size)
        {
            pager.UseDefaultPageSize(size);
            StateHasChanged();
        }

        /// <summary>
        /// Recomputed on every render from the loaded rows. Net Cash Flow also carries its raw
        /// signed sum; for example, rows of 500 and -800 give -300.
        /// </summary>
        private IEnumerable<ReportSummaryItem> Summary =>
        [
            new("Purchase Bills",
                IndianCurrency.FormatWithSymbol(rows.Sum(r => r.PurchaseBills))),
            new("Sales",
                IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Sales))),
            new("Receipts",
                IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Receipts))),
            new("Expenses",
                IndianCurrency.FormatWithSymbol(rows.Sum(r => r.Expenses))),
            new("Net Cash Flow",
                IndianCurrency.FormatWithSymbol(
                    rows.Sum(r => r.NetCashFlow))) { SignedAmount = rows.Sum(
                        r => r.NetCashFlow) }
        ];

        /// <summary>
        /// The first load uses the default range set in the field initializers.
        /// </summary>
        protected override Task OnInitializedAsync()
            => LoadAsync();

        private async Task LoadAsync()
        {
            // Set before the first await so the panel shows and Load is disabled; the finally
            // resets it even when the query throws, leaving rows and loaded as they were.
            isLoading = true;
            try
            {
                // A new context is made for each load and disposed when the method ends.
                await using var context = await DbFactory.CreateDbContextAsync();
                rows = await DayBookReport.LoadAsync(context, from, to);
                // The pager is refilled before loaded is set, so the first render that shows the
                // grid already has paged data.
                pager.Load(rows);
                loaded = true;
            }
            finally
            {
                isLoading = false;
            }
        }

        private void OnCustomizeElement(GridCustomizeElementEventArgs e)
        {
            // Only data rows with a strictly negative net cash flow get the class; zero is not
            // marked.
            if (e.ElementType == GridElementType.DataRow &&
                e.Grid.GetDataItem(e.VisibleIndex) is DayBookRow row &&
                row.NetCashFlow < 0m)
                e.CssClass = "profit-loss-row";
        }

        private async Task ExportAsync()
        {
            // The file name ends with today's date as year-month-day; nothing happens if the grid
            // has not been rendered.
            if (grid is not null)
                await grid.ExportToXlsxAsync($"DayBook-{DateTime.Today:yyyy-MM-dd}");
        }

        /// <summary>
        /// Returns the InteractiveNoPrerender mode from RenderModes for the page.
        /// </summary>
        private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode =>
                RenderModes.InteractiveNoPrerender;
        }
    }
}
