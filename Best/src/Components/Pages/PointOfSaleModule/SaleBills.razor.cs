/*
 * Runs the sale-bill counter screen as a Blazor component built directly in BuildRenderTree on top
 * of PosDocumentPage, which owns the current bill in Entity and its saved copy in Original.
 * Several bills stay open as tabs: Park copies the page's current bill into the active OpenBill,
 * and switching or closing a tab copies another stored bill back, so each edit lands on whichever
 * bill is active. Field handlers write into Entity and then call Recalculate or ApplySupply so the
 * totals and the CGST/SGST or IGST split follow every change. Saving runs ValidateBeforeSaveAsync,
 * PrepareForSave, SaveNewAsync for new bills and then AfterSavedAsync, which posts stock and books
 * and offers printing. Money collected after billing is loaded once per load and drives the
 * balance panel, the grid columns and the export.
 */
using System.Linq.Expressions;
using Best.Core.Entry;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Printing;
using DevExpress.Blazor;
using Best.Api.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using PointOfSale;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Sale bills - the cash counter.
///
/// Several bills can be open at once, one per tab, each keeping its own lines, customer and
/// payment until it is saved; Alt+1 to Alt+9 move between them. GST is split into CGST/SGST or
/// IGST by the place of supply, the goods go out of the bill's location, a new counter bill is
/// counted into the cashier's open counter shift, and a saved bill is posted to the books.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/sale-bills")]
[SaleBills.InteractiveNoPrerender]
public class SaleBills : PosDocumentPage<SaleBill, SaleBillLine>
{
    /// <summary>
    /// Customers loaded without tracking and sorted by name in OnLoadedAsync; the customer lookup,
    /// CustomerPicked and ApplySupply all read this list rather than the database.
    /// </summary>
    private List<PosCustomer> customers = [];

    // Money collected on each bill after it was made, by bill id.
    private Dictionary<int, decimal> collected = new();

    /// <summary>
    /// An empty list of validated fields, handed to EntryScreen as its ValidatedFields parameter.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields = [];

    /// <summary>
    /// The Value of each option is what SetInterState writes into Entity.InterState: false is the
    /// within-state CGST/SGST split and true is IGST.
    /// </summary>
    private static readonly List<ChoiceOf<bool>> SupplyOptions =
    [
        new(false, "Within the state - CGST + SGST"),
        new(true, "Outside the state - IGST"),
    ];

    /// <summary>
    /// The Value is written into Entity.TaxInclusive by SetTaxInclusive: true means line prices
    /// already contain GST.
    /// </summary>
    private static readonly List<ChoiceOf<bool>> TaxBasisOptions =
    [
        new(true, "Prices include GST"),
        new(false, "GST added on top"),
    ];

    /// <summary>
    /// Filled by the reference capture in BuildRenderTree, so it stays null until the first render;
    /// PrintNowAsync and AfterSavedAsync check for null before using it.
    /// </summary>
    private Best.Components.Printing.PrintAfterSavePrompt? printPrompt;

    /// <summary>
    /// The open bills, one per tab. Each keeps a key that never changes, so the tab and the
    /// lines editor stay with their own bill as tabs are opened and closed.
    /// </summary>
    private readonly List<OpenBill> tabs = [];

    /// <summary>
    /// Index into tabs of the bill being edited. It also matches DxTabs' ActiveTabIndex, where the
    /// '+ New bill' tab always sits at index tabs.Count.
    /// </summary>
    private int activeTab;
    /// <summary>
    /// Only ever increases, so keys and tab numbers are never reused: open three tabs, close the
    /// second, and the next new tab gets 4.
    /// </summary>
    private int tabCounter;

    /// <summary>
    /// A bill with items on it is not thrown away by accident: closing its tab waits for a
    /// confirmation, just as leaving a page with unsaved changes does.
    /// </summary>
    private bool confirmClose;
    /// <summary>
    /// The tab waiting for the close confirmation. TabClosing sets it and ConfirmCloseAsync closes
    /// it; -1 means none has been asked about yet.
    /// </summary>
    private int closingIndex = -1;
    /// <summary>
    /// The question shown in the close dialog, worded by TabClosing for an unsaved new bill or for
    /// unsaved changes to a saved one.
    /// </summary>
    private string closingText = string.Empty;

    /// <summary>
    /// Alt+1 to Alt+9 are bound once in the browser on the tabs bar and call back into <see cref="GoToBill"/>.
    /// </summary>
    private DotNetObjectReference<SaleBills>? billKeysRef;
    /// <summary>
    /// Set to true before the browser call so a render during the await does not bind the keys
    /// twice, then set to the call's result, so a false result binds again after a later render.
    /// </summary>
    private bool billKeysBound;

    /// <summary>The counter shift this bill will be counted into, the reason it cannot be, or nothing.</summary>
    private CounterShift? myShift;
    /// <summary>
    /// Filled together with myShift from CounterShifts.ShiftForAsync: on load, on a location change
    /// and again during validation.
    /// </summary>
    private string? shiftProblem;

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff frames; they only have to
    /// be unique and stable within this builder, which is why gaps are left between blocks. A
    /// disabled page shows only the not-found content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Sale Bills");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)RenderFields);
        // The grid columns and extra actions are rendered by this page but placed by EntryScreen.
        builder.AddComponentParameter(365, "Columns", (RenderFragment)RenderColumns);
        builder.AddComponentParameter(444, "ExtraActions", (RenderFragment)RenderExtraActions);
        builder.CloseComponent();

        builder.OpenComponent<Best.Components.Printing.PrintAfterSavePrompt>(453);
        builder.AddComponentParameter(454, "Kind", PrintDocumentKind.SaleBill);
        // Keeps a handle on the prompt so a saved bill can be offered for printing and Ctrl+P can
        // print.
        builder.AddComponentReferenceCapture(455, prompt => printPrompt = (Best.Components.Printing.PrintAfterSavePrompt)prompt);
        builder.CloseComponent();

        // Close confirmation for a tab holding items: confirming closes the tab in closingIndex,
        // and cancelling only returns the focus to the bill.
        builder.OpenComponent<ConfirmDialog>(456);
        builder.AddComponentParameter(457, "HeaderText", "Close the bill");
        builder.AddComponentParameter(458, "Width", "460px");
        builder.AddComponentParameter(459, "ConfirmText", "Close without saving");
        builder.AddComponentParameter(460, "CancelText", "Keep it");
        builder.AddComponentParameter(461, "Danger", true);
        builder.AddComponentParameter(462, "OnConfirm", EventCallback.Factory.Create(this, ConfirmCloseAsync));
        builder.AddComponentParameter(463, "OnCancel", EventCallback.Factory.Create(this, FocusBillAsync));
        builder.AddComponentParameter(464, "Visible", confirmClose);
        // Writing the flag back keeps confirmClose false once the dialog is dismissed in any way;
        // GoToBill ignores Alt keys while it is true.
        builder.AddComponentParameter(465, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => confirmClose = visible));
        builder.AddComponentParameter(466, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(467, "p");
            content.AddAttribute(468, "class", "mb-0");
            content.AddContent(469, closingText);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        // Park must run before the tabs and the lines editor render: on the first render it
        // creates the first tab, and it keeps activeTab in range for tabs[activeTab] further down.
        Park();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pos-bill-tabs-bar");
        builder.AddAttribute(8, "id", "saleBillTabs");
        builder.AddAttribute(9, "data-vk-skip-autofocus", "true");
        builder.OpenComponent<DxTabs>(10);
        builder.AddComponentParameter(11, "ActiveTabIndex", activeTab);
        // Also fires for the '+ New bill' tab, whose index equals tabs.Count, and SwitchTabAsync
        // opens a new bill for it.
        builder.AddComponentParameter(12, "ActiveTabIndexChanged", EventCallback.Factory.Create<int>(this, SwitchTabAsync));
        // TabClosing cancels the component's own close and removes the tab from the tabs list
        // itself, because the tabs are drawn from that list.
        builder.AddComponentParameter(13, "TabClosing", EventCallback.Factory.Create<TabCloseEventArgs>(this, TabClosing));
        builder.AddComponentParameter(14, "CssClass", "pos-bill-tabs");
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)RenderTabs);
        builder.CloseComponent();
        builder.AddMarkupContent(24, "<span class=\"small text-muted pos-bill-tabs-hint\" id=\"saleBillTabsHint\">Alt+1 to Alt+9: go to that bill, or start a new one</span>");
        builder.CloseElement();

        // Each Layout takes four sequence numbers from its start, and each Group and Item takes
        // five, so the starting numbers here are spaced to keep them from overlapping.
        Layout(builder, 26, "w-100 floating-form", RenderHeader);
        Layout(builder, 120, "w-100 floating-form mt-2", layout => Group(layout, 124, "Tax", "pos-tax-card", RenderTax));
        Layout(builder, 207, "w-100 floating-form mt-2", layout => Group(layout, 211, "Products", "pos-products-card", RenderProducts));

        builder.OpenElement(269, "div");
        builder.AddAttribute(270, "class", "row g-3 mt-1");
        builder.OpenElement(271, "div");
        builder.AddAttribute(272, "class", "col-md-7");
        Layout(builder, 273, "w-100 floating-form", layout => Group(layout, 277, "Payment", "pos-payment-card", RenderPayment));
        builder.CloseElement();
        builder.OpenElement(341, "div");
        builder.AddAttribute(342, "class", "col-md-5");
        builder.OpenComponent<PosTotalsPanel>(343);
        // The totals panel shows the bill's figures, and RenderBalance adds the balance, change or
        // paid-in-full line beneath them.
        builder.AddComponentParameter(344, "Document", (PosDocument)Entity);
        builder.AddComponentParameter(345, "TotalCaption", "Bill total");
        builder.AddComponentParameter(346, "Id", "saleBillTotals");
        builder.AddComponentParameter(347, "ChildContent", (RenderFragment)RenderBalance);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One closable tab per open bill, then the '+ New bill' tab last, so its index is always the
    /// count of open bills.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        for (var i = 0; i < tabs.Count; i++)
        {
            var index = i;
            builder.OpenComponent<DxTab>(16);
            builder.AddComponentParameter(17, "Text", TabTitle(index));
            builder.AddComponentParameter(18, "AllowClose", true);
            builder.AddComponentParameter(19, "CssClass", "pos-bill-tab");
            // Keyed by the tab's fixed Key rather than its position, so closing a tab in the
            // middle does not move another bill's tab state onto its neighbour.
            builder.SetKey(tabs[index].Key);
            builder.CloseComponent();
        }
        builder.OpenComponent<DxTab>(20);
        builder.AddComponentParameter(21, "Text", "+ New bill");
        builder.AddComponentParameter(22, "CssClass", "pos-bill-tab-new");
        // A string key, so it can never equal one of the integer keys of the bill tabs.
        builder.SetKey("new");
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // Left empty, the bill is numbered on save, either in the branch's series by SaveNewAsync
        // or by the base page.
        Item(builder, 30, "Bill No", 2, _ => TextBox(SerialInputId, "#auto on save", Entity.SerialNumber,
            value => Entity.SerialNumber = value, () => Entity.SerialNumber));

        Item(builder, 41, "Date", 2, _ => date =>
        {
            date.OpenComponent<AppDateEdit<DateTime>>(0);
            date.AddComponentParameter(1, "InputId", "saleBillDateInput");
            date.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
            date.AddComponentParameter(3, "Date", Entity.DocumentDate);
            date.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.DocumentDate = value));
            date.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DocumentDate));
            date.CloseComponent();
        });

        // Choosing a location runs LocationChangedAsync, which reloads stock for the new location,
        // works the supply type out again and looks up the shift that applies there.
        Item(builder, 52, "Location", 3, _ => location =>
        {
            location.OpenComponent<LookupComboBox<StockLocation>>(0);
            location.AddComponentParameter(1, "Data", LocationChoices);
            location.AddComponentParameter(2, "InputId", "saleBillLocationInput");
            location.AddComponentParameter(3, "NullText", "#where the goods go out from");
            location.AddComponentParameter(4, "ItemLabel", "location");
            location.AddComponentParameter(5, "ValidationEnabled", false);
            location.AddComponentParameter(6, "data-vk-skip-autofocus", "true");
            location.AddComponentParameter(7, "Value", Entity.LocationId);
            location.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
            {
                Entity.LocationId = value;
                await LocationChangedAsync();
            }));
            location.AddComponentParameter(9, "ValueExpression", (Expression<Func<int>>)(() => Entity.LocationId));
            location.CloseComponent();
        });

        Item(builder, 67, "Customer", 5, _ => customer =>
        {
            customer.OpenComponent<LookupComboBox<PosCustomer>>(0);
            customer.AddComponentParameter(1, "Data", CustomerChoices);
            customer.AddComponentParameter(2, "InputId", "saleBillCustomerInput");
            customer.AddComponentParameter(3, "CssClass", "");
            customer.AddComponentParameter(4, "NullText", "#walk-in - or pick a customer, + to add one");
            customer.AddComponentParameter(5, "ItemLabel", "customer");
            customer.AddComponentParameter(6, "ValidationEnabled", false);
            // After a customer is quick-added, the base page's lookups are reloaded so the new
            // customer can be picked.
            customer.AddComponentParameter(7, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            customer.AddComponentParameter(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            customer.AddComponentParameter(9, "Value", Entity.CustomerIdOrZero);
            customer.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
            {
                Entity.CustomerIdOrZero = value;
                // Copies the picked customer's name, phone and GSTIN onto the bill and works the
                // supply type out again.
                CustomerPicked();
            }));
            customer.AddComponentParameter(11, "ValueExpression", (Expression<Func<int>>)(() => Entity.CustomerIdOrZero));
            // The quick-add form shown for '+'; its OnSaved is the combo box's own callback, which
            // raises Added once the customer is stored.
            customer.AddComponentParameter(12, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
            {
                add.OpenComponent<PosPartyQuickAdd<PosCustomer>>(0);
                add.AddComponentParameter(1, "OnSaved", saved);
                add.CloseComponent();
            }));
            customer.CloseComponent();
        });

        Item(builder, 87, "Name on the bill", 4, _ => TextBox("saleBillNameInput", "#walk-in customer's name - optional", Entity.CustomerName,
            value => Entity.CustomerName = value, () => Entity.CustomerName));

        Item(builder, 98, "Phone", 2, _ => TextBox("saleBillPhoneInput", "#optional", Entity.CustomerPhone,
            value => Entity.CustomerPhone = value, () => Entity.CustomerPhone));

        // The staff box reports both an employee id and a free-typed name, and both are kept on
        // the bill.
        Item(builder, 109, "Sales person", 6, _ => staff =>
        {
            staff.OpenComponent<PosStaffBox>(0);
            staff.AddComponentParameter(1, "InputId", "saleBillSalesPersonInput");
            staff.AddComponentParameter(2, "EmployeeId", Entity.SalesPersonEmployeeId);
            staff.AddComponentParameter(3, "EmployeeIdChanged", EventCallback.Factory.Create<int?>(this, value => Entity.SalesPersonEmployeeId = value));
            staff.AddComponentParameter(4, "Name", Entity.SalesPerson);
            staff.AddComponentParameter(5, "NameChanged", EventCallback.Factory.Create<string?>(this, value => Entity.SalesPerson = value));
            staff.CloseComponent();
        });
    }

    private void RenderTax(RenderTreeBuilder builder)
    {
        // The GSTIN decides the supply type, so every edit runs ApplySupply, which also cleans the
        // typed value through PosBranches.Clean.
        Item(builder, 129, "Customer GSTIN", 3, _ => TextBox("saleBillGstinInput", "#for a tax invoice - optional", Entity.CustomerGstin,
            value =>
            {
                Entity.CustomerGstin = value;
                ApplySupply();
            }, () => Entity.CustomerGstin));

        // Picking the supply sets InterState directly; a later GSTIN, customer or location change
        // runs ApplySupply and sets it again from those values.
        Item(builder, 140, "Supply", 3, _ => Choices(SupplyOptions, Entity.InterState, SetInterState, "saleBillInterStateInput"));

        Item(builder, 155, "Tax basis", 3, _ => Choices(TaxBasisOptions, Entity.TaxInclusive, SetTaxInclusive, "saleBillInclusiveInput"));

        // Shows which branch or business the bill is issued under and the GSTIN and state it uses,
        // from SellerText.
        Item(builder, 170, null, 3, _ => seller =>
        {
            seller.OpenElement(0, "p");
            seller.AddAttribute(1, "class", "small text-muted mb-0 mt-3");
            seller.AddAttribute(2, "id", "saleBillSeller");
            seller.AddContent(3, SellerText);
            seller.CloseElement();
        });

        Item(builder, 178, "Other tax / charges", 8, _ => TextBox("saleBillOtherLabelInput", "#e.g. packing, delivery - optional", Entity.OtherChargesLabel,
            value => Entity.OtherChargesLabel = value, () => Entity.OtherChargesLabel));

        // Other charges add to the bill total, so the totals are recalculated on every change;
        // this is the only amount box that shows a validation message.
        Item(builder, 189, "Other tax / charges amount", 4, _ => AmountBox("saleBillOtherAmountInput", Entity.OtherChargesAmount,
            value =>
            {
                Entity.OtherChargesAmount = value;
                Recalculate();
            }, () => Entity.OtherChargesAmount, withValidation: true));
    }

    private void RenderProducts(RenderTreeBuilder builder)
    {
        Item(builder, 216, null, 12, _ => head =>
        {
            head.OpenElement(0, "div");
            head.AddAttribute(1, "class", "d-flex align-items-center gap-3 flex-wrap w-100");
            head.AddAttribute(2, "id", "saleBillProducts");
            head.OpenComponent<StatusBadge>(3);
            head.AddComponentParameter(4, "Tone", BadgeTone.Info);
            // Counts only lines that have a product, so the empty row kept for typing is not
            // counted.
            head.AddComponentParameter(5, "Text", $"{Entity.Lines.Count(l => l.ProductId > 0)} item(s)");
            head.AddComponentParameter(6, "Id", "saleBillItemCount");
            head.CloseComponent();
            // Shows the shift the bill will go into, or else a link to the counter shifts page,
            // but only for counter bills: an order's invoice is never counted into a shift, so a
            // missing shift does not matter for it.
            if (myShift is not null)
            {
                head.OpenComponent<StatusBadge>(7);
                head.AddComponentParameter(8, "Tone", BadgeTone.Muted);
                head.AddComponentParameter(9, "Text", myShift.Counter?.Name + " - shift " + myShift.SerialNumber);
                head.AddComponentParameter(10, "Id", "saleBillShift");
                head.CloseComponent();
            }
            else if (shiftProblem is not null && Entity.SalesOrderId is null)
            {
                head.OpenElement(11, "a");
                head.AddAttribute(12, "href", "/point-of-sale/counter-shifts");
                head.AddAttribute(13, "class", "small text-danger");
                head.AddAttribute(14, "id", "saleBillNoShift");
                head.AddAttribute(15, "tabindex", "-1");
                head.AddAttribute(16, "title", shiftProblem);
                head.AddContent(17, "No open counter shift - open one first");
                head.CloseElement();
            }
            // Tested on both the navigation and the id, since a new invoice may carry only the id.
            if (Entity.SalesOrder is not null || Entity.SalesOrderId.HasValue)
            {
                head.OpenComponent<StatusBadge>(18);
                head.AddComponentParameter(19, "Tone", BadgeTone.Warn);
                head.AddComponentParameter(20, "Text", "Invoice of a sales order");
                head.CloseComponent();
            }
            // A bill already taken from a payroll run is flagged here, and ValidateBeforeSaveAsync
            // refuses to save changes to it.
            var salaryRun = Entity.SalaryRunNumber;
            if (!string.IsNullOrEmpty(salaryRun))
            {
                head.OpenComponent<StatusBadge>(21);
                head.AddComponentParameter(22, "Tone", BadgeTone.Muted);
                head.AddComponentParameter(23, "Text", "Taken from salary - payroll " + salaryRun);
                head.AddComponentParameter(24, "Id", "saleBillSalaryRun");
                head.CloseComponent();
            }
            head.OpenElement(25, "span");
            head.AddAttribute(26, "class", "small text-muted ms-auto");
            head.AddContent(27, Entity.TaxInclusive ? "Prices include GST" : "GST added on top");
            head.AddContent(28, Entity.InterState ? " - IGST" : string.Empty);
            head.CloseElement();
            head.CloseElement();
        }, "pos-products-head");

        Item(builder, 250, null, 12, _ => lines =>
        {
            lines.OpenComponent<PosLinesEditor<SaleBillLine>>(0);
            lines.AddComponentParameter(1, "Lines", Entity.Lines);
            lines.AddComponentParameter(2, "Products", (IReadOnlyList<Product>)Products);
            lines.AddComponentParameter(3, "Stock", (IReadOnlyDictionary<int, StockFigure>)Stock);
            // Every line edit recalculates the bill totals through PosTotals.
            lines.AddComponentParameter(4, "Changed", EventCallback.Factory.Create(this, Recalculate));
            lines.AddComponentParameter(5, "TakesStock", true);
            // Tells the editor whether the prices typed are GST-inclusive, so it prices the lines
            // on the same basis as the totals.
            lines.AddComponentParameter(6, "TaxInclusive", Entity.TaxInclusive);
            lines.AddComponentParameter(7, "Today", Today);
            lines.AddComponentParameter(8, "ShowScan", true);
            lines.AddComponentParameter(9, "ShowMove", true);
            lines.AddComponentParameter(10, "RowAdd", true);
            lines.AddComponentParameter(11, "KeepEmptyRow", true);
            lines.AddComponentParameter(12, "MaxHeight", "19rem");
            // The selector of the payment mode box, which takes the focus when the user leaves the
            // lines editor.
            lines.AddComponentParameter(13, "ExitTo", "#saleBillModeInput");
            // Keyed by the active tab, so switching bills builds a new editor instead of carrying
            // one bill's editing state into another.
            lines.SetKey(tabs[activeTab].Key);
            lines.CloseComponent();
        }, "pos-products-lines");
    }

    private void RenderPayment(RenderTreeBuilder builder)
    {
        Item(builder, 282, "Mode", 4, _ => mode =>
        {
            mode.OpenComponent<PosModeBox>(0);
            mode.AddComponentParameter(1, "InputId", "saleBillModeInput");
            mode.AddComponentParameter(2, "AllowCredit", true);
            // Salary recovery is offered only when the base page reports staff to choose from.
            mode.AddComponentParameter(3, "AllowSalary", HasStaff);
            mode.AddComponentParameter(4, "Value", Entity.PaymentMode);
            mode.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<PaymentMode>(this, value =>
            {
                Entity.PaymentMode = value;
                PaymentModeChanged();
            }));
            mode.CloseComponent();
        });

        // Shown only for salary recovery. The staff box writes the buyer's employee id and puts
        // the name into CustomerName, which PaymentModeChanged has freed by clearing CustomerId.
        if (Entity.PaymentMode == PaymentMode.Salary)
        {
            Item(builder, 292, "Staff buyer", 8, _ => staff =>
            {
                staff.OpenComponent<PosStaffBox>(0);
                staff.AddComponentParameter(1, "InputId", "saleBillStaffInput");
                staff.AddComponentParameter(2, "Hint", "#the employee who bought - taken from the next salary");
                staff.AddComponentParameter(3, "CssClass", "required-field");
                staff.AddComponentParameter(4, "EmployeeId", Entity.StaffEmployeeId);
                staff.AddComponentParameter(5, "EmployeeIdChanged", EventCallback.Factory.Create<int?>(this, value => Entity.StaffEmployeeId = value));
                staff.AddComponentParameter(6, "Name", Entity.CustomerName);
                staff.AddComponentParameter(7, "NameChanged", EventCallback.Factory.Create<string?>(this, value => Entity.CustomerName = value));
                staff.CloseComponent();
            });
        }

        Item(builder, 304, "Reference", 4, _ => TextBox("saleBillReferenceInput", "#cheque / slip / UPI reference", Entity.PaymentReference,
            value => Entity.PaymentReference = value, () => Entity.PaymentReference));

        // Stays editable for credit and salary bills; PaymentModeChanged only sets it to zero when
        // one of those modes is chosen.
        Item(builder, 315, "Amount received", 4, _ => AmountBox("saleBillReceivedInput", Entity.AmountReceived,
            value => Entity.AmountReceived = value, () => Entity.AmountReceived));

        Item(builder, 330, "Notes", 12, _ => TextBox("saleBillNotesInput", "#printed at the foot of the bill - optional", Entity.Notes,
            value => Entity.Notes = value, () => Entity.Notes));
    }

    private void RenderBalance(RenderTreeBuilder builder)
    {
        // Both figures come from PosBooks and the collected-by-bill map loaded in OnLoadedAsync,
        // so money taken in after the bill was made counts toward it.
        var collectedLater = PosBooks.CollectedOn(Entity, collected);
        var balance = PosBooks.BalanceOf(Entity, collected);
        if (collectedLater > 0m)
        {
            builder.OpenElement(348, "div");
            builder.AddAttribute(349, "id", "saleBillCollectedLater");
            builder.AddMarkupContent(350, "<span>Collected later</span>");
            builder.OpenElement(351, "span");
            builder.AddContent(352, collectedLater.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // A balance is shown as due only where something is really owed: credit or salary bills,
        // bills with later collections, or part payments. A cash bill with nothing typed in
        // Received does not show a balance due, but one with 400 received on a 1,000 total does.
        var owing = balance > 0m
            && (Entity.PaymentMode is PaymentMode.Credit or PaymentMode.Salary
                || collectedLater > 0m
                || Entity.AmountReceived > 0m && Entity.AmountReceived < Entity.TotalAmount);
        if (owing)
        {
            builder.OpenElement(353, "div");
            builder.AddAttribute(354, "class", "text-danger");
            builder.AddAttribute(355, "id", "saleBillBalanceDue");
            builder.AddMarkupContent(356, "<span>Balance due</span>");
            builder.OpenElement(357, "span");
            builder.AddContent(358, balance.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }
        // Reached when nothing is owing: later collections that clear the bill show 'Paid in full'
        // instead of a change figure.
        if (collectedLater > 0m && balance <= 0m)
        {
            builder.AddMarkupContent(359, "<div class=\"text-success\" id=\"saleBillPaidInFull\"><span>Balance due</span><span>Paid in full</span></div>");
            return;
        }
        // Overpayment at the counter: 600 received on a 500 total shows 100.00 to hand back.
        if (Entity.AmountReceived > Entity.TotalAmount)
        {
            builder.OpenElement(360, "div");
            builder.AddAttribute(361, "class", "text-success");
            builder.AddMarkupContent(362, "<span>Change to return</span>");
            builder.OpenElement(363, "span");
            builder.AddContent(364, (Entity.AmountReceived - Entity.TotalAmount).ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Columns of the list of saved bills. Columns worked out in code, such as the party name,
    /// later collections and balance, have no field to sort on, so sorting is switched off for
    /// them.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(366);
        builder.AddComponentParameter(367, "VisibleIndex", 0);
        builder.AddComponentParameter(368, "FieldName", "SerialNumber");
        builder.AddComponentParameter(369, "Caption", "Bill No");
        builder.AddComponentParameter(370, "Width", "105px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(372);
        builder.AddComponentParameter(373, "VisibleIndex", 1);
        builder.AddComponentParameter(374, "FieldName", "DocumentDate");
        builder.AddComponentParameter(375, "Caption", "Date");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(377);
        builder.AddComponentParameter(378, "VisibleIndex", 2);
        builder.AddComponentParameter(379, "Caption", "Customer");
        builder.AddComponentParameter(380, "MinWidth", 170);
        builder.AddComponentParameter(381, "AllowSort", (bool?)false);
        builder.AddComponentParameter(382, "CellDisplayTemplate", Cell((cell, bill) => cell.AddContent(0, bill.PartyName)));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(385);
        builder.AddComponentParameter(386, "VisibleIndex", 3);
        builder.AddComponentParameter(387, "FieldName", "Location.Name");
        builder.AddComponentParameter(388, "Caption", "Location / branch");
        builder.AddComponentParameter(389, "Width", "150px");
        // Appends the branch code after a non-breaking space, only when the location belongs to a
        // branch.
        builder.AddComponentParameter(390, "CellDisplayTemplate", Cell((cell, bill) =>
        {
            var branch = BranchOfLocation(bill.LocationId);
            cell.OpenElement(0, "span");
            cell.AddContent(1, bill.Location?.Name);
            cell.CloseElement();
            if (branch is not null)
            {
                cell.OpenElement(2, "span");
                cell.AddAttribute(3, "class", "text-muted small");
                cell.AddContent(4, "\u00A0(");
                cell.AddContent(5, branch.Code);
                cell.AddContent(6, ")");
                cell.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(399);
        builder.AddComponentParameter(400, "VisibleIndex", 4);
        builder.AddComponentParameter(401, "FieldName", "TotalAmount");
        builder.AddComponentParameter(402, "Caption", "Total");
        builder.AddComponentParameter(403, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(405);
        builder.AddComponentParameter(406, "VisibleIndex", 5);
        builder.AddComponentParameter(407, "FieldName", "AmountReceived");
        builder.AddComponentParameter(408, "Caption", "Received");
        builder.AddComponentParameter(409, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(411);
        builder.AddComponentParameter(412, "VisibleIndex", 6);
        builder.AddComponentParameter(413, "Caption", "Collected later");
        builder.AddComponentParameter(414, "Width", "130px");
        builder.AddComponentParameter(415, "AllowSort", (bool?)false);
        builder.AddComponentParameter(416, "CellDisplayTemplate", Cell((cell, bill) =>
        {
            var amount = PosBooks.CollectedOn(bill, collected);
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "d-block text-end");
            // Zero is left blank so only bills with later collections stand out.
            cell.AddContent(2, amount == 0m ? "" : amount.ToString("N2"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(421);
        builder.AddComponentParameter(422, "VisibleIndex", 7);
        builder.AddComponentParameter(423, "Caption", "Balance");
        builder.AddComponentParameter(424, "Width", "110px");
        builder.AddComponentParameter(425, "AllowSort", (bool?)false);
        builder.AddComponentParameter(426, "CellDisplayTemplate", Cell((cell, bill) =>
        {
            var balance = PosBooks.BalanceOf(bill, collected);
            cell.OpenElement(0, "span");
            // A positive balance is shown in red, and a zero balance is left blank.
            cell.AddAttribute(1, "class", "d-block text-end " + (balance > 0m ? "text-danger" : null));
            cell.AddContent(2, balance == 0m ? "" : balance.ToString("N2"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(431);
        builder.AddComponentParameter(432, "VisibleIndex", 8);
        builder.AddComponentParameter(433, "Caption", "Mode");
        builder.AddComponentParameter(434, "Width", "150px");
        builder.AddComponentParameter(435, "AllowSort", (bool?)false);
        builder.AddComponentParameter(436, "CellDisplayTemplate", Cell((cell, bill) => cell.AddContent(0, PosTotals.Label(bill.PaymentMode))));
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(439);
        builder.CloseComponent();

        builder.OpenComponent<PrintColumn<SaleBill>>(441);
        // Each row links to that bill's print preview by id.
        builder.AddComponentParameter(442, "HrefFor", (Func<SaleBill, string>)(bill => $"/point-of-sale/sale-bills/print/{bill.Id}"));
        builder.AddComponentParameter(443, "Title", "Preview and print the bill (Ctrl+P)");
        builder.CloseComponent();
    }

    private void RenderExtraActions(RenderTreeBuilder builder)
    {
        // The print button appears only while a bill is open for editing.
        if (!IsEditing)
        {
            return;
        }
        builder.OpenComponent<DxButton>(445);
        builder.AddComponentParameter(446, "Text", "Print");
        builder.AddComponentParameter(447, "CssClass", "print-btn ms-auto");
        builder.AddComponentParameter(448, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, PrintNowAsync));
        // Only a stored bill can be printed, so a bill with id 0 has the button disabled.
        builder.AddComponentParameter(449, "Enabled", Entity.Id != 0);
        builder.AddComponentParameter(450, "title", "Prints this saved bill on the printer set in Company Setup (a PDF if it cannot be reached)");
        builder.AddComponentParameter(451, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(452, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a form layout with captions above the fields, using four sequence numbers
    /// from the start value.
    /// </summary>
    private static void Layout(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayout>(sequence);
        builder.AddComponentParameter(sequence + 1, "CssClass", cssClass);
        builder.AddComponentParameter(sequence + 2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// A titled group spanning the full width, using five sequence numbers from the start value.
    /// </summary>
    private static void Group(RenderTreeBuilder builder, int sequence, string caption, string cssClass, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutGroup>(sequence);
        builder.AddComponentParameter(sequence + 1, "Caption", caption);
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", 12);
        builder.AddComponentParameter(sequence + 3, "CssClass", cssClass);
        builder.AddComponentParameter(sequence + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Always sets ChildContent at sequence + 4 whatever optional parameters are left out, so every
    /// call needs five free numbers. The content's argument is ignored by every caller.
    /// </summary>
    private static void Item(RenderTreeBuilder builder, int sequence, string? caption, int span, RenderFragment<object> content, string? cssClass = null)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        if (caption is not null)
        {
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
        }
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", span);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 3, "CssClass", cssClass);
        }
        builder.AddComponentParameter(sequence + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a text box bound to one bill field. The handler is wrapped in an EventCallback on
    /// this component, so the page re-renders after each change.
    /// </summary>
    private RenderFragment TextBox(string inputId, string nullText, string? text, Action<string?> changed, Expression<Func<string?>> expression) => builder =>
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        builder.AddComponentParameter(2, "NullText", nullText);
        builder.AddComponentParameter(3, "Text", text);
        builder.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string?>(this, changed));
        builder.AddComponentParameter(5, "TextExpression", expression);
        builder.CloseComponent();
    };

    /// <summary>
    /// A combo over fixed true/false options, bound through the record's Text and Value properties;
    /// with no clear button the field always holds one of the two choices.
    /// </summary>
    private RenderFragment Choices(List<ChoiceOf<bool>> options, bool value, Action<bool> changed, string inputId) => builder =>
    {
        builder.OpenComponent<DxComboBox<ChoiceOf<bool>, bool>>(0);
        builder.AddComponentParameter(1, "Data", (IEnumerable<ChoiceOf<bool>>)options);
        builder.AddComponentParameter(2, "TextFieldName", "Text");
        builder.AddComponentParameter(3, "ValueFieldName", "Value");
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, changed));
        builder.AddComponentParameter(6, "InputId", inputId);
        builder.AddComponentParameter(7, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(8, "FilteringMode", DataGridFilteringMode.Contains);
        builder.AddComponentParameter(9, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.CloseComponent();
    };

    /// <summary>
    /// A spin editor for money, kept between 0 and 9,999,999,999,999 and shown with two decimals;
    /// the validation message is added only when asked for.
    /// </summary>
    private RenderFragment AmountBox(string inputId, decimal value, Action<decimal> changed, Expression<Func<decimal>> expression, bool withValidation = false) => builder =>
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(0);
        builder.AddComponentParameter(1, "MinValue", 0m);
        builder.AddComponentParameter(2, "MaxValue", 9999999999999m);
        builder.AddComponentParameter(3, "DisplayFormat", "N2");
        builder.AddComponentParameter(4, "ShowSpinButtons", false);
        builder.AddComponentParameter(5, "InputId", inputId);
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, changed));
        builder.AddComponentParameter(9, "ValueExpression", expression);
        builder.CloseComponent();
        if (withValidation)
        {
            builder.OpenComponent<ValidationMessage<decimal>>(10);
            builder.AddComponentParameter(11, "For", expression);
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Turns a grid cell template into a call that receives the row already cast to SaleBill.
    /// </summary>
    private static RenderFragment<GridDataColumnCellDisplayTemplateContext> Cell(Action<RenderTreeBuilder, SaleBill> render) =>
        context => builder => render(builder, (SaleBill)context.DataItem);

    /// <summary>Keeps the bill on screen in its tab, so switching tabs finds it as it was left.</summary>
    private void Park()
    {
        // On the first render no tab exists yet, so one is created to hold the page's current
        // bill.
        if (tabs.Count == 0)
        {
            tabs.Add(NewTab());
            activeTab = 0;
        }
        // Keeps the index valid whatever happened to the list before this call.
        activeTab = Math.Clamp(activeTab, 0, tabs.Count - 1);
        // Stores the live bill into its tab. Anything that moves activeTab must call Park first,
        // or edits to the bill being left are lost.
        tabs[activeTab].Entity = Entity;
        tabs[activeTab].Original = Original;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // The keys can only be bound once the tabs bar exists in the browser, which is not the
        // case while the page is still loading.
        if (!billKeysBound && !IsLoading)
        {
            // Bound once, when the tabs bar has rendered.
            billKeysBound = true;
            // One reference is made and reused if binding has to be tried again.
            billKeysRef ??= DotNetObjectReference.Create(this);
            // The script reports whether it found the tabs bar; false leaves the flag false so the
            // next render tries again.
            billKeysBound = await JS.InvokeAsync<bool>("documentLines.initBillTabs", "saleBillTabs", billKeysRef);
        }
    }

    /// <summary>
    /// The tab at position {tabNumber}. A number past the last open tab opens a new bill.
    /// </summary>
    internal static int TabFor(int tabNumber, int openTabs) => tabNumber > openTabs ? openTabs : tabNumber - 1;

    /// <summary>
    /// A saved bill with a number is titled by that number, otherwise 'Bill' and its tab number;
    /// bills with items add a count and total, so tab 2 with 3 items worth 450 reads 'Bill 2 - 3
    /// item(s), 450.00'.
    /// </summary>
    internal static string TitleOf(SaleBill bill, int tabNumber)
    {
        var number = bill.Id != 0 && !string.IsNullOrWhiteSpace(bill.SerialNumber)
            ? bill.SerialNumber
            : $"Bill {tabNumber}";
        var items = bill.Lines.Count(l => l.ProductId > 0);
        return items == 0 ? number : $"{number} - {items} item(s), {bill.TotalAmount:N2}";
    }

    /// <summary>
    /// The active tab is titled from the live bill, because its stored copy is only refreshed when
    /// Park runs.
    /// </summary>
    private string TabTitle(int index) => TitleOf(index == activeTab ? Entity : tabs[index].Entity, tabs[index].Number);

    /// <summary>A new tab takes the next key and number from a running counter; the bill itself is numbered when it is saved.</summary>
    private OpenBill NewTab() => new() { Key = ++tabCounter, Number = tabCounter };

    /// <summary>Alt+1 to Alt+9: the tab a tab number names, then the focus is returned to the bill.</summary>
    [JSInvokable]
    public async Task GoToBill(int number)
    {
        // Ignored while the close confirmation is open, so a key press cannot move away from the
        // bill being asked about.
        if (number < 1 || confirmClose)
        {
            return;
        }
        // The call comes from the browser, so the tab switch and render are run on the component's
        // dispatcher.
        await InvokeAsync(async () =>
        {
            // With three bills open, Alt+2 goes to index 1, and Alt+5 gives index 3, the '+' tab's
            // index, which opens a new bill.
            await SwitchTabAsync(TabFor(number, tabs.Count));
            StateHasChanged();
        });
        await FocusBillAsync();
    }

    /// <summary>
    /// Puts the focus back on the bill once the tab has painted it, so moving between bills
    /// needs no mouse: focusing a field before then has it dropped when the render replaces it.
    /// </summary>
    private async Task FocusBillAsync()
    {
        // Renders first, waits 150 ms for the browser to paint the bill, then asks the page script
        // to focus its first field.
        await InvokeAsync(StateHasChanged);
        await Task.Delay(150);
        await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId, SerialInputId);
    }

    private async Task SwitchTabAsync(int index)
    {
        // Stores the bill being left before activeTab changes.
        Park();
        if (index >= tabs.Count)
        {
            // The '+' tab - the next bill, opened new; its number comes up when it is saved.
            tabs.Add(NewTab());
            activeTab = tabs.Count - 1;
            StartNew();
            Park();
        }
        else if (index != activeTab)
        {
            // Restores the stored bill and its saved copy, so unsaved-change tracking follows the
            // tab.
            activeTab = index;
            Entity = tabs[index].Entity;
            Original = tabs[index].Original;
        }
        // Stock is reloaded on every switch, because the bills in different tabs can go out of
        // different locations.
        await LoadStockAsync();
    }

    private async Task TabClosing(TabCloseEventArgs args)
    {
        // Always cancelled: the tab disappears only when CloseTabAsync removes it from the tabs
        // list.
        args.Cancel = true;
        var index = args.TabIndex;
        if (index < 0 || index >= tabs.Count)
        {
            return;
        }
        Park();
        var bill = tabs[index].Entity;
        var hasItems = bill.Lines.Any(l => l.ProductId > 0);
        // Bills with no product lines close at once. Otherwise confirmation is asked for a new
        // bill, for any tab other than the active one, since HasUnsavedChanges checks only the
        // bill on screen, and for the active bill when it has changes.
        if (hasItems && (bill.Id == 0 || index != activeTab || HasUnsavedChanges()))
        {
            closingIndex = index;
            closingText = bill.Id == 0
                ? TitleOf(bill, tabs[index].Number) + " is not saved. Close it and lose its items?"
                : "The changes to " + bill.SerialNumber + " are not saved. Close it and lose them?";
            confirmClose = true;
            return;
        }
        // Nothing to lose: the tab closes without asking.
        await CloseTabAsync(index);
        await FocusBillAsync();
    }

    private async Task ConfirmCloseAsync()
    {
        confirmClose = false;
        // Closes the tab recorded when the confirmation was raised.
        await CloseTabAsync(closingIndex);
        await FocusBillAsync();
    }

    private async Task CloseTabAsync(int index)
    {
        if (index < 0 || index >= tabs.Count)
        {
            return;
        }
        // The last tab is never removed: its bill is replaced by a fresh one so there is always a
        // bill to work on.
        if (tabs.Count == 1)
        {
            StartNew();
            Park();
            return;
        }
        tabs.RemoveAt(index);
        // A tab removed before the active one shifts it down: with tabs A, B, C and C active,
        // closing A leaves C active at index 1.
        if (index < activeTab)
        {
            activeTab--;
        }
        else if (index == activeTab)
        {
            // Closing the active tab moves to the tab that takes its place, or to the new last
            // one: closing C at index 2 of A, B, C activates B at index 1.
            activeTab = Math.Min(index, tabs.Count - 1);
            Entity = tabs[activeTab].Entity;
            Original = tabs[activeTab].Original;
            // The bill now shown may go out of another location, so its stock is reloaded.
            await LoadStockAsync();
        }
    }

    protected override string SequenceKey => "SaleBill";

    /// <summary>
    /// The default prefix; SaveNewAsync also passes it to a branch's series lookup.
    /// </summary>
    protected override string SerialPrefix => "SB";

    protected override string EntityLabel => "bill";

    protected override string DisplayName(SaleBill entity) => entity.PartyName;

    protected override List<SaleBillLine> LinesOf(SaleBill document) => document.Lines;

    /// <summary>
    /// Only the lines stored for this bill.
    /// </summary>
    protected override IQueryable<SaleBillLine> StoredLines(PointOfSaleDbContext context, int documentId) =>
        context.SaleBillLines.Where(l => l.SaleBillId == documentId);

    /// <summary>
    /// Points the line at its bill by id and drops its bill and product objects, so only key values
    /// tie the line to them when it is stored.
    /// </summary>
    protected override void Attach(SaleBillLine line, int documentId)
    {
        line.SaleBillId = documentId;
        line.SaleBill = null;
        line.Product = null;
    }

    /// <summary>
    /// Drops the related objects so only their ids are stored with the bill.
    /// </summary>
    protected override void ClearObjects(SaleBill entity)
    {
        entity.Location = null;
        entity.Customer = null;
        entity.SalesOrder = null;
    }

    protected override int? OwnOrderId => Entity.SalesOrderId;

    /// <summary>
    /// New bills start today, at the default location, with prices including GST and paid in cash.
    /// </summary>
    protected override SaleBill CreateNew()
    {
        var bill = new SaleBill
        {
            DocumentDate = Today,
            LocationId = DefaultLocationId,
            TaxInclusive = true,
            PaymentMode = PaymentMode.Cash,
        };
        // One empty line gives the editor a row to type into; ValidateBeforeSaveAsync removes it
        // if it is still empty at save time.
        bill.Lines.Add(new SaleBillLine());
        return bill;
    }

    /// <summary>
    /// After the base page loads, this adds the customer list, the money collected on each bill and
    /// the counter shift for the bill's location.
    /// </summary>
    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        await base.OnLoadedAsync(context);
        customers = await context.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
        collected = await PosBooks.CollectedByBillAsync(context);
        (myShift, shiftProblem) = await CounterShifts.ShiftForAsync(context, SignedInUser, Entity.LocationId, true);
    }

    /// <summary>
    /// The active customers, plus the bill's own customer even if it is no longer active.
    /// </summary>
    private IEnumerable<PosCustomer> CustomerChoices =>
        customers.Where(c => c.IsActive || c.Id == Entity.CustomerId);

    /// <summary>
    /// Stock is reloaded first and the supply type worked out again, since the location's home
    /// state can change the GST split; then the shift is looked up for the new location.
    /// </summary>
    private async Task LocationChangedAsync()
    {
        await LoadStockAsync();
        ApplySupply();
        // The counter here may be another branch's - their shift is the one to count this bill into.
        await using var context = await DbFactory.CreateDbContextAsync();
        (myShift, shiftProblem) = await CounterShifts.ShiftForAsync(context, SignedInUser, Entity.LocationId, true);
    }

    /// <summary>
    /// Fills the bill's name, phone and GSTIN from the picked customer, replacing anything typed.
    /// Clearing the customer finds no match and leaves those fields as they were.
    /// </summary>
    private void CustomerPicked()
    {
        var customer = customers.FirstOrDefault(c => c.Id == Entity.CustomerId);
        if (customer != null)
        {
            Entity.CustomerName = customer.Name;
            Entity.CustomerPhone = customer.Phone;
            Entity.CustomerGstin = customer.Gstin;
            ApplySupply();
        }
    }

    /// <summary>Prints the saved bill (Ctrl+P).</summary>
    private Task PrintNowAsync() => printPrompt?.PrintNowAsync(Entity.Id, Entity.SerialNumber) ?? Task.CompletedTask;

    /// <summary>
    /// Changing the tax basis changes how line prices split into taxable value and GST, so the
    /// totals are recalculated.
    /// </summary>
    private void SetTaxInclusive(bool on)
    {
        Entity.TaxInclusive = on;
        Recalculate();
    }

    /// <summary>
    /// Changing the supply moves the tax between CGST/SGST and IGST, so the totals are
    /// recalculated.
    /// </summary>
    private void SetInterState(bool on)
    {
        Entity.InterState = on;
        Recalculate();
    }

    /// <summary>
    /// Tidies the GSTIN, then decides intra- or inter-state from the location's home details, that
    /// GSTIN and the customer's own inter-state flag, and recalculates the totals.
    /// </summary>
    private void ApplySupply()
    {
        // CustomerId is null for a walk-in, so no customer is found and its flag counts as false.
        var customer = customers.FirstOrDefault(c => c.Id == Entity.CustomerId);
        Entity.CustomerGstin = PosBranches.Clean(Entity.CustomerGstin);
        Entity.InterState = PosBranches.IsInterState(HomeOfLocation(Entity.LocationId), Entity.CustomerGstin, customer?.InterState == true);
        Recalculate();
    }

    private string SellerText
    {
        get
        {
            var home = HomeOfLocation(Entity.LocationId);
            // At a location with no branch and no GSTIN on record this reads 'Billed under the
            // business (Company Setup), no GSTIN on record'.
            return "Billed under " + (BranchOfLocation(Entity.LocationId)?.Display ?? "the business (Company Setup)")
                + (home.Gstin is not null ? ", GSTIN " + home.Gstin : ", no GSTIN on record")
                + (home.StateCode is not null ? " (state " + home.StateCode + ")" : string.Empty);
        }
    }

    /// <summary>
    /// A bill at a branch's location is numbered in that branch's own sales series; the number
    /// is taken as the bill is stored.
    /// </summary>
    protected override Task SaveNewAsync(SaleBill entity)
    {
        // A location outside any branch, or a number typed by hand, leaves numbering to the base
        // page.
        var branch = BranchOfLocation(entity.LocationId);
        if (branch is null || !string.IsNullOrWhiteSpace(entity.SerialNumber))
        {
            return base.SaveNewAsync(entity);
        }
        // The branch's own prefix and starting number for sale bills, with the page's prefix
        // passed to the lookup.
        var (prefix, start) = PosBranches.Series(branch, nameof(SaleBill), SerialPrefix);
        // SerialNumbers.AddAsync stores the bill itself, so the lines and the bill are stripped to
        // key values here first, with lines given document id 0.
        foreach (var line in LinesOf(entity))
        {
            Attach(line, 0);
        }
        ClearObjects(entity);
        // Stores the bill and writes the number it is given into SerialNumber through the setter.
        return SerialNumbers.AddAsync(DbFactory, entity, prefix, start, static (bill, serial) => bill.SerialNumber = serial);
    }

    /// <summary>Credit and salary recovery take no money at the counter; a staff buyer is not a customer.</summary>
    private void PaymentModeChanged()
    {
        // Neither mode takes money at the counter, so any amount typed earlier is cleared.
        if (Entity.PaymentMode is PaymentMode.Credit or PaymentMode.Salary)
        {
            Entity.AmountReceived = 0m;
        }
        if (Entity.PaymentMode == PaymentMode.Salary)
        {
            // The staff buyer is recorded by employee id and name, so no customer stays on the
            // bill.
            Entity.CustomerId = null;
        }
    }

    /// <summary>
    /// All totals, taxes and round-off are worked out by PosTotals from the bill's lines and
    /// settings.
    /// </summary>
    private void Recalculate() => PosTotals.Recalculate(Entity);

    /// <summary>Empty working rows are dropped, then the bill, its stock and its shift are checked before it is saved.</summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Rows with no product and no quantity - the line editor's empty editing row - must
        // not block a save, and must not be kept: they hold no goods.
        Entity.Lines.RemoveAll(l => l.ProductId == 0 && l.Quantity == 0);
        // Totals are recalculated after the empty rows are dropped, so the checks see the final
        // figures.
        Recalculate();

        // Basic bill checks from PosWorkflow come first; the database checks below run only if
        // these pass.
        var problems = PosWorkflow.BillProblems(Entity);
        // A bill already recovered through payroll cannot be changed.
        var billedRun = Entity.SalaryRunNumber;
        if (!string.IsNullOrEmpty(billedRun))
        {
            problems.Add($"Payroll {billedRun} has already taken this bill from the buyer's salary - it cannot be changed. Make a sales return for a correction.");
        }

        // Stock is checked at the bill's location for the quantities on its lines, with the bill's
        // id and its sales order's id given to the ledger check.
        if (problems.Count == 0)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            problems.AddRange(await StockLedger.ShortagesAsync(
                context, Entity.LocationId, StockLedger.Wanted(Entity.Lines), StockMovementKind.Sale,
                sourceId: Entity.Id, exceptOrderId: Entity.SalesOrderId));
            // Only a stored bill can have collections to protect.
            if (problems.Count == 0 && Entity.Id != 0)
            {
                // A saved bill with money collected on it may not be changed in ways that
                // break those collections.
                problems.AddRange(await PosBooks.BillChangeProblemsAsync(context, Entity));
            }
        }
        // A new counter bill is counted into the cashier's open shift; an order's invoice is not.
        if (problems.Count == 0 && Entity.Id == 0 && Entity.SalesOrderId is null)
        {
            // The shift is read again at save time because it may have been closed since the page
            // loaded; a missing shift blocks the save, and the bill records the shift it goes
            // into.
            await using var context = await DbFactory.CreateDbContextAsync();
            (myShift, shiftProblem) = await CounterShifts.ShiftForAsync(context, SignedInUser, Entity.LocationId, true);
            if (shiftProblem is not null)
            {
                problems.Add(shiftProblem);
            }
            Entity.CounterShiftId = myShift?.Id;
        }
        if (problems.Count > 0)
        {
            // At most four problems are shown, joined into one message.
            ShowError(string.Join(" ", problems.Take(4)));
        }
        // True lets the save go on; false keeps the bill on screen with the message.
        return problems.Count == 0;
    }

    protected override void PrepareForSave(SaleBill entity)
    {
        base.PrepareForSave(entity);
        // The time of day is dropped so only the date is stored.
        entity.DocumentDate = entity.DocumentDate.Date;
        PosTotals.Recalculate(entity);
        // Totals are recalculated before PosWorkflow settles the payment, so it works from the
        // final amounts.
        PosWorkflow.SettlePayment(entity);
        entity.CustomerName = string.IsNullOrWhiteSpace(entity.CustomerName) ? null : entity.CustomerName.Trim();
        // An empty GSTIN is stored as null and any other is trimmed and upper-cased.
        entity.CustomerGstin = string.IsNullOrWhiteSpace(entity.CustomerGstin) ? null : entity.CustomerGstin.Trim().ToUpperInvariant();
        entity.OtherChargesLabel = string.IsNullOrWhiteSpace(entity.OtherChargesLabel) ? null : entity.OtherChargesLabel.Trim();
        // An amount with no label gets 'Other charges', so the charge is never stored unnamed.
        if (entity.OtherChargesAmount > 0 && entity.OtherChargesLabel is null)
        {
            entity.OtherChargesLabel = "Other charges";
        }
    }

    protected override async Task AfterSavedAsync(SaleBill entity, bool wasEditing)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // Stock movements are posted first and the on-hand figures reloaded, so the next bill sees
        // the goods that went out.
        await StockLedger.PostAsync(context, entity);
        await LoadStockAsync();
        // The saved bill is then posted to the books.
        await PostToBooksAsync("bill", entity.Id);
        // Printing is offered only for a bill saved for the first time, not after an edit.
        if (!wasEditing && printPrompt is not null)
        {
            await printPrompt.OfferAsync(entity.Id, entity.SerialNumber);
        }
    }

    /// <summary>
    /// Columns of the export. Those that look up branches or later collections use page state and
    /// so cannot be static lambdas.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns =>
    [
        Col("Bill No", static e => e.SerialNumber),
        Col("Date", static e => e.DocumentDate),
        Col("Customer", static e => e.PartyName),
        Col("Phone", static e => e.CustomerPhone),
        Col("GSTIN", static e => e.CustomerGstin),
        Col("Location", static e => e.Location?.Name),
        Col("Branch", e => BranchOfLocation(e.LocationId)?.Display),
        Col("Other charges", static e => e.OtherChargesAmount),
        Col("Items", static e => e.Lines.Count),
        Col("Taxable", static e => e.SubTotal),
        Col("Discount", static e => e.DiscountAmount),
        Col("CGST", static e => e.CgstAmount),
        Col("SGST", static e => e.SgstAmount),
        Col("IGST", static e => e.IgstAmount),
        Col("Round off", static e => e.RoundOff),
        Col("Total", static e => e.TotalAmount),
        Col("Mode", static e => PosTotals.Label(e.PaymentMode)),
        Col("Reference", static e => e.PaymentReference),
        Col("Received", static e => e.AmountReceived),
        Col("Collected later", e => PosBooks.CollectedOn(e, collected)),
        Col("Balance", e => PosBooks.BalanceOf(e, collected)),
        Col("Sales person", static e => e.SalesPerson),
        Col("Payroll", static e => e.SalaryRunNumber),
        Col("Notes", static e => e.Notes),
        Col("Created", static e => e.CreatedLocal),
        Col("Updated", static e => e.UpdatedLocal),
        ];

    protected override IQueryable<SaleBill> ApplySearch(IQueryable<SaleBill> query, string? text)
    {
        // The same pattern is matched against the number, names, phone, notes, sales person, the
        // linked customer's name and any line description, so one search finds a bill by any of
        // them.
        var pattern = LikePattern(text);
        return query.Where(b =>
            EF.Functions.Like(b.SerialNumber!, pattern) ||
            EF.Functions.Like(b.CustomerName!, pattern) ||
            EF.Functions.Like(b.CustomerPhone!, pattern) ||
            EF.Functions.Like(b.Customer!.Name, pattern) ||
            EF.Functions.Like(b.Notes!, pattern) ||
            EF.Functions.Like(b.SalesPerson!, pattern) ||
            b.Lines.Any(l => EF.Functions.Like(l.Description, pattern)));
    }

    /// <summary>
    /// Loads location, customer and lines sorted by SortOrder, listing the newest date first and
    /// the highest id first within a day.
    /// </summary>
    protected override IQueryable<SaleBill> Query(PointOfSaleDbContext context) => context.SaleBills
        .Include(b => b.Location).Include(b => b.Customer)
        .Include(b => b.Lines.OrderBy(l => l.SortOrder))
        .OrderByDescending(b => b.DocumentDate).ThenByDescending(b => b.Id);

    /// <summary>
    /// Copies the sale-bill fields and each line in sort order, keeping each line's bill id;
    /// CopyHeader copies the fields shared with other documents.
    /// </summary>
    protected override SaleBill Clone(SaleBill s)
    {
        var copy = new SaleBill
        {
            CustomerId = s.CustomerId, CustomerName = s.CustomerName, CustomerPhone = s.CustomerPhone, CustomerGstin = s.CustomerGstin,
            SalesPerson = s.SalesPerson, PaymentMode = s.PaymentMode, PaymentReference = s.PaymentReference, AmountReceived = s.AmountReceived, SalesOrderId = s.SalesOrderId,
            CounterShiftId = s.CounterShiftId,
            OtherChargesLabel = s.OtherChargesLabel, OtherChargesAmount = s.OtherChargesAmount,
            SalesPersonEmployeeId = s.SalesPersonEmployeeId, StaffEmployeeId = s.StaffEmployeeId,
            RecoveredFromSalary = s.RecoveredFromSalary, SalaryRunNumber = s.SalaryRunNumber,
            Lines = s.Lines.OrderBy(l => l.SortOrder).Select(l => { var c = CopyLine(l); c.SaleBillId = l.SaleBillId; return c; }).ToList(),
        };
        CopyHeader(s, copy);
        return copy;
    }

    /// <summary>
    /// A text form of the bill's fields and lines joined with '|', which the base page compares to
    /// tell whether anything changed.
    /// </summary>
    protected override string Fingerprint(SaleBill e) => string.Join("|",
        HeaderPrint(e), e.CustomerId, e.CustomerName, e.CustomerPhone, e.CustomerGstin,
        e.SalesPerson, e.SalesPersonEmployeeId, e.StaffEmployeeId, e.PaymentMode, e.PaymentReference, e.AmountReceived, e.OtherChargesLabel, e.OtherChargesAmount,
        LinesPrint(e.Lines));

    /// <summary>One open bill and its tab.</summary>
    private sealed class OpenBill
    {
        /// <summary>
        /// Never changes and is never reused; it keys both the tab and the lines editor.
        /// </summary>
        public required int Key { get; init; }

        /// <summary>
        /// The number shown in an unsaved bill's title, as 'Bill n'.
        /// </summary>
        public required int Number { get; init; }

        /// <summary>
        /// The saved state of this tab's bill, restored as the page's Original when the tab becomes
        /// active.
        /// </summary>
        public SaleBill? Original { get; set; }

        /// <summary>
        /// Replaced by Park with the page's bill before it is read.
        /// </summary>
        public SaleBill Entity { get; set; } = new SaleBill();
    }

    /// <summary>
    /// The combo boxes find these properties by name through TextFieldName 'Text' and
    /// ValueFieldName 'Value'.
    /// </summary>
    private sealed record ChoiceOf<T>(T Value, string Text);

    /// <summary>
    /// Applied to the page, so it gets the render mode RenderModes.InteractiveNoPrerender provides.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
