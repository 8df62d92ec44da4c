/*
 * Shows the canteen's bill count and sales, which live in the Point Of Sale database, inside the
 * Education module. LoadDataAsync checks that Point Of Sale is registered and enabled, looks up
 * the location whose code the Education settings give, and totals that location's bills from the
 * start of the month into fields. BuildRenderTree reads those fields and shows one state: not
 * found, switched off, loading, no Point Of Sale, no matching location, or the figures with links
 * to the Point Of Sale pages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Best.Core.Components.Layout;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.EducationModule;

// The canteen page of the Education module. The canteen is billed in Point Of Sale: this page lists the bills of the
// location whose code the Education settings name. When Point Of Sale is not installed the page says so.
[Authorize(Policy = "PageAccess")]
[Route("/education/canteen")]
[CanteenPage.InteractiveNoPrerenderModeAttribute]
public class CanteenPage : EduViewPage
{
    /// <summary>
    /// Set by LoadDataAsync and read by BuildRenderTree; a null location with posInstalled true
    /// means either no code was typed or no location matched it.
    /// </summary>
    bool posInstalled;
    StockLocation? location;
    /// <summary>
    /// Stay zero when no location is found, because LoadDataAsync returns before filling them.
    /// </summary>
    int billsToday;
    decimal salesToday;
    decimal salesMonth;

    /// <summary>
    /// The checks run in a fixed order, Enabled, SwitchedOff, Loading, posInstalled, then location,
    /// and the first one that applies decides the whole page; the figures branch dereferences
    /// location, so it has to come after the null check.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
    if (!Enabled) {
        __builder.OpenComponent<global::Best.Core.Components.Pages.NotFoundContent>(0);
        __builder.CloseComponent();
        return;
    }
    if (SwitchedOff) {
        __builder.OpenComponent<EduSwitchedOff>(1);
        __builder.AddComponentParameter(2, "Title", "Canteen");
        __builder.AddComponentParameter(3, "What", "The canteen");
        __builder.CloseComponent();
        return;
    }
    __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(4);
    __builder.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        __builder2.AddContent(6, "Canteen");
        }
    ));
    __builder.CloseComponent();
    __builder.AddMarkupContent(7, "\r\n");
    __builder.OpenComponent<PageHeader>(8);
    __builder.AddComponentParameter(9, "Title", "Canteen");
    __builder.CloseComponent();
    __builder.AddMarkupContent(10, "\r\n\r\n");
    __builder.OpenElement(11, "div");
    __builder.AddAttribute(12, "class", "p-3");
    __builder.AddAttribute(13, "id", "canteen");
    if (Loading) {
        __builder.OpenComponent<global::Best.Controls.Skeleton>(14);
        __builder.AddComponentParameter(15, "Kind", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Best.Controls.Skeleton.SkeletonKind>(global::Best.Controls.Skeleton.SkeletonKind.Form));
        __builder.AddComponentParameter(16, "Count", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
        __builder.CloseComponent();
    }
    else if (!posInstalled) {
        __builder.OpenComponent<global::Best.Controls.EmptyState>(17);
        __builder.AddComponentParameter(18, "Text", "The canteen is billed in Point Of Sale, which is not part of this installation.");
        __builder.AddComponentParameter(19, "Id", "canteenNoPos");
        __builder.CloseComponent();
    }
    else if (location is null) {
        __builder.OpenComponent<global::Best.Controls.EmptyState>(20);
        // A blank or whitespace code shows as "(none typed)", so the user can tell a missing code
        // apart from a code that matches nothing.
        __builder.AddComponentParameter(21, "Text", "No Point Of Sale location has the code " + (string.IsNullOrWhiteSpace(Settings.CanteenLocationCode) ? "(none typed)" : Settings.CanteenLocationCode) + ". Add a location for the canteen under Point Of Sale > Locations and type its code under Education Settings.");
        __builder.AddComponentParameter(22, "Id", "canteenNoLocation");
        __builder.CloseComponent();
        __builder.AddMarkupContent(23, "\r\n        ");
        __builder.AddMarkupContent(24, "<div class=\"mt-2\"><a href=\"/point-of-sale/locations\">Point Of Sale locations</a> - <a href=\"/education/settings\">Education Settings</a></div>");
    }
    else {
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "d-flex gap-2 flex-wrap mb-3");
        __builder.AddAttribute(27, "id", "canteenToday");
        __builder.OpenComponent<global::Best.Controls.StatusBadge>(28);
        __builder.AddComponentParameter(29, "Tone", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Best.Controls.BadgeTone>(global::Best.Controls.BadgeTone.Info));
        // A location whose Display is null gives a badge with empty text instead of failing.
        __builder.AddComponentParameter(30, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(location.Display ?? ""));
        __builder.CloseComponent();
        __builder.AddMarkupContent(31, "\r\n            ");
        __builder.OpenComponent<global::Best.Controls.StatusBadge>(32);
        __builder.AddComponentParameter(33, "Tone", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Best.Controls.BadgeTone>(global::Best.Controls.BadgeTone.Muted));
        // N2 formats with two decimals in the current culture, so 1234.5 shows with two decimal
        // places and that culture's grouping.
        __builder.AddComponentParameter(34, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>($"Today: {billsToday} bill(s), {salesToday:N2}"));
        __builder.CloseComponent();
        __builder.AddMarkupContent(35, "\r\n            ");
        __builder.OpenComponent<global::Best.Controls.StatusBadge>(36);
        __builder.AddComponentParameter(37, "Tone", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Best.Controls.BadgeTone>(global::Best.Controls.BadgeTone.Ok));
        __builder.AddComponentParameter(38, "Text", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>($"This month: {salesMonth:N2}"));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n        ");
        __builder.OpenElement(40, "p");
        __builder.AddAttribute(41, "class", "small text-muted");
        __builder.AddContent(42, "Bill the canteen under Sale Bills with the location ");
        __builder.OpenElement(43, "strong");
        __builder.AddContent(44, location.Name);
        __builder.CloseElement();
        __builder.AddContent(45, ": scan or type each item, take the cash or UPI and save. Its items are Point Of Sale products (a category such as Canteen); its stock comes in through Stock Inward.");
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n        ");
        __builder.AddMarkupContent(47, "<div class=\"d-flex gap-2 flex-wrap\"><a class=\"btn btn-primary\" href=\"/point-of-sale/sale-bills\" id=\"canteenBill\">New canteen bill</a>\r\n            <a class=\"btn btn-outline-secondary\" href=\"/point-of-sale/products\">Canteen items</a>\r\n            <a class=\"btn btn-outline-secondary\" href=\"/point-of-sale/stock-status\">Stock</a>\r\n            <a class=\"btn btn-outline-secondary\" href=\"/point-of-sale/stock-inward\">Stock Inward</a></div>");
    }
    __builder.CloseElement();
    }

    /// <summary>
    /// Names CanteenEnabled as the Education setting that switches this page on; the page's own
    /// code reads only SwitchedOff.
    /// </summary>
    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.CanteenEnabled;

    protected override async Task LoadDataAsync(EducationDbContext context) {
        // GetService returns null for an unregistered service, and the property pattern fails on
        // null. Both the enabled feature and the context factory must be present, because the
        // factory is resolved with GetRequiredService further down.
        posInstalled = Services.GetService<PointOfSaleFeature>() is { Enabled: true } && Services.GetService<IDbContextFactory<PointOfSaleDbContext>>() is not null;
        // A blank code returns before any query, leaving location null, so the page asks the user
        // to type a code.
        if (!posInstalled || string.IsNullOrWhiteSpace(Settings.CanteenLocationCode)) { return; }
        // The bills live in the Point Of Sale database, so its own context reads them: the filter is kept on the database,
        // and only the dates and the totals the figures need come back.
        string code = Settings.CanteenLocationCode.Trim().ToUpperInvariant();
        // await using disposes the context when the method ends; the bills are loaded into a list
        // before that happens.
        await using PointOfSaleDbContext pos = await Services.GetRequiredService<IDbContextFactory<PointOfSaleDbContext>>().CreateDbContextAsync();
        // The typed code is trimmed and upper-cased first, so " cnt " is looked up as "CNT". If
        // more than one location has that code, FirstOrDefaultAsync returns one of them, and it
        // returns null when none matches.
        location = await pos.StockLocations.AsNoTracking().FirstOrDefaultAsync(l => l.Code == code);
        if (location is null) { return; }
        // If today is 14 March, monthStart is 1 March, and every bill dated 1 March or later at
        // this location is fetched.
        DateTime today = Today, monthStart = new(today.Year, today.Month, 1);
        // The projection brings back only the date and total of each bill, so the rest of each
        // bill is never loaded.
        var bills = await pos.SaleBills.AsNoTracking()
            .Where(b => b.LocationId == location.Id && b.DocumentDate >= monthStart)
            .Select(b => new { b.DocumentDate, b.TotalAmount })
            .ToListAsync();
        // Today's figures are taken in memory from the month's list by comparing the date part, so
        // a bill at 18:30 on 14 March counts toward the 14th. An empty list gives zero for the
        // count and both sums.
        billsToday = bills.Count(b => b.DocumentDate.Date == today);
        salesToday = bills.Where(b => b.DocumentDate.Date == today).Sum(b => b.TotalAmount);
        salesMonth = bills.Sum(b => b.TotalAmount);
    }

    /// <summary>
    /// Nested here so that the attribute on the class can name it as
    /// CanteenPage.InteractiveNoPrerenderModeAttribute; its Mode supplies the page's render mode
    /// from RenderModes.InteractiveNoPrerender.
    /// </summary>
    sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute {
        public override IComponentRenderMode Mode => global::Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
