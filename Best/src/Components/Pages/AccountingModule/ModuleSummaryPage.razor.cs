using Accounting.Services;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using System.Linq.Expressions;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Income and expense by accounting module over a date period.
/// </summary>
[Authorize(Policy = "PageAccess")]
public partial class ModuleSummaryPage : AccountingViewPage
{
    private List<ModuleSummaryRow> rows = [];
    private List<ModuleAccountRow> accounts = [];
    private DateTime from = DateTime.Today;
    private DateTime to = DateTime.Today;

    /// <summary>
    /// Positive means surplus, negative deficit.
    /// </summary>
    private decimal Net => rows.Sum(r => r.Net);

    protected override void OnStart()
    {
        // Without a financial year the range starts on the most recent 1 April on or before today.
        from = YearInfo?.StartDate.Date ?? new DateTime(Today.Month >= 4 ? Today.Year : Today.Year - 1, 4, 1);

        // A year that has already ended stops at its end date; otherwise the range ends today.
        to = YearInfo is not null && YearInfo.EndDate.Date < Today
            ? YearInfo!.EndDate.Date : Today;
    }

    protected override async Task LoadDataAsync(Accounting.Data.AccountingDbContext context)
    {
        // A reversed range clears both grids rather than querying, so the empty state shows.
        if (to < from)
        {
            rows = [];
            accounts = [];
            return;
        }

        rows = await Accounting.Services.Budgets.ModuleSummaryAsync(
            context, from, to, CancellationToken.None);

        // The accounts behind the totals.
        accounts = await Accounting.Services.Budgets.ModuleAccountsAsync(
            context, from, to, CancellationToken.None);
    }
}
