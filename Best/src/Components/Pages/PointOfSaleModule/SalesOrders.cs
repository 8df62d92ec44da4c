/*
 * Runs the sales-order screen. It lists orders, edits one at a time, and moves a saved order
 * through its steps: picking list, all picked, cancel pick, close and invoice, and cancel order.
 * The render tree is built by hand: header fields, the lines editor and the totals panel all bind
 * to the shared Entity, and each edit calls Recalculate so the totals stay current. Saving passes
 * through ValidateBeforeSaveAsync, PrepareForSave and AfterSavedAsync. Each step goes through
 * StepAsync, which the busy flag and CanStep guard; it runs one PosWorkflow call in its own
 * context, then reloads the list and reopens the order as the step left it.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// The Sales Order - what a customer asks for. Saving it moves no stock; a
/// short line is only a warning.
///
/// It turns into the picking list for the store, is marked as all picked, and
/// then closes into the Sale Bill - the stock goes out then and the bill is
/// posted to the books. The column that matters here is "Required by" - the
/// day the goods are wanted.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/sales-orders")]
[SalesOrders.InteractiveNoPrerender]
public class SalesOrders : PosDocumentPage<SalesOrder, SalesOrderLine>
{
    /// <summary>A step in flight - so a second click cannot run it twice.</summary>
    bool busy;

    /// <summary>The bill a "make the bill" step made - named when it is done.</summary>
    string? invoicedBill;

    /// <summary>
    /// Used only by the "Print picking list" button, which goes to the picking page for the current
    /// order's id.
    /// </summary>
    [Inject]
    NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Each Col pairs an export header with a selector over one order. Customer and Location use
    /// null-conditional access, so an order without those objects loaded exports blanks, not an
    /// exception. Status exports as its label text, and Items exports as the line count.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Order No", e => e.SerialNumber),
        Col("Date", e => e.DocumentDate),
        Col("Customer", e => e.Customer?.Name),
        Col("Status", e => PosTotals.Label(e.Status)),
        Col("Location", e => e.Location?.Name),
        Col("Customer PO", e => e.CustomerPoNo),
        Col("PO date", e => e.CustomerPoDate),
        Col("Required by", e => e.RequiredDate),
        Col("Sales person", e => e.SalesPerson),
        Col("Picking list", e => e.PickNumber),
        Col("Picked on", e => e.PickedOn),
        Col("Bill", e => e.SaleBillNumber),
        Col("Items", e => e.Lines.Count),
        Col("Total", e => e.TotalAmount),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Pairs the field name "CustomerId" with the CSS selector of the customer input; the array
    /// goes to EntryScreen as its ValidatedFields parameter.
    /// </summary>
    static readonly (string Name, string Selector)[] ValidatedFields =
    [
        (nameof(SaleBill.CustomerId), "#salesOrderCustomerInput"),
    ];

    /// <summary>
    /// Every customer, by name, so an order for one no longer active can still be opened.
    /// </summary>
    List<PosCustomer> customers = [];

    /// <summary>
    /// The customers that can be given an order - the live ones, and the one
    /// on the order already.
    /// </summary>
    IEnumerable<PosCustomer> CustomerChoices =>
        customers.Where(c => c.IsActive || c.Id == Entity.CustomerId);

    /// <summary>True while the order is open.</summary>
    bool Editable => Entity.Id == 0 || Entity.Status == SalesOrderStatus.Open;

    /// <summary>True where a step can run - an order that is saved and stands.</summary>
    bool CanStep => IsEditing && !busy && !HasUnsavedChanges();

    /// <inheritdoc/>
    protected override string SequenceKey => "SalesOrder";

    /// <inheritdoc/>
    protected override string SerialPrefix => "SO";

    /// <inheritdoc/>
    protected override string EntityLabel => "order";

    /// <inheritdoc/>
    protected override string DisplayName(SalesOrder entity) =>
        entity.Customer?.Name
        ?? customers.FirstOrDefault(c => c.Id == entity.CustomerId)?.Name
        ?? entity.SerialNumber;

    /// <inheritdoc/>
    protected override List<SalesOrderLine> LinesOf(SalesOrder document) => document.Lines;

    /// <inheritdoc/>
    protected override IQueryable<SalesOrderLine> StoredLines(
        PointOfSaleDbContext context, int documentId) =>
        context.SalesOrderLines.Where(l => l.SalesOrderId == documentId);

    /// <inheritdoc/>
    protected override void Attach(SalesOrderLine line, int documentId)
    {
        // Only the foreign key is kept. Nulling the SalesOrder and Product navigations stops EF
        // Core from tracking or inserting those related objects along with the line when it is
        // saved.
        line.SalesOrderId = documentId;
        line.SalesOrder = null;
        line.Product = null;
    }

    /// <inheritdoc/>
    protected override void ClearObjects(SalesOrder entity)
    {
        // Clears the navigation objects so that EF Core saves LocationId and CustomerId exactly as
        // entered. Otherwise it would also attach the loaded location and customer graphs.
        entity.Location = null;
        entity.Customer = null;                     // keep the FK as entered, not the customer
    }

    /// <inheritdoc/>
    protected override int? OwnOrderId => Entity.Id == 0 ? null : Entity.Id;

    /// <inheritdoc/>
    protected override SalesOrder CreateNew()
    {
        // A new order is dated Today at the default location. It has no customer yet, so
        // CustomerId stays at its default, and ValidateBeforeSaveAsync refuses any CustomerId of 0
        // or less.
        var so = new SalesOrder
        {
            DocumentDate = Today,
            LocationId = DefaultLocationId,
        };
        // One blank line is there to type into. If it is still empty at save time (product 0,
        // quantity 0), ValidateBeforeSaveAsync removes it.
        so.Lines.Add(new SalesOrderLine());
        return so;
    }

    /// <inheritdoc/>
    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        // The base load runs first. Customers are then read untracked, so this list never mixes
        // with contexts used for saving. Inactive customers stay in the list so CustomerChoices
        // can still show the order's own customer.
        await base.OnLoadedAsync(context);
        customers = await context.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
    }

    // ---------------------------------------------------------------- layout

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders NotFoundContent and nothing else.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // EntryScreen takes the page itself as IEntryScreen, plus the Fields and Columns fragments
        // below. The sequence numbers are fixed literals so Blazor can diff the output between
        // renders.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Sales Orders");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)Fields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)Columns);
        builder.CloseComponent();
    }

    /// <summary>The entry form - header, items, steps and totals.</summary>
    void Fields(RenderTreeBuilder b)
    {
        // Each conditional block below keeps its own fixed sequence numbers (11–13 for the pick
        // badge, 14–18 for the bill link). When a block is left out, the numbers after it do not
        // shift.
        b.OpenComponent<DxFormLayout>(0);
        b.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        b.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)HeaderItems);
        b.CloseComponent();

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "d-flex align-items-center gap-3 mt-2 mb-1 flex-wrap");
        b.AddMarkupContent(6, "<strong>Items</strong>");

        b.OpenComponent<StatusBadge>(7);
        b.AddComponentParameter(8, "Tone", StatusTone(Entity.Status));
        b.AddComponentParameter(9, "Text", PosTotals.Label(Entity.Status));
        b.AddComponentParameter(10, "Id", "salesOrderStatus");
        b.CloseComponent();

        // The picking-list badge shows only once PickNumber is set, that is, after
        // CreatePickingAsync has succeeded.
        var pick = Entity.PickNumber;
        if (!string.IsNullOrEmpty(pick))
        {
            b.OpenComponent<StatusBadge>(11);
            b.AddComponentParameter(12, "Tone", BadgeTone.Info);
            b.AddComponentParameter(13, "Text", "Picking list " + pick);
            b.CloseComponent();
        }

        var bill = Entity.SaleBillNumber;
        if (!string.IsNullOrEmpty(bill))
        {
            b.OpenElement(14, "a");
            // The bill number is escaped as a query value; for example, "SB/7" becomes
            // "open=SB%2F7". This keeps a slash or ampersand in the number from breaking the link.
            b.AddAttribute(15, "href", "/point-of-sale/sale-bills?open=" + Uri.EscapeDataString(bill));
            b.AddAttribute(16, "id", "salesOrderBillLink");
            b.AddContent(17, "Bill ");
            b.AddContent(18, bill);
            b.CloseElement();
        }

        // Toggling GST-inclusive prices recalculates the totals at once. The box is enabled by
        // Entity.IsLive, not by Editable.
        b.OpenComponent<DxCheckBox<bool>>(19);
        b.AddComponentParameter(20, "ShowValidationIcon", (bool?)false);
        b.AddComponentParameter(21, "Checked", Entity.TaxInclusive);
        b.AddComponentParameter(22, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on =>
        {
            Entity.TaxInclusive = on;
            Recalculate();
        }));
        b.AddComponentParameter(23, "Enabled", Entity.IsLive);
        b.AddComponentParameter(24, "CssClass", "ms-auto");
        b.AddComponentParameter(25, "LabelPosition", LabelPosition.Left);
        b.AddComponentParameter(26, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Prices include GST")));
        b.CloseComponent();

        // Toggling inter-state (IGST) also recalculates. CustomerPicked sets the same flag from
        // the chosen customer, and this box lets the user override it afterwards.
        b.OpenComponent<DxCheckBox<bool>>(27);
        b.AddComponentParameter(28, "ShowValidationIcon", (bool?)false);
        b.AddComponentParameter(29, "Checked", Entity.InterState);
        b.AddComponentParameter(30, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on =>
        {
            Entity.InterState = on;
            Recalculate();
        }));
        b.AddComponentParameter(31, "Enabled", Entity.IsLive);
        b.AddComponentParameter(32, "LabelPosition", LabelPosition.Left);
        b.AddComponentParameter(33, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Outside the state (IGST)")));
        b.CloseComponent();
        b.CloseElement();

        // The lines editor edits Entity.Lines in place and raises Changed for each edit, which
        // recalculates the totals. ReadOnly follows Editable, so only a new or Open order's lines
        // can change.
        b.OpenComponent<PosLinesEditor<SalesOrderLine>>(34);
        b.AddComponentParameter(35, "Lines", Entity.Lines);
        b.AddComponentParameter(36, "Products", Products);
        b.AddComponentParameter(37, "Stock", Stock);
        b.AddComponentParameter(38, "Changed", EventCallback.Factory.Create(this, Recalculate));
        b.AddComponentParameter(39, "TakesStock", Entity.IsLive);
        b.AddComponentParameter(40, "TaxInclusive", Entity.TaxInclusive);
        b.AddComponentParameter(41, "Today", Today);
        b.AddComponentParameter(42, "ReadOnly", !Editable);
        b.CloseComponent();

        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "row g-3 mt-1");
        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "col-md-7");
        b.OpenElement(47, "div");
        b.AddAttribute(48, "class", "d-flex flex-wrap gap-2");
        b.AddAttribute(49, "id", "salesOrderSteps");

        // Each step button is enabled only when CanStep holds and the status fits the step.
        // Creating the picking list needs Open status.
        StepButton(b, 50, "Create picking list", "salesOrderPickBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, CreatePickingAsync),
            CanStep && Entity.Status == SalesOrderStatus.Open,
            ButtonRenderStyle.Secondary, title: "Give the store the list of what to fetch");
        // Printing needs only a saved order with a pick number, not CanStep. It therefore stays
        // usable with unsaved changes or while a step runs, because it just navigates.
        StepButton(b, 51, "Print picking list", "salesOrderPickPrintBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Navigation.NavigateTo($"/point-of-sale/sales-orders/picking/{Entity.Id}")),
            IsEditing && !string.IsNullOrEmpty(Entity.PickNumber),
            ButtonRenderStyle.Secondary, ButtonRenderStyleMode.Outline);
        // "All picked" needs Picking status.
        StepButton(b, 52, "All picked", "salesOrderPickedBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, MarkPickedAsync),
            CanStep && Entity.Status == SalesOrderStatus.Picking,
            ButtonRenderStyle.Secondary);
        // The "is" pattern binds tighter than "&&", so this reads as CanStep && (Status is Picking
        // or Picked).
        StepButton(b, 53, "Cancel pick", "salesOrderCancelPickBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, CancelPickingAsync),
            CanStep && Entity.Status is SalesOrderStatus.Picking or SalesOrderStatus.Picked,
            ButtonRenderStyle.Secondary, ButtonRenderStyleMode.Text);
        // Invoicing is allowed only from Picked, so an order is picked in full before its stock
        // goes out on the bill.
        StepButton(b, 54, "Close and invoice", "salesOrderInvoiceBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, InvoiceAsync),
            CanStep && Entity.Status == SalesOrderStatus.Picked,
            ButtonRenderStyle.Primary, ButtonRenderStyleMode.Outline,
            "Make the sale bill - the stock goes out");
        // Cancelling is allowed while Entity.IsLive is true.
        StepButton(b, 55, "Cancel order", "salesOrderCancelBtn",
            EventCallback.Factory.Create<MouseEventArgs>(this, CancelOrderAsync),
            CanStep && Entity.IsLive,
            ButtonRenderStyle.Danger, ButtonRenderStyleMode.Text);

        b.CloseElement();
        b.CloseElement();

        b.OpenElement(56, "div");
        b.AddAttribute(57, "class", "col-md-5");
        // The totals panel reads the same Entity that Recalculate updates, so it shows the latest
        // totals on each render.
        b.OpenComponent<PosTotalsPanel>(58);
        b.AddComponentParameter(59, "Document", (PosDocument)Entity);
        b.AddComponentParameter(60, "TotalCaption", "Order total");
        b.AddComponentParameter(61, "Id", "salesOrderTotals");
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>The header fields of the order.</summary>
    void HeaderItems(RenderTreeBuilder b)
    {
        // Each Item gets its caption and md column span. The spans add up to 12 twice (2+2+5+3,
        // then 3+2+2+2+3), which gives two full rows.
        Item(b, 0, "Order No", 2, TextBox(SerialInputId, "#auto on save",
            Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));

        Item(b, 1, "Date", 2, DateEdit("salesOrderDateInput", true, null,
            Entity.DocumentDate, v => Entity.DocumentDate = v, () => Entity.DocumentDate));

        // The customer picker offers CustomerChoices. A quick-added customer triggers
        // ReloadLookupsAsync so the new customer appears in the list.
        Item(b, 2, "Customer", 5, c =>
        {
            c.OpenComponent<LookupComboBox<PosCustomer>>(0);
            c.AddComponentParameter(1, "Data", CustomerChoices);
            c.AddComponentParameter(2, "InputId", "salesOrderCustomerInput");
            c.AddComponentParameter(3, "NullText", "#pick the customer - or + to add one");
            c.AddComponentParameter(4, "ItemLabel", "customer");
            c.AddComponentParameter(5, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            c.AddComponentParameter(6, "Value", Entity.CustomerId);
            c.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, v =>
            {
                // The id is set first, because CustomerPicked looks the customer up by
                // Entity.CustomerId.
                Entity.CustomerId = v;
                CustomerPicked();
            }));
            // ValueExpression links the combo box to Entity.CustomerId for form validation, and
            // the ValidationMessage below shows messages for that same expression.
            c.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.CustomerId));
            c.AddComponentParameter(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => q =>
            {
                q.OpenComponent<PosPartyQuickAdd<PosCustomer>>(0);
                q.AddComponentParameter(1, "OnSaved", saved);
                q.CloseComponent();
            }));
            c.CloseComponent();

            c.OpenComponent<ValidationMessage<int>>(10);
            c.AddComponentParameter(11, "For", (Expression<Func<int>>)(() => Entity.CustomerId));
            c.CloseComponent();
        });

        // Validation is off for location. A new location reloads stock, and the callback returns
        // that task so the event awaits it before rerendering.
        Item(b, 3, "Location", 3, c =>
        {
            c.OpenComponent<LookupComboBox<StockLocation>>(0);
            c.AddComponentParameter(1, "Data", LocationChoices);
            c.AddComponentParameter(2, "InputId", "salesOrderLocationInput");
            c.AddComponentParameter(3, "NullText", "#where the goods are picked");
            c.AddComponentParameter(4, "ItemLabel", "location");
            c.AddComponentParameter(5, "ValidationEnabled", false);
            c.AddComponentParameter(6, "Value", Entity.LocationId);
            c.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, v =>
            {
                Entity.LocationId = v;
                return LoadStockAsync();
            }));
            c.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.LocationId));
            c.CloseComponent();
        });

        Item(b, 4, "Customer PO No", 3, TextBox("salesOrderPoInput", "#the customer's order number - optional",
            Entity.CustomerPoNo, v => Entity.CustomerPoNo = v, () => Entity.CustomerPoNo));

        Item(b, 5, "PO date", 2, DateEdit("salesOrderPoDateInput", false, null,
            Entity.CustomerPoDate, v => Entity.CustomerPoDate = v, () => Entity.CustomerPoDate));

        // The required-by date cannot be earlier than the order date. MinDate is read from
        // DocumentDate at render time, so it follows a changed order date on the next render.
        Item(b, 6, "Required by", 2, DateEdit("salesOrderRequiredInput", false, Entity.DocumentDate,
            Entity.RequiredDate, v => Entity.RequiredDate = v, () => Entity.RequiredDate));

        // The staff box carries both an optional employee id and a free-text name, and writes each
        // back to its own field.
        Item(b, 7, "Sales person", 2, c =>
        {
            c.OpenComponent<PosStaffBox>(0);
            c.AddComponentParameter(1, "InputId", "salesOrderSalesPersonInput");
            c.AddComponentParameter(2, "Hint", "#optional");
            c.AddComponentParameter(3, "EmployeeId", Entity.SalesPersonEmployeeId);
            c.AddComponentParameter(4, "EmployeeIdChanged",
                EventCallback.Factory.Create<int?>(this, v => Entity.SalesPersonEmployeeId = v));
            c.AddComponentParameter(5, "Name", Entity.SalesPerson);
            c.AddComponentParameter(6, "NameChanged",
                EventCallback.Factory.Create<string>(this, v => Entity.SalesPerson = v));
            c.CloseComponent();
        });

        Item(b, 8, "Notes", 3, TextBox("salesOrderNotesInput", "#delivery, terms - optional",
            Entity.Notes, v => Entity.Notes = v, () => Entity.Notes));
    }

    /// <summary>The list columns.</summary>
    void Columns(RenderTreeBuilder b)
    {
        // Grid columns for the list. FieldName strings must match SalesOrder property paths;
        // "Customer.Name" relies on Query including Customer.
        b.OpenComponent<DxGridDataColumn>(0);
        b.AddComponentParameter(1, "VisibleIndex", 0);
        b.AddComponentParameter(2, "FieldName", "SerialNumber");
        b.AddComponentParameter(3, "Caption", "Order No");
        b.AddComponentParameter(4, "Width", "105px");
        b.CloseComponent();

        b.OpenComponent<DateColumn>(5);
        b.AddComponentParameter(6, "VisibleIndex", 1);
        b.AddComponentParameter(7, "FieldName", "DocumentDate");
        b.AddComponentParameter(8, "Caption", "Date");
        b.CloseComponent();

        b.OpenComponent<DxGridDataColumn>(9);
        b.AddComponentParameter(10, "VisibleIndex", 2);
        b.AddComponentParameter(11, "FieldName", "Customer.Name");
        b.AddComponentParameter(12, "Caption", "Customer");
        b.AddComponentParameter(13, "MinWidth", 170);
        b.CloseComponent();

        // Status has no FieldName. It renders as a badge through the template, and sorting is
        // turned off because there is no field to sort by.
        b.OpenComponent<DxGridDataColumn>(14);
        b.AddComponentParameter(15, "VisibleIndex", 3);
        b.AddComponentParameter(16, "Caption", "Status");
        b.AddComponentParameter(17, "Width", "110px");
        b.AddComponentParameter(18, "AllowSort", (bool?)false);
        b.AddComponentParameter(19, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => c =>
            {
                // DataItem is typed as object, and each row in this grid is a SalesOrder.
                var order = (SalesOrder)context.DataItem;
                c.OpenComponent<StatusBadge>(0);
                c.AddComponentParameter(1, "Tone", StatusTone(order.Status));
                c.AddComponentParameter(2, "Text", PosTotals.Label(order.Status));
                c.CloseComponent();
            }));
        b.CloseComponent();

        b.OpenComponent<DxGridDataColumn>(20);
        b.AddComponentParameter(21, "VisibleIndex", 4);
        b.AddComponentParameter(22, "FieldName", "PickNumber");
        b.AddComponentParameter(23, "Caption", "Picking list");
        b.AddComponentParameter(24, "Width", "110px");
        b.CloseComponent();

        b.OpenComponent<DxGridDataColumn>(25);
        b.AddComponentParameter(26, "VisibleIndex", 5);
        b.AddComponentParameter(27, "FieldName", "SaleBillNumber");
        b.AddComponentParameter(28, "Caption", "Bill");
        b.AddComponentParameter(29, "Width", "100px");
        b.CloseComponent();

        b.OpenComponent<DateColumn>(30);
        b.AddComponentParameter(31, "VisibleIndex", 6);
        b.AddComponentParameter(32, "FieldName", "RequiredDate");
        b.AddComponentParameter(33, "Caption", "Required by");
        b.CloseComponent();

        b.OpenComponent<AmountColumn>(34);
        b.AddComponentParameter(35, "VisibleIndex", 7);
        b.AddComponentParameter(36, "FieldName", "TotalAmount");
        b.AddComponentParameter(37, "Caption", "Total");
        b.AddComponentParameter(38, "Width", "120px");
        b.CloseComponent();

        b.OpenComponent<AuditColumns>(39);
        b.CloseComponent();
    }

    /// <summary>One form item with its caption and width.</summary>
    static void Item(RenderTreeBuilder b, int sequence, string caption, int colSpan, RenderFragment content)
    {
        // A region gives each item its own sequence space, so the inner numbers 0–3 can repeat
        // across every Item call without clashing.
        b.OpenRegion(sequence);
        b.OpenComponent<DxFormLayoutItem>(0);
        b.AddComponentParameter(1, "Caption", caption);
        b.AddComponentParameter(2, "ColSpanMd", colSpan);
        // The form item passes a context object to ChildContent, which is ignored; the same
        // content fragment is always rendered.
        b.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>A text box bound to one field.</summary>
    RenderFragment TextBox(string? inputId, string nullText, string? text, Action<string> set,
        Expression<Func<string?>> field) => b =>
    {
        // The text is captured when the fragment is built. TextChanged calls the setter, and
        // TextExpression links the box to its field for validation.
        b.OpenComponent<DxTextBox>(0);
        b.AddComponentParameter(1, "InputId", inputId);
        b.AddComponentParameter(2, "NullText", nullText);
        b.AddComponentParameter(3, "Text", text);
        b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, set));
        b.AddComponentParameter(5, "TextExpression", field);
        b.CloseComponent();
    };

    /// <summary>A date box bound to one field.</summary>
    RenderFragment DateEdit<T>(string inputId, bool showValidationIcon, DateTime? minDate, T date,
        Action<T> set, Expression<Func<T>> field) => b =>
    {
        b.OpenComponent<AppDateEdit<T>>(0);
        b.AddComponentParameter(1, "InputId", inputId);
        b.AddComponentParameter(2, "ShowValidationIcon", (bool?)showValidationIcon);
        // MinDate is passed only when given. Leaving out sequence 3 is fine, because the numbers
        // are fixed and do not depend on order.
        if (minDate is not null)
            b.AddComponentParameter(3, "MinDate", minDate);
        b.AddComponentParameter(4, "Date", date);
        b.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<T>(this, set));
        b.AddComponentParameter(6, "DateExpression", field);
        b.CloseComponent();
    };

    /// <summary>One of the workflow buttons.</summary>
    static void StepButton(RenderTreeBuilder b, int sequence, string text, string id,
        EventCallback<MouseEventArgs> click, bool enabled, ButtonRenderStyle style,
        ButtonRenderStyleMode? mode = null, string? title = null)
    {
        // Each button gets its own region, so sequence 0–8 repeats across buttons. tabindex -1
        // keeps the buttons out of keyboard tab order. Mode and title are passed only when
        // supplied.
        b.OpenRegion(sequence);
        b.OpenComponent<DxButton>(0);
        b.AddComponentParameter(1, "Text", text);
        b.AddComponentParameter(2, "Id", id);
        b.AddComponentParameter(3, "Click", click);
        b.AddComponentParameter(4, "Enabled", enabled);
        b.AddComponentParameter(5, "tabindex", "-1");
        b.AddComponentParameter(6, "RenderStyle", style);
        if (mode is not null)
            b.AddComponentParameter(7, "RenderStyleMode", mode.Value);
        if (title is not null)
            b.AddComponentParameter(8, "title", title);
        b.CloseComponent();
        b.CloseRegion();
    }

    // ---------------------------------------------------------------- status

    static BadgeTone StatusTone(SalesOrderStatus status) => status switch
    {
        SalesOrderStatus.Open => BadgeTone.Warn,           // taken, to do
        SalesOrderStatus.Picking => BadgeTone.Info,            // the picking list is out
        SalesOrderStatus.Picked => BadgeTone.Ok,          // all picked, ready to invoice
        SalesOrderStatus.Invoiced => BadgeTone.Info,        // the bill is made
        _ => BadgeTone.Muted,
    };

    // ---------------------------------------------------------------- editing

    /// <summary>
    /// Takes over the inter-state setting of the customer chosen.
    /// </summary>
    void CustomerPicked()
    {
        // If no loaded customer has the id (for example 0), neither the inter-state flag nor the
        // totals change.
        var customer = customers.FirstOrDefault(c => c.Id == Entity.CustomerId);
        if (customer is not null) { Entity.InterState = customer.InterState; Recalculate(); }
    }

    /// <summary>
    /// PosTotals recalculates the current Entity in place; the page keeps no totals of its own.
    /// </summary>
    void Recalculate() => PosTotals.Recalculate(Entity);

    /// <inheritdoc/>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A locked order is refused with a reason. A live order is told to cancel its pick first;
        // otherwise the status label says why it can only be read.
        if (!Editable)
        {
            ShowError(Entity.IsLive
                ? $"Order {Entity.SerialNumber} has a picking list out - cancel the pick to change it."
                : $"Order {Entity.SerialNumber} is {PosTotals.Label(Entity.Status).ToLowerInvariant()} - it can only be read.");
            return false;
        }

        // Blank rows are dropped before checking, so the starter line from CreateNew does not
        // count as a problem. Totals are then recalculated without those rows.
        Entity.Lines.RemoveAll(l => l.ProductId == 0 && l.Quantity == 0);
        Recalculate();

        // A line short of stock is a warning, not a refusal: the order is saved
        // and cannot be picked until the goods come in.
        var problems = PosWorkflow.LineProblems(Entity);
        // A missing customer is placed first among the problems so it is reported ahead of line
        // problems.
        if (Entity.CustomerId <= 0)
            problems.Insert(0, "Pick the customer.");

        if (problems.Count > 0)
        {
            // At most four problems are shown in one message. With six problems, only the first
            // four are joined by spaces.
            ShowError(string.Join(" ", problems.Take(4)));
            return false;
        }

        // Stock is checked in a fresh context at the order's location. exceptOrderId leaves out
        // this order's own quantities; a new order passes null.
        await using var context = await DbFactory.CreateDbContextAsync();
        var shortages = await StockLedger.ShortagesAsync(
            context, Entity.LocationId, StockLedger.Wanted(Entity.Lines), exceptOrderId: OwnOrderId);
        // Shortages only warn, with at most three named. The method still returns true, so the
        // order is saved.
        if (shortages.Count > 0)
            ShowWarning("Saved with stock short - it cannot be picked until the goods come in. "
                + string.Join(" ", shortages.Take(3)));

        return true;
    }

    /// <inheritdoc/>
    protected override void PrepareForSave(SalesOrder entity)
    {
        // The order date is cut to midnight, so a date picked as 14:30 is stored with time 00:00.
        // Totals are recalculated on the exact instance being saved.
        base.PrepareForSave(entity);
        entity.DocumentDate = entity.DocumentDate.Date;

        PosTotals.Recalculate(entity);
    }

    /// <inheritdoc/>
    protected override async Task AfterSavedAsync(SalesOrder entity, bool wasEditing) =>
        await LoadStockAsync();

    // ------------------------------------------------------------------ steps

    /// <summary>Creates the picking list - the order is then read-only, and to
    /// change it the pick is cancelled first.</summary>
    Task CreatePickingAsync() => StepAsync(
        context => PosWorkflow.CreatePickingListAsync(context, Entity.Id, Today),
        "Picking list made - print it for the store.");

    /// <summary>All of it is picked - the order can be invoiced.</summary>
    Task MarkPickedAsync() => StepAsync(
        context => PosWorkflow.MarkAllPickedAsync(context, Entity.Id, SignedInUser, Today),
        "All picked - the order can be invoiced.");

    /// <summary>Cancels the picking list - the order is open again.</summary>
    Task CancelPickingAsync() => StepAsync(
        context => PosWorkflow.CancelPickingAsync(context, Entity.Id),
        "Picking list cancelled - the order is open again.");

    /// <summary>Cancels the order - the quantities are free again.</summary>
    Task CancelOrderAsync() => StepAsync(
        context => PosWorkflow.CancelOrderAsync(context, Entity.Id),
        "Order cancelled - its quantities are free again.");

    /// <summary>Makes the Sale Bill - the stock goes out and the order closes -
    /// and posts the bill to the books.</summary>
    Task InvoiceAsync() => StepAsync(async context =>
    {
        // InvoiceOrderAsync returns the bill it made and a problem text. When a bill exists, its
        // number is kept for StepAsync's message and it is posted to the books.
        var (bill, problem) = await PosWorkflow.InvoiceOrderAsync(
            context, Entity.Id, SignedInUser, Today);

        if (bill is not null)
        {
            invoicedBill = bill.SerialNumber;
            await PostToBooksAsync("bill", bill.Id);
        }

        // A non-null problem makes StepAsync show it and skip the reload. done is null because the
        // bill message comes from invoicedBill.
        return problem;
    }, done: null);

    /// <summary>
    /// Runs one workflow step, then carries the screen forward to what it
    /// produced. A step that returns a problem leaves the screen as it was.
    /// </summary>
    async Task StepAsync(Func<PointOfSaleDbContext, Task<string?>> step, string? done)
    {
        // The guard is repeated because a click can arrive after the state changed. busy disables
        // every step button until the finally block runs.
        if (!CanStep) return;
        busy = true;

        try
        {
            // The id is captured first because ReloadAsync and LoadForEdit can replace Entity.
            var id = Entity.Id;

            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                var problem = await step(context);
                // When a step fails, its problem is shown and the method returns before any
                // reload; the finally block still clears busy.
                if (problem is not null) { ShowError(problem); return; }
            }

            // Reload the list, then reopen the order as the step left it.
            await ReloadAsync();

            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                // The order is read again untracked, with the same includes as the list. If it can
                // no longer be found, the screen keeps the old Entity.
                var fresh = await Query(context).AsNoTracking()
                    .FirstOrDefaultAsync(o => o.Id == id);
                if (fresh is not null) LoadForEdit(fresh);
            }

            await LoadStockAsync();

            // When invoicing made a bill, the bill message replaces done. invoicedBill is then
            // cleared so the next step shows its own message.
            var made = invoicedBill;
            ShowSuccess(made is not null
                ? $"Bill {made} made from the order - the stock has gone out. "
                  + "Open it under Sale Bills to take the payment or print it."
                : done);
            invoicedBill = null;
        }
        finally
        {
            // Clearing busy in finally means a failing or throwing step cannot leave the buttons
            // locked.
            busy = false;
        }
    }

    // -------------------------------------------------------------- search

    /// <inheritdoc/>
    protected override IQueryable<SalesOrder> ApplySearch(IQueryable<SalesOrder> query, string text)
    {
        // By order number, customer, customer PO, picking list and bill.
        var pattern = LikePattern(text);
        // The one LIKE pattern is matched against five fields. The null-forgiving operators only
        // quiet nullability warnings; the Customer.Name test is translated within the query.
        return query.Where(o => EF.Functions.Like(o.SerialNumber, pattern)
            || EF.Functions.Like(o.Customer.Name, pattern)
            || EF.Functions.Like(o.CustomerPoNo!, pattern)
            || EF.Functions.Like(o.PickNumber!, pattern)
            || EF.Functions.Like(o.SaleBillNumber!, pattern));

    }

    /// <inheritdoc/>
    protected override IQueryable<SalesOrder> Query(PointOfSaleDbContext context) =>
        context.SalesOrders
            .Include(o => o.Customer)
            .Include(o => o.Location)
            .Include(o => o.Lines.OrderBy(l => l.SortOrder))
            .OrderByDescending(o => o.DocumentDate)
            .ThenByDescending(o => o.Id);

    /// <inheritdoc/>
    protected override SalesOrder Clone(SalesOrder s)
    {
        // The copy keeps the workflow fields (status, pick, bill) along with the editable ones.
        // Lines are copied in SortOrder order, and each copied line keeps its SalesOrderId.
        var copy = new SalesOrder
        {
            CustomerId = s.CustomerId,
            CustomerPoNo = s.CustomerPoNo,
            CustomerPoDate = s.CustomerPoDate,
            RequiredDate = s.RequiredDate,
            SalesPerson = s.SalesPerson,
            SalesPersonEmployeeId = s.SalesPersonEmployeeId,
            Status = s.Status,
            PickNumber = s.PickNumber,
            PickListDate = s.PickListDate,
            PickedOn = s.PickedOn,
            PickedBy = s.PickedBy,
            SaleBillId = s.SaleBillId,
            SaleBillNumber = s.SaleBillNumber,
            Lines = s.Lines.OrderBy(l => l.SortOrder).Select(l =>
            {
                var line = CopyLine(l);
                line.SalesOrderId = l.SalesOrderId;
                return line;
            }).ToList(),
        };
        // CopyHeader copies the header fields shared by all POS documents onto the copy.
        CopyHeader(s, copy);
        return copy;
    }

    /// <inheritdoc/>
    protected override string? Fingerprint(SalesOrder e) => string.Join('|',
        HeaderPrint(e), e.CustomerId, e.CustomerPoNo, e.CustomerPoDate, e.RequiredDate,
        e.SalesPerson, e.SalesPersonEmployeeId, LinesPrint(e.Lines));

    /// <summary>Renders the page interactively, without prerendering.</summary>
    sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Runs the page as interactive without prerendering, so it renders only once it is
        /// interactive.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
