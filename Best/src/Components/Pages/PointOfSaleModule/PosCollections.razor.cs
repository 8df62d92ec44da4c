/*
 * Builds the customer collections entry page in code rather than markup, handing its form fields
 * and grid columns to EntryScreen as render fragments. The page keeps three pieces of state: the
 * customer list, the chosen customer's outstanding total and that customer's open bills.
 * LoadMoneyAsync refreshes the last two from PosBooks whenever the entry loads, the customer
 * changes or a save completes. Picking a bill copies its remaining balance into Amount. Saving
 * goes through three steps in turn: a PosBooks problem check, counter shift assignment for new
 * rows, then stripping navigations before the base page writes and the entry is posted to the
 * books.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Collections from customers, taken either against one of their open bills or on account.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route("/point-of-sale/collections")]
[PosCollections.InteractiveNoPrerender]
public class PosCollections : PosEntryPage<PosCollection>
{
    /// <summary>
    /// Each pair links a model property to the selector of the input rendered for it in
    /// BuildFormItems; "#collectionCustomerInput" and "#collectionAmountInput" match the InputId
    /// values given to the customer combo and the amount spin edit.
    /// </summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        ("CustomerId", "#collectionCustomerInput"),
        ("Amount", "#collectionAmountInput")
    ];

    /// <summary>
    /// Holds every customer, inactive ones included, sorted by name; CustomerChoices narrows it for
    /// the combo, and DisplayName looks names up in it.
    /// </summary>
    private List<PosCustomer> customers = [];
    /// <summary>
    /// Open bills of the current customer that are not in Card mode; empty while no customer is
    /// chosen. It feeds the bill combo, the bill balance badge and BillPicked.
    /// </summary>
    private List<BillBalance> billChoices = [];
    /// <summary>
    /// Total owed by the current customer, or 0 when no customer is chosen or PosBooks returns no
    /// balance row.
    /// </summary>
    private decimal outstanding;

    /// <summary>
    /// Each column pairs an export header with a value selector; the ?. on Customer and SaleBill
    /// exports null for rows whose navigation is not loaded or has no bill, and Mode uses the same
    /// PosTotals label as the grid column.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Collection No", e => e.SerialNumber),
        Col("Date", e => e.DocumentDate),
        Col("Customer", e => e.Customer?.Name),
        Col("Against bill", e => e.SaleBill?.SerialNumber),
        Col("Amount", e => e.Amount),
        Col("Mode", e => PosTotals.Label(e.PaymentMode)),
        Col("Reference", e => e.PaymentReference),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only NotFoundContent, so none of the fields, columns or balance
        // strip appear.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Collections");
        // The page passes itself as IEntryScreen, and the fields and columns go in as fragments
        // bound to methods, so they read Entity when EntryScreen renders them.
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        // The balance strip appears only after a customer is chosen; a new entry starts with
        // CustomerId 0 and shows no strip.
        if (Entity.CustomerId > 0)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex align-items-center gap-2 mt-2");
            builder.AddAttribute(6, "id", "collectionOutstanding");
            builder.OpenElement(7, "span");
            builder.AddContent(8, "Owed by this customer");
            // A saved entry reads "Owed by this customer now:", a new one "Owed by this
            // customer:"; adding null content renders nothing.
            builder.AddContent(9, Entity.Id > 0 ? " now" : null);
            builder.AddContent(10, ":");
            builder.CloseElement();
            builder.OpenComponent<StatusBadge>(11);
            // Anything above zero is shown as a warning, zero or less as ok; N2 gives two decimals
            // with group separators, so 1234.5 shows as 1,234.50 in a culture that groups by
            // commas.
            builder.AddComponentParameter(12, "Tone", outstanding > 0 ? BadgeTone.Warn : BadgeTone.Ok);
            builder.AddComponentParameter(13, "Text", outstanding.ToString("N2"));
            builder.CloseComponent();

            // The bill badge needs the entry's bill to be among the loaded choices; a bill no
            // longer owing or paid by card is not in the list, so its badge is left out.
            var picked = billChoices.FirstOrDefault(b => b.BillId == Entity.SaleBillId);
            if (picked is not null)
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "ms-3");
                builder.AddContent(16, "Left on bill ");
                builder.AddContent(17, picked.Number);
                builder.AddContent(18, ":");
                builder.CloseElement();
                builder.OpenComponent<StatusBadge>(19);
                builder.AddComponentParameter(20, "Tone", BadgeTone.Danger);
                builder.AddComponentParameter(21, "Text", picked.Balance.ToString("N2"));
                builder.AddComponentParameter(22, "Id", "collectionBillBalance");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // Items step by 10 because AddItem uses four sequence numbers from the one it is given;
        // each item's own content numbers from 0 in its own fragment.
        AddItem(builder, 0, "Collection No", 2, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            item.AddComponentParameter(1, "InputId", SerialInputId);
            item.AddComponentParameter(2, "NullText", "#auto on save");
            item.AddComponentParameter(3, "Text", Entity.SerialNumber);
            item.AddComponentParameter(4, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            item.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            item.CloseComponent();
        });

        AddItem(builder, 10, "Date", 2, item =>
        {
            item.OpenComponent<AppDateEdit<DateTime>>(0);
            item.AddComponentParameter(1, "InputId", "collectionDateInput");
            item.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
            item.AddComponentParameter(3, "Date", Entity.DocumentDate);
            item.AddComponentParameter(4, "DateChanged",
                EventCallback.Factory.Create<DateTime>(this, value => Entity.DocumentDate = value));
            item.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DocumentDate));
            item.CloseComponent();
        });

        AddItem(builder, 20, "Customer", 4, item =>
        {
            item.OpenComponent<LookupComboBox<PosCustomer>>(0);
            // CustomerChoices keeps inactive customers out of the list, except the one already on
            // this collection, so an old entry still shows its customer.
            item.AddComponentParameter(1, "Data", CustomerChoices);
            item.AddComponentParameter(2, "InputId", "collectionCustomerInput");
            item.AddComponentParameter(3, "NullText", "#who paid - + to add one");
            item.AddComponentParameter(4, "ItemLabel", "customer");
            // After the quick-add panel saves a customer, the lookups are reloaded; the new id
            // passed to the callback is not used here.
            item.AddComponentParameter(5, "Added",
                EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            item.AddComponentParameter(6, "Value", Entity.CustomerId);
            // CustomerId must be set before CustomerChangedAsync runs, because that call clears
            // the bill and loads balances for whatever id is on the entry at that moment.
            item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
            {
                Entity.CustomerId = value;
                await CustomerChangedAsync();
            }));
            item.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.CustomerId));
            // The combo hands its own saved callback to this fragment, which forwards it to
            // PosPartyQuickAdd as OnSaved.
            item.AddAttribute(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => quickAdd =>
            {
                quickAdd.OpenComponent<PosPartyQuickAdd<PosCustomer>>(0);
                quickAdd.AddComponentParameter(1, "OnSaved", EventCallback.Factory.Create(this, saved));
                quickAdd.CloseComponent();
            }));
            item.CloseComponent();
            item.OpenComponent<ValidationMessage<int>>(10);
            item.AddComponentParameter(11, "For", (Expression<Func<int>>)(() => Entity.CustomerId));
            item.CloseComponent();
        });

        // Balances are loaded for the chosen customer's open bills only.
        AddItem(builder, 30, "Against bill", 4, item =>
        {
            // The value type is int?, so an empty combo leaves SaleBillId null and the collection
            // is taken on account; validation is switched off for this input.
            item.OpenComponent<DxComboBox<BillBalance, int?>>(0);
            item.AddComponentParameter(1, "Data", (IEnumerable<BillBalance>)billChoices);
            item.AddComponentParameter(2, "TextFieldName", "Display");
            item.AddComponentParameter(3, "ValueFieldName", nameof(BillBalance.BillId));
            item.AddComponentParameter(4, "Value", Entity.SaleBillId);
            item.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<int?>(this, id => BillPicked(id)));
            item.AddComponentParameter(6, "InputId", "collectionBillInput");
            item.AddComponentParameter(7, "ValidationEnabled", (bool?)false);
            item.AddComponentParameter(8, "NullText", "#not for one bill - it comes off the oldest");
            item.AddComponentParameter(9, "FilteringMode", DataGridFilteringMode.Contains);
            item.AddComponentParameter(10, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.CloseComponent();
        });

        AddItem(builder, 40, "Amount", 3, item =>
        {
            // The amount is held between 0 and 9999999999999 with two-decimal display; its
            // ValidationMessage below shows errors bound to Entity.Amount.
            item.OpenComponent<DxSpinEdit<decimal>>(0);
            item.AddComponentParameter(1, "MinValue", 0m);
            item.AddComponentParameter(2, "MaxValue", 9999999999999m);
            item.AddComponentParameter(3, "DisplayFormat", "N2");
            item.AddComponentParameter(4, "ShowSpinButtons", false);
            item.AddComponentParameter(5, "InputId", "collectionAmountInput");
            item.AddComponentParameter(6, "CssClass", "amount-field required-field");
            item.AddComponentParameter(7, "Value", Entity.Amount);
            item.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => Entity.Amount = value));
            item.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.Amount));
            item.CloseComponent();
            item.OpenComponent<ValidationMessage<decimal>>(10);
            item.AddComponentParameter(11, "For", (Expression<Func<decimal>>)(() => Entity.Amount));
            item.CloseComponent();
        });

        AddItem(builder, 50, "Mode", 3, item =>
        {
            // No value expression is given for the mode box, and no validation message is rendered
            // for it.
            item.OpenComponent<PosModeBox>(0);
            item.AddComponentParameter(1, "InputId", "collectionModeInput");
            item.AddComponentParameter(2, "Value", Entity.PaymentMode);
            item.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<PaymentMode>(this, value => Entity.PaymentMode = value));
            item.CloseComponent();
        });

        AddItem(builder, 60, "Reference", 3, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            item.AddComponentParameter(1, "InputId", "collectionReferenceInput");
            item.AddComponentParameter(2, "NullText", "#cheque / slip / UPI reference");
            item.AddComponentParameter(3, "Text", Entity.PaymentReference);
            item.AddComponentParameter(4, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.PaymentReference = value));
            item.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.PaymentReference));
            item.CloseComponent();
        });

        AddItem(builder, 70, "Notes", 3, item =>
        {
            item.OpenComponent<DxTextBox>(0);
            item.AddComponentParameter(1, "InputId", "collectionNotesInput");
            item.AddComponentParameter(2, "NullText", "#optional");
            item.AddComponentParameter(3, "Text", Entity.Notes);
            item.AddComponentParameter(4, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
            item.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
            item.CloseComponent();
        });
    }

    /// <summary>
    /// Uses sequence through sequence + 3, which is why callers space their items 10 apart; the
    /// ChildContent fragment ignores its context argument and always returns the same content.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan,
        RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Caption", caption);
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Columns take blocks of 10 sequence numbers and VisibleIndex 0 to 6 in order, with the
        // audit columns added last.
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Collection No");
        builder.AddComponentParameter(4, "Width", "125px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 1);
        builder.AddComponentParameter(12, "FieldName", "DocumentDate");
        builder.AddComponentParameter(13, "Caption", "Date");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(20);
        builder.AddComponentParameter(21, "VisibleIndex", 2);
        builder.AddComponentParameter(22, "FieldName", "Customer.Name");
        builder.AddComponentParameter(23, "Caption", "Customer");
        builder.AddComponentParameter(24, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(30);
        builder.AddComponentParameter(31, "VisibleIndex", 3);
        builder.AddComponentParameter(32, "FieldName", "SaleBill.SerialNumber");
        builder.AddComponentParameter(33, "Caption", "Against bill");
        builder.AddComponentParameter(34, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(40);
        builder.AddComponentParameter(41, "VisibleIndex", 4);
        builder.AddComponentParameter(42, "FieldName", "Amount");
        builder.AddComponentParameter(43, "Width", "130px");
        builder.CloseComponent();

        // This column has no FieldName; its cell text comes from the template and sorting is
        // turned off.
        builder.OpenComponent<DxGridDataColumn>(50);
        builder.AddComponentParameter(51, "VisibleIndex", 5);
        builder.AddComponentParameter(52, "Caption", "Mode");
        builder.AddComponentParameter(53, "Width", "170px");
        builder.AddComponentParameter(54, "AllowSort", (bool?)false);
        builder.AddAttribute(55, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, PosTotals.Label(((PosCollection)context.DataItem).PaymentMode))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(60);
        builder.AddComponentParameter(61, "VisibleIndex", 6);
        builder.AddComponentParameter(62, "FieldName", "PaymentReference");
        builder.AddComponentParameter(63, "Caption", "Reference");
        builder.AddComponentParameter(64, "Width", "150px");
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(70);
        builder.CloseComponent();
    }

    /// <summary>Active parties, plus the one that is already on this collection.</summary>
    private IEnumerable<PosCustomer> CustomerChoices =>
        customers.Where(c => c.IsActive || c.Id == Entity.CustomerId);

    protected override string SequenceKey => "PosCollection";
    protected override string SerialPrefix => "RC";
    protected override string EntityLabel => "collection";
    /// <summary>
    /// Falls back in order: the loaded Customer navigation, then a lookup of CustomerId in the
    /// cached customer list, then the serial number. A new entry with CustomerId 7 and no
    /// navigation takes customer 7's name from the list.
    /// </summary>
    protected override string DisplayName(PosCollection entity) =>
        entity.Customer?.Name ?? customers.FirstOrDefault(c => c.Id == entity.CustomerId)?.Name
        ?? entity.SerialNumber;

    /// <summary>
    /// A new collection is dated today and defaults to Cash; CustomerId stays 0, so no balances are
    /// loaded and no strip is shown until a customer is picked.
    /// </summary>
    protected override PosCollection CreateNew() => new()
    {
        DocumentDate = Today,
        PaymentMode = PaymentMode.Cash
    };

    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        // Customers are read without change tracking, and the same context then loads balances for
        // the entry currently on screen.
        customers = await context.Customers
            .AsNoTracking().OrderBy(c => c.Name).ToListAsync();
        await LoadMoneyAsync(context);
    }

    /// <summary>
    /// What the chosen customer owes, and what is left on each of their open bills.
    /// </summary>
    private async Task LoadMoneyAsync(PointOfSaleDbContext context)
    {
        // Only the first balance row returned for the customer is used; no row gives 0.
        outstanding = Entity.CustomerId > 0
            ? (await PosBooks.CustomerBalancesAsync(context, Entity.CustomerId)).FirstOrDefault()?.Outstanding ?? 0m
            : 0m;

        // Only bills still owing are asked for, with this collection's Id passed as
        // exceptCollectionId once it is saved and null while it is new; Card-mode bills are then
        // dropped from the choices.
        billChoices = Entity.CustomerId > 0
            ? (await PosBooks.BillBalancesAsync(context, Entity.CustomerId, onlyOwing: true,
                    exceptCollectionId: Entity.Id != 0 ? Entity.Id : null))
                .Where(b => b.Mode != PaymentMode.Card).ToList()
            : [];
    }

    /// <summary>
    /// The task is discarded, so entity loading does not wait for the balances; CustomerPickedAsync
    /// triggers its own re-render when they arrive.
    /// </summary>
    protected override void OnEntityLoaded() => _ = CustomerPickedAsync();

    /// <summary>Reloads the balances for the customer now on the entry.</summary>
    private async Task CustomerPickedAsync()
    {
        // A disabled page shows no fields, so there is nothing to reload.
        if (Disabled)
        {
            return;
        }
        // A fresh context is made and disposed here because this runs outside the base page's
        // load; InvokeAsync runs StateHasChanged through the component's dispatcher after the
        // awaits.
        await using var context = await DbFactory.CreateDbContextAsync();
        await LoadMoneyAsync(context);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Changing who paid invalidates the bill picked for the previous customer.</summary>
    private async Task CustomerChangedAsync()
    {
        // The bill is cleared before reloading, so an id belonging to the previous customer is
        // never matched against the new customer's bills.
        Entity.SaleBillId = null;
        await CustomerPickedAsync();
    }

    /// <summary>
    /// Choosing a bill fills in what was left on it, since a cheque for the outstanding
    /// amount is the common case and typing the same figure out twice invites error.
    /// </summary>
    private void BillPicked(int? billId)
    {
        // Picking a bill with 1,500.00 left sets Amount to 1500; clearing the combo passes null,
        // nothing matches, and the typed amount is kept.
        Entity.SaleBillId = billId;
        var balance = billChoices.FirstOrDefault(b => b.BillId == billId);
        if (balance is not null)
        {
            Entity.Amount = balance.Balance;
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // Every problem PosBooks reports is joined with spaces into one error message, and
        // returning false reports the entry as not ready to save.
        var problems = await PosBooks.CollectionProblemsAsync(context, Entity);
        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));
            return false;
        }

        // The shift an entry lands on decides what it answers to. Old
        // rows stay on theirs, so opening one afterwards cannot move it.
        if (Entity.Id == 0)
        {
            // Only a new entry gets a shift; the second tuple value is ignored, and when no shift
            // comes back CounterShiftId is left null.
            var (shift, _) = await CounterShifts.ShiftForAsync(context, SignedInUser, null, false);
            Entity.CounterShiftId = shift?.Id;
        }
        return true;
    }

    protected override void PrepareForSave(PosCollection entity)
    {
        // The base preparation runs first, then the time of day is cut from the date, so a value
        // carrying a time becomes midnight of that day.
        base.PrepareForSave(entity);
        entity.DocumentDate = entity.DocumentDate.Date;
        // Customer is cleared so the save relies on CustomerId alone.
        entity.Customer = null;
        entity.SaleBill = null;   // navigation must not overwrite the picked bill
    }

    /// <inheritdoc />
    protected override async Task AfterSavedAsync(PosCollection entity, bool wasEditing)
    {
        // The saved Id is posted under "collection", then balances are reloaded so the badges
        // include this payment.
        await PostToBooksAsync("collection", entity.Id);
        await CustomerPickedAsync();
    }

    protected override IQueryable<PosCollection> ApplySearch(
        IQueryable<PosCollection> query, string text)
    {
        // A row matches when any of the four fields is like the pattern; the ! operators only
        // silence nullability warnings, since the whole expression is translated to SQL and not
        // run in memory.
        var like = LikePattern(text);
        return query.Where(c =>
            EF.Functions.Like(c.SerialNumber, like) ||
            EF.Functions.Like(c.Customer!.Name, like) ||
            EF.Functions.Like(c.PaymentReference, like) ||
            EF.Functions.Like(c.SaleBill!.SerialNumber, like));
    }

    /// <summary>
    /// Customer and SaleBill are included because the grid and export read their Name and
    /// SerialNumber; rows come newest date first, and rows with the same date put the higher Id
    /// first.
    /// </summary>
    protected override IQueryable<PosCollection> Query(PointOfSaleDbContext context) =>
        context.Collections.Include(c => c.Customer).Include(c => c.SaleBill)
            .OrderByDescending(c => c.DocumentDate).ThenByDescending(c => c.Id);

    /// <inheritdoc />
    protected override PosCollection Clone(PosCollection s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        DocumentDate = s.DocumentDate, CustomerId = s.CustomerId,
        SaleBillId = s.SaleBillId, Amount = s.Amount,
        PaymentMode = s.PaymentMode, PaymentReference = s.PaymentReference,
        Notes = s.Notes, CounterShiftId = s.CounterShiftId
    };

    /// <inheritdoc />
    protected override string Fingerprint(PosCollection e) => string.Join("|",
        [e.DocumentDate.Date, e.CustomerId, e.SaleBillId, e.Amount,
            e.PaymentMode, e.PaymentReference, e.Notes]);

    /// <summary>
    /// Nested so the class attribute can name it as PosCollections.InteractiveNoPrerender; the mode
    /// itself comes from RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
