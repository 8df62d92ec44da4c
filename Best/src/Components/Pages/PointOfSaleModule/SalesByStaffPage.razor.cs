using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.PointOfSaleStaff;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Sales by staff: the net sales of each sales person over a date range,
/// and the incentive at the percent set under POS Settings. When a
/// payroll is part of the installation, the payroll pays the incentive.
/// </summary>
[Authorize(Policy = "PageAccess")]
public partial class SalesByStaffPage : PosViewPage
{
    private DateTime from;
    private DateTime to;
    private List<StaffSales> rows = [];
    private decimal percent;
    private bool hasPayroll;

    protected override async Task OnInitializedAsync()
    {
        // The range opens on the first of the current month, so on the 1st it covers one day.
        from = new DateTime(Today.Year, Today.Month, 1);
        to = Today;
        // Payroll counts as present only when PosStaffDirectory is registered; this flag only
        // picks which note the page shows.
        hasPayroll = Services.GetService<PosStaffDirectory>() is not null;
        await base.OnInitializedAsync();
    }

    protected override async Task LoadDataAsync(PointOfSaleDbContext context)
    {
        var settings = await PosBooks.SettingsAsync(context);
        percent = settings.IncentivePercent;
        // The incentive percent is loaded before the rows because SalesByStaffAsync takes it, and
        // the page note reads it even when no rows load.
        rows = to < from
            ? []
            : await PosBooks.SalesByStaffAsync(context, from, to, percent);
    }
}
