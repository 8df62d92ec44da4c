/*
 * Provides the page for recording money paid to suppliers: an entry form above a grid of saved
 * payouts, built on PosEntryPage, which this class fills in through overrides. BuildRenderTree
 * hands the page itself to EntryScreen as IEntryScreen, together with the fields to validate and
 * two render fragments, one for the form and one for the grid columns. Two fields are shared
 * across loading, editing and saving: the supplier list and the picked supplier's outstanding
 * balance. The outstanding balance is recomputed when data loads, when an entity is loaded, when
 * the supplier changes and after each save. On save, ValidateBeforeSaveAsync can veto.
 * PrepareForSave then normalises the entity, and AfterSavedAsync posts it to the books before
 * refreshing the balance.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Best.Components.Pages;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// <c>payout (money paid to a supplier)</c> entry surface - <see cref="PosEntryPage{TEntity}"/>
/// super-class. The form sits above a read-only grid of saved payouts, and every save is posted
/// to the books.
/// </summary>
/// <remarks>
/// <para>
/// The entry panel: Payment No, Date, Supplier and the payment Amount on one row, then Mode, an
/// optional Reference (cheque or bank transfer reference) and Notes. Once a supplier is picked,
/// its current Outstanding balance (for an existing payout it already includes that payout)
/// appears below the form.
/// </para>
/// </remarks>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/supplier-payments")]
[NoPrerenderRenderMode]
public class PosSupplierPayments : PosEntryPage<PosSupplierPayment>
{
    /// <summary>fields validated before saving; the first one jumps when empty</summary>
    private static readonly (string Field, string InputSelector)[] ValidatedFields =
    [
        (nameof(PosSupplierPayment.SupplierId), "#supplierPaymentSupplierInput"),
        (nameof(PosSupplierPayment.Amount), "#supplierPaymentAmountInput")
    ];

    /// <inheritdoc/>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Payment No", e => e.SerialNumber),
        Col("Date", e => e.DocumentDate),
        Col("Supplier", e => e.Supplier?.Name),
        Col("Amount", e => e.Amount),
        Col("Mode", e => PosTotals.Label(e.PaymentMode)),
        Col("Reference", e => e.PaymentReference),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// Every supplier, inactive ones included, sorted by name and loaded untracked in
    /// OnLoadedAsync. SupplierChoices filters it for the picker, and DisplayName falls back on it
    /// when a payout's Supplier navigation is not loaded.
    /// </summary>
    private List<PosSupplier> suppliers = [];
    /// <summary>
    /// Balance still owed to the supplier in Entity.SupplierId. It is 0 when no supplier is picked
    /// or when SupplierBalancesAsync returns no row. Only RenderFields reads it, as the badge text.
    /// </summary>
    private decimal outstanding;

    /// <summary>
    /// The supplier picker's choices - every active supplier, plus the saved payout's own
    /// supplier when it is no longer active, so an existing payout can still be reopened for
    /// editing instead of being silently re-targeted to the first active supplier.
    /// </summary>
    private IEnumerable<PosSupplier> SupplierChoices =>
        suppliers.Where(s => s.IsActive || s.Id == Entity.SupplierId);

    /// <inheritdoc/>
    protected override string SequenceKey => nameof(PosSupplierPayment);
    /// <inheritdoc/>
    protected override string SerialPrefix => "SP";
    /// <inheritdoc/>
    protected override string EntityLabel => "supplier payment";

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only NotFoundContent and stops. That branch uses sequence 0, so
        // its frame never shares a sequence number with the EntryScreen branch.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // EntryScreen gets the page as IEntryScreen, the ValidatedFields table, and the form and
        // grid as separate RenderFragments. It owns the layout around them.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Supplier Payments");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)RenderFields);
        builder.AddAttribute(6, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    /// <summary>The entry form and, once a supplier is picked, what is still owed to it.</summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderFormItems);
        builder.CloseComponent();

        // The outstanding panel appears only once SupplierId is above 0. For a saved payout (Id >
        // 0) the caption becomes "Owed to this supplier now:", and for a new one it is "Owed to
        // this supplier:". The badge uses Warn for any positive amount and Muted for zero or
        // below. For example, 1234.5 shows as 1,234.50 under an English culture.
        if (Entity.SupplierId > 0)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-items-center gap-2 mt-2");
            builder.AddAttribute(6, "id", "supplierPaymentOutstanding");
            builder.OpenElement(7, "span");
            builder.AddContent(8, "Owed to this supplier");
            builder.AddContent(9, Entity.Id > 0 ? " now" : null);
            builder.AddContent(10, ":");
            builder.CloseElement();
            builder.OpenComponent<StatusBadge>(11);
            builder.AddComponentParameter(12, "Tone", outstanding > 0 ? BadgeTone.Warn : BadgeTone.Muted);
            builder.AddComponentParameter(13, "Text", outstanding.ToString("N2"));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Column spans add up to 12 per row: Payment No 2 + Date 2 + Supplier 5 + Amount 3 on the
    /// first row, then Mode 3 + Reference 3 + Notes 6 on the second. Changing one width moves
    /// fields between rows. Each item sits in its own region, so sequence numbers inside every item
    /// start again at 0.
    /// </summary>
    private void RenderFormItems(RenderTreeBuilder builder)
    {
        AddItem(builder, 0, "Payment No", 2, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            item.AddComponentParameter(1, "InputId", SerialInputId);
            item.AddComponentParameter(2, "NullText", "#auto on save");
            Bind(item, 3, "Text", Entity.SerialNumber, value => Entity.SerialNumber = value, () => Entity.SerialNumber);
            item.CloseComponent();
        });

        AddItem(builder, 1, "Date", 2, item =>
        {
            item.OpenComponent<AppDateEdit<DateTime>>(0);
            item.AddComponentParameter(1, "InputId", "supplierPaymentDateInput");
            item.AddComponentParameter(2, "ShowValidationIcon", (bool?)true);
            Bind(item, 3, "Date", Entity.DocumentDate, value => Entity.DocumentDate = value, () => Entity.DocumentDate);
            item.CloseComponent();
        });

        AddItem(builder, 2, "Supplier", 5, item =>
        {
            // The supplier picker does not use Bind, because a change must also refresh the
            // balance. ValueChanged stores the id first and then awaits SupplierPickedAsync, which
            // reads Entity.SupplierId. ValueExpression points at the same property as the
            // ValidationMessage below, so validation errors attach to this editor. Added reloads
            // the lookups after a quick add so the new supplier appears in SupplierChoices.
            item.OpenComponent<LookupComboBox<PosSupplier>>(0);
            item.AddComponentParameter(1, "Data", SupplierChoices);
            item.AddComponentParameter(2, "InputId", "supplierPaymentSupplierInput");
            item.AddComponentParameter(3, "NullText", "#who was paid - + to add one");
            item.AddComponentParameter(4, "ItemLabel", "supplier");
            item.AddComponentParameter(5, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            item.AddComponentParameter(6, "Value", Entity.SupplierId);
            item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
            {
                Entity.SupplierId = value;
                await SupplierPickedAsync();
            }));
            item.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.SupplierId));
            // The combo box supplies its own "saved" callback. This fragment passes it to
            // PosPartyQuickAdd as OnSaved, so a supplier created there is reported back to the
            // picker.
            item.AddAttribute(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => quickAdd =>
            {
                quickAdd.OpenComponent<PosPartyQuickAdd<PosSupplier>>(0);
                quickAdd.AddComponentParameter(1, "OnSaved", saved);
                quickAdd.CloseComponent();
            }));
            item.CloseComponent();
            AddValidationMessage(item, 10, () => Entity.SupplierId);
        });

        AddItem(builder, 3, "Amount", 3, item =>
        {
            // The spin editor blocks negative amounts. The validation message uses sequence 10
            // because Bind below takes 7, 8 and 9 (Value, ValueChanged, ValueExpression), and
            // AddValidationMessage then uses 10 and 11.
            item.OpenComponent<DxSpinEdit<decimal>>(0);
            item.AddComponentParameter(1, "MinValue", 0m);
            item.AddComponentParameter(2, "MaxValue", 9999999999999m);
            item.AddComponentParameter(3, "DisplayFormat", "N2");
            item.AddComponentParameter(4, "ShowSpinButtons", false);
            item.AddComponentParameter(5, "InputId", "supplierPaymentAmountInput");
            item.AddComponentParameter(6, "CssClass", "amount-field required-field");
            Bind(item, 7, "Value", Entity.Amount, value => Entity.Amount = value, () => Entity.Amount);
            item.CloseComponent();
            AddValidationMessage(item, 10, () => Entity.Amount);
        });

        AddItem(builder, 4, "Mode", 3, item =>
        {
            // Mode is bound with only Value and ValueChanged, with no expression, so it has no
            // field-level validation message. Invalid modes are rejected by
            // ValidateBeforeSaveAsync instead.
            item.OpenComponent<PosModeBox>(0);
            item.AddComponentParameter(1, "InputId", "supplierPaymentModeInput");
            item.AddComponentParameter(2, "Value", Entity.PaymentMode);
            item.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<PaymentMode>(this, value => Entity.PaymentMode = value));
            item.CloseComponent();
        });

        AddItem(builder, 5, "Reference", 3, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            item.AddComponentParameter(1, "InputId", "supplierPaymentReferenceInput");
            item.AddComponentParameter(2, "NullText", "#cheque / transfer reference");
            Bind(item, 3, "Text", Entity.PaymentReference, value => Entity.PaymentReference = value, () => Entity.PaymentReference);
            item.CloseComponent();
        });

        AddItem(builder, 6, "Notes", 6, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            item.AddComponentParameter(1, "InputId", "supplierPaymentNotesInput");
            item.AddComponentParameter(2, "NullText", "#optional");
            Bind(item, 3, "Text", Entity.Notes, value => Entity.Notes = value, () => Entity.Notes);
            item.CloseComponent();
        });
    }

    /// <summary>The read-only grid of saved payouts.</summary>
    private static void RenderColumns(RenderTreeBuilder builder)
    {
        // The "Supplier.Name" field path relies on Query including Supplier. The Mode column has
        // no FieldName, so it renders PosTotals.Label from the row item, and sorting on it is
        // switched off. AuditColumns adds its columns last.
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Payment No");
        builder.AddComponentParameter(4, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 1);
        builder.AddComponentParameter(7, "FieldName", "DocumentDate");
        builder.AddComponentParameter(8, "Caption", "Date");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(9);
        builder.AddComponentParameter(10, "VisibleIndex", 2);
        builder.AddComponentParameter(11, "FieldName", "Supplier.Name");
        builder.AddComponentParameter(12, "Caption", "Supplier");
        builder.AddComponentParameter(13, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(14);
        builder.AddComponentParameter(15, "VisibleIndex", 3);
        builder.AddComponentParameter(16, "FieldName", "Amount");
        builder.AddComponentParameter(17, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(18);
        builder.AddComponentParameter(19, "VisibleIndex", 4);
        builder.AddComponentParameter(20, "Caption", "Mode");
        builder.AddComponentParameter(21, "Width", "170px");
        builder.AddComponentParameter(22, "AllowSort", (bool?)false);
        builder.AddAttribute(23, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, PosTotals.Label(((PosSupplierPayment)context.DataItem).PaymentMode))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(24);
        builder.AddComponentParameter(25, "VisibleIndex", 5);
        builder.AddComponentParameter(26, "FieldName", "PaymentReference");
        builder.AddComponentParameter(27, "Caption", "Reference");
        builder.AddComponentParameter(28, "Width", "150px");
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(29);
        builder.CloseComponent();
    }

    /// <summary>One captioned form item, in its own sequence region.</summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string caption, int columns, RenderFragment content)
    {
        // Opening a region gives each item a separate sequence space, so the caller's sequence
        // picks only the region and every content fragment may number from 0. The form layout
        // item's context argument is ignored.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", columns);
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Two-way binds an editor's <paramref name="name"/> parameter to a form field.</summary>
    private void Bind<T>(RenderTreeBuilder builder, int sequence, string name, T value, Action<T> setter,
        Expression<Func<T>> expression)
    {
        // Emits three parameters at sequence, sequence + 1 and sequence + 2: for example Text,
        // TextChanged and TextExpression. The caller must leave the next two numbers free. The
        // setter callback is created on this component, so a change re-renders the page.
        builder.AddComponentParameter(sequence, name, value);
        builder.AddComponentParameter(sequence + 1, name + "Changed", EventCallback.Factory.Create(this, setter));
        builder.AddComponentParameter(sequence + 2, name + "Expression", expression);
    }

    private static void AddValidationMessage<T>(RenderTreeBuilder builder, int sequence, Expression<Func<T>> field)
    {
        builder.OpenComponent<ValidationMessage<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <inheritdoc/>
    protected override string DisplayName(PosSupplierPayment entity) =>
        entity.Supplier?.Name ?? suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.Name ??
        entity.SerialNumber;

    /// <inheritdoc/>
    protected override PosSupplierPayment CreateNew() => new()
    {
        DocumentDate = Today,
        PaymentMode = PaymentMode.BankTransfer
    };

    /// <inheritdoc/>
    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        // Supplier lookups are read-only, so no change tracking is needed. The balance is taken
        // from the first row returned for the entity's supplier, falling back to 0.
        suppliers = await context.Suppliers.AsNoTracking().OrderBy(s => s.Name).ToListAsync();
        outstanding = Entity.SupplierId > 0
            ? (await PosBooks.SupplierBalancesAsync(context, Entity.SupplierId))
              .FirstOrDefault()?.Outstanding ?? 0
            : 0;
    }

    /// <inheritdoc/>
    protected override void OnEntityLoaded() => _ = SupplierPickedAsync();

    /// <summary>
    /// The supplier picker changed (or a payout was opened) - refresh that supplier's
    /// outstanding. The edit form binds directly to <see cref="PosEntryPage{TEntity}.Entity"/>,
    /// so this reads the not-yet-saved supplier.
    /// </summary>
    private async Task SupplierPickedAsync()
    {
        // A disabled page skips the database. The method runs from UI events and fire-and-forget
        // from OnEntityLoaded, so it creates and disposes its own context rather than borrowing
        // one.
        if (Disabled) { return; }
        await using var context = await DbFactory.CreateDbContextAsync();
        outstanding = Entity.SupplierId > 0
            ? (await PosBooks.SupplierBalancesAsync(context, Entity.SupplierId))
              .FirstOrDefault()?.Outstanding ?? 0
            : 0;
        // StateHasChanged goes through InvokeAsync because callers do not await this method on the
        // render dispatcher, as with the discarded task from OnEntityLoaded.
        await InvokeAsync(StateHasChanged);
    }

    /// <inheritdoc/>
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Credit and Salary are PaymentMode values that PosModeBox may offer, but a payout records
        // money actually handed over, so only a concrete mode may be saved; returning false stops
        // the save.
        if (Entity.PaymentMode is PaymentMode.Credit or PaymentMode.Salary)
        {
            // ShowError tells the user which modes are accepted. Returning false then ends the
            // save before anything is written.
            ShowError("Pick how the money was paid - cash, card, UPI, cheque, demand draft or bank transfer.");
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    /// <inheritdoc/>
    protected override void PrepareForSave(PosSupplierPayment entity)
    {
        // Base preparation runs first, and then the date is cut to midnight, so 14:30 on a day is
        // stored as 00:00 of that day. Fingerprint also uses DocumentDate.Date, so a time-of-day
        // difference never counts as an edit. Clearing Supplier leaves SupplierId as the only link
        // to the supplier carried into the save.
        base.PrepareForSave(entity);
        entity.DocumentDate = entity.DocumentDate.Date;
        entity.Supplier = null;
    }

    /// <inheritdoc/>
    protected override async Task AfterSavedAsync(PosSupplierPayment entity, bool wasEditing)
    {
        // The payout is posted to the books under "payment" with its saved Id. Only after that is
        // the outstanding figure re-read, so the refreshed badge is computed after the posting.
        await PostToBooksAsync("payment", entity.Id);
        await SupplierPickedAsync();
    }

    /// <inheritdoc/>
    protected override IQueryable<PosSupplierPayment> ApplySearch(IQueryable<PosSupplierPayment> query, string text)
    {
        // LikePattern comes from the base page. The pattern is matched against serial number,
        // supplier name and reference only, so text that appears only in Notes finds nothing.
        var pattern = LikePattern(text);
        return query.Where(p =>
            EF.Functions.Like(p.SerialNumber, pattern) ||
            EF.Functions.Like(p.Supplier.Name, pattern) ||
            EF.Functions.Like(p.PaymentReference, pattern));
    }

    /// <inheritdoc/>
    protected override IQueryable<PosSupplierPayment> Query(PointOfSaleDbContext context) =>
        context.SupplierPayments.Include(p => p.Supplier)
            .OrderByDescending(p => p.DocumentDate).ThenByDescending(p => p.Id);

    /// <inheritdoc/>
    protected override PosSupplierPayment Clone(PosSupplierPayment s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        DocumentDate = s.DocumentDate, SupplierId = s.SupplierId, Amount = s.Amount,
        PaymentMode = s.PaymentMode, PaymentReference = s.PaymentReference, Notes = s.Notes
    };

    /// <inheritdoc/>
    protected override string Fingerprint(PosSupplierPayment e) =>
        string.Join("|", e.DocumentDate.Date, e.SupplierId, e.Amount, e.PaymentMode,
            e.PaymentReference, e.Notes);

    /// <summary>
    /// This is the attribute behind [NoPrerenderRenderMode] on the page. It selects interactive
    /// rendering with prerendering turned off.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
