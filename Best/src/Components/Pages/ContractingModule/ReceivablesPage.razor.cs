using System.Text;
using System.Linq.Expressions;

using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;

using Contracting.Data;
using Contracting.Models;

using DevExpress.Blazor;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Project Receivables: who owes us, per project, as on a date, with the unpaid amount aged into buckets.
/// Everything is computed on the server by Contracting.Data.ReceivablesReport; the page only chooses the
/// filters, owns the state, and exports exactly what it shows.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
[Route("/contracting/receivables")]
[ReceivablesPage.InteractiveNoPrerender]
public class ReceivablesPage : ComponentBase
{
    /// <summary>One entry in a scope combobox.</summary>
    private sealed record Choice<T>(T Value, string Text);

    /// <summary>The two project scopes.</summary>
    private static readonly List<Choice<bool>> ScopeChoices =
    [
        new(true, "Finished projects only"),
        new(false, "All projects"),
    ];

    /// <summary>The money columns of the grid (field, caption, width), each also totalled in the grid footer.</summary>
    private static readonly (string Field, string? Caption, string Width)[] MoneyColumns =
    [
        ("Invoiced", null, "104px"),
        ("Received", null, "104px"),
        ("Outstanding", null, "108px"),
        ("Days0To30", "0-30", "100px"),
        ("Days31To60", "31-60", "100px"),
        ("Days61To90", "61-90", "100px"),
        ("Days91To180", "91-180", "100px"),
        ("Days180Plus", "180+", "100px"),
    ];

    /// <summary>The pager owns the loaded rows, the visible page, and renders the shared toolbar.</summary>
    private readonly ExtractPager<ReceivableRow> pager = new(receivable => $"{receivable.ProjectNo} {receivable.Project} {receivable.Customer}");

    /// <summary>The "as on" date the report ages everything against; defaults to today.</summary>
    private DateTime asOn = DateTime.Today;

    /// <summary>When true (the default) the report covers finished projects only.</summary>
    private bool finishedOnly = true;

    /// <summary>When true, projects with nothing outstanding are left off the list.</summary>
    private bool hideSettled = true;

    /// <summary>The optional customer filter; null means all customers.</summary>
    private int? customerId;

    /// <summary>The customers for the optional filter, loaded once the report opens.</summary>
    private List<Customer> customers = [];

    /// <summary>The report the last build produced.</summary>
    private List<ReceivableRow> rows = [];

    /// <summary>The scope the last build used, kept beside the rows so the export cannot drift from them.</summary>
    private bool loadedFinishedOnly = true;

    /// <summary>True once a build has succeeded.</summary>
    private bool loaded;

    /// <summary>True while the report is being built.</summary>
    private bool isLoading;

    /// <summary>The message shown when the last build failed.</summary>
    private string? problem;

    [Inject]
    private ILogger<ReceivablesPage> Logger { get; set; } = default!;

    [Inject]
    private IToastNotificationService ToastService { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationStateTask { get; set; } = default!;

    /// <summary>The rows after the local "hide settled" filter, the list the grid binds to.</summary>
    private List<ReceivableRow> Visible => hideSettled
        ? rows.Where(r => r.Outstanding > 0).ToList()
        : rows;

    /// <summary>
    /// Filled from ?all=1 on the URL (the function-keys entry point) so the report can open already including
    /// every project instead of on the finished-only default.
    /// </summary>
    [SupplyParameterFromQuery(Name = "all")]
    public int? AllProjects { get; set; }

    /// <summary>Repaints the page whenever the pager changes.</summary>
    protected override void OnInitialized()
    {
        // The pager raises OnChanged for paging and searching, which happen outside the page's own
        // event handlers, so the page has to repaint itself.
        pager.OnChanged = StateHasChanged;
    }

    /// <summary>
    /// Loads the customer list for the optional filter, honours the "?all=1" entry point, then builds the
    /// report once before the page paints.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Only exactly 1 opens on all projects; any other value, or none, keeps the finished-only
        // default.
        if (AllProjects == 1)
        {
            finishedOnly = false;
        }

        try
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            customers = await context.Customers
                .AsNoTracking()
                .OrderBy(c => c.Name)
                .ToListAsync();
        }
        catch (Exception exception)
        {
            // A failed customer list is logged and the report still builds; the customer filter
            // then offers no choices.
            Logger.LogError(exception, "Listing the customers for Receivables failed");
        }

        // The first build runs here, so an ordinary visit shows the report without pressing Load.
        await LoadAsync();
    }

    /// <summary>Rebuilds the report as on <see cref="asOn"/> with the current filters, then refreshes the page.</summary>
    private async Task LoadAsync()
    {
        isLoading = true;
        problem = null;

        try
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            // Only the as-on date, scope and customer go to the server; "hide settled" is applied
            // locally through Visible.
            rows = await ReceivablesReport.LoadAsync(context, asOn, finishedOnly, customerId);
            // Visible is derived from rows, so the pager can only be reloaded after rows holds the
            // new build; with the lines swapped it would page through the previous report.
            pager.Load(Visible);
            // The scope is recorded only after a successful build, so the Status column always
            // matches the rows on screen even if the combo has since been changed without pressing
            // Load.
            loadedFinishedOnly = finishedOnly;
            loaded = true;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Loading the receivables failed");
            // On failure, rows, the pager and loaded keep the last good build, so an earlier
            // report stays on screen under the error line.
            problem = "The report could not be built: " + exception.GetBaseException().Message;
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>Opens the clicked project on the Projects tab.</summary>
    /// <param name="e">The grid's row-click arguments.</param>
    private void OnRowClick(GridRowClickEventArgs e)
    {
        if (e.Grid.GetDataItem(e.VisibleIndex) is ReceivableRow receivable)
        {
            // The project number is escaped because it can hold characters that would break the
            // query string.
            Navigation.NavigateTo(
                "/contracting/projects?open=" + Uri.EscapeDataString(receivable.ProjectNo), forceLoad: false);
        }
    }

    /// <summary>
    /// Shades rows that still hold an amount outstanding for more than ninety days, so the rows most worth
    /// chasing stand out without another column.
    /// </summary>
    /// <param name="e">The grid's element-customisation arguments.</param>
    private void OnCustomizeElement(GridCustomizeElementEventArgs e)
    {
        // A row is shaded when its 91-180 and 180+ buckets together are above zero; for example 0
        // and 1,500 shades it, and 0 and 0 does not.
        if (e.ElementType == GridElementType.DataRow &&
            e.Grid.GetDataItem(e.VisibleIndex) is ReceivableRow receivable &&
            receivable.Days91To180 + receivable.Days180Plus > 0)
        {
            e.CssClass = "profit-loss-row receivables-row-old";
        }
    }

    /// <summary>
    /// Writes the rows exactly as the grid shows them, with a BOM so Excel opens the UTF-8 correctly, and hands
    /// the browser the file.
    /// </summary>
    private async Task ExportAsync()
    {
        try
        {
            // The export reads Visible, the rows the grid is bound to, so hidden settled projects
            // are left out of the file too.
            var csv = ReceivablesCsv.Build(Visible);
            // UTF8Encoding(true) supplies the three-byte UTF-8 byte order mark, which goes ahead
            // of the text; Encoding.UTF8.GetBytes adds none.
            var bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
            // The file name carries the as-on date, for example Receivables-2024-03-31.csv.
            var fileName = $"Receivables-{asOn:yyyy-MM-dd}.csv";
            using var stream = new MemoryStream(bytes);
            // Both the stream and its reference are disposed when the method ends, after the
            // browser has read the file.
            using var reference = new DotNetStreamReference(stream);
            await JS.InvokeVoidAsync("vkDownload.save", fileName, reference);
            ToastService.ShowToast(new ToastOptions
            {
                Text = $"Exported {Visible.Count} project(s) to {fileName}.",
                RenderStyle = ToastRenderStyle.Success,
                ShowCloseButton = true,
                DisplayTime = TimeSpan.FromSeconds(8),
            });
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Exporting the receivables failed");
            ToastService.ShowToast(new ToastOptions
            {
                Text = "Export failed: " + exception.GetBaseException().Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true,
            });
        }
    }

    /// <summary>
    /// Re-applies the page size when the user changes the shared preference on another page, keeping this grid
    /// in step with the rest of the app.
    /// </summary>
    /// <param name="size">The new shared page size.</param>
    private void ApplyPageSize(int size)
    {
        // The shared size replaces the pager's page size, and the repaint applies it to the grid
        // at once.
        pager.UseDefaultPageSize(size);
        StateHasChanged();
    }

    /// <summary>
    /// The summary strip's pairs for the visible book (projects and the money columns, with the advance held
    /// only when there is one).
    /// </summary>
    /// <param name="total">The book total of the rows.</param>
    private IEnumerable<ReportSummaryItem> Summary(ReceivableRow total)
    {
        // Visible builds a new filtered list on each access, and Summary runs lazily, so the count
        // is taken when the strip enumerates the items.
        yield return new ReportSummaryItem("Projects", Visible.Count.ToString());
        yield return new ReportSummaryItem("Invoiced", IndianCurrency.FormatWithSymbol(total.Invoiced));
        yield return new ReportSummaryItem("Received", IndianCurrency.FormatWithSymbol(total.Received));
        yield return new ReportSummaryItem("Outstanding", IndianCurrency.FormatWithSymbol(total.Outstanding))
        {
            SignedAmount = total.Outstanding,
            PositiveIsBad = true,
            ValueId = "receivablesOutstanding",
        };
        yield return new ReportSummaryItem(
            "Over 90 days", IndianCurrency.FormatWithSymbol(total.Days91To180 + total.Days180Plus));
        // The advance pair appears only when the total credit is positive; at zero the strip has
        // five pairs.
        if (total.Credit > 0)
        {
            yield return new ReportSummaryItem("Advance held", IndianCurrency.FormatWithSymbol(total.Credit));
        }
    }

    /// <summary>The address of the print page with the current report in its query, for the toolbar's Print button.</summary>
    private string PrintUrl =>
        $"/contracting/receivables/print?asOn={asOn:yyyy-MM-dd}&finished={finishedOnly.ToString().ToLowerInvariant()}&customer={customerId ?? 0}&hide={hideSettled.ToString().ToLowerInvariant()}";

    /// <summary>The page: header, page-size sync, and the loading panel around the report.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Receivables");
        builder.CloseComponent();

        builder.OpenComponent<GridPageSizeSync>(2);
        builder.AddComponentParameter(3, "SizeChanged", EventCallback.Factory.Create<int>(this, ApplyPageSize));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "p-3 receivables");
        builder.AddAttribute(6, "id", "receivablesRoot");
        builder.OpenComponent<ReportLoadingPanel>(7);
        // The panel covers the report during a build, while the filter bar's Load button is
        // disabled through LoadEnabled.
        builder.AddComponentParameter(8, "Visible", isLoading);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderReport);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>The filter bar, the error line, the summary strip and the grid (or the empty state).</summary>
    private void RenderReport(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ReportFilterBar<DateTime>>(0);
        builder.AddComponentParameter(1, "IdPrefix", "receivables");
        builder.AddComponentParameter(2, "OnLoad", EventCallback.Factory.Create(this, new Func<Task>(LoadAsync)));
        builder.AddComponentParameter(3, "LoadButtonId", "load-receivables-btn");
        builder.AddComponentParameter(4, "LoadEnabled", !isLoading);
        builder.AddComponentParameter(5, "OnExport", EventCallback.Factory.Create(this, new Func<Task>(ExportAsync)));
        builder.AddComponentParameter(6, "ExportText", "Export CSV");
        builder.AddComponentParameter(7, "ExportButtonId", "export-receivables-btn");
        // Export and Print are disabled when no row is visible, including before the first build
        // succeeds.
        builder.AddComponentParameter(8, "ExportEnabled", Visible.Count > 0);
        // The print address is built from the current filters, with a null customer sent as 0.
        builder.AddComponentParameter(9, "PrintUrl", PrintUrl);
        builder.AddComponentParameter(10, "PrintButtonId", "print-receivables-btn");
        builder.AddComponentParameter(11, "PrintEnabled", Visible.Count > 0);
        builder.AddComponentParameter(12, "AsOn", asOn);
        // Changing the date only stores it; the report is rebuilt when Load is pressed.
        builder.AddComponentParameter(13, "AsOnChanged", EventCallback.Factory.Create<DateTime>(this, value => { asOn = value; }));
        builder.AddComponentParameter(14, "AsOnExpression", (Expression<Func<DateTime>>)(() => asOn));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(problem))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert alert-danger py-2");
            builder.AddAttribute(18, "id", "receivablesProblem");
            builder.AddAttribute(19, "role", "alert");
            builder.AddContent(20, problem);
            builder.CloseElement();
        }

        // Until the first build succeeds only the filter bar and any error line are shown, with no
        // summary or grid.
        if (!loaded)
        {
            return;
        }

        builder.OpenComponent<ReportSummaryStrip>(21);
        builder.AddComponentParameter(22, "Id", "receivablesSummary");
        // The totals come from Visible, so settled projects hidden by the check are left out of
        // the summary as well as the grid.
        builder.AddComponentParameter(23, "Items", Summary(ReceivablesReport.Total(Visible)));
        builder.CloseComponent();

        // An empty selection shows the message in place of the grid, while the summary above still
        // shows zeros.
        if (Visible.Count == 0)
        {
            builder.OpenComponent<EmptyState>(24);
            builder.AddComponentParameter(25, "Id", "receivablesNone");
            builder.AddComponentParameter(26, "Small", false);
            builder.AddComponentParameter(27, "Text", "No project matches: nothing is owed in this selection.");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "grid-pane-content");
        builder.OpenComponent<GridToolbar>(30);
        builder.AddComponentParameter(31, "Paging", (IGridPaging)pager);
        builder.CloseComponent();

        builder.OpenComponent<DxGrid>(32);
        builder.AddComponentParameter(33, "TextWrapEnabled", false);
        builder.AddComponentParameter(34, "Data", pager.Rows);
        builder.AddComponentParameter(35, "PageSize", pager.PageSize);
        // The grid's own pager is off because the shared GridToolbar above it pages through the
        // same pager.
        builder.AddComponentParameter(36, "PagerVisible", false);
        builder.AddComponentParameter(37, "ShowFilterRow", false);
        builder.AddComponentParameter(38, "CssClass", "extract-grid receivables-grid");
        builder.AddComponentParameter(39, "FocusedRowEnabled", false);
        builder.AddComponentParameter(40, "RowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, OnRowClick));
        builder.AddComponentParameter(41, "CustomizeElement", new Action<GridCustomizeElementEventArgs>(OnCustomizeElement));
        builder.AddComponentParameter(42, "PageIndex", pager.PageIndex);
        // The page index lives in the pager, so the toolbar and the grid agree on the visible
        // page.
        builder.AddComponentParameter(43, "PageIndexChanged", EventCallback.Factory.Create<int>(this, value => { pager.PageIndex = value; }));
        builder.AddAttribute(44, "Columns", (RenderFragment)RenderColumns);
        builder.AddAttribute(45, "TotalSummary", (RenderFragment)RenderTotals);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(46, "<p class=\"text-muted small mt-2 mb-0\">Click a row to open the project. Age = days from the invoice date to the as-on date; receipts that name an invoice reduce it first, other receipts clear the oldest invoice first.</p>");
    }

    /// <summary>The scope combo, the customer lookup and the "hide settled" check inside the filter bar.</summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "receivables-combo");
        builder.AddMarkupContent(2, "<label class=\"form-label mb-1\" for=\"receivablesScopeInput\">Projects</label>");
        builder.OpenComponent<DxComboBox<Choice<bool>, bool>>(3);
        builder.AddComponentParameter(4, "Data", ScopeChoices);
        builder.AddComponentParameter(5, "TextFieldName", "Text");
        builder.AddComponentParameter(6, "ValueFieldName", "Value");
        builder.AddComponentParameter(7, "InputId", "receivablesScopeInput");
        builder.AddComponentParameter(8, "FilteringMode", DataGridFilteringMode.Contains);
        builder.AddComponentParameter(9, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(10, "Value", finishedOnly);
        // As with the date, a new scope is only stored and has no effect until the next Load.
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { finishedOnly = value; }));
        builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<bool>>)(() => finishedOnly));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "receivables-combo receivables-customer");
        builder.AddMarkupContent(15, "<label class=\"form-label mb-1\" for=\"receivablesCustomerInput\">Customer</label>");
        builder.OpenComponent<LookupComboBox<Customer>>(16);
        builder.AddComponentParameter(17, "Data", (IEnumerable<Customer>)customers);
        builder.AddComponentParameter(18, "InputId", "receivablesCustomerInput");
        builder.AddComponentParameter(19, "CssClass", "");
        builder.AddComponentParameter(20, "NullText", "All customers");
        builder.AddComponentParameter(21, "ItemLabel", "customer");
        builder.AddComponentParameter(22, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(23, "NullableValue", customerId);
        // A cleared lookup gives null, which the report treats as all customers.
        builder.AddComponentParameter(24, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, value => { customerId = value; }));
        builder.AddComponentParameter(25, "NullableValueExpression", (Expression<Func<int?>>)(() => customerId));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<DxCheckBox<bool>>(26);
        builder.AddComponentParameter(27, "LabelPosition", LabelPosition.Right);
        builder.AddComponentParameter(28, "CssClass", "receivables-hide-settled");
        builder.AddComponentParameter(29, "Checked", hideSettled);
        builder.AddComponentParameter(30, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value =>
        {
            hideSettled = value;
            // Toggling "hide settled" re-pages the rows already loaded and never rebuilds the
            // report, so it takes effect at once, unlike the other filters.
            pager.Load(Visible);
        }));
        builder.AddComponentParameter(31, "CheckedExpression", (Expression<Func<bool>>)(() => hideSettled));
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Hide settled")));
        builder.CloseComponent();
    }

    /// <summary>The grid's columns; the status column shows only when the last build covered every project.</summary>
    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "FieldName", "ProjectNo");
        builder.AddComponentParameter(2, "Caption", "Project No");
        builder.AddComponentParameter(3, "Width", "80px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(4);
        builder.AddComponentParameter(5, "FieldName", "Project");
        builder.AddComponentParameter(6, "MinWidth", 100);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(7);
        builder.AddComponentParameter(8, "FieldName", "Customer");
        builder.AddComponentParameter(9, "MinWidth", 100);
        builder.CloseComponent();

        // This tests loadedFinishedOnly, the scope of the last build, not finishedOnly, the
        // combo's current value.
        if (!loadedFinishedOnly)
        {
            builder.OpenComponent<DxGridDataColumn>(10);
            builder.AddComponentParameter(11, "FieldName", "Status");
            builder.AddComponentParameter(12, "Width", "86px");
            builder.CloseComponent();
        }

        foreach (var column in MoneyColumns)
        {
            // A fixed sequence number inside the loop is valid for repeated content; each pass
            // adds one column.
            builder.OpenComponent<AmountColumn>(13);
            builder.AddComponentParameter(14, "FieldName", column.Field);
            if (column.Caption is not null)
            {
                // When the caption is null the column keeps its default caption, which the grid
                // takes from the field name.
                builder.AddComponentParameter(15, "Caption", column.Caption);
            }
            builder.AddComponentParameter(16, "Width", column.Width);
            builder.CloseComponent();
        }

        builder.OpenComponent<DxGridDataColumn>(17);
        builder.AddComponentParameter(18, "FieldName", "OldestAgeDays");
        builder.AddComponentParameter(19, "Caption", "Oldest (days)");
        builder.AddComponentParameter(20, "Width", "68px");
        builder.AddComponentParameter(21, "TextAlignment", GridTextAlignment.Right);
        builder.AddAttribute(22, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            var receivable = (ReceivableRow)context.DataItem;
            // A row with no oldest invoice shows "-" instead of an age.
            cell.AddContent(0, receivable.OldestInvoice.HasValue ? receivable.OldestAgeDays.ToString() : "-");
        }));
        builder.CloseComponent();
    }

    /// <summary>The footer sums of every money column.</summary>
    private void RenderTotals(RenderTreeBuilder builder)
    {
        foreach (var column in MoneyColumns)
        {
            builder.OpenComponent<DxGridSummaryItem>(0);
            builder.AddComponentParameter(1, "SummaryType", GridSummaryItemType.Sum);
            builder.AddComponentParameter(2, "FieldName", column.Field);
            // Footer sums show two decimals with group separators.
            builder.AddComponentParameter(3, "DisplayText", "{0:N2}");
            builder.CloseComponent();
        }
    }

    /// <summary>Runs the page interactively without prerendering.</summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Without prerendering, the first paint happens only once the component runs
        /// interactively.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
