using Accounting.Services;
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Subscribes to shared selection and year events in OnInitializedAsync and must unsubscribe in
/// Dispose, or those services keep this band alive and keep repainting it after the page is gone.
/// </summary>
public class AccountingHeaderBand : ComponentBase, IDisposable {
    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// True on a cost-centre-managed register's own page. The WhatIf and register-list pages omit
    /// the cost centre: the first is a cross-department projection, the second a place to go
    /// shopping for one - neither has a single department to speak of.
    /// </summary>
    [Parameter]
    public bool ShowCostCentre { get; set; } = true;

    /// <summary>
    /// Starts empty so the first render, before the company read completes, shows the set-up hint
    /// rather than a null.
    /// </summary>
    private string address = string.Empty;
    private string? yearName;
    private CostCentreSelection? selection;
    private IFinancialYearContext? years;

    /// <summary>The band's own classes and id - declared on the markup's root element.</summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "acct-header");
        __builder.AddAttribute(2, "id", "accountingHeader");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "acct-address-band");
        __builder.AddAttribute(5, "id", "accountingAddress");
        // Zero length means either no factory, a failed read or a profile with all three lines
        // blank - all show the same hint.
        if (address.Length > 0)
        {
            __builder.OpenElement(6, "span");
            __builder.AddContent(7, address);
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(8, "<span class=\"text-muted\">Company address not set - add it under Contracting &gt; Company Setup.</span>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n    ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "acct-context-line");
        __builder.AddAttribute(12, "id", "accountingContext");
        __builder.AddContent(13, Context);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// A year with no name reads as "no financial year", not "FY ".
    /// </summary>
    private string Year => string.IsNullOrEmpty(yearName) ? "no financial year" : "FY " + yearName;

    // "All departments" stands in when no cost centre is selected.
    private string Context => ShowCostCentre ? (selection?.Label ?? "All departments") + " - " + Year : Year;

    /// <summary>
    /// Non-empty address lines, joined - address line 2 and city are both optional, and the join
    /// must not leave a dangling comma when either is blank.
    /// </summary>
    public static string AddressText(CompanyProfile company) =>
        string.Join(", ", new[] { company.AddressLine1, company.AddressLine2, company.City }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    protected override async Task OnInitializedAsync() {
        selection = Services.GetService<CostCentreSelection>();
        if (selection is not null)
        {
            selection.Changed += OnSelectionChanged;
        }

        // Optional: not every host registers a financial year context.
        years = Services.GetService<IFinancialYearContext>();
        // The year is read before subscribing, so a change fired during that await is missed until
        // the next one.
        if (years is not null)
        {
            yearName = (await years.GetCurrentAsync())?.Name;
            years.Changed += OnYearsChanged;
        }

        // Optional like the year context: without a factory the address stays empty and the hint
        // shows.
        var factory = Services.GetService<IDbContextFactory<ContractingDbContext>>();
        if (factory is not null)
        {
            try
            {
                address = AddressText(await CompanySettings.GetAsync(factory));
            }
            catch (Exception)
            {
                // The header is on every accounting page - a failed company read must not take
                // the screen down with it. The address line just stays empty.
                address = string.Empty;
            }
        }
    }

    // The dispatched Task is deliberately not awaited.
    private void OnSelectionChanged() => _ = InvokeAsync(StateHasChanged);

    // A year change from another circuit makes this band's year line stale too - reload before
    // repainting. The dispatched Task is discarded for the same reason.
    private void OnYearsChanged() => _ = InvokeAsync(async () => {
        // Re-checks years because this runs later on the renderer's dispatcher, after the event
        // fired.
        yearName = years is null ? null : (await years.GetCurrentAsync())?.Name;
        StateHasChanged();
    });

    /// <summary>
    /// Both services may be absent, so each handler is removed only if it was attached.
    /// </summary>
    public void Dispose() {
        if (selection is not null) selection.Changed -= OnSelectionChanged;
        if (years is not null) years.Changed -= OnYearsChanged;
    }
}
