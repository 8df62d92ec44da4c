/*
 * Runs the supplier entry page: a searchable grid of suppliers, newest first, and an edit form
 * that is built in code through RenderTreeBuilder. When a supplier is loaded, a fresh database
 * context reads that supplier's purchase bills and supplier-payment expenses into two lists. The
 * form shows those lists below itself, but only while editing. CSV import matches each row to a
 * stored supplier by serial and then by name, and either updates that supplier in place or adds a
 * new one. The grid's Active toggle writes only that one column, through its own short-lived
 * context.
 */
namespace Best.Components.Pages.ContractingModule;

using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Supplier master, with the supplier's purchase bills and payments beside it.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/contracting/suppliers")]
[Suppliers.InteractiveNoPrerender]
public class Suppliers : EntryPage<Supplier, ContractingDbContext>
{
    #region ===== Entry screen configuration =====

    protected override string SequenceKey => "Supplier";
    protected override string SerialPrefix => "S";
    protected override string EntityLabel => "supplier";

    /// <summary>
    /// Pairs each validated model field with the CSS selector of its input and is handed to
    /// EntryScreen. The Name selector matches the InputId set in RenderFormItems, so renaming
    /// either one means renaming the other.
    /// </summary>
    private static readonly (string Field, string InputId)[] ValidatedFields =
    [
        ("Name", "#supplierNameInput"),
        ("Email", "#supplierEmailInput"),
        ("Phone", "#supplierPhoneInput"),
        ("Gstin", "#supplierGstinInput"),
    ];

    protected override string DisplayName(Supplier entity) => entity.Name;

    protected override IQueryable<Supplier> ApplySearch(IQueryable<Supplier> query, string text)
    {
        // Escapes the LIKE wildcards by wrapping each in a bracket class, then wraps the text in %
        // for a contains match. "[" is replaced first so the brackets added by the later
        // replacements are not escaped again. For example, "5%_a[" becomes "%5[%][_]a[[]%".
        string pattern = "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
        // A supplier matches when any of the six text columns contains the pattern.
        return query.Where(s => EF.Functions.Like(s.SerialNumber, pattern)
            || EF.Functions.Like(s.Name, pattern)
            || EF.Functions.Like(s.Phone, pattern)
            || EF.Functions.Like(s.Email, pattern)
            || EF.Functions.Like(s.Gstin, pattern)
            || EF.Functions.Like(s.Address, pattern));
    }

    /// <summary>
    /// Newest created first. Id breaks ties between rows with the same CreatedUtc, so the order
    /// stays the same from one query to the next.
    /// </summary>
    protected override IQueryable<Supplier> Query(ContractingDbContext context)
        => context.Suppliers
            .OrderByDescending(s => s.CreatedUtc)
            .ThenByDescending(s => s.Id);
    #endregion

    /// <summary>
    /// Every purchase bill recorded from the loaded supplier (newest first) — the ledger a
    /// supplier's form carries underneath it. Reloaded whenever the open supplier changes.
    /// </summary>
    private List<PurchaseBill> supplierBills = [];

    /// <summary>The payments made to this supplier (newest first).</summary>
    private List<ProjectExpense> supplierPayments = [];

    /// <summary>Back link (serial preserved) appended to the add links of the related panels.</summary>
    private string BackQuery =>
        "&returnUrl=" + Uri.EscapeDataString("/contracting/suppliers?open=" + Uri.EscapeDataString(Entity.SerialNumber ?? string.Empty))
        + "&returnCaption=Suppliers";

    /// <summary>
    /// The returned task is discarded, so the hook returns before the lists fill in. The
    /// StateHasChanged at the end of the load repaints the form once both lists have arrived.
    /// </summary>
    protected override void OnEntityLoaded() => LoadSupplierBillsAsync(Entity.Id);

    private async Task LoadSupplierBillsAsync(int supplierId)
    {
        // Each load uses its own context, disposed at the end, so the lists are detached snapshots
        // rather than entities tracked elsewhere.
        await using ContractingDbContext context = await DbFactory.CreateDbContextAsync();

        // Project is included because the bills panel shows the "Project.Name" column.
        // AsNoTracking fits because these rows are only displayed.
        supplierBills = await context.PurchaseBills.AsNoTracking()
            .Include(b => b.Project)
            .Where(b => b.SupplierId == supplierId)
            .OrderByDescending(b => b.BillDate)
            .ThenByDescending(b => b.Id)
            .ToListAsync();

        // Only SupplierPayment expenses count as payments. PurchaseBill is included for the
        // "Against Bill" column, which reads PurchaseBill.BillNumber.
        supplierPayments = await context.ProjectExpenses.AsNoTracking()
            .Include(e => e.PurchaseBill)
            .Where(e => e.SupplierId == supplierId && e.ExpenseType == ExpenseType.SupplierPayment)
            .OrderByDescending(e => e.ExpenseDate)
            .ThenByDescending(e => e.Id)
            .ToListAsync();

        // Needed because the load finishes outside the render cycle that started it.
        StateHasChanged();
    }

    /// <summary>
    /// Copies only the scalar properties. Navigation collections are not carried into the copy.
    /// </summary>
    protected override Supplier Clone(Supplier source) => new() { Id = source.Id, SerialNumber = source.SerialNumber, CreatedUtc = source.CreatedUtc,
        UpdatedUtc = source.UpdatedUtc, Name = source.Name, Phone = source.Phone, Email = source.Email,
        Gstin = source.Gstin, Address = source.Address, IsActive = source.IsActive };

    /// <summary>
    /// Joins the editable values with "|", so edits to any of them change the string. Serial and
    /// timestamps are left out and cannot make it differ. string.Join writes a null as an empty
    /// segment, so null and "" give the same result. IsActive appears as "True" or "False".
    /// </summary>
    protected override string Fingerprint(Supplier e) => string.Join("|", e.Name, e.Phone, e.Email, e.Gstin, e.Address, e.IsActive);

    #region ===== CSV import =====

    /// <inheritdoc />
    public override bool SupportsImport => true;

    /// <summary>Creates new suppliers, or — when the sheet's serial number or name matches one
    /// already on record — updates that supplier instead; new rows are saved with the given or
    /// the next auto-generated serial. There is no bulk delete.</summary>
    protected override async Task<ImportOutcome> ImportRowsAsync(ContractingDbContext context, CsvTable table)
    {
        // Name is the one column the import requires, under either header alias. Without it the
        // whole file is refused before any row is read.
        if (!table.Has("name", "suppliername"))
            throw new InvalidOperationException("The file must have a Name column.");

        ImportOutcome outcome = new();

        // Loads all suppliers once, tracked by this context, so setting properties on a matched
        // supplier is enough for SaveImportAsync to write the update. Rows added earlier in the
        // same file are not in this list, so later rows are not matched against them.
        List<Supplier> existing = await context.Suppliers.ToListAsync();

        foreach ((int row, List<string> cells) in table.Rows)
        {
            string name = table.Get(cells, "name", "suppliername") ?? string.Empty;
            string? serial = table.Get(cells, "serialno", "serial", "supplierno"); // from the export
            // A serial from an exported sheet wins: it is compared case-insensitively. Only when
            // no serial is given, or none matches, does the name lookup below get a chance.
            Supplier? existingSupplier = !string.IsNullOrEmpty(serial)
                ? existing.FirstOrDefault(s => string.Equals(s.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                : null;
            existingSupplier ??= existing.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            bool isNew = existingSupplier is null;
            Supplier target = existingSupplier ?? new Supplier();

            // Name is always overwritten. A missing cell becomes "" and is left for validation to
            // judge.
            target.Name = name;
            // Each optional field is set only when Get returns a value, so a null keeps the stored
            // value. A blank cell clears the field, because NullIfBlank turns it into null.
            if (table.Get(cells, "phone", "mobile") is { } phone) target.Phone = NullIfBlank(phone);
            if (table.Get(cells, "email") is { } email) target.Email = NullIfBlank(email);
            if (table.Get(cells, "gstin", "gst") is { } gstin) target.Gstin = NullIfBlank(gstin);
            if (table.Get(cells, "address") is { } address) target.Address = NullIfBlank(address);
            // ParseBool yields null for anything it cannot read as a boolean, and in that case
            // IsActive is left as it was.
            if (CsvValues.ParseBool(table.Get(cells, "active", "isactive")) is { } a) target.IsActive = a;

            string? error = CsvValues.FirstValidationError(target);
            // A rejected row is skipped, and the loop carries on with the next row.
            if (error is not null) { await RejectImportRowAsync(context, outcome, row, error, target, serial, true); continue; }

            // New suppliers go through AddImportedRowAsync with the sheet's serial, which may be
            // null. Updates only stamp UpdatedUtc, because the entity is already tracked.
            if (isNew) await AddImportedRowAsync(context, outcome, row, target, serial);
            else { target.UpdatedUtc = DateTime.UtcNow; ImportRowUpdated(outcome, target); }
        }

        // Everything is saved in a single call after all rows are processed.
        await SaveImportAsync(context);
        return outcome;
    }

    /// <summary>
    /// Trims non-blank values and turns blank ones into null. For example, "  abc " gives "abc" and
    /// "   " gives null.
    /// </summary>
    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Sets IsActive on the grid row itself, so the grid shows the new value without a reload.
    /// </summary>
    private async Task ToggleActiveAsync(Supplier item, bool value)
    {
        item.IsActive = value;

        await using ContractingDbContext context = await DbFactory.CreateDbContextAsync();
        // Attach starts the entity as unchanged, and marking only IsActive makes the UPDATE write
        // that single column. Other values held by the grid row are not sent.
        context.Suppliers.Attach(item);
        context.Entry(item).Property(s => s.IsActive).IsModified = true;
        await context.SaveChangesAsync();

        // Produces a message such as: S12 "Acme" marked inactive.
        ShowSuccess($"{item.SerialNumber} \"{item.Name}\" marked {(value ? "active" : "inactive")}.");
    }
    #endregion

    /// <summary>
    /// Defines the export sheet's headers and their order; "Serial No" and "Name" carry the values
    /// the import reads back to match rows.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Serial No", e => e.SerialNumber),
        Col("Name", e => e.Name),
        Col("Phone", e => e.Phone),
        Col("Email", e => e.Email),
        Col("GSTIN", e => e.Gstin),
        Col("Address", e => e.Address),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    #region ===== Layout =====

    /// <summary>
    /// Hands the whole screen to EntryScreen, passing this page as the IEntryScreen together with
    /// the fragments for the form and for the grid columns.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntryScreen>(0);
        builder.AddComponentParameter(1, "Title", "Suppliers");
        builder.AddComponentParameter(2, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(3, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(4, "Fields", (RenderFragment)RenderFields);
        builder.AddAttribute(5, "Columns", (RenderFragment)RenderGridColumns);
        builder.CloseComponent();
    }

    /// <summary>The supplier form, followed (while editing) by its bills and payments.</summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderFormItems);
        builder.CloseComponent();

        // A supplier that has not been saved has no Id to filter by, so the related panels appear
        // only while editing.
        if (!IsEditing)
            return;

        // Sequence numbers step by ten so each panel's parameters use their own range and Blazor's
        // diffing stays stable.
        builder.OpenComponent<RelatedRecordsPanel<PurchaseBill>>(10);
        builder.AddComponentParameter(11, "Title", "Purchase Bills");
        // The add link prefills the supplier and appends BackQuery, so the bill page can return to
        // this supplier.
        builder.AddComponentParameter(12, "AddHref", $"/contracting/purchase-bills?supplierId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(13, "AddTitle", "Add a purchase bill from this supplier");
        builder.AddComponentParameter(14, "Items", (IReadOnlyList<PurchaseBill>)supplierBills);
        builder.AddComponentParameter(15, "DateSelector", (Func<PurchaseBill, DateTime>)(b => b.BillDate));
        builder.AddComponentParameter(16, "AmountSelector", (Func<PurchaseBill, decimal>)(b => b.Amount));
        // Column sequences inside the fragment step by ten because each helper uses up to
        // sequence+4. For example, 20 uses 20 to 24.
        builder.AddAttribute(17, "Columns", (RenderFragment)(columns =>
        {
            AddDateColumn(columns, 0, "BillDate", "Date");
            AddDataColumn(columns, 10, "BillNumber", "Bill No", width: "110px");
            AddDataColumn(columns, 20, "Project.Name", "Project", minWidth: 140);
            AddAmountColumn(columns, 30, "Amount", "Amount", "110px");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RelatedRecordsPanel<ProjectExpense>>(20);
        builder.AddComponentParameter(21, "Title", "Payments Made");
        builder.AddComponentParameter(22, "AddHref", $"/contracting/expenses?supplierId={Entity.Id}{BackQuery}");
        builder.AddComponentParameter(23, "AddTitle", "Record a payment to this supplier");
        builder.AddComponentParameter(24, "Items", (IReadOnlyList<ProjectExpense>)supplierPayments);
        builder.AddComponentParameter(25, "DateSelector", (Func<ProjectExpense, DateTime>)(e => e.ExpenseDate));
        builder.AddComponentParameter(26, "AmountSelector", (Func<ProjectExpense, decimal>)(e => e.Amount));
        builder.AddAttribute(27, "Columns", (RenderFragment)(columns =>
        {
            AddDateColumn(columns, 0, "ExpenseDate", "Date");
            AddDataColumn(columns, 10, "SerialNumber", "Expense No", width: "110px");
            AddDataColumn(columns, 20, "PurchaseBill.BillNumber", "Against Bill", width: "110px");
            AddDataColumn(columns, 30, "Description", minWidth: 140);
            // Passing a null caption leaves the Caption parameter unset, so AmountColumn uses its
            // own default caption.
            AddAmountColumn(columns, 40, "Amount", null, "110px");
        }));
        builder.CloseComponent();
    }

    private void RenderFormItems(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", "Serial No");
        builder.AddComponentParameter(2, "ColSpanMd", 4);
        // The layout item's context argument is ignored. Each item only needs the inner fragment
        // that renders its editor.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => input =>
        {
            input.OpenComponent<DxTextBox>(0);
            input.AddComponentParameter(1, "InputId", SerialInputId);
            input.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter to open it");
            input.AddComponentParameter(3, "Text", Entity.SerialNumber);
            // Text, TextChanged and TextExpression together form a two-way binding. The expression
            // names the bound property for the form's validation.
            input.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => Entity.SerialNumber = value));
            input.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            input.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(10);
        builder.AddComponentParameter(11, "Caption", "Name");
        builder.AddComponentParameter(12, "ColSpanMd", 8);
        builder.AddAttribute(13, "ChildContent", (RenderFragment<object>)(_ => input =>
        {
            input.OpenComponent<DxTextBox>(0);
            input.AddComponentParameter(1, "InputId", "supplierNameInput");
            input.AddComponentParameter(2, "CssClass", "required-field");
            input.AddComponentParameter(3, "NullText", "#firm or person, as on the bill");
            input.AddComponentParameter(4, "Text", Entity.Name);
            input.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, (string value) => Entity.Name = value));
            input.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
            input.CloseComponent();

            // Shows the validation message tied to Entity.Name, under the name box.
            input.OpenComponent<ValidationMessage<string>>(7);
            input.AddComponentParameter(8, "For", (Expression<Func<string>>)(() => Entity.Name));
            input.CloseComponent();
        }));
        builder.CloseComponent();

        // Phone, email, GSTIN and address are bound through one shared component, each as a value,
        // change callback and expression triple. IdPrefix "supplier" is passed in to build their
        // input ids.
        builder.OpenComponent<PartyContactFields>(20);
        builder.AddComponentParameter(21, "IdPrefix", "supplier");
        builder.AddComponentParameter(22, "EmailNullText", "#for sending orders");
        builder.AddComponentParameter(23, "Phone", Entity.Phone);
        builder.AddComponentParameter(24, "PhoneChanged", EventCallback.Factory.Create<string>(this, (string value) => Entity.Phone = value));
        builder.AddComponentParameter(25, "PhoneExpression", (Expression<Func<string>>)(() => Entity.Phone));
        builder.AddComponentParameter(26, "Email", Entity.Email);
        builder.AddComponentParameter(27, "EmailChanged", EventCallback.Factory.Create<string>(this, (string value) => Entity.Email = value));
        builder.AddComponentParameter(28, "EmailExpression", (Expression<Func<string>>)(() => Entity.Email));
        builder.AddComponentParameter(29, "Gstin", Entity.Gstin);
        builder.AddComponentParameter(30, "GstinChanged", EventCallback.Factory.Create<string>(this, (string value) => Entity.Gstin = value));
        builder.AddComponentParameter(31, "GstinExpression", (Expression<Func<string>>)(() => Entity.Gstin));
        builder.AddComponentParameter(32, "Address", Entity.Address);
        builder.AddComponentParameter(33, "AddressChanged", EventCallback.Factory.Create<string>(this, (string value) => Entity.Address = value));
        builder.AddComponentParameter(34, "AddressExpression", (Expression<Func<string>>)(() => Entity.Address));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(40);
        builder.AddComponentParameter(41, "ColSpanMd", 12);
        builder.AddAttribute(42, "ChildContent", (RenderFragment<object>)(_ => input =>
        {
            input.OpenComponent<DxCheckBox<bool>>(0);
            input.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
            input.AddComponentParameter(2, "Checked", Entity.IsActive);
            input.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool value) => Entity.IsActive = value));
            input.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            input.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
            input.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The columns of the suppliers grid.</summary>
    private void RenderGridColumns(RenderTreeBuilder builder)
    {
        AddDataColumn(builder, 0, "SerialNumber", "Serial No", width: "110px");
        AddDataColumn(builder, 10, "Name", minWidth: 160);
        AddDataColumn(builder, 20, "Phone", width: "130px");
        AddDataColumn(builder, 30, "Email", width: "200px");
        AddDataColumn(builder, 40, "Gstin", "GSTIN", width: "150px");
        AddDataColumn(builder, 50, "Address", minWidth: 200);

        builder.OpenComponent<ActiveColumn>(60);
        builder.AddComponentParameter(61, "Width", "90px");
        // The toggle carries the row as an object, so the cast relies on this grid holding only
        // Supplier rows.
        builder.AddComponentParameter(62, "OnToggle", EventCallback.Factory.Create<ActiveChange>(this,
            (ActiveChange change) => ToggleActiveAsync((Supplier)change.Item, change.IsActive)));
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(70);
        builder.CloseComponent();
    }

    /// <summary>
    /// Optional parameters are added only when supplied, but each keeps its fixed offset from
    /// sequence. The sequence numbers for a given parameter therefore stay the same whether or not
    /// the others are present.
    /// </summary>
    private static void AddDataColumn(RenderTreeBuilder builder, int sequence, string fieldName,
        string? caption = null, string? width = null, int? minWidth = null)
    {
        builder.OpenComponent<DxGridDataColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "FieldName", fieldName);
        if (caption is not null) builder.AddComponentParameter(sequence + 2, "Caption", caption);
        if (width is not null) builder.AddComponentParameter(sequence + 3, "Width", width);
        if (minWidth is not null) builder.AddComponentParameter(sequence + 4, "MinWidth", minWidth.Value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Date columns always carry a caption, so no optional handling is needed.
    /// </summary>
    private static void AddDateColumn(RenderTreeBuilder builder, int sequence, string fieldName, string caption)
    {
        builder.OpenComponent<DateColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "FieldName", fieldName);
        builder.AddComponentParameter(sequence + 2, "Caption", caption);
        builder.CloseComponent();
    }

    /// <summary>
    /// Width is required here, while caption is optional.
    /// </summary>
    private static void AddAmountColumn(RenderTreeBuilder builder, int sequence, string fieldName, string? caption, string width)
    {
        builder.OpenComponent<AmountColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "FieldName", fieldName);
        if (caption is not null) builder.AddComponentParameter(sequence + 2, "Caption", caption);
        builder.AddComponentParameter(sequence + 3, "Width", width);
        builder.CloseComponent();
    }

    /// <summary>Renders the page interactively, without prerendering.</summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
    #endregion
}
