using Best.Controls;
using Contracting.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Profit on one project, on the project's own page rather than on the
/// profit and loss report - margin on a price comes up in every conversation
/// about a project, so it should not need a trip to Reports through the menu.
/// It is the same arithmetic, because it calls the same code: contract value,
/// cost and profit for this one project.
/// </summary>
public partial class ProjectProfitPanel : ComponentBase
{
    private bool expanded;
    private int loadedProjectId;
    private int loadedVersion = -1;
    private string? error;
    private ProjectProfitRow? row;

    // How every stage stands against what was allocated for it.
    // Loaded with the profit row itself.
    private ProjectSpend? spend;

    [Inject] private ILogger<ProjectProfitPanel> Logger { get; set; } = default!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>The project whose profit this shows.</summary>
    [Parameter, EditorRequired] public int ProjectId { get; set; }

    /// <summary>
    /// The project's edit version. The panel works out from data that can
    /// change on the same screen - the contract value from a confirmed
    /// proposal, cost from what was posted - so it watches the same counter
    /// the schedule does, and recalculates when a save lands rather than
    /// going on with the numbers it opened with.
    /// </summary>
    [Parameter] public int Version { get; set; }

    /// <summary>
    /// Standing the panel opens in.
    /// </summary>
    [Parameter] public bool InitiallyExpanded { get; set; }

    /// <summary>
    /// The header carries profit and margin so the figures can be read while the panel is
    /// collapsed.
    /// </summary>
    private string HeaderText => row is null
        ? "Profit and Loss"
        : $"Profit and Loss - profit {IndianCurrency.FormatWithSymbol(row.Profit)}, margin {row.MarginPercent:N1}%";

    /// <summary>
    /// Read only once, so a later change to InitiallyExpanded does not undo the user's own toggle.
    /// </summary>
    protected override void OnInitialized() => expanded = InitiallyExpanded;

    protected override async Task OnParametersSetAsync()
    {
        // Re-runs only when the project or its version changes, so a re-render with the same
        // parameters does no database work. loadedVersion starts at -1 so the first call always
        // loads, even when Version is 0.
        if (ProjectId == loadedProjectId && Version == loadedVersion) return;
        // These are recorded before the load, so a failed load is not retried until the project or
        // version changes again.
        loadedProjectId = ProjectId;
        loadedVersion = Version;

        // A stale message would otherwise hide fresh numbers. Row and spend are not cleared, so if
        // this load fails they keep the last successful values.
        error = null;
        try
        {
            // One short-lived context per load, shared by both queries and disposed here, rather
            // than a context held for the life of the page.
            await using var db = await DbFactory.CreateDbContextAsync();
            var rows = await ProjectProfitReport.LoadAsync(db, projectId: ProjectId);
            // Filtering by project gives at most one row. None leaves row null and the body stays
            // on "Loading...".
            row = rows.FirstOrDefault();
            spend = await StageService.SpendAsync(db, ProjectId);
        }
        catch (Exception ex)
        {
            // Costing the project is arithmetic over its documents; a failure
            // here must not take the whole project page down with it.
            Logger.LogError(ex, "Loading the profit and loss of project {ProjectId} failed", ProjectId);
            // GetBaseException gives the innermost message, which from a database call is usually
            // the readable one.
            error = "The profit and loss could not be worked out: " + ex.GetBaseException().Message;
        }
    }

    private static IEnumerable<ReportSummaryItem> Tiles(ProjectProfitRow row) =>
    [
        new ReportSummaryItem("Contract value", IndianCurrency.FormatWithSymbol(row.Quoted))
        {
            // Ids are fixed so each tile can be found by id on the page.
            Id = "pnlContract",
            Note = row.Quoted == 0 ? "no proposal yet"
                : row.QuotedConfirmed ? "confirmed proposal" : "latest proposal - not confirmed"
        },
        new ReportSummaryItem("Invoiced", IndianCurrency.FormatWithSymbol(row.Invoiced)) { Id = "pnlInvoiced" },
        new ReportSummaryItem("Received", IndianCurrency.FormatWithSymbol(row.Received)) { Id = "pnlReceived" },
        new ReportSummaryItem("Outstanding", IndianCurrency.FormatWithSymbol(row.Outstanding)) { Id = "pnlOutstanding", Note = "invoiced - received" },
        new ReportSummaryItem("Expenses", IndianCurrency.FormatWithSymbol(row.Expenses)) { Id = "pnlExpenses" },
        new ReportSummaryItem("Purchase bills", IndianCurrency.FormatWithSymbol(row.PurchaseBills)) { Id = "pnlBills" },
        new ReportSummaryItem("Total cost", IndianCurrency.FormatWithSymbol(row.TotalCost)) { Id = "pnlCost", Note = "expenses + bills" },
        new ReportSummaryItem("Profit", IndianCurrency.FormatWithSymbol(row.Profit)) { Id = "pnlProfit", Note = "invoiced - cost", SignedAmount = row.Profit },
        new ReportSummaryItem("Margin", $"{row.MarginPercent:N1}%")
        {
            Id = "pnlMargin",
            Note = "profit / invoiced",
            ValueCssClass = row.Profit < 0 ? "text-danger" : null
        },
        new ReportSummaryItem("Cash position", IndianCurrency.FormatWithSymbol(row.CashPosition)) { Id = "pnlCash", Note = "received - cost", SignedAmount = row.CashPosition },
    ];
}
