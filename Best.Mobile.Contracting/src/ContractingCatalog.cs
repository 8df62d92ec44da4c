/*
 * Defines the contracting module's eight screens as EntityDef descriptions. The constructor builds
 * them once into All, and Get looks one up by key. Each screen pairs an API resource with its form
 * fields, list-row formatters, related lists, form rules and actions. The Enrich methods recompute
 * derived values on a JsonObject: names looked up by id, line amounts, tax splits, totals and
 * balances. They use a find callback that resolves another record by resource key and id. Form
 * rules and actions work through FormContext, which reads and sets field values, fetches lists,
 * records and JSON, and asks the user for choices.
 */
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core.Model;
using Best.Mobile.Offline;

namespace Best.Mobile.Contracting;

/// <summary>
/// The contracting module's screens: suppliers, customers, projects,
/// proposals, invoices, receipts, expenses and purchase bills.
/// </summary>
public sealed class ContractingCatalog
{
    /// <summary>
    /// Set once by the constructor and never replaced. The order is suppliers, customers, projects,
    /// proposals, invoices, receipts, expenses, then purchase bills.
    /// </summary>
    public IReadOnlyList<EntityDef> All { get; }

    public ContractingCatalog()
    {
        // Each builder returns a new EntityDef, so every catalog instance gets its own
        // definitions. The related lists are static fields and are shared by all instances.
        All = [Suppliers(), Customers(), Projects(), Proposals(), Invoices(), Receipts(), Expenses(), PurchaseBills()];
    }

    /// <summary>
    /// First throws when no screen has the key.
    /// </summary>
    public EntityDef Get(string key) => All.First(e => e.Key == key);

    /// <summary>
    /// The field is always shown as a read-only note. The requested kind survives only as the hint
    /// text.
    /// </summary>
    private static Field Info(string name, string label, FieldKind kind = FieldKind.Text) =>
        new()
        {
            Name = name,
            Label = label,
            Kind = FieldKind.Info,
            Hint = kind.ToString(),
        };

    // ------------------------------------------------------------------
    // Suppliers
    // ------------------------------------------------------------------
    private static EntityDef Suppliers()
    {
        // The trailing text is empty for an active supplier and reads "Inactive" otherwise, so
        // only inactive rows stand out. SupplierRelated lists the bills and supplier-payment
        // expenses whose supplierId equals this supplier's id.
        return new EntityDef
        {
            Key = "suppliers",
            Route = "/contracting/suppliers",
            Related = SupplierRelated,
            Title = "Supplier",
            Plural = "Suppliers",
            Icon = "vendor",
            Description = "Material and service suppliers - each gets an S0001-style serial on save.",
            Remote = new RemoteResource<SupplierRequest, SupplierDto>("suppliers", "S", api => api.Suppliers),
            Fields =
            [
                Info("serialNumber", "Serial No"),
                new() { Name = "name", Label = "Name", Required = true, Hint = "firm or person, as on the bill" },
                new() { Name = "phone", Label = "Phone", Kind = FieldKind.Phone, Hint = "mobile or landline" },
                new() { Name = "email", Label = "Email", Kind = FieldKind.Email, Hint = "for sending orders" },
                new() { Name = "gstin", Label = "GSTIN", Hint = "15 characters - blank if unregistered" },
                new() { Name = "address", Label = "Address", Kind = FieldKind.Multiline, Hint = "street, town and PIN" },
                new() { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" },
            ],
            RowTitle = o => Values.Text(o, "name"),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "phone")),
            RowTrailing = o => Values.Bool(o, "isActive") ? string.Empty : "Inactive",
        };
    }

    /// <summary>
    /// A receipt matches a customer in two ways. It can carry the customer's id directly, or its
    /// projectId can resolve through find to a project whose customerId is the customer's id. This
    /// puts project receipts beside direct ones. Example: a receipt with no customerId and
    /// projectId 7, where project 7 has customerId 3, is listed under customer 3. Direct purchases
    /// match only expenses whose expenseType text is exactly DirectPurchase and whose customerId is
    /// this customer's id.
    /// </summary>
    private static readonly IReadOnlyList<RelatedList> CustomerRelated =
    [
        new(
            "Receipts", "receipts",
            (c, r, find) => Is(r, "customerId", c)
                || (Values.Int(r, "projectId") is { } p
                    && find("projects", p) is { } project
                    && Is(project, "customerId", c)),
            [
                new("Date", r => DateText(r, "receiptDate"), Width: 100),
                new("Receipt No", r => Values.Text(r, "serialNumber"), Width: 100),
                new("Project", r => Values.Text(r, "projectName") is { Length: > 0 } p ? p : "(direct)", Width: 180),
                new("Proposal", r => Values.Text(r, "proposalSerial"), Width: 90),
                new("Towards", r => Values.Text(r, "remarks"), Width: 180),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "receiptDate", "amount"),
        new(
            "Direct Purchases", "expenses",
            (c, e, _) => Values.Text(e, "expenseType") == "DirectPurchase" && Is(e, "customerId", c),
            [
                new("Date", e => DateText(e, "expenseDate"), Width: 100),
                new("Expense No", e => Values.Text(e, "serialNumber"), Width: 100),
                new("Category", e => Values.Text(e, "category"), Width: 110),
                new("Description", e => Values.Text(e, "description"), Width: 220),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "expenseDate", "amount"),
    ];

    // Bills first, then the payments made to the supplier.
    private static readonly IReadOnlyList<RelatedList> SupplierRelated =
    [
        new(
            "Purchase Bills", "purchase-bills",
            (s, b, _) => Is(b, "supplierId", s),
            [
                new("Date", b => DateText(b, "billDate"), Width: 100),
                new("Bill No", b => Values.Text(b, "billNumber"), Width: 110),
                new("Project", b => Values.Text(b, "projectName"), Width: 200),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "billDate", "amount"),
        new(
            "Payments Made", "expenses",
            (s, e, _) => Values.Text(e, "expenseType") == "SupplierPayment" && Is(e, "supplierId", s),
            [
                new("Date", e => DateText(e, "expenseDate"), Width: 100),
                new("Expense No", e => Values.Text(e, "serialNumber"), Width: 100),
                new("Against Bill", e => Values.Text(e, "purchaseBillSerial"), Width: 100),
                new("Description", e => Values.Text(e, "description"), Width: 220),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "expenseDate", "amount"),
    ];

    /// <summary>
    /// All three lists on a project's screen match by the record's own projectId, with no lookup
    /// through other records. Paid Expenses does not check expenseType. ExpenseRules clears
    /// projectId when the type moves away from ProjectExpense, so normally only project expenses
    /// carry it.
    /// </summary>
    private static readonly IReadOnlyList<RelatedList> ProjectRelated =
    [
        new(
            "Purchase Bills", "purchase-bills",
            (p, b, _) => Is(b, "projectId", p),
            [
                new("Date", b => DateText(b, "billDate"), Width: 100),
                new("Bill No", b => Values.Text(b, "billNumber"), Width: 110),
                new("Supplier", b => Values.Text(b, "supplierName"), Width: 200),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "billDate", "amount"),
        new(
            "Paid Expenses", "expenses",
            (p, e, _) => Is(e, "projectId", p),
            [
                new("Date", e => DateText(e, "expenseDate"), Width: 100),
                new("Category", e => Values.Text(e, "category"), Width: 110),
                new("Description", e => Values.Text(e, "description"), Width: 220),
                new("Paid To", e => Values.Text(e, "paidTo"), Width: 150),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "expenseDate", "amount"),
        new(
            "Receipts", "receipts",
            (p, r, _) => Is(r, "projectId", p),
            [
                new("Date", r => DateText(r, "receiptDate"), Width: 100),
                new("Receipt No", r => Values.Text(r, "serialNumber"), Width: 100),
                new("Invoice", r => Values.Text(r, "invoiceSerial"), Width: 100),
                new("Towards", r => Values.Text(r, "remarks"), Width: 200),
                new("Amount", AmountText, Right: true, Width: 110),
            ],
            "receiptDate", "amount"),
    ];

    /// <summary>
    /// Values that are not dates are shown as their raw text.
    /// </summary>
    private static string DateText(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out DateTime d)
            ? Values.ShortDate(d)
            : Values.Text(o, name);

    /// <summary>
    /// Every related list uses this as its Amount column, so it always reads the record's amount
    /// field, whatever kind of record the list shows.
    /// </summary>
    private static string AmountText(JsonObject o) => Values.Money(Values.Number(o, "amount"));

    /// <summary>
    /// A missing id on the record never matches.
    /// </summary>
    private static bool Is(JsonObject o, string name, JsonObject current) =>
        Values.Int(o, name) is { } id && id == Values.Int(current, "id");

    // ------------------------------------------------------------------
    // Customers
    // ------------------------------------------------------------------
    private static EntityDef Customers()
    {
        // The customer screen has the same shape as the supplier screen, plus a location that also
        // goes into the row title. CustomerRelated supplies the Receipts and Direct Purchases
        // lists shown on a customer.
        return new EntityDef
        {
            Key = "customers",
            Route = "/contracting/customers",
            Related = CustomerRelated,
            Title = "Customer",
            Plural = "Customers",
            Icon = "customer",
            Description = "Customers with location and GSTIN - C0001-style serials.",
            Remote = new RemoteResource<CustomerRequest, CustomerDto>("customers", "C", api => api.Customers),
            Fields =
            [
                Info("serialNumber", "Serial No"),
                new() { Name = "name", Label = "Name", Required = true, Hint = "firm or person, as on documents" },
                new() { Name = "location", Label = "Location", Hint = "town / area - printed after the name" },
                new() { Name = "gstin", Label = "GSTIN", Hint = "15 characters - blank if unregistered" },
                new() { Name = "phone", Label = "Phone", Kind = FieldKind.Phone, Hint = "mobile or landline" },
                new() { Name = "email", Label = "Email", Kind = FieldKind.Email, Hint = "for sending documents" },
                new() { Name = "address", Label = "Address", Kind = FieldKind.Multiline, Hint = "street, town and PIN" },
                new() { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" },
            ],
            RowTitle = o => Values.Join(" · ", Values.Text(o, "name"), Values.Text(o, "location")),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "phone")),
            RowTrailing = o => Values.Bool(o, "isActive") ? string.Empty : "Inactive",
        };
    }

    // ------------------------------------------------------------------
    // Projects
    // ------------------------------------------------------------------
    private static EntityDef Projects()
    {
        // EnrichProject fills customerName from the linked customer record. The row subtitle and
        // ProjectChoice both read that customerName. Category is Required and defaults to empty
        // text, so it has to be picked. Cost per square foot is marked SuperAdminOnly. It and the
        // area are Nullable, with "not set" as their hint.
        return new EntityDef
        {
            Key = "projects",
            Route = "/contracting/projects",
            Related = ProjectRelated,
            Title = "Project",
            Plural = "Projects",
            Icon = "project",
            Description = "One per job: customer, Construction / Interior / Exterior, site and schedule.",
            Remote = new RemoteResource<ProjectRequest, ProjectDto>("projects", "P", api => api.Projects),
            Enrich = EnrichProject,

            Fields =
            [
                Info("serialNumber", "Serial No"),
                new()
                {
                    Name = "customerId", Label = "Customer", Kind = FieldKind.Lookup,
                    LookupResource = "customers", LookupDisplay = CustomerChoice,
                    Required = true, Hint = "pick the customer - or + to add one",
                },
                new() { Name = "name", Label = "Project Name", Required = true, Hint = "what the job is called" },
                new()
                {
                    Name = "category", Label = "Category", Kind = FieldKind.Choice,
                    Choices = ApiChoices.ProjectCategories, Required = true, DefaultText = "",
                    Hint = "construction, interior or exterior",
                },
                new() { Name = "siteAddress", Label = "Site Address", Kind = FieldKind.Multiline, Hint = "where the work is - orders deliver here" },
                new() { Name = "expectedStartDate", Label = "Expected Start", Kind = FieldKind.Date },
                new() { Name = "durationValue", Label = "Duration", Kind = FieldKind.Integer },
                new() { Name = "durationUnit", Label = "Unit", Kind = FieldKind.Choice, Choices = ApiChoices.DurationUnits, DefaultText = "Days" },
                new() { Name = "status", Label = "Status", Kind = FieldKind.Choice, Choices = ApiChoices.ProjectStatuses, DefaultText = "Active" },
                new() { Name = "costPerSquareFoot", Label = "Cost / sq. ft.", Kind = FieldKind.Money, SuperAdminOnly = true, Nullable = true, Hint = "not set" },
                new() { Name = "areaSquareFeet", Label = "Area (sq. ft.)", Kind = FieldKind.Decimal, Nullable = true, Hint = "not set" },
            ],
            RowTitle = o => Values.Text(o, "name"),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "customerName"), Values.Text(o, "category")),
            RowTrailing = o => Values.Text(o, "status"),
        };
    }

    // ------------------------------------------------------------------
    // Proposals
    // ------------------------------------------------------------------
    private static EntityDef Proposals()
    {
        // Whether isExpress is on decides the form's layout. With it on, the prospect fields show,
        // with a Required customer name. With it off, the Required Project lookup shows instead.
        // The advance, progress and completion percentages default to 40, 50 and 10.
        // EnrichProposal turns them into the three milestone amounts shown as Info fields below
        // the grand total. The four actions all work on the open proposal through FormContext.
        return new EntityDef
        {
            Key = "proposals",
            Route = "/contracting/proposals",
            Actions =
            [
                new FormAction("Record advance", "A receipt for this proposal's advance, on its project", RecordAdvanceAsync),
                new FormAction("Assign to project", "Put this express proposal on an existing project", AssignToProjectAsync),
                new FormAction("Add from template", "A stage template's stages as lines, priced at their share of the value", AddTemplateLinesAsync),
                new FormAction("Convert to project", "Make the customer and the project of this express proposal in one step", ConvertExpressAsync),
            ],
            PreviewPath = "api/v1/proposals/preview",
            Title = "Proposal",
            Plural = "Proposals",
            Icon = "quote",
            Description = "Itemised estimates with payment milestones; Draft, Sent, then Confirmed.",
            Remote = new RemoteResource<ProposalRequest, ProposalDto>("proposals", "E", api => api.Proposals),
            Enrich = EnrichProposal,
            HasLines = true,
            LinesWord = "Work lines",
            Fields =
            [
                Info("serialNumber", "Proposal No"),
                new() { Name = "proposalDate", Label = "Date", Kind = FieldKind.Date },
                new() { Name = "status", Label = "Status", Kind = FieldKind.Choice, Choices = ApiChoices.ProposalStatuses, DefaultText = "Draft" },
                new() { Name = "isExpress", Label = "Customer not yet entered", Kind = FieldKind.Bool },
                new()
                {
                    Name = "prospectName", Label = "Customer Name", Required = true,
                    VisibleWhenField = "isExpress", VisibleWhenValue = true, Hint = "as known so far",
                },
                new()
                {
                    Name = "prospectPhone", Label = "Phone", Kind = FieldKind.Phone,
                    VisibleWhenField = "isExpress", VisibleWhenValue = true, Hint = "mobile or landline",
                },
                new()
                {
                    Name = "prospectLocation", Label = "Location",
                    VisibleWhenField = "isExpress", VisibleWhenValue = true, Hint = "town / area",
                },
                new()
                {
                    Name = "projectId", Label = "Project", Kind = FieldKind.Lookup,
                    LookupResource = "projects", LookupDisplay = ProjectChoice, Required = true,
                    VisibleWhenField = "isExpress", VisibleWhenValue = false,
                    Hint = "pick the project - or + to add one",
                },
                new() { Name = "advancePercent", Label = "Advance %", Kind = FieldKind.Decimal, DefaultText = "40" },
                new() { Name = "progressPercent", Label = "On Progress %", Kind = FieldKind.Decimal, DefaultText = "50" },
                new() { Name = "completionPercent", Label = "On Completion %", Kind = FieldKind.Decimal, DefaultText = "10" },
                new() { Name = "notes", Label = "Notes", Kind = FieldKind.Multiline, Hint = "printed under the schedule - terms, exclusions, validity" },
                new() { Name = "showBankDetails", Label = "Show bank details on the printed copy", Kind = FieldKind.Bool, DefaultText = "true" },
                Info("total", "Grand Total", FieldKind.Money),
                Info("advanceAmount", "Initial Advance", FieldKind.Money),
                Info("progressAmount", "On Work Progress", FieldKind.Money),
                Info("completionAmount", "On Completion", FieldKind.Money),
            ],
            RowTitle = o => Values.Join(" · ", Values.Text(o, "customerName"), Values.Text(o, "projectName")),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "status"), Values.ShortDate(Values.Date(o, "proposalDate"))),
            RowTrailing = o => Values.Money(o, "total"),
        };
    }

    // ------------------------------------------------------------------
    // Invoices
    // ------------------------------------------------------------------
    private static EntityDef Invoices()
    {
        // Three switches decide which fields show. With includesGst off, every GST field is
        // hidden. With severalRates on, the flat percentages and the inclusive switch hide,
        // because each line's gstPercent sets its rate instead. interState chooses the IGST fields
        // over CGST and SGST. The three tax amount fields show whenever GST applies, and ManualTax
        // decides whether they can be typed in. InvoiceRules fills in the default rates and the
        // customer GSTIN.
        return new EntityDef
        {
            Key = "invoices",
            Route = "/contracting/invoices",
            Rules = InvoiceRules,
            Actions =
            [
                new FormAction("Copy lines from proposal", "The lines of the project's confirmed proposal (else its latest)", CopyFromProposalAsync),
            ],
            PreviewPath = "api/v1/invoices/preview",
            Title = "Invoice",
            Plural = "Invoices",
            Icon = "invoice",
            Description = "Bills to the customer with CGST/SGST.",
            Remote = new RemoteResource<InvoiceRequest, InvoiceDto>("invoices", "I", api => api.Invoices),
            Enrich = EnrichInvoice,
            HasLines = true,
            LinesWord = "Work lines",
            Fields =
            [
                Info("serialNumber", "Invoice No"),
                new()
                {
                    Name = "projectId", Label = "Project", Kind = FieldKind.Lookup,
                    LookupResource = "projects", LookupDisplay = ProjectChoice,
                    Required = true, Hint = "pick the project - or + to add one",
                },
                new() { Name = "invoiceDate", Label = "Date", Kind = FieldKind.Date },
                new() { Name = "customerGstin", Label = "Customer GSTIN", Hint = "customer's GSTIN - NIL if none" },
                new() { Name = "includesGst", Label = "Charge GST", Kind = FieldKind.Bool, DefaultText = "true" },
                new()
                {
                    Name = "interState", Label = "Inter-state (IGST)", Kind = FieldKind.Bool,
                    VisibleWhenField = "includesGst", VisibleWhenValue = true,
                },
                new()
                {
                    Name = "taxInclusive", Label = "Inclusive - amounts include GST", Kind = FieldKind.Bool,
                    VisibleWhen = v => IsOn(v("includesGst")) && !IsOn(v("severalRates")),
                },
                new()
                {
                    Name = "severalRates", Label = "Several GST rates on this invoice (a GST % on each line)", Kind = FieldKind.Bool,
                    VisibleWhenField = "includesGst", VisibleWhenValue = true,
                },
                new()
                {
                    Name = "cgstPercent", Label = "CGST %", Kind = FieldKind.Decimal, DefaultText = "9",
                    VisibleWhen = v => IsOn(v("includesGst")) && !IsOn(v("interState")) && !IsOn(v("severalRates")),
                },
                new()
                {
                    Name = "sgstPercent", Label = "SGST %", Kind = FieldKind.Decimal, DefaultText = "9",
                    VisibleWhen = v => IsOn(v("includesGst")) && !IsOn(v("interState")) && !IsOn(v("severalRates")),
                },
                new()
                {
                    Name = "igstPercent", Label = "IGST %", Kind = FieldKind.Decimal, DefaultText = "18",
                    VisibleWhen = v => IsOn(v("includesGst")) && IsOn(v("interState")) && !IsOn(v("severalRates")),
                },
                new() { Name = "otherChargesLabel", Label = "Other tax / charges", Hint = "e.g. Labour welfare cess, transport" },
                new() { Name = "otherChargesAmount", Label = "Other tax / charges amount", Kind = FieldKind.Money },
                new() { Name = "notes", Label = "Notes & Terms", Kind = FieldKind.Multiline, Hint = "printed at the foot of the invoice" },
                new() { Name = "showBankDetails", Label = "Show bank details on the printed copy", Kind = FieldKind.Bool, DefaultText = "true" },
                Info("subTotal", "Subtotal", FieldKind.Money),
                new()
                {
                    Name = "taxEditedManually",
                    Label = "Alter the tax amounts manually (type the CGST and SGST, or the IGST, in the totals below)",
                    Kind = FieldKind.Bool,
                    VisibleWhenField = "includesGst", VisibleWhenValue = true,
                },
                new()
                {
                    Name = "cgstAmount", Label = "CGST", Kind = FieldKind.Money, Nullable = true,
                    VisibleWhen = v => IsOn(v("includesGst")) && !IsOn(v("interState")),
                },
                new()
                {
                    Name = "sgstAmount", Label = "SGST", Kind = FieldKind.Money, Nullable = true,
                    VisibleWhen = v => IsOn(v("includesGst")) && !IsOn(v("interState")),
                },
                new()
                {
                    Name = "igstAmount", Label = "IGST", Kind = FieldKind.Money, Nullable = true,
                    VisibleWhen = v => IsOn(v("includesGst")) && IsOn(v("interState")),
                },
                Info("roundOff", "Round off", FieldKind.Money),
                Info("totalAmount", "Total Amount", FieldKind.Money),
                Info("amountReceived", "Received", FieldKind.Money),
                Info("amountOutstanding", "Balance", FieldKind.Money),
            ],
            RowTitle = o => Values.Join(" · ", Values.Text(o, "customerName"), Values.Text(o, "projectName")),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.ShortDate(Values.Date(o, "invoiceDate")), "Balance " + Values.Money(o, "amountOutstanding")),
            RowTrailing = o => Values.Money(o, "totalAmount"),
        };
    }

    // ------------------------------------------------------------------
    // Receipts
    // ------------------------------------------------------------------
    private static EntityDef Receipts()
    {
        // The Customer lookup shows only while projectId is null. The proposal and invoice lookups
        // name projectId as DependsOn, so their choices follow the picked project. Amount is the
        // only Required field on this screen.
        return new EntityDef
        {
            Key = "receipts",
            Route = "/contracting/receipts",
            Rules = async f =>
            {
                // ReceiptRules runs and finishes before the posted-day check starts. ReceiptRules
                // has no awaits of its own and returns a completed task.
                await ReceiptRules(f);
                await ReceiptDayAsync(f);
            },
            Title = "Receipt",
            Plural = "Receipts",
            Icon = "sale",
            Description = "Money received against a project - advances or invoice payments.",
            Remote = new RemoteResource<ReceiptRequest, ReceiptDto>("receipts", "R", api => api.Receipts),
            Enrich = EnrichReceipt,
            Fields =
            [
                Info("serialNumber", "Receipt No"),
                new()
                {
                    Name = "projectId", Label = "Project", Kind = FieldKind.Lookup,
                    LookupResource = "projects", LookupDisplay = ProjectChoice,
                    Hint = "pick the project - or leave empty for a direct customer receipt",
                },
                new() { Name = "receiptDate", Label = "Date", Kind = FieldKind.Date },
                new()
                {
                    Name = "customerId", Label = "Customer", Kind = FieldKind.Lookup,
                    LookupResource = "customers", LookupDisplay = CustomerChoice,
                    VisibleWhen = v => v("projectId") is null,
                    Hint = "the customer who paid - or + to add one",
                },
                new()
                {
                    Name = "proposalId", Label = "Towards Proposal", Kind = FieldKind.Lookup,
                    LookupResource = "proposals", LookupDisplay = ProposalChoice, DependsOn = "projectId",
                    Hint = "the proposal this is paid towards - optional",
                },
                new()
                {
                    Name = "invoiceId", Label = "Against Invoice", Kind = FieldKind.Lookup,
                    LookupResource = "invoices", LookupDisplay = InvoiceChoice, DependsOn = "projectId",
                    Hint = "the invoice this pays - none for an advance",
                },
                new() { Name = "amount", Label = "Amount", Kind = FieldKind.Money, Required = true },
                new() { Name = "paymentMethod", Label = "Payment Mode", Kind = FieldKind.Choice, Choices = ApiChoices.PaymentMethods, DefaultText = "Bank" },
                new() { Name = "refNo", Label = "Ref No", Hint = "UTR or cheque number" },
                new() { Name = "remarks", Label = "Towards", Hint = "e.g. ARCH WORK ADVANCE" },
                new() { Name = "showBankDetails", Label = "Show bank details on the printed copy", Kind = FieldKind.Bool, DefaultText = "true" },
            ],
            RowTitle = o => Values.Join(" · ", Values.Text(o, "customerName"), Values.Text(o, "projectName")),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "paymentMethod"), Values.ShortDate(Values.Date(o, "receiptDate"))),
            RowTrailing = o => Values.Money(o, "amount"),
        };
    }

    // ------------------------------------------------------------------
    // Expenses
    // ------------------------------------------------------------------
    private static EntityDef Expenses()
    {
        // expenseType defaults to ProjectExpense, and TypeIs uses it to pick which links show.
        // ProjectExpense shows the project and stage. DirectPurchase shows the customer and
        // proposal. SupplierPayment shows the supplier and bill. The Required project and supplier
        // lookups are each visible only for their own type. ExpenseRules clears the links of the
        // other types whenever the type changes.
        return new EntityDef
        {
            Key = "expenses",
            Route = "/contracting/expenses",
            Rules = async f =>
            {
                // ExpenseRules runs first, including any supplier or bill list it awaits. The
                // posted-day check for expenseDate runs after it.
                await ExpenseRules(f);
                await ExpenseDayAsync(f);
            },
            Title = "Expense",
            Plural = "Expenses",
            Icon = "price",
            Description = "Labour, transport, loading and other costs paid out against a project.",
            Remote = new RemoteResource<ExpenseRequest, ExpenseDto>("expenses", "EX", api => api.Expenses),
            Enrich = EnrichExpense,
            Fields =
            [
                Info("serialNumber", "Expense No"),
                new() { Name = "expenseType", Label = "Type", Kind = FieldKind.Choice, Choices = ExpenseTypes, DefaultText = "ProjectExpense" },
                new() { Name = "expenseDate", Label = "Date", Kind = FieldKind.Date },
                new()
                {
                    Name = "projectId", Label = "Project", Kind = FieldKind.Lookup,
                    LookupResource = "projects", LookupDisplay = ProjectChoice, Required = true,
                    VisibleWhen = v => TypeIs(v, "ProjectExpense"),
                    Hint = "pick the project - or + to add one",
                },
                StageField("the stage this belongs to", v => TypeIs(v, "ProjectExpense")),
                new()
                {
                    Name = "customerId", Label = "For Customer (optional)", Kind = FieldKind.Lookup,
                    LookupResource = "customers", LookupDisplay = CustomerChoice,
                    VisibleWhen = v => TypeIs(v, "DirectPurchase"),
                    Hint = "the customer this purchase is for - optional",
                },
                new()
                {
                    Name = "proposalId", Label = "For Proposal (optional)", Kind = FieldKind.Lookup,
                    LookupResource = "proposals", LookupDisplay = ProposalChoice,
                    VisibleWhen = v => TypeIs(v, "DirectPurchase"),
                    Hint = "the proposal this purchase is for - optional",
                },
                new()
                {
                    Name = "supplierId", Label = "Supplier", Kind = FieldKind.Lookup,
                    LookupResource = "suppliers", LookupDisplay = SupplierChoice, Required = true,
                    VisibleWhen = v => TypeIs(v, "SupplierPayment"),
                    Hint = "the supplier being paid - or + to add one",
                },
                new()
                {
                    Name = "purchaseBillId", Label = "Against Bill (optional)", Kind = FieldKind.Lookup,
                    LookupResource = "purchase-bills", LookupDisplay = BillChoice, DependsOn = "supplierId",
                    VisibleWhen = v => TypeIs(v, "SupplierPayment"),
                    Hint = "the purchase bill this pays - optional",
                },
                new() { Name = "category", Label = "Category", Kind = FieldKind.Choice, Choices = ApiChoices.ExpenseCategories, DefaultText = "Labor" },
                new() { Name = "description", Label = "Description", Required = true, Hint = "what the money was spent on" },
                new() { Name = "amount", Label = "Amount", Kind = FieldKind.Money, Required = true },
                new() { Name = "paidTo", Label = "Paid To", Hint = "person or firm paid" },
                new() { Name = "paymentMethod", Label = "Payment Mode", Kind = FieldKind.Choice, Choices = ApiChoices.PaymentMethods, DefaultText = "Cash" },
                new() { Name = "refNo", Label = "Ref No", Hint = "cheque, UTR or voucher no" },
            ],
            RowTitle = o => Values.Text(o, "description"),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "category"), Values.Text(o, "projectName")),
            RowTrailing = o => Values.Money(o, "amount"),
        };
    }

    // ------------------------------------------------------------------
    // Purchase bills
    // ------------------------------------------------------------------
    private static EntityDef PurchaseBills()
    {
        // The single-rate inputs hide when severalRates is on: amount, discount, the inclusive
        // switch and the three rates. EnrichPurchaseBill then takes the tax from the per-rate rows
        // in taxLines. The stage lookup is given no visibility condition. Unlike on invoices, the
        // three tax amount fields here have no visibility condition, and round off is an editable
        // decimal field.
        return new EntityDef
        {
            Key = "purchase-bills",
            Route = "/contracting/purchase-bills",
            Rules = BillRules,
            PreviewPath = "api/v1/purchase-bills/preview",
            Title = "Purchase bill",
            Plural = "Purchase Bills",
            Icon = "order_item",
            Description = "Supplier bills for a project's materials. The scanned copy is attached on the web.",
            Remote = new RemoteResource<PurchaseBillRequest, PurchaseBillDto>("purchase-bills", "PB", api => api.PurchaseBills),
            Enrich = EnrichPurchaseBill,
            Fields =
            [
                Info("serialNumber", "Bill Entry No"),
                new()
                {
                    Name = "projectId", Label = "Project", Kind = FieldKind.Lookup,
                    LookupResource = "projects", LookupDisplay = ProjectChoice,
                    Required = true, Hint = "pick the project - or + to add one",
                },
                new()
                {
                    Name = "supplierId", Label = "Supplier", Kind = FieldKind.Lookup,
                    LookupResource = "suppliers", LookupDisplay = SupplierChoice,
                    Required = true, Hint = "pick the supplier - or + to add one",
                },
                StageField("the stage this bill belongs to", null),
                new() { Name = "billDate", Label = "Bill Date", Kind = FieldKind.Date },
                new() { Name = "billNumber", Label = "Supplier's Bill No", Hint = "as printed on the bill" },
                new() { Name = "severalRates", Label = "Several GST rates on this bill (one row per rate)", Kind = FieldKind.Bool },
                new() { Name = "basicAmount", Label = "Amount", Kind = FieldKind.Money, VisibleWhen = v => !IsOn(v("severalRates")) },
                new() { Name = "discount", Label = "Discount", Kind = FieldKind.Money, VisibleWhen = v => !IsOn(v("severalRates")) },
                new() { Name = "taxInclusive", Label = "Inclusive - amount includes GST", Kind = FieldKind.Bool, VisibleWhen = v => !IsOn(v("severalRates")) },
                new() { Name = "cgstRate", Label = "CGST %", Kind = FieldKind.Decimal, VisibleWhen = v => !IsOn(v("severalRates")) },
                new() { Name = "sgstRate", Label = "SGST %", Kind = FieldKind.Decimal, VisibleWhen = v => !IsOn(v("severalRates")) },
                new() { Name = "igstRate", Label = "IGST %", Kind = FieldKind.Decimal, VisibleWhen = v => !IsOn(v("severalRates")) },
                new()
                {
                    Name = "taxEditedManually",
                    Label = "Alter the tax amounts manually (type the CGST, SGST and IGST as on the supplier's bill)",
                    Kind = FieldKind.Bool,
                },
                new() { Name = "otherChargesLabel", Label = "Other tax / charges", Hint = "e.g. Education cess, freight" },
                new() { Name = "otherChargesAmount", Label = "Other tax / charges amount", Kind = FieldKind.Money },
                new() { Name = "roundOff", Label = "Round off", Kind = FieldKind.Decimal, Hint = "-0.99 to 0.99, as on the bill" },
                new() { Name = "description", Label = "Description", Hint = "what was bought" },
                Info("taxableAmount", "Taxable", FieldKind.Money),
                new() { Name = "cgstAmount", Label = "CGST", Kind = FieldKind.Money, Nullable = true },
                new() { Name = "sgstAmount", Label = "SGST", Kind = FieldKind.Money, Nullable = true },
                new() { Name = "igstAmount", Label = "IGST", Kind = FieldKind.Money, Nullable = true },
                Info("amount", "Total", FieldKind.Money),
            ],
            RowTitle = o => Values.Text(o, "supplierName"),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "billNumber"), Values.Text(o, "projectName")),
            RowTrailing = o => Values.Money(o, "amount"),
        };
    }

    /// <summary>
    /// Gives the "serial - name" label used wherever a customer is picked: projects, receipts and
    /// direct-purchase expenses.
    /// </summary>
    private static string CustomerChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "serialNumber"), Values.Text(o, "name"));

    /// <summary>
    /// Uses the same "serial - name" format as customers. Supplier-payment expenses and purchase
    /// bills pick suppliers with this label.
    /// </summary>
    private static string SupplierChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "serialNumber"), Values.Text(o, "name"));

    /// <summary>
    /// Adds the customer name in brackets after the project name only when that customerName text
    /// is non-empty. Otherwise the name stands alone after the serial.
    /// </summary>
    private static string ProjectChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "serialNumber"),
            Values.Text(o, "name") + (Values.Text(o, "customerName") is { Length: > 0 } c ? $" ({c})" : string.Empty));

    /// <summary>
    /// Gives a receipt's invoice lookup the serial and the formatted total, so invoices with
    /// similar serials can be told apart by amount.
    /// </summary>
    private static string InvoiceChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "serialNumber"), Values.Money(o, "totalAmount"));

    /// <summary>
    /// Uses the customerName set by EnrichProposal, which is the prospect name for an express
    /// proposal, followed by the formatted total.
    /// </summary>
    private static string ProposalChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "serialNumber"), Values.Text(o, "customerName"), Values.Money(o, "total"));

    /// <summary>
    /// Shows the entry serial, the supplier's own bill number and the bill amount, so a payment can
    /// be matched against the printed bill.
    /// </summary>
    private static string BillChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "serialNumber"), Values.Text(o, "billNumber"), Values.Money(o, "amount"));

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" does not.
    /// </summary>
    private static bool IsOn(JsonNode? node) => node is JsonValue v && v.TryGetValue(out bool on) && on;

    // An empty expense type counts as a project expense.
    private static bool TypeIs(Func<string, JsonNode?> value, string type) =>
        string.Equals(
            value("expenseType")?.ToString() is { Length: > 0 } current ? current : "ProjectExpense",
            type,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rounds to paise, with halves going away from zero: 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Every Enrich method except EnrichProject calls this. It resolves projectId through find and
    /// copies the project's name, and when asked its customerName, onto the record. It writes these
    /// fields every time, replacing whatever the record held before.
    /// </summary>
    private static void Names(JsonObject o, Func<string, int, JsonObject?> find, bool withCustomer)
    {
        // With no project or an unknown project id, the names become empty strings.
        var p = Values.Int(o, "projectId") is { } id ? find("projects", id) : null;
        o["projectName"] = p is null ? string.Empty : Values.Text(p, "name");
        if (withCustomer)
        {
            // Expenses pass false here, so any customerName they already hold stays untouched.
            o["customerName"] = p is null ? string.Empty : Values.Text(p, "customerName");
        }
    }

    // Each line's amount is quantity times rate, rounded; section headers count as zero.
    private static decimal SumLines(JsonObject o)
    {
        decimal subtotal = 0;
        // A record with no lines array, or with a non-array value there, sums to 0, and nothing is
        // written.
        if (o["lines"] is JsonArray lines)
        {
            // Entries in the array that are not objects are skipped. They are neither counted nor
            // given an amount.
            foreach (var line in lines.OfType<JsonObject>())
            {
                // Example: 2.5 × 333.33 = 833.325, which rounds to 833.33. The rounded amount is
                // written back to the line, so the line and the subtotal always agree.
                var amount = Values.Bool(line, "isSectionHeader")
                    ? 0m
                    : Round(Values.Number(line, "quantity") * Values.Number(line, "rate"));
                line["amount"] = amount;
                subtotal += amount;
            }
        }

        return subtotal;
    }

    private static void EnrichProject(
        JsonObject o, Func<string, int, JsonObject?> find)
    {
        // If customerId is unset or find cannot resolve it, the name becomes empty text rather
        // than being left as stored.
        o["customerName"] = Values.Int(o, "customerId") is { } cid
            && find("customers", cid) is { } customer
            ? Values.Text(customer, "name")
            : string.Empty;
    }

    private static void EnrichProposal(
        JsonObject o, Func<string, int, JsonObject?> find)
    {
        // Names runs first, so for an express proposal the prospect name written below replaces
        // the customerName taken from the project lookup.
        Names(o, find, true);
        if (Values.Bool(o, "isExpress"))
        {
            // An express proposal has no project, so the prospect's name stands in as the customer
            // name.
            o["customerName"] = Values.Text(o, "prospectName");
        }

        // A proposal adds no tax, so its grand total is simply the line subtotal.
        var subtotal = SumLines(o);
        o["total"] = subtotal;
        // Example: a subtotal of 250000 with a 40% advance gives 100000.
        o["advanceAmount"] = Round(subtotal * Values.Number(o, "advancePercent") / 100m);
        // Each milestone is rounded on its own, so the three amounts need not add up to the total.
        // Example: a subtotal of 0.05 gives 0.02, 0.03 and 0.01, which add up to 0.06.
        o["progressAmount"] = Round(subtotal * Values.Number(o, "progressPercent") / 100m);
        o["completionAmount"] = Round(subtotal * Values.Number(o, "completionPercent") / 100m);
    }

    private static void EnrichInvoice(
        JsonObject o, Func<string, int, JsonObject?> find)
    {
        // The project and customer names come from the project lookup. The customer GSTIN is not
        // touched here.
        Names(o, find, true);

        // This has to run before the several-rates branch, because that branch groups the per-line
        // amounts that SumLines writes back to each line.
        var subtotal = SumLines(o);

        // The flat percentages apply to the whole subtotal, and all three are added together.
        // InvoiceRules zeroes the unused CGST/SGST pair or the IGST rate, so normally only one
        // side applies.
        var gst = Values.Bool(o, "includesGst");
        // Each tax is rounded on its own before adding. Example: subtotal 1000 at 9% + 9% gives 90
        // + 90, so the total is 1180. With GST off all taxes are 0 and the total equals the
        // subtotal.
        var cgst = gst ? Round(subtotal * Values.Number(o, "cgstPercent") / 100m) : 0m;
        var sgst = gst ? Round(subtotal * Values.Number(o, "sgstPercent") / 100m) : 0m;
        var igst = gst ? Round(subtotal * Values.Number(o, "igstPercent") / 100m) : 0m;
        // With several rates each line's GST % taxes it and the flat percentages are left aside:
        // the lines are grouped by rate and each rate's tax is rounded once, halved into CGST and
        // SGST, or all IGST inter-state. Example: 1000 at 18% and 1000 at 5% give 90 + 25 of each.
        if (gst && Values.Bool(o, "severalRates") && o["lines"] is JsonArray lines)
        {
            var inter = Values.Bool(o, "interState");
            // The grouping key is each line's gstPercent. Section headers carry an amount of 0
            // from SumLines, so they add nothing to their group.
            var slabs = lines.OfType<JsonObject>().GroupBy(l => Values.Number(l, "gstPercent"))
                .Select(g => (Rate: g.Key, Taxable: g.Sum(l => Values.Number(l, "amount")))).ToList();
            // Dividing by 200 takes half the rate, so each half is rounded per slab, and CGST and
            // SGST always come out equal. This replaces the flat-rate amounts worked out above.
            // Example: a 333 slab at 5% gives 8.325, which rounds to 8.33 for each half, 16.66
            // together. Rounding 16.65 once would not match that.
            cgst = sgst = inter ? 0m : slabs.Sum(s => Round(s.Taxable * s.Rate / 200m));
            // For an inter-state invoice, each slab's full rate goes to IGST, rounded once per
            // slab, and CGST and SGST are zero.
            igst = inter ? slabs.Sum(s => Round(s.Taxable * s.Rate / 100m)) : 0m;
        }
        var total = subtotal + cgst + sgst + igst;

        // Each derived figure is written back, so the Info fields, the list row and the invoice
        // lookup all read the same numbers.
        o["subTotal"] = subtotal;
        o["cgstAmount"] = cgst;
        o["sgstAmount"] = sgst;
        o["igstAmount"] = igst;
        o["totalAmount"] = total;

        // amountReceived is not added up from receipts here. The stored value is read as a number
        // and written back in numeric form before the balance is taken.
        var received = Values.Number(o, "amountReceived");
        o["amountReceived"] = received;
        // Balance is the total less what was received. A negative value means more was received
        // than billed.
        o["amountOutstanding"] = total - received;
    }

    private static void EnrichReceipt(
        JsonObject o, Func<string, int, JsonObject?> find)
    {
        // The project and its customer name come through Names, the same way as for proposals and
        // invoices.
        Names(o, find, true);
        // Stays null when no invoice is linked or the invoice is not found.
        o["invoiceSerial"] = Values.Int(o, "invoiceId") is { } id
            && find("invoices", id) is { } inv ? Values.Text(inv, "serialNumber") : null;
    }

    /// <summary>
    /// Only projectName is filled in. Category, amount and the other links stay as stored.
    /// </summary>
    private static void EnrichExpense(
        JsonObject o, Func<string, int, JsonObject?> find) => Names(o, find, withCustomer: false);

    private static void EnrichPurchaseBill(
        JsonObject o, Func<string, int, JsonObject?> find)
    {
        // Names runs without the customer, then supplierName is looked up the same way. It is
        // empty when supplierId is unset or cannot be resolved.
        Names(o, find, false);
        // supplierName feeds this screen's row title and the Supplier column of the project
        // screen's Purchase Bills list.
        o["supplierName"] = Values.Int(o, "supplierId") is { } sid
            && find("suppliers", sid) is { } supplier
            ? Values.Text(supplier, "name")
            : string.Empty;
        // The discount comes off before tax. Example: 10000 - 500 = 9500 taxable; at 9% CGST and
        // 9% SGST that is 855 each, so the total is 10710 plus any other charges.
        var taxable = Values.Number(o, "basicAmount") - Values.Number(o, "discount");
        // All three rates apply to the same taxable amount. BillRules sets igstRate to 0 on a
        // fresh sheet, so by default only CGST and SGST come out non-zero.
        var cgst = Round(taxable * Values.Number(o, "cgstRate") / 100m);
        var sgst = Round(taxable * Values.Number(o, "sgstRate") / 100m);
        var igst = Round(taxable * Values.Number(o, "igstRate") / 100m);
        // With several rates the per-rate rows hold the tax and the single-rate fields are left
        // aside: each row's tax is rounded on its own (or kept as typed when the tax is altered
        // manually) and the bill's figures are the rows added up.
        if (o["taxLines"] is JsonArray { Count: > 0 } rows)
        {
            var manual = Values.Bool(o, "taxEditedManually");
            // Example: a row with taxableAmount 1000 at cgstRate 2.5 gives 25.00. A row of 333 at
            // 2.5 gives 8.325, which rounds to 8.33.
            decimal Tax(JsonObject row, string part) => manual
                ? Values.Number(row, part + "Amount")
                : Round(Values.Number(row, "taxableAmount") * Values.Number(row, part + "Rate") / 100m);
            // Rows that are not objects are skipped. The taxable amount and taxes worked out from
            // the single-rate fields above are replaced entirely by the row totals.
            var lines = rows.OfType<JsonObject>().ToList();
            taxable = lines.Sum(l => Values.Number(l, "taxableAmount"));
            cgst = lines.Sum(l => Tax(l, "cgst"));
            sgst = lines.Sum(l => Tax(l, "sgst"));
            igst = lines.Sum(l => Tax(l, "igst"));
        }

        o["taxableAmount"] = taxable;
        o["cgstAmount"] = cgst;
        o["sgstAmount"] = sgst;
        o["igstAmount"] = igst;
        // Example: taxable 2000, CGST 180, SGST 180, IGST 0 and other charges 40 give a total of
        // 2400.
        o["amount"] = taxable + cgst + sgst + igst + Values.Number(o, "otherChargesAmount");
    }

    // A GST default from the company settings, or the fallback when it has none.
    private static decimal Default(JsonObject? company, string name, decimal fallback) =>
        company?[name] is JsonValue v && v.TryGetValue(out decimal d) ? d : fallback;

    // The tax amount fields can be typed only while the manual override is on.
    private static void ManualTax(FormContext form)
    {
        // The tax amount fields are editable only while manual override is on; when it is off they
        // are locked.
        var manual = form.IsOn("taxEditedManually");
        // The three amount fields are switched together, whichever of them the screen currently
        // shows.
        foreach (var name in new[] { "cgstAmount", "sgstAmount", "igstAmount" })
        {
            form.Enable(name, manual);
        }
    }

    private static async Task BillRules(FormContext form)
    {
        // This runs on every rules pass, so the lock follows the manual switch as soon as it
        // changes.
        ManualTax(form);

        // A saved bill with a per-rate tax split opens with several rates on.
        if (form.Changed == string.Empty)
        {
            // Loaded is null-checked. A bill loaded with an empty or missing taxLines array leaves
            // severalRates as it was.
            if (form.Loaded?["taxLines"] is JsonArray { Count: > 0 })
            {
                form.Set("severalRates", true);
            }
        }

        // The company's default rates, once, on a fresh sheet.
        if (form.Changed is null)
        {
            // The rates come from the company record, falling back to 9 for CGST and SGST, and
            // IGST is set to 0. Example: a company with defaultCgstPercent 6 and no SGST default
            // gives 6 and 9. Only the null case reaches this, so rates typed later are never
            // overwritten.
            var company = await form.Company();
            form.Set("cgstRate", Default(company, "defaultCgstPercent", 9));
            form.Set("sgstRate", Default(company, "defaultSgstPercent", 9));
            form.Set("igstRate", 0m);
        }
    }

    private static async Task InvoiceRules(FormContext form)
    {
        // The tax amount fields are locked or unlocked first, on every pass, exactly as on
        // purchase bills.
        ManualTax(form);

        // The company's default rates on a fresh sheet, and again whenever
        // the inter-state toggle changes.
        if (form.Changed is null or "interState")
        {
            // Example: with no company defaults, turning interState on gives CGST 0, SGST 0 and
            // IGST 18, and turning it off gives 9, 9 and 0. Rates typed earlier are overwritten
            // each time the toggle changes.
            var company = await form.Company();
            var inter = form.IsOn("interState");
            form.Set("cgstPercent", inter ? 0m : Default(company, "defaultCgstPercent", 9));
            form.Set("sgstPercent", inter ? 0m : Default(company, "defaultSgstPercent", 9));
            form.Set("igstPercent", inter ? Default(company, "defaultIgstPercent", 18) : 0m);
        }

        // An empty customer GSTIN, or another customer's (filled from the project picked before), is
        // filled from the chosen project's customer.
        var gstinNow = form.Text("customerGstin");
        // The chain goes ahead only when projectId has just changed to a project that resolves and
        // whose customer resolves. If any link fails, such as an unknown project or a cleared
        // pick, the GSTIN stays as it is. Example: a blank GSTIN, or one equal to another
        // customer's GSTIN, is replaced. A hand-typed GSTIN that matches no other customer is
        // kept.
        if (form.Changed == "projectId"
            && form.Id("projectId") is { } pid
            && (await form.All("projects")).FirstOrDefault(p => Values.Int(p, "id") == pid) is { } proj
            && await form.All("customers") is { } customers
            && customers.FirstOrDefault(c => Values.Int(c, "id") == Values.Int(proj, "customerId")) is { } cust
            && (gstinNow.Length == 0 || customers.Any(c => c != cust && Values.Text(c, "gstin") == gstinNow)))
        {
            // The customer's GSTIN text is copied as it is, blank included.
            form.Set("customerGstin", Values.Text(cust, "gstin"));
        }
    }

    private static async Task CopyFromProposalAsync(FormContext form)
    {
        // Proposals are found by project, so without a picked project the action stops with a
        // message and changes nothing.
        if (form.Id("projectId") is not { } projectId)
        {
            form.Say("Pick the project first.", true);
            return;
        }

        // Confirmed proposals sort first because descending puts true before false. Ties go to the
        // highest id, so with no confirmed proposal the newest one is taken.
        var proposal = (await form.All("proposals"))
            .Where(p => Values.Int(p, "projectId") == projectId)
            .OrderByDescending(p => Values.Text(p, "status") == "Confirmed")
            .ThenByDescending(p => Values.Int(p, "id") ?? 0)
            .FirstOrDefault();
        // It also stops when the chosen proposal has no id, because the full record is fetched by
        // id next.
        if (proposal is null || Values.Int(proposal, "id") is not { } proposalId)
        {
            form.Say("This project has no proposal to copy from.", true);
            return;
        }

        // The list from All is used only to choose. The lines come from the full record, and a
        // missing record or lines array gives an empty source. Example: Draft 4, Sent 7 and
        // Confirmed 5 on a project picks 5. Without the Confirmed one it picks 7.
        var detail = await form.Record("proposals", proposalId);
        var source = detail?["lines"] as JsonArray ?? [];
        // Asks for confirmation only when the sheet already has lines. Cancelling leaves the
        // current lines untouched.
        if (form.GetLines().Count > 0 && !await form.Ask(
                "Replace Lines",
                $"Replace the current lines with the {source.Count} from proposal {Values.Text(proposal, "serialNumber")}?",
                "Replace", "Cancel"))
        {
            return;
        }

        // Carry the figures only, not the ids or amounts the proposal
        // stored, and give each line the sheet's GST rate.
        var gst = form.IsOn("interState")
            ? form.Number("igstPercent")
            : form.Number("cgstPercent") + form.Number("sgstPercent");
        // Example: CGST 9 plus SGST 9 gives every copied line a gstPercent of 18. Inter-state with
        // IGST 18 also gives 18. Section headers receive the same rate.
        var lines = new JsonArray();
        // Lines are copied in sortOrder; a missing sortOrder counts as 0 and sorts first.
        foreach (var line in source.OfType<JsonObject>().OrderBy(l => Values.Int(l, "sortOrder") ?? 0))
        {
            // Each value is cloned because a JsonNode can belong to only one parent, and adding
            // the source line's node directly would throw. No amount is copied. SumLines works it
            // out from quantity and rate when the invoice is enriched.
            lines.Add(new JsonObject
            {
                ["sortOrder"] = Values.Int(line, "sortOrder") ?? 0,
                ["isSectionHeader"] = line["isSectionHeader"]?.DeepClone(),
                ["description"] = Values.Text(line, "description"),
                ["quantity"] = line["quantity"]?.DeepClone(),
                ["unit"] = line["unit"]?.DeepClone(),
                ["rate"] = line["rate"]?.DeepClone(),
                ["gstPercent"] = gst,
            });
        }

        // The new array replaces the sheet's lines whole. The confirmation above is the only guard
        // when lines already exist.
        form.SetLines(lines);
    }

    private static async Task ConvertExpressAsync(FormContext form)
    {
        // Converting needs a saved record, because the server call is addressed by the record id.
        if (form.RecordId is not { } id || !form.IsOn("isExpress"))
        {
            form.Say("Open a saved express proposal (\"Customer not yet entered\") to convert it.", true);
            return;
        }

        // The prompt starts with the prospect name as the project name. A blank reply stops before
        // anything is posted, and a null reply also counts as blank. The prospect's location is
        // sent both as the customer's location and as the site address.
        var name = await form.Prompt(
            "Convert to project", "What the job is called (the project's name):",
            form.Text("prospectName"));
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // A reply that is not an object becomes an empty one, so the message still shows, just
        // with blank serials.
        var converted = await form.PostJson(
            $"api/v1/proposals/{id}/convert",
            new JsonObject
            {
                ["projectName"] = name.Trim(),
                ["customerName"] = form.Text("prospectName"),
                ["customerPhone"] = form.Text("prospectPhone"),
                ["customerLocation"] = form.Text("prospectLocation"),
                ["siteAddress"] = form.Text("prospectLocation"),
            }) as JsonObject ?? [];
        // The serials are read from the server's reply, so they name the records the conversion
        // actually made.
        form.Done($"Converted - project {Values.Text(converted, "projectSerial")} made for customer {Values.Text(converted, "customerSerial")}.");
    }

    // Warns when the record's date is already posted to accounting (day end).
    private static async Task PostedDayAsync(FormContext form, string dateField, string what)
    {
        // Runs on a fresh sheet (Changed null), on a just-loaded record (Changed empty) and when
        // the date itself changes. Any other field change returns early, so the posted-days list
        // is not fetched on every keystroke.
        if (form.Changed != null && form.Changed != string.Empty && form.Changed != dateField)
        {
            return;
        }

        // With no usable date the check uses today.
        var date = form.Get(dateField) is JsonValue v && v.TryGetValue(out DateTime d)
            ? d.Date
            : DateTime.Today;
        // A reply that is not an array counts as no posted days, and no warning is shown.
        var postedDays = await form.GetJson("api/v1/day-ends/posted") as JsonArray ?? [];
        // Posted days are matched as yyyy-MM-dd text.
        if (postedDays.Any(n => n?.ToString() == date.ToString("yyyy-MM-dd")))
        {
            // The date is shown as day, abbreviated month and four-digit year. The what argument
            // names the kind of record, such as receipts or expenses.
            form.Say(
                $"{date:dd-MMM-yyyy} is posted to Accounting (day end): its {what} cannot be added, changed or removed. A Super Admin can reopen the day.",
                true);
        }
    }

    /// <summary>
    /// Receipts check their receiptDate against the posted days.
    /// </summary>
    private static Task ReceiptDayAsync(FormContext form) =>
        PostedDayAsync(form, "receiptDate", "receipts");

    /// <summary>
    /// Expenses run the same check on expenseDate.
    /// </summary>
    private static Task ExpenseDayAsync(FormContext form) =>
        PostedDayAsync(form, "expenseDate", "expenses");


    // ------------------------------------------------------------------
    // Form rules
    // ------------------------------------------------------------------
    private static readonly string[] ExpenseTypes = ["ProjectExpense", "DirectPurchase", "SupplierPayment"];

    private static async Task ExpenseRules(FormContext form)
    {
        // Only the field that just changed is handled. A null or empty Changed matches no case, so
        // a fresh or loaded sheet passes through unchanged.
        switch (form.Changed)
        {
            case "supplierId":
                // The supplier's name fills an empty Paid To.
                if (form.Text("paidTo").Length == 0
                    && form.Id("supplierId") is { } supplierId
                    && (await form.All("suppliers")).FirstOrDefault(s => Values.Int(s, "id") == supplierId) is { } supplier)
                {
                    // A Paid To that is already filled, whether typed by hand or set by an earlier
                    // supplier, is kept when the supplier changes.
                    form.Set("paidTo", Values.Text(supplier, "name"));
                }

                break;

            case "purchaseBillId":
                // The bill's amount and a description fill the empty boxes.
                if (form.Id("purchaseBillId") is { } billId
                    && (await form.All("purchase-bills")).FirstOrDefault(b => Values.Int(b, "id") == billId) is { } bill)
                {
                    // An amount of 0 counts as empty, so a typed amount survives picking a
                    // different bill. Example: an empty amount against a bill of 5000 becomes
                    // 5000.
                    if (form.Number("amount") == 0)
                    {
                        // The bill's node is cloned because it already belongs to the bill object.
                        form.Set("amount", bill["amount"]?.DeepClone());
                    }

                    if (form.Text("description").Length == 0)
                    {
                        // The description is built from the bill's entry serial, not the
                        // supplier's bill number.
                        form.Set("description", "Payment against bill " + Values.Text(bill, "serialNumber"));
                    }
                }

                break;

            case "expenseType":
                // Links that do not belong to the chosen type are cleared.
                var type = form.Text("expenseType");
                // Clears the links of other types so a record never carries a project, customer or
                // supplier hidden by its type.
                if (type != "ProjectExpense")
                {
                    // Example: switching to SupplierPayment clears projectId, customerId and
                    // proposalId, and keeps the supplier and bill. The type text is compared
                    // exactly here.
                    form.Set("projectId", null);
                }

                if (type != "DirectPurchase")
                {
                    form.Set("customerId", null);
                    form.Set("proposalId", null);
                }

                if (type != "SupplierPayment")
                {
                    form.Set("supplierId", null);
                    form.Set("purchaseBillId", null);
                }

                break;
        }
    }

    // The customer is picked only for a receipt without a project.
    private static Task ReceiptRules(FormContext form)
    {
        // Once a project is picked the Customer field is hidden, so a previously picked customer
        // is cleared.
        if (form.Changed == "projectId" && form.Id("projectId") is not null)
        {
            // Clearing a project does not restore a customer. The Customer field shows again, but
            // empty.
            form.Set("customerId", null);
        }

        // There are no awaits, so an already-completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the stage lookup shared by expenses and purchase bills. Passing null for visibleWhen
    /// gives the field no visibility condition. Items are loaded only when projectId is a positive
    /// integer, from that project's stages endpoint, reading its stages property. A missing or
    /// non-array property gives no items. Each item's label is the sequence and the name joined by
    /// " - ", such as "2 - Plastering". A stage without an id gets item id 0.
    /// </summary>
    private static Field StageField(string hint, Func<Func<string, JsonNode?>, bool>? visibleWhen) =>
        new()
        {
            Name = "stageId",
            Label = "Stage (optional)",
            Kind = FieldKind.Lookup,
            Nullable = true,
            DependsOn = "projectId",
            Hint = hint,
            VisibleWhen = visibleWhen,
            LoadItems = async (value, get) => value("projectId") is JsonValue id
                    && id.TryGetValue(out int pid) && pid > 0
                ? (from st in ((await get($"api/v1/projects/{pid}/stages"))["stages"] as JsonArray ?? [])
                        .OfType<JsonObject>()
                   select new LookupItem(
                       Values.Int(st, "id") ?? 0, string.Empty,
                       $"{Values.Int(st, "sequence")} - {Values.Text(st, "name")}")).ToList()
                : Array.Empty<LookupItem>(),
        };

    // Add from a stage template: the contract value is shared out by each
    // stage's percentage, appended so what the office typed survives -
    // blank, untouched lines are replaced instead.
    private static async Task AddTemplateLinesAsync(FormContext form)
    {
        // A reply that is not an array counts as no templates, and entries that are not objects
        // are dropped before the count is checked.
        var templates = (await form.GetJson("api/v1/stage-templates") as JsonArray ?? [])
            .OfType<JsonObject>().ToList();
        if (templates.Count == 0)
        {
            form.Say("There are no stage templates yet - make them under Contracting > Stage Templates on the web.", true);
            return;
        }

        // Labels pair each template's name with its category in brackets. Identical labels map
        // back to the first template in the list.
        var names = templates.Select(t => $"{Values.Text(t, "name")} ({Values.Text(t, "category")})").ToList();
        var choice = await form.Choose("Stage template", names);
        // A null choice ends the action and leaves the lines unchanged.
        if (choice == null)
        {
            return;
        }

        // The chosen label is mapped back to its template by position in the same list.
        var template = templates[names.IndexOf(choice)];
        // The prompt starts with 0 as its text. A null reply ends the action.
        var entered = await form.Prompt(
            "Add from template",
            "The contract value to share out among the stages (0 = fill the rates in later):", "0");
        if (entered == null)
        {
            return;
        }

        // Parsed with invariant culture, so "." is the decimal mark and "," may group digits, for
        // example 250,000.50. Negative amounts are refused.
        if (!decimal.TryParse(entered, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            || value < 0)
        {
            form.Say("That value is not an amount.", true);
            return;
        }

        // Zero is allowed and only noted. The request below is still sent with value 0, and the
        // lines come back for the rates to be filled in.
        if (value == 0)
        {
            form.Say("No value given: the lines start at 0 - fill the rates in.", false);
        }
        var current = form.GetLines();
        // A line counts as untouched when its description is empty and its rate is 0, whatever its
        // quantity.
        var untouched = current.OfType<JsonObject>().All(l => Values.Text(l, "description").Length == 0
            && Values.Number(l, "rate") == 0);
        // An empty sheet also counts as untouched, since All is true on no lines. Example: three
        // typed lines give template lines numbered from 4; an untouched sheet numbers them from 1.
        var startSortOrder = untouched ? 1 : current.Count + 1;

        // The server gets the template id, the value and the first sort order. A reply that is not
        // an array adds no lines.
        var fetched = await form.PostJson(
            "api/v1/proposals/template-lines",
            new JsonObject
            {
                ["templateId"] = Values.Int(template, "id"),
                ["value"] = value,
                ["startSortOrder"] = startSortOrder,
            }) as JsonArray ?? [];

        // Untouched lines are dropped rather than kept, so blank rows never sit ahead of the
        // template lines. Otherwise a copy of the current lines is kept and the fetched ones are
        // appended after it.
        var lines = untouched ? [] : (JsonArray)current.DeepClone();
        // Each fetched node is cloned before it is added, because it still belongs to the fetched
        // array.
        foreach (var line in fetched)
        {
            lines.Add(line?.DeepClone());
        }

        form.SetLines(lines);
    }

    private static async Task AssignToProjectAsync(FormContext form)
    {
        // A project proposal already has its project, so only an express one goes on to the
        // picker.
        if (!form.IsOn("isExpress"))
        {
            form.Say("Only an express proposal (\"Customer not yet entered\") is assigned to a project.", true);
            return;
        }

        // Newest projects are listed first.
        var projects = (await form.All("projects"))
            .OrderByDescending(p => Values.Int(p, "id") ?? 0).ToList();
        if (projects.Count == 0)
        {
            form.Say("There is no project yet - use Convert to project to make the customer and the project.", true);
            return;
        }

        // Labels are the serial and the name. The pick maps back by its position, so identical
        // labels resolve to the first, which is the newest project.
        var names = projects.Select(p =>
            $"{Values.Text(p, "serialNumber")} - {Values.Text(p, "name")}").ToList();
        var choice = await form.Choose("Assign to project", names);
        if (choice is null)
        {
            return;
        }

        // Turning express off shows the Project field and hides the prospect fields. Nothing is
        // saved until the user updates the record.
        form.Set("isExpress", false);
        form.Set("projectId", Values.Int(projects[names.IndexOf(choice)], "id"));
        form.Say($"Assigned to {choice} - Update to save it.", false);
    }

    private static Task RecordAdvanceAsync(FormContext form)
    {
        // An advance receipt needs a saved, non-express proposal with a project. The receipt
        // screen opens prefilled with the advance amount.
        if (form.RecordId == null || form.IsOn("isExpress") || form.Id("projectId") is not { } projectId)
        {
            form.Say("Open a saved proposal that has a project to record its advance.", true);
            return Task.CompletedTask;
        }

        // Opens the receipts route with its fields already filled: the project, this proposal's
        // id, the computed advanceAmount and a remark built from the serial. Example: a total of
        // 250000 at 40% opens with amount 100000.
        form.Open("/contracting/receipts", new JsonObject
        {
            ["projectId"] = projectId,
            ["proposalId"] = form.RecordId,
            ["amount"] = form.Get("advanceAmount")?.DeepClone(),
            ["remarks"] = "ADVANCE - PROPOSAL " + form.Text("serialNumber"),
        });
        return Task.CompletedTask;
    }
}
