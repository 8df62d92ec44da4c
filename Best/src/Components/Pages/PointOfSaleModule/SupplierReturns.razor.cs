/*
 * Runs the supplier return screen: a form and grid for returns of goods to a supplier, built by
 * hand with a render tree over the shared document page base. Loading fetches every supplier and
 * the newest 500 inwards, then, for a new return opened from a link, fills it once from the named
 * inward. Picking a supplier, inward or location updates the tax treatment, the lines, the stock
 * at hand and the amount owed to that supplier. Saving trims blank rows and runs the workflow
 * checks, then posts the return to the stock ledger and the books and refreshes the owed figure.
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
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Supplier returns: goods sent back to a supplier - expired, damaged,
/// not ordered - at the cost paid, so that the total comes off what is owed
/// to them.
///
/// A return can be filled from the inward the goods came on, less what other
/// returns against that inward have already sent back.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/supplier-returns")]
[NoPrerenderMode]
    public class SupplierReturns : PosDocumentPage<SupplierReturn, SupplierReturnLine>
    {
        /// <summary>
        /// The four prefill values come from the query string, for example
        /// ?inward=12&amp;product=5&amp;qty=2&amp;why=expired, and are read only by OnLoadedAsync
        /// when the page loads a new return.
        /// </summary>
        [SupplyParameterFromQuery(Name = "inward")]
        public int? PrefillInward { get; set; }

        [SupplyParameterFromQuery(Name = "product")]
        public int? PrefillProduct { get; set; }

        [SupplyParameterFromQuery(Name = "qty")]
        public decimal? PrefillQuantity { get; set;}

        [SupplyParameterFromQuery(Name = "why")]
        public string? PrefillWhy { get; set; }

        /// <summary>
        /// Every supplier, including inactive ones, sorted by name; SupplierChoices filters it for
        /// the combo, and DisplayName and saving look names up in it.
        /// </summary>
        private List<PosSupplier> suppliers = [];
        /// <summary>
        /// The newest 500 inwards with their suppliers; an inward older than these is not offered
        /// in the combo and is not checked by SupplierPickedAsync.
        /// </summary>
        private List<StockInward> inwards = [];
        /// <summary>
        /// Columns for exporting the list; Items counts every line, including blank ones, unlike
        /// the badge on the form.
        /// </summary>
        protected override IReadOnlyList<Best.Core.Entry.EntryPage<PointOfSale.Models.SupplierReturn, PointOfSale.Data.PointOfSaleDbContext>.ExportColumn> ExportColumns { get; }
            = new Best.Core.Entry.EntryPage<PointOfSale.Models.SupplierReturn, PointOfSale.Data.PointOfSaleDbContext>.ExportColumn[]
            {
                Col("Return No", e => e.SerialNumber), Col("Date", e => e.DocumentDate),
                Col("Supplier", e => e.Supplier?.Name),
                Col("Inward", e => e.StockInward?.SerialNumber), Col("Location", e => e.Location?.Name),
                Col("Reason", e => e.Reason), Col("Items", e => e.Lines.Count),
                Col("Taxable", e => e.SubTotal), Col("Tax", e => e.TaxTotal), Col("Value", e => e.TotalAmount),
                Col("Notes", e => e.Notes),
                Col("Created", e => e.CreatedLocal), Col("Updated", e => e.UpdatedLocal),
            };

        /// <summary>
        /// Pairs the SupplierId field with the selector of its input; EntryScreen receives it as
        /// its ValidatedFields parameter.
        /// </summary>
        private static readonly (string, string)[] ValidatedFields = [("SupplierId", "#supplierReturnSupplierInput")];

        // ----------------------------------------------------------------- layout

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A disabled page renders only the not-found content and never builds the entry
            // screen.
            if (Disabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            // The entry screen gets this page and the two fragments; the form fields and grid
            // columns are built lazily by BuildFields and BuildColumns.
            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "Supplier Returns");
            builder.AddComponentParameter(3, "Page", this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
            builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps content in a form layout item. It takes four sequence numbers, sequence to
        /// sequence+3, so callers space items ten apart to keep their numbers fixed and distinct
        /// for render diffing. The content ignores the template argument it is given.
        /// </summary>
        private static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
        {
            builder.OpenComponent<DxFormLayoutItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
            builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
            builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the header form, then the line count and inter-state switch, the lines editor,
        /// and finally the owed badge beside the totals panel. The outer builder uses its own
        /// sequence numbers 0 to 59, apart from those used inside the nested fragments.
        /// </summary>
        private void BuildFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayout>(0);
            builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
            {
                FormItem(layout, 0, "Return No", 2, b =>
                {
                    b.OpenComponent<DxTextBox>(0);
                    b.AddComponentParameter(1, "InputId", SerialInputId);
                    b.AddComponentParameter(2, "NullText", "#auto on save");
                    b.AddComponentParameter(3, "Text", Entity.SerialNumber);
                    b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                    b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                    b.CloseComponent();
                });

                FormItem(layout, 10, "Date", 2, b =>
                {
                    b.OpenComponent<AppDateEdit<DateTime>>(0);
                    b.AddComponentParameter(1, "InputId", "supplierReturnDateInput");
                    b.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
                    b.AddComponentParameter(3, "Date", Entity.DocumentDate);
                    b.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.DocumentDate = value));
                    b.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DocumentDate));
                    b.CloseComponent();
                });

                // Changing the supplier first stores the id, then SupplierPickedAsync reacts to
                // it, so the tax treatment, the inward and the owed figure follow the new
                // supplier.
                FormItem(layout, 20, "Supplier", 4, b =>
                {
                    b.OpenComponent<LookupComboBox<PosSupplier>>(0);
                    b.AddComponentParameter(1, "Data", SupplierChoices);
                    b.AddComponentParameter(2, "InputId", "supplierReturnSupplierInput");
                    b.AddComponentParameter(3, "NullText", "#whom the goods go back to");
                    b.AddComponentParameter(4, "ItemLabel", "supplier");
                    b.AddComponentParameter(5, "Value", Entity.SupplierId);
                    b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                    {
                        Entity.SupplierId = value;
                        await SupplierPickedAsync();
                    }));
                    b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.SupplierId));
                    b.CloseComponent();

                    // Shows the validation message for SupplierId; the supplier is the only field
                    // listed in ValidatedFields.
                    b.OpenComponent<ValidationMessage<int>>(8);
                    b.AddComponentParameter(9, "For", (Expression<Func<int>>)(() => Entity.SupplierId));
                    b.CloseComponent();
                });

                // The combo is bound to the int property StockInwardIdOrZero, while
                // InwardPickedAsync reads the nullable StockInwardId. The clear button and the
                // lack of validation let the inward stay empty.
                FormItem(layout, 30, "Against inward", 4, b =>
                {
                    b.OpenComponent<LookupComboBox<StockInward>>(0);
                    b.AddComponentParameter(1, "Data", InwardChoices);
                    b.AddComponentParameter(2, "InputId", "supplierReturnInwardInput");
                    b.AddComponentParameter(3, "CssClass", "");
                    b.AddComponentParameter(4, "NullText", "#the inward the goods came on - optional");
                    b.AddComponentParameter(5, "ItemLabel", "inward");
                    b.AddComponentParameter(6, "ValidationEnabled", false);
                    b.AddComponentParameter(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                    b.AddComponentParameter(8, "Value", Entity.StockInwardIdOrZero);
                    b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                    {
                        Entity.StockInwardIdOrZero = value;
                        await InwardPickedAsync();
                    }));
                    b.AddComponentParameter(10, "ValueExpression", (Expression<Func<int>>)(() => Entity.StockInwardIdOrZero));
                    b.CloseComponent();
                });

                // A new location reloads the stock figures the lines editor shows, because the
                // goods go out from that place.
                FormItem(layout, 40, "Location", 3, b =>
                {
                    b.OpenComponent<LookupComboBox<StockLocation>>(0);
                    b.AddComponentParameter(1, "Data", LocationChoices);
                    b.AddComponentParameter(2, "InputId", "supplierReturnLocationInput");
                    b.AddComponentParameter(3, "NullText", "#where the goods go out from");
                    b.AddComponentParameter(4, "ItemLabel", "location");
                    b.AddComponentParameter(5, "ValidationEnabled", false);
                    b.AddComponentParameter(6, "Value", Entity.LocationId);
                    b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                    {
                        Entity.LocationId = value;
                        await LoadStockAsync();
                    }));
                    b.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.LocationId));
                    b.CloseComponent();
                });

                FormItem(layout, 50, "Reason", 5, b =>
                {
                    b.OpenComponent<DxTextBox>(0);
                    b.AddComponentParameter(1, "InputId", "supplierReturnReasonInput");
                    b.AddComponentParameter(2, "NullText", "#expired, damaged, not ordered ...");
                    b.AddComponentParameter(3, "Text", Entity.Reason);
                    b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Reason = value));
                    b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.Reason));
                    b.CloseComponent();
                });

                FormItem(layout, 60, "Notes", 4, b =>
                {
                    b.OpenComponent<DxTextBox>(0);
                    b.AddComponentParameter(1, "InputId", "supplierReturnNotesInput");
                    b.AddComponentParameter(2, "NullText", "#vehicle, the supplier's note number - optional");
                    b.AddComponentParameter(3, "Text", Entity.Notes);
                    b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
                    b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
                    b.CloseComponent();
                });
            }));
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex align-items-center gap-3 mt-2 mb-1 flex-wrap");
            builder.AddMarkupContent(12, "<strong>Items sent back</strong>");
            builder.OpenComponent<StatusBadge>(13);
            builder.AddComponentParameter(14, "Tone", BadgeTone.Info);
            // Counts only lines with a product picked, so the empty starter line added by
            // CreateNew does not count as an item.
            builder.AddComponentParameter(15, "Text", $"{Entity.Lines.Count(l => l.ProductId > 0)} item(s)");
            builder.AddComponentParameter(16, "Id", "supplierReturnItemCount");
            builder.CloseComponent();
            builder.AddMarkupContent(17, "<span class=\"text-muted small\">At the cost paid. The total comes off what is owed to the supplier.</span>");
            builder.OpenComponent<DxCheckBox<bool>>(18);
            builder.AddComponentParameter(19, "ValidationEnabled", (bool?)false);
            builder.AddComponentParameter(20, "Checked", Entity.InterState);
            // Flipping inter-state changes how tax is split, so totals are recalculated straight
            // away.
            builder.AddComponentParameter(21, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on =>
            {
                Entity.InterState = on;
                Recalculate();
            }));
            builder.AddComponentParameter(22, "CssClass", "ms-auto");
            builder.AddComponentParameter(23, "InputId", "supplierReturnInterStateInput");
            builder.AddComponentParameter(24, "LabelPosition", LabelPosition.Left);
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Supplier outside the state (IGST)")));
            builder.CloseComponent();
            builder.CloseElement();

            // Any edit in the lines grid triggers Recalculate. Rates are shown as cost, and the
            // editor is given the stock at the chosen location and the document's tax-inclusive
            // flag.
            builder.OpenComponent<PosLinesEditor<SupplierReturnLine>>(30);
            builder.AddComponentParameter(31, "Lines", Entity.Lines);
            builder.AddComponentParameter(32, "Products", Products);
            builder.AddComponentParameter(33, "Stock", Stock);
            builder.AddComponentParameter(34, "Changed", EventCallback.Factory.Create(this, Recalculate));
            builder.AddComponentParameter(35, "AtCost", true);
            builder.AddComponentParameter(36, "TakesStock", true);
            builder.AddComponentParameter(37, "RateCaption", "Cost");
            builder.AddComponentParameter(38, "TaxInclusive", Entity.TaxInclusive);
            builder.AddComponentParameter(39, "Today", Today);
            builder.CloseComponent();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "row g-3 mt-1");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "col-md-7");
            // The owed badge appears only once a supplier is picked. A saved return (Id above 0)
            // reads "Owed to this supplier now:". A null passed to AddContent adds nothing, so a
            // new return reads "Owed to this supplier:".
            if (Entity.SupplierId > 0)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "d-flex align-items-center gap-2");
                builder.AddAttribute(46, "id", "supplierReturnOutstanding");
                builder.OpenElement(47, "span");
                builder.AddContent(48, "Owed to this supplier");
                builder.AddContent(49, Entity.Id > 0 ? " now" : null);
                builder.AddContent(50, ":");
                builder.CloseElement();
                builder.OpenComponent<StatusBadge>(51);
                // Warn tone only for a positive balance; zero or a negative balance shows muted.
                builder.AddComponentParameter(52, "Tone", outstanding > 0 ? BadgeTone.Warn : BadgeTone.Muted);
                builder.AddComponentParameter(53, "Text", outstanding.ToString("N2"));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "col-md-5");
            builder.OpenComponent<PosTotalsPanel>(56);
            builder.AddComponentParameter(57, "Document", (PosDocument)Entity);
            builder.AddComponentParameter(58, "TotalCaption", "Return value");
            builder.AddComponentParameter(59, "Id", "supplierReturnTotals");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Grid columns for the list of returns; the Supplier, Inward and Location columns read
        /// through navigations that Query includes.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "VisibleIndex", 0);
            builder.AddComponentParameter(2, "FieldName", "SerialNumber");
            builder.AddComponentParameter(3, "Caption", "Return No");
            builder.AddComponentParameter(4, "Width", "110px");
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
            builder.AddComponentParameter(13, "MinWidth", 180);
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(14);
            builder.AddComponentParameter(15, "VisibleIndex", 3);
            builder.AddComponentParameter(16, "FieldName", "StockInward.SerialNumber");
            builder.AddComponentParameter(17, "Caption", "Inward");
            builder.AddComponentParameter(18, "Width", "105px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(19);
            builder.AddComponentParameter(20, "VisibleIndex", 4);
            builder.AddComponentParameter(21, "FieldName", "Location.Name");
            builder.AddComponentParameter(22, "Caption", "Location");
            builder.AddComponentParameter(23, "Width", "130px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(24);
            builder.AddComponentParameter(25, "VisibleIndex", 5);
            builder.AddComponentParameter(26, "FieldName", "Reason");
            builder.AddComponentParameter(27, "MinWidth", 160);
            builder.CloseComponent();

            // Items has no field name; its cell counts the lines of each row, so sorting on it is
            // switched off.
            builder.OpenComponent<DxGridDataColumn>(28);
            builder.AddComponentParameter(29, "VisibleIndex", 6);
            builder.AddComponentParameter(30, "Caption", "Items");
            builder.AddComponentParameter(31, "Width", "80px");
            builder.AddComponentParameter(32, "AllowSort", (bool?)false);
            builder.AddAttribute(33, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
                b => b.AddContent(0, ((SupplierReturn)context.DataItem).Lines.Count)));
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(34);
            builder.AddComponentParameter(35, "VisibleIndex", 7);
            builder.AddComponentParameter(36, "FieldName", "TotalAmount");
            builder.AddComponentParameter(37, "Caption", "Value");
            builder.AddComponentParameter(38, "Width", "120px");
            builder.CloseComponent();

            // Adds the shared audit columns after the return's own ones.
            builder.OpenComponent<AuditColumns>(39);
            builder.CloseComponent();
        }

        // ----------------------------------------------------------------- picking

        /// <summary>
        /// The suppliers still trading, plus the one the document holds - a bill
        /// raised against a supplier since made inactive has to keep showing him.
        /// </summary>
        private IEnumerable<PosSupplier> SupplierChoices => suppliers.Where(s => s.IsActive || s.Id == Entity.SupplierId);

        /// <summary>
        /// The inwards to pick from - the page's most recent 500 - narrowed to the
        /// supplier picked, with the one the document already names kept in view.
        /// </summary>
        private IEnumerable<StockInward> InwardChoices =>
            inwards.Where(i => Entity.SupplierId == 0 || (i.SupplierId == Entity.SupplierId) || (i.Id == Entity.StockInwardId));

        // ----------------------------------------------------------------- paging

        protected override string SequenceKey => "SupplierReturn";
        /// <summary>
        /// The prefix and SequenceKey are handed to the base page for numbering returns.
        /// </summary>
        protected override string SerialPrefix => "RS";
        protected override string EntityLabel => "supplier return";
        /// <summary>
        /// Falls back from the loaded supplier navigation, to the supplier list by id, to the
        /// serial number, so an unsaved return with no supplier object still gets a name.
        /// </summary>
        protected override string DisplayName(SupplierReturn entity) => entity.Supplier?.Name
            ?? suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.Name ?? entity.SerialNumber;

        /// <summary>
        /// The base page reaches lines through these members: LinesOf for the in-memory list,
        /// StoredLines for the rows already saved under a document id.
        /// </summary>
        protected override List<SupplierReturnLine> LinesOf(SupplierReturn document) => document.Lines;
        protected override IQueryable<SupplierReturnLine> StoredLines(PointOfSaleDbContext context, int documentId)
            => context.SupplierReturnLines.Where(l => l.SupplierReturnId == documentId);
        /// <summary>
        /// Links a line to its document by key alone and clears its navigations, so saving the line
        /// carries only the keys and not the related objects.
        /// </summary>
        protected override void Attach(SupplierReturnLine line, int documentId)
        {
            line.SupplierReturnId = documentId;
            line.SupplierReturn = null!;
            line.Product = null!;
        }
        /// <summary>
        /// Clears the header navigations before saving, leaving the foreign keys as the only link
        /// to supplier, inward and location.
        /// </summary>
        protected override void ClearObjects(SupplierReturn entity)
        {
            entity.Location = null!;
            entity.Supplier = null!;
            entity.StockInward = null!;
        }
        /// <summary>
        /// A new return starts dated today at the default location with one empty line for the
        /// editor to show.
        /// </summary>
        protected override SupplierReturn CreateNew() => new()
        {
            DocumentDate = Today,
            LocationId = DefaultLocationId,
            Lines = { new() },
        };

        /// <summary>
        /// The base load runs first, so Entity and Stock are in place before the prefill reads and
        /// replaces them.
        /// </summary>
        protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
        {
            await base.OnLoadedAsync(context);

            suppliers = await context.Suppliers.AsNoTracking().OrderBy(s => s.Name).ToListAsync();

            // the inwards the goods can go back against - the most recent 500
            inwards = await context.StockInwards.AsNoTracking().Include(i => i.Supplier)
                .OrderByDescending(i => i.DocumentDate).ThenByDescending(i => i.Id).Take(500).ToListAsync();

            // opened with an inward named in the address - a new return is filled
            // from it once, with the reason taken from the link
            if (!prefilled && PrefillInward is { } inwardId && Entity.Id == 0)
            {
                // The flag is set before filling, so a later reload of the same page instance does
                // not fill the return again, even if the fill finds nothing.
                prefilled = true;
                await FillFromInwardAsync(context, inwardId, PrefillProduct, PrefillQuantity);
                // Only when the inward was found and taken does the link's reason apply. "expired"
                // becomes "Expired" and "expiring" becomes "About to expire"; any other value
                // keeps the current reason.
                if (Entity.StockInwardId == inwardId)
                    Entity.Reason = PrefillWhy switch { "expired" => "Expired", "expiring" => "About to expire", _ => Entity.Reason };
                // The fill may have moved the return to the inward's location, so stock is
                // reloaded there; with no location the base-loaded stock stays.
                Stock = Entity.LocationId > 0
                    ? await StockLedger.AtLocationAsync(context, Entity.LocationId)
                    : Stock;
            }

            // Runs on every load, with or without a prefill, so the badge matches whichever
            // supplier the return now has.
            outstanding = await OwedAsync(context);
        }

        /// <summary>
        /// Both fields are page state: prefilled guards the one-time fill from the link, and
        /// outstanding backs the owed badge.
        /// </summary>
        private bool prefilled;
        private decimal outstanding;

        /// <summary>
        /// What is owed to this document's supplier. 0 before a party is picked.
        /// </summary>
        private async Task<decimal> OwedAsync(PointOfSaleDbContext context)
            => Entity.SupplierId > 0
                ? (await PosBooks.SupplierBalancesAsync(context, Entity.SupplierId)).FirstOrDefault()?.Outstanding ?? 0
                : 0;

        /// <summary>
        /// Uses its own short-lived context, so it can run outside a load. InvokeAsync puts the
        /// re-render on the component's dispatcher, as it may be called without awaiting.
        /// </summary>
        private async Task RefreshOwedAsync()
        {
            if (Disabled)
                return;

            await using var context = await DbFactory.CreateDbContextAsync();
            outstanding = await OwedAsync(context);
            await InvokeAsync(StateHasChanged);
        }

        protected override void OnEntityLoaded()
        {
            base.OnEntityLoaded();
            // Started without awaiting, so loading an entity is not held up; the badge updates
            // when the balance arrives.
            _ = RefreshOwedAsync();
        }

        /// <summary>
        /// Follows the supplier picked - one outside the state is taxed at the
        /// integrated rate - and drops an inward that belongs to another supplier.
        /// </summary>
        private async Task SupplierPickedAsync()
        {
            // A supplier missing from the list leaves InterState unchanged.
            var supplier = suppliers.FirstOrDefault(s => s.Id == Entity.SupplierId);
            if (supplier is not null)
                Entity.InterState = supplier.InterState;

            // An inward of another supplier is dropped only if it is among the loaded inwards. If
            // supplier 3 is picked while inward 40 of supplier 5 is set, the inward is cleared; an
            // inward not in the list is kept.
            if (Entity.StockInwardId is { } inwardId)
            {
                var inward = inwards.FirstOrDefault(i => i.Id == inwardId);
                if (inward is not null && inward.SupplierId != Entity.SupplierId)
                    Entity.StockInwardId = null;
            }

            // InterState may have changed, so totals are recalculated before the owed figure is
            // fetched.
            Recalculate();
            await RefreshOwedAsync();
        }

        /// <summary>
        /// The inward goes in - the bill's party, location, tax treatment and
        /// lines come down from it, unless the bill already has lines of its own.
        /// </summary>
        private async Task InwardPickedAsync()
        {
            // Clearing the inward leaves the supplier, location and lines as they were.
            if (Entity.StockInwardId is not { } inwardId)
                return;

            // Order matters here: the fill may change the supplier and location, so the owed
            // figure and the stock are fetched after it, and stock is loaded for the new location.
            await using var context = await DbFactory.CreateDbContextAsync();
            await FillFromInwardAsync(context, inwardId);
            outstanding = await OwedAsync(context);
            await LoadStockAsync();
        }

        /// <summary>
        /// Takes the supplier, location and tax treatment from an inward, and
        /// fills the lines from its lines - all of them, or only
        /// <paramref name="onlyProductId"/>'s - less whatever other returns
        /// against that inward have already sent back. With a
        /// <paramref name="quantity"/>, only the first line is kept, for at most
        /// that quantity.
        ///
        /// The lines are left alone if the document already has lines of its
        /// own, or if nothing of the inward is left to send back.
        /// </summary>
        private async Task FillFromInwardAsync(PointOfSaleDbContext context, int inwardId,
            int? onlyProductId = null, decimal? quantity = null)
        {
            // The inward is read untracked with its lines; an id that no longer exists changes
            // nothing, not even the header.
            var inward = await context.StockInwards.AsNoTracking().Include(i => i.Lines)
                .FirstOrDefaultAsync(i => i.Id == inwardId);
            if (inward is null)
                return;

            // The header always takes the inward's supplier, location, inter-state and
            // tax-inclusive settings, even when the lines are kept.
            Entity.StockInwardId = inward.Id;
            Entity.SupplierId = inward.SupplierId;
            Entity.LocationId = inward.LocationId;
            Entity.InterState = inward.InterState;
            Entity.TaxInclusive = inward.TaxInclusive;

            // Lines are filled only when no line has a product, so a return already being keyed in
            // keeps its lines.
            if (Entity.Lines.All(l => l.ProductId == 0))
            {
                // what other returns have already sent back of this inward's
                // goods, by product
                var already = (await (from l in context.SupplierReturnLines.AsNoTracking()
                                      where l.SupplierReturn.StockInwardId == inwardId
                                            && l.SupplierReturnId != Entity.Id
                                      select new { l.ProductId, l.Quantity }).ToListAsync())
                    .GroupBy(l => l.ProductId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

                List<SupplierReturnLine> lines = [];
                // When onlyProductId is given, only that product's lines are used, taken in the
                // inward's sort order so the earliest lines absorb earlier returns first.
                foreach (var line in inward.Lines.Where(l => onlyProductId is null
                             || l.ProductId == onlyProductId).OrderBy(l => l.SortOrder))
                {
                    // Uses up earlier returns line by line. Say product 7 has lines of 10 and 5
                    // and 12 were already returned. The first line gives back 10, leaving 2, and
                    // is skipped. The second gives back 2, leaving 3 to return.
                    var back = Math.Min(line.Quantity, already.GetValueOrDefault(line.ProductId));
                    already[line.ProductId] = already.GetValueOrDefault(line.ProductId) - back;

                    var left = line.Quantity - back;
                    if (left <= 0)
                        continue;

                    // The new line copies the inward's cost, discount, tax rate, batch and expiry,
                    // so the return is valued at what was paid. With no description on the inward
                    // line, the product's name is used.
                    lines.Add(new SupplierReturnLine
                    {
                        ProductId = line.ProductId,
                        Description = line.Description ?? ProductOf(line.ProductId)?.Name,
                        Quantity = left,
                        Rate = line.Rate,
                        DiscountPercent = line.DiscountPercent,
                        GstPercent = line.GstPercent,
                        BatchNo = line.BatchNo,
                        ExpiryDate = line.ExpiryDate,
                    });
                }

                // a quantity given for one product becomes a single line, for no
                // more than is left of that product on the inward
                if (onlyProductId is not null && quantity is > 0 && lines.Count > 0)
                {
                    // The single line keeps the first line's batch and cost. Its quantity is
                    // capped by the total left across all of that product's lines, not by the
                    // first line alone. With 3 and 4 left and a quantity of 5, the line asks for
                    // 5.
                    var first = lines[0];
                    first.Quantity = Math.Min(quantity.Value, lines.Sum(l => l.Quantity));
                    lines = [first];
                }

                // If everything has already gone back, the existing blank line stays and the
                // header changes remain.
                if (lines.Count > 0)
                    Entity.Lines = lines;
            }

            // Totals are recalculated whether or not lines changed, since the tax settings taken
            // from the inward may have.
            Recalculate();
        }

        private void Recalculate() => PosTotals.Recalculate(Entity, false);

        // ---------------------------------------------------------------- saving

        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            // Drops only rows with neither product nor quantity. A row with a quantity but no
            // product stays, so the workflow checks can report it.
            Entity.Lines.RemoveAll(l => l.ProductId == 0 && l.Quantity == 0);
            Recalculate();

            await using var context = await DbFactory.CreateDbContextAsync();
            // The workflow checks decide whether the return may be saved; at most four problems
            // are joined into one message, and any problem stops the save.
            var problems = await PosWorkflow.SupplierReturnProblemsAsync(context, Entity);
            if (problems.Count > 0)
            {
                ShowError(string.Join(" ", problems.Take(4)));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dates are cut to midnight and a blank reason is stored as null. Totals are recalculated
        /// on the entity actually being saved, which may not be the one on screen.
        /// </summary>
        protected override void PrepareForSave(SupplierReturn entity)
        {
            base.PrepareForSave(entity);
            entity.DocumentDate = entity.DocumentDate.Date;
            entity.Reason = string.IsNullOrWhiteSpace(entity.Reason) ? null : entity.Reason.Trim();
            PosTotals.Recalculate(entity, false);
        }

        /// <summary>
        /// After saving, stock is posted with the supplier's name, using a context that is disposed
        /// before the reload. Then the stock at hand is reloaded, the return is posted to the books
        /// as "supplier-return", and the owed balance is refreshed to reflect that posting.
        /// </summary>
        protected override async Task AfterSavedAsync(SupplierReturn entity, bool wasEditing)
        {
            await using (var context = await DbFactory.CreateDbContextAsync())
                await StockLedger.PostAsync(context, entity, suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.Name);
            await LoadStockAsync();
            await PostToBooksAsync("supplier-return", entity.Id);
            await RefreshOwedAsync();
        }

        /// <summary>
        /// Searches with SQL LIKE across the serial, supplier name, reason, inward serial and each
        /// line's description and batch number; a match in any one line is enough.
        /// </summary>
        protected override IQueryable<SupplierReturn> ApplySearch(IQueryable<SupplierReturn> query, string text)
        {
            var pattern = LikePattern(text);
            return query.Where(r => EF.Functions.Like(r.SerialNumber, pattern)
                || EF.Functions.Like(r.Supplier.Name, pattern)
                || EF.Functions.Like(r.Reason, pattern)
                || EF.Functions.Like(r.StockInward.SerialNumber, pattern)
                || r.Lines.Any(l => EF.Functions.Like(l.Description, pattern) || EF.Functions.Like(l.BatchNo, pattern)));
        }

        /// <summary>
        /// Loads supplier, inward, location and lines, with the lines in sort order, and lists the
        /// newest documents first with id breaking ties.
        /// </summary>
        protected override IQueryable<SupplierReturn> Query(PointOfSaleDbContext context)
            => context.SupplierReturns.Include(r => r.Supplier).Include(r => r.StockInward).Include(r => r.Location)
                .Include(r => r.Lines.OrderBy(l => l.SortOrder))
                .OrderByDescending(r => r.DocumentDate).ThenByDescending(r => r.Id);

        /// <summary>
        /// Copies this page's own header fields and the lines in sort order, with each copy keeping
        /// its original SupplierReturnId. CopyHeader handles the fields shared by all documents.
        /// </summary>
        protected override SupplierReturn Clone(SupplierReturn s)
        {
            var copy = new SupplierReturn
            {
                SupplierId = s.SupplierId,
                StockInwardId = s.StockInwardId,
                Reason = s.Reason,
                Lines = s.Lines.OrderBy(l => l.SortOrder)
                    .Select(l => { var c = CopyLine(l); c.SupplierReturnId = l.SupplierReturnId; return c; }).ToList(),
            };
            CopyHeader(s, copy);
            return copy;
        }

        /// <summary>
        /// Joins the shared header print, this page's header fields and the line print with '|'; a
        /// null inward or reason gives an empty segment.
        /// </summary>
        protected override string Fingerprint(SupplierReturn e) => string.Join('|',
            HeaderPrint(e), e.SupplierId, e.StockInwardId, e.Reason, LinesPrint(e.Lines));

        /// <summary>
        /// Backs the [NoPrerenderMode] attribute on the page: the page runs interactively with the
        /// mode in RenderModes.InteractiveNoPrerender.
        /// </summary>
        private sealed class NoPrerenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
