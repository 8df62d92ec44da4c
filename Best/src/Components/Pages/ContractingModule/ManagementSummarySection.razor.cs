/*
 * Renders an administrators-only block of money totals, this month's expense split and two grids
 * of the largest customer and supplier balances. It builds the render tree in code rather than in
 * markup. OnInitializedAsync reads the cascaded authentication state and decides whether anything
 * is drawn at all. When it is, the first paint shows a loading message, and OnAfterRenderAsync
 * then fills the data field through LoadAsync and repaints. The grids' refresh button reuses
 * LoadAsync, so both paths write the same data and failed fields that BuildRenderTree reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components.Entry;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Best.Components.Pages.ContractingModule;

// The Contracting module's management summary on the Home page: what is owed
// to us and what we owe, income, expenses, billing, advances and work in hand,
// with the customers and suppliers carrying the largest balances. Read once
// after the first render rather than on every paint.
//
// Only administrators see it.
public class ManagementSummarySection : ComponentBase
{
    /// <summary>
    /// The same icon folder goes to the NavIcon of every card built in BuildCard.
    /// </summary>
    private const string IconBasePath = "_content/Best.Core/icons/dx/";

    [Inject] private ILogger<ManagementSummarySection> Logger { get; set; } = default!;
    /// <summary>
    /// A factory rather than an injected context, so each LoadAsync call opens and disposes a
    /// context of its own.
    /// </summary>
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// May be null when no authentication state is cascaded; OnInitializedAsync then leaves allowed
    /// false.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationStateTask { get; set; } = default!;

    /// <summary>
    /// Stays false until OnInitializedAsync has checked the roles; while it is false nothing
    /// renders and OnAfterRenderAsync skips loading.
    /// </summary>
    private bool allowed;
    /// <summary>
    /// Set only in LoadAsync's catch; BuildRenderTree tests it before data.
    /// </summary>
    private bool failed;

    /// <summary>
    /// Null until a load succeeds; BuildRenderTree uses null to choose the loading message over the
    /// cards and lists.
    /// </summary>
    private ManagementSummaryData? data;

    /// <summary>
    /// Every amount on the cards, the expense line and the sub-lines goes through this one
    /// formatter.
    /// </summary>
    private static string Money(decimal amount) =>
        IndianCurrency.FormatWithSymbol(amount);

    /// <summary>
    /// Sequence numbers are fixed literals at each call site, so the diff matches the same frames
    /// across renders; each branch below uses its own numbers (11, 12, 13 onward).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before the section opens means users without either role get no element at
        // all, not even an empty section.
        if (!allowed)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "mgmt-section");
        builder.AddAttribute(2, "id", "managementSummary");
        builder.AddAttribute(3, "aria-label", "Management summary");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ongoing-head");
        builder.AddMarkupContent(6, "<h2 class=\"ongoing-title\">Management summary</h2>");
        // The date header appears only once data exists, and the year start is worked out from the
        // loaded AsOn date.
        if (data is not null)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "text-muted small");
            builder.AddAttribute(9, "id", "mgmtAsOn");
            builder.AddContent(10,
                $"as on {data.AsOn:dd MMM yyyy} - financial year from {ManagementSummaryData.YearStart(data.AsOn):dd MMM yyyy}");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Failure is checked first, so the error message wins even if data from an earlier
        // successful load is still held.
        if (failed)
        {
            BuildEmptyState(builder, 11, "mgmtFailed",
                "The management summary could not be loaded just now.", small: false);
        }
        else if (data is null)
        {
            BuildEmptyState(builder, 12, "mgmtLoading",
                "Loading the management summary...", small: false);
        }
        else
        {
            BuildCards(builder, 13, data);
            BuildExpenseSplit(builder, 14, data);

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mgmt-lists");
            BuildPartyList(builder, 17, "mgmtDebtors", "Top customers who owe us", data.TopDebtors,
                "mgmtNoDebtors", "Nobody owes anything.", "Customer", "Projects", "Outstanding");
            // Puts a text newline between the two list divs.
            builder.AddMarkupContent(18, "\n");
            BuildPartyList(builder, 19, "mgmtSuppliers", "Top suppliers we owe", data.TopSuppliers,
                "mgmtNoSuppliers", "No supplier bill is pending.", "Supplier", "Bills", "Pending");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static void BuildCards(RenderTreeBuilder builder, int sequence, ManagementSummaryData summary)
    {
        // The region gives this helper its own sequence space, so it can number from 0 without
        // clashing with the caller's numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mgmt-grid");

        // A zero balance yields the class "mgmt-value " with a trailing space; 1500 yields
        // "mgmt-value mgmt-bad".
        BuildCard(builder, 2, "mgmtReceivable", "/contracting/receivables?all=1",
            "Receivables - what customers still owe, aged", "money_in", "Receivable - owed to us",
            "mgmt-value " + (summary.ReceivableOutstanding > decimal.Zero ? "mgmt-bad" : null),
            Money(summary.ReceivableOutstanding),
            $"{summary.CustomersOwing} customer(s) owe - over 90 days {Money(summary.ReceivableOver90)}");

        BuildCard(builder, 3, "mgmtPayable", "/contracting/purchase-bills",
            "Purchase Bills - supplier bills not yet paid", "money_out", "Pending payments - owed by us",
            "mgmt-value " + (summary.PayablePending > decimal.Zero ? "mgmt-warn" : null),
            Money(summary.PayablePending),
            $"{summary.BillsPending} bill(s), {summary.SuppliersOwed} supplier(s) - over 30 days {Money(summary.PayableOver30)}");

        BuildCard(builder, 4, "mgmtIncome", "/contracting/receipts",
            "Receipts - money received", "sale", "Income (received) this month",
            "mgmt-value mgmt-good",
            Money(summary.IncomeThisMonth),
            $"last month {Money(summary.IncomeLastMonth)} - this year {Money(summary.IncomeThisYear)}");

        BuildCard(builder, 5, "mgmtExpense", "/contracting/expenses",
            "Expenses - money paid out", "price", "Expenses (paid out) this month",
            "mgmt-value",
            Money(summary.ExpensesThisMonth.Total),
            $"last month {Money(summary.ExpensesLastMonth)} - this year {Money(summary.ExpensesThisYear)}");

        // A null href and title make this a plain div. A negative net gets mgmt-bad, while zero
        // and positive both get mgmt-good.
        BuildCard(builder, 6, "mgmtNet", null, null, "kpi_scorecard", "Net cash this month",
            "mgmt-value " + (summary.NetThisMonth < decimal.Zero ? "mgmt-bad" : "mgmt-good"),
            Money(summary.NetThisMonth),
            $"income less expenses - this year {Money(summary.NetThisYear)}");

        BuildCard(builder, 7, "mgmtBilled", "/contracting/invoices",
            "Invoices - what we billed", "invoice", "Billed this month",
            "mgmt-value",
            Money(summary.BilledThisMonth),
            $"this year {Money(summary.BilledThisYear)}");

        // The supplier part is appended only when it is positive; with 0 the sub-line is just the
        // customer text.
        BuildCard(builder, 8, "mgmtAdvances", null, null, "bank", "Advances held",
            "mgmt-value",
            Money(summary.AdvancesHeld),
            "from customers, not yet billed against"
                + (summary.SupplierAdvances > decimal.Zero
                    ? " - paid to suppliers in advance " + Money(summary.SupplierAdvances)
                    : ""));

        // This card's value is a project count, not money.
        BuildCard(builder, 9, "mgmtWork", "/contracting/proposals",
            "Proposals - quotes sent and waiting", "project", "Work in hand",
            "mgmt-value",
            $"{summary.ActiveProjects} active",
            $"{summary.QuotesAwaiting} quote(s) sent, awaiting a decision - {Money(summary.QuotesAwaitingValue)}");

        builder.CloseElement();
        builder.CloseRegion();
    }

    // A card links to its list when it has an href; otherwise it is a plain box.
    private static void BuildCard(RenderTreeBuilder builder, int sequence, string id, string? href,
        string? title, string icon, string label, string valueClass, string value, string sub)
    {
        builder.OpenRegion(sequence);
        // The element name switches between div and a at the same sequence number, depending only
        // on href.
        builder.OpenElement(0, href is null ? "div" : "a");
        builder.AddAttribute(1, "class", "mgmt-card");
        builder.AddAttribute(2, "id", id);
        if (href is not null)
        {
            builder.AddAttribute(3, "href", href);
            // The tooltip exists only on linked cards; plain boxes get no title attribute.
            builder.AddAttribute(4, "title", title);
        }

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "mgmt-head");
        builder.OpenComponent<NavIcon>(7);
        builder.AddComponentParameter(8, "Name", icon);
        builder.AddComponentParameter(9, "CssClass", "nav-icon-md");
        builder.AddComponentParameter(10, "IconBasePath", IconBasePath);
        builder.CloseComponent();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "mgmt-label");
        builder.AddContent(13, label);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n");
        builder.OpenElement(15, "strong");
        builder.AddAttribute(16, "class", valueClass);
        builder.AddContent(17, value);
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "mgmt-sub");
        builder.AddContent(21, sub);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void BuildExpenseSplit(RenderTreeBuilder builder, int sequence, ManagementSummaryData summary)
    {
        // The card uses this month's Total, while this line shows the five parts separately.
        var expenses = summary.ExpensesThisMonth;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mgmt-expense-line small text-muted");
        builder.AddAttribute(2, "id", "mgmtExpenseSplit");
        builder.AddContent(3,
            $"This month's expenses: projects {Money(expenses.Project)} - suppliers {Money(expenses.Supplier)}"
            + $" - direct purchases {Money(expenses.Direct)} - administrative {Money(expenses.Administrative)}"
            + $" - advertising {Money(expenses.Advertisement)}");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Not static, because OnRefresh binds to this instance's LoadAsync.
    /// </summary>
    private void BuildPartyList(RenderTreeBuilder builder, int sequence, string id, string title,
        IReadOnlyList<PartyBalance> parties, string emptyId, string emptyText,
        string nameCaption, string countCaption, string amountCaption)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mgmt-list");
        builder.AddAttribute(2, "id", id);
        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "class", "mgmt-list-title");
        builder.AddContent(5, title);
        builder.CloseElement();

        // An empty list shows the small empty state instead of an empty grid.
        if (parties.Count == 0)
        {
            BuildEmptyState(builder, 6, emptyId, emptyText, small: true);
        }
        else
        {
            builder.OpenComponent<StandardGrid<PartyBalance>>(7);
            builder.AddComponentParameter(8, "Items", parties);
            // The callback's receiver is this component, so after LoadAsync finishes Blazor
            // re-renders it and picks up the new data or failure.
            builder.AddComponentParameter(9, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(10, "CssClass", "mgmt-grid-table");
            // The columns fragment has its own builder and sequence space, so its numbering starts
            // again at 0.
            builder.AddAttribute(11, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DxGridDataColumn>(0);
                // The FieldName strings must match PartyBalance's property names Name, Count and
                // Amount, because the grid binds columns by name.
                columns.AddComponentParameter(1, "FieldName", "Name");
                columns.AddComponentParameter(2, "Caption", nameCaption);
                columns.AddComponentParameter(3, "MinWidth", 120);
                columns.CloseComponent();

                columns.OpenComponent<DxGridDataColumn>(4);
                columns.AddComponentParameter(5, "FieldName", "Count");
                columns.AddComponentParameter(6, "Caption", countCaption);
                columns.AddComponentParameter(7, "Width", "80px");
                columns.AddComponentParameter(8, "TextAlignment", GridTextAlignment.Right);
                columns.CloseComponent();

                columns.OpenComponent<AmountColumn>(9);
                columns.AddComponentParameter(10, "FieldName", "Amount");
                columns.AddComponentParameter(11, "Caption", amountCaption);
                columns.AddComponentParameter(12, "Width", "130px");
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void BuildEmptyState(RenderTreeBuilder builder, int sequence, string id, string text, bool small)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EmptyState>(0);
        builder.AddComponentParameter(1, "Id", id);
        // Small is passed only when true; otherwise EmptyState keeps its own default, and sequence
        // 2 is simply absent.
        if (small)
        {
            builder.AddComponentParameter(2, "Small", true);
        }
        builder.AddComponentParameter(3, "CssClass", "mb-0");
        builder.AddComponentParameter(4, "Text", text);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // With no cascaded task the state and user are null, and the null-coalescing below turns
        // that into not allowed.
        var authState = AuthenticationStateTask is null ? null
            : await AuthenticationStateTask;
        var user = authState?.User;
        // Either role is enough; a user in neither role sees nothing.
        allowed = (user?.IsInRole("SuperAdmin") ?? false)
            || (user?.IsInRole("Admin") ?? false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading happens only after the first paint, so the query never delays the initial
        // output, and later renders never reload.
        if (!firstRender || !allowed)
        {
            return;
        }

        await LoadAsync();
        // Changes made after rendering do not trigger a repaint by themselves, so without this
        // call the loading message would stay on screen.
        await InvokeAsync(StateHasChanged);
    }

    private async Task LoadAsync()
    {
        try
        {
            // The await using disposes the context when the try block ends, including when the
            // query throws.
            await using var context = await DbFactory.CreateDbContextAsync();
            // Today's date on the server is the reference date handed to the summary query.
            data = await ManagementSummary.LoadCachedAsync(context, DateTime.Today);
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed; the flag makes the next render show the
            // failure message instead of the page breaking.
            Logger.LogError(e, "Loading the management summary for Home failed");
            failed = true;
        }
    }
}
