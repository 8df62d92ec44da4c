using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;
using PointOfSaleDocuments = PointOfSale.Data.PointOfSaleDbContext;

namespace Best.Components.Pages.PointOfSaleModule;

// Shared behaviour of the four warehouse documents — GRN, stock issue,
// stock transfer, stock adjustment. Each is one header plus many lines,
// saved and read back as a whole, so the page handles a document's
// lines itself: it keeps them in `Lines`, and supplies them when the
// document is saved or shown again for editing.

public abstract class PosDocumentPage<TDocument, TLine> : PosEntryPage<TDocument>
    where TDocument : PosDocument, new()
    where TLine : PosLine, new()
{
    // The document's lines, in order.
    protected abstract List<TLine> LinesOf(TDocument document);

    // Those lines as they are stored, for a document already saved.
    protected abstract IQueryable<TLine> StoredLines(PointOfSaleDbContext context, int documentId);

    // Binds a line to its document.
    protected abstract void Attach(TLine line, int documentId);

    protected List<Product> Products { get; private set; } = [];
    protected List<StockLocation> Locations { get; private set; } = [];

    // The stock on hand at the document's location —
    // product id to its figure, counting every document but its own.
    protected Dictionary<int, StockFigure> Stock { get; set; } = [];

    // The locations a document may use — the active ones, plus its
    // own when a deactivated one is being edited, so it is not lost.
    protected IEnumerable<StockLocation> LocationChoices =>
        Locations.Where(l => l.IsActive || l.Id == Entity.LocationId);

    /// <summary>
    /// Linear search over the loaded list, which returns null for an id not loaded, including 0.
    /// </summary>
    protected StockLocation? LocationOf(int id) => Locations.FirstOrDefault(l => l.Id == id);

    // The location's branch — the company's own, if it is no external one.
    protected List<PosBranch> Branches { get; private set; } = [];
    protected GstHome CompanyHome { get; private set; } = new(null, null);

    /// <summary>
    /// A location that is not found passes null on, and the branch lookup decides what that means.
    /// </summary>
    protected PosBranch? BranchOfLocation(int id) =>
        PosBranches.BranchOf(LocationOf(id), Branches);

    protected GstHome HomeOfLocation(int id) =>
        PosBranches.HomeOf(LocationOf(id), Branches, CompanyHome);

    // The company's GST identity, to judge stock posted at its own GSTINs.
    private async Task<GstHome> LoadCompanyHomeAsync()
    {
        // The contracting data may be absent or fail to load. Either way GST falls back to an
        // empty home, not an error.
        try
        {
            var contracting = Services.GetService<Microsoft.EntityFrameworkCore.IDbContextFactory<Contracting.Data.ContractingDbContext>>();
            // The factory is only present when contracting is registered. Without it the company
            // has no GST identity.
            if (contracting is not null)
            {
                var profile = await Contracting.Data.CompanySettings.GetAsync(contracting);
                return PosBranches.Home(profile.Gstin, profile.StateCode);
            }
        }
        catch (Exception) { /* without the company's profile, GST runs as it did */ }
        return new GstHome(null, null);
    }

    // The active default location, else the first active one — the store a document uses.
    protected int DefaultLocationId =>
        (Locations.FirstOrDefault(l => l.IsDefault && l.IsActive)
            ?? Locations.FirstOrDefault(l => l.IsActive))?.Id ?? 0;

    protected override TDocument CreateNew()
    {
        // The date is today and the store is the default one. When no location is active the id is
        // 0, and no stock is read for it.
        return new TDocument { DocumentDate = Today, LocationId = DefaultLocationId };
    }

    protected override async Task OnLoadedAsync(PointOfSaleDocuments context)
    {
        // The lists are read without tracking, since they only feed choices and lookups and are
        // never saved from here.
        Products = await context.Products.AsNoTracking().OrderBy(p => p.Code).ToListAsync();
        Locations = await context.StockLocations.AsNoTracking().OrderBy(l => l.Code).ToListAsync();
        Branches = await context.Branches.AsNoTracking().OrderBy(b => b.Code).ToListAsync();
        CompanyHome = await LoadCompanyHomeAsync();
        // Only a new document with no location yet gets the default one. A saved document keeps
        // its own, even a deactivated one.
        if (Entity.Id == 0 && Entity.LocationId == 0)
            Entity.LocationId = DefaultLocationId;
        // With no location (id 0) there is no stock to show, and the figures are left empty rather
        // than read for every store.
        Stock = Entity.LocationId > 0
            ? await StockLedger.AtLocationAsync(context, Entity.LocationId, OwnOrderId)
            : [];
    }

    /// <summary>
    /// The returned task is not awaited, so the entity shows at once and its stock figures follow.
    /// </summary>
    protected override void OnEntityLoaded() => LoadStockAsync();

    // The document's own stock orders, which its figures exclude.
    protected virtual int? OwnOrderId => null;

    protected async Task LoadStockAsync()
    {
        // A disabled page reads no stock, so a read-only view costs no query.
        if (Disabled) return;
        await using var context = await DbFactory.CreateDbContextAsync();
        Stock = Entity.LocationId > 0
            ? await StockLedger.AtLocationAsync(context, Entity.LocationId, OwnOrderId)
            : [];
        // This can finish after rendering has moved on, so the refresh is sent back through the
        // renderer.
        await InvokeAsync(StateHasChanged);
    }

    protected Product? ProductOf(int productId) => Products.FirstOrDefault(p => p.Id == productId);

    // Saves the document's lines along with its header — replacing a
    // saved document's lines, since every change rewrites them whole.
    protected override async Task UpdateAsync(PointOfSaleDocuments context, TDocument entity)
    {
        // Every stored line is removed and each line in memory is added back as new, so a line
        // dropped from the document is gone from the store, and no line survives twice.
        var stored = await StoredLines(context, entity.Id).ToListAsync();
        context.RemoveRange(stored);

        foreach (var line in LinesOf(entity))
        {
            // A zero key makes EF insert the line rather than update a row that was just removed.
            line.Id = 0;
            Attach(line, entity.Id);
        }

        // Only the object references are cleared here, after the lines are bound, so the header
        // update does not also stage the location.
        ClearObjects(entity);
        context.Update(entity);
    }

    protected override Task SaveNewAsync(TDocument entity)
    {
        // A new document has no key yet, so its lines are bound to 0 and take the real key from
        // the save.
        foreach (var line in LinesOf(entity)) Attach(line, 0);
        ClearObjects(entity);
        return base.SaveNewAsync(entity);
    }

    // Clears object references (a document still holds its lines) before
    // the header is saved — EF would otherwise stage the child lines too.
    protected virtual void ClearObjects(TDocument entity)
    {
        // Derived classes extend this to clear their own references, keeping the base call so the
        // location is cleared too.
        entity.Location = null;
    }

    // A copy detached from the edited document — so totalling (which
    // rebuilds its figures from them) and saving cannot change the
    // document itself, or save its lines a second time. The document
    // keeps its own key, which is what tells a save the document is old.
    protected static TLine CopyLine(TLine l) => new()
    {
        Id = l.Id,
        ProductId = l.ProductId,
        Description = l.Description,
        Quantity = l.Quantity,
        Rate = l.Rate,
        DiscountPercent = l.DiscountPercent,
        GstPercent = l.GstPercent,
        TaxableAmount = l.TaxableAmount,
        TaxAmount = l.TaxAmount,
        Amount = l.Amount,
        BinId = l.BinId,
        BatchNo = l.BatchNo,
        ExpiryDate = l.ExpiryDate,
        SortOrder = l.SortOrder,
    };

    // --- Print: encoding a document's lines in the query, and reading them back ---------

    // `productId,quantity,rate,discount,gst,batch,expiry;…` — the lines joined
    // with `;`, each one's fields with `,`, the expiry as `yyyyMMdd`.
    protected static string LinesPrint(IEnumerable<PosLine> lines) => string.Join(";",
        lines.Select(l => string.Join(",",
            l.ProductId, l.Quantity, l.Rate, l.DiscountPercent, l.GstPercent,
            l.BatchNo, l.ExpiryDate?.ToString("yyyyMMdd"))));

    // The header — date, location, narration, inter-state, tax-inclusive — joined with `|`.
    protected static string HeaderPrint(PosDocument d) => string.Join("|",
        d.DocumentDate.Date, d.LocationId, d.Notes, d.InterState, d.TaxInclusive);

    // Copies a document's own figures — and what it says of itself — aboard
    // a shelved draft's copy.
    protected static void CopyHeader(PosDocument from, PosDocument to)
    {
        // The key, serial and audit fields are copied so a draft saved from the copy is treated as
        // the same, older document.
        to.Id = from.Id;
        to.SerialNumber = from.SerialNumber;
        to.CreatedUtc = from.CreatedUtc;
        to.CreatedBy = from.CreatedBy;
        to.UpdatedUtc = from.UpdatedUtc;
        to.UpdatedBy = from.UpdatedBy;

        to.DocumentDate = from.DocumentDate;
        to.LocationId = from.LocationId;
        to.Notes = from.Notes;
        to.InterState = from.InterState;
        to.TaxInclusive = from.TaxInclusive;
        // The totals are copied as they stand and are not recomputed from lines, so they must
        // already match the lines.
        to.SubTotal = from.SubTotal;
        to.DiscountAmount = from.DiscountAmount;
        to.CgstAmount = from.CgstAmount;
        to.SgstAmount = from.SgstAmount;
        to.IgstAmount = from.IgstAmount;
        to.RoundOff = from.RoundOff;
        to.TotalAmount = from.TotalAmount;
    }
}
