/*
 * Backs the point-of-sale product entry page by overriding hooks of PosEntryPage<Product>. Loading
 * fills the brand and category pickers and totals each product's on-hand stock from the stock
 * ledger figures. Saving first normalises the text fields and rejects a duplicate code or a sale
 * price above the MRP, then updates the product without its brand or category objects. Clone,
 * Fingerprint and ExportColumns each list the product fields, so a new field usually needs adding
 * to all three.
 */
using Best.Controls;
using Best.Core.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/products")]
public partial class Products : PosEntryPage<Product>
{
    /// <summary>
    /// Each entry pairs a field caption with an element id selector for the Code, Name and Unit
    /// inputs, the three fields that ValidateBeforeSaveAsync turns from null into empty strings.
    /// </summary>
    private static readonly (string Caption, string InputId)[] ValidatedFields =
    [
        ("Code", "#productCodeInput"),
        ("Name", "#productNameInput"),
        ("Unit", "#productUnitInput")];

    List<Brand> brands = [];
    List<ProductCategory> categories = [];
    /// <summary>
    /// Keyed by product id; a product with no ledger figure has no key at all, rather than a zero
    /// entry.
    /// </summary>
    Dictionary<int, decimal> onHand = [];

    // An inactive brand or category stays in the list only while this product still points at it.
    IEnumerable<Brand> BrandChoices => brands.Where(b => b.IsActive || b.Id == Entity.BrandId);
    IEnumerable<ProductCategory> CategoryChoices => categories.Where(c => c.IsActive || c.Id == Entity.CategoryId);

    protected override string SequenceKey => "PosProduct";
    protected override string SerialPrefix => "P";
    protected override string EntityLabel => "product";

    protected override string DisplayName(Product entity) => entity.Name;

    protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
    {
        // The pickers read these, and the grid's on-hand column reads the balance of every product.
        brands = await context.Brands.AsNoTracking().OrderBy(b => b.Code).ToListAsync();
        categories = await context.ProductCategories.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
        var figures = await StockLedger.FiguresAsync(context);
        // Several figures for one product are added together, so figures of 5 and -2 for product 7
        // give onHand[7] = 3.
        onHand = figures.GroupBy(f => f.ProductId).ToDictionary(g => g.Key, g => g.Sum(f => f.OnHand));
    }

    // A missing pack size or HSN code is not checked here - they are optional.
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Null becomes an empty string, so the Length test on Code further down cannot throw.
        Entity.Code = Entity.Code?.Trim() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        Entity.Unit = Entity.Unit?.Trim() ?? string.Empty;
        // Unlike the other text fields, a blank pack unit is stored as null: "  box " becomes
        // "box" and "   " becomes null.
        Entity.PackUnit = string.IsNullOrWhiteSpace(Entity.PackUnit) ? null : Entity.PackUnit.Trim();
        if (!Entity.IsPerishable)
            Entity.ShelfLifeDays = 0;            // shelf life only means something for a perishable lot

        // A fresh context is created just for these checks and disposed when the method returns.
        await using var context = await DbFactory.CreateDbContextAsync();

        // An empty code skips the duplicate test, so several products may share a blank code; p.Id
        // != Entity.Id keeps a product being edited from matching its own row.
        if (Entity.Code.Length > 0
            && await context.Products.AnyAsync(p => p.Code == Entity.Code && p.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another product.");
            return false;
        }

        // A sale price above the MRP is a data error.
        if (Entity.Mrp > 0 && Entity.SalePrice > Entity.Mrp)
        {
            // Reached only when an MRP above zero is set: an MRP of 100 with a price of 105 fails,
            // a price of 100 passes, and an MRP of 0 skips the check.
            ShowError("The sale price cannot be above the MRP.");
            return false;
        }

        return true;
    }

    // Navigation objects are cleared so that saving does not touch the brand or category.
    protected override Task UpdateAsync(PointOfSaleDbContext context, Product entity)
    {
        // context.Update attaches every object reachable from the entity, so loaded brand and
        // category objects would also be marked modified; BrandId and CategoryId still carry the
        // links.
        entity.Brand = null;
        entity.Category = null;
        context.Update(entity);
        return Task.CompletedTask;
    }

    protected override IQueryable<Product> ApplySearch(IQueryable<Product> query, string text)
    {
        var pattern = LikePattern(text);
        // Brand and category are searched too; the on-hand figure sits in the ledger, so it is
        // not part of the query.
        return query.Where(p => EF.Functions.Like(p.SerialNumber, pattern)
                             || EF.Functions.Like(p.Code, pattern)
                             || EF.Functions.Like(p.Name, pattern)
                             || EF.Functions.Like(p.Brand.Name, pattern)
                             || EF.Functions.Like(p.Category.Name, pattern)
                             || EF.Functions.Like(p.HsnCode, pattern));
    }

    /// <summary>
    /// The Include calls let the grid and export show brand and category names, and results are
    /// ordered by code.
    /// </summary>
    protected override IQueryable<Product> Query(PointOfSaleDbContext context) =>
        context.Products.Include(p => p.Brand).Include(p => p.Category).OrderBy(p => p.Code);

    /// <summary>
    /// Copies scalar fields only; Brand and Category stay null on the copy.
    /// </summary>
    protected override Product Clone(Product s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        Code = s.Code,
        Name = s.Name,
        BrandId = s.BrandId,
        CategoryId = s.CategoryId,
        Unit = s.Unit,
        PackUnit = s.PackUnit,
        PackSize = s.PackSize,
        HsnCode = s.HsnCode,
        GstPercent = s.GstPercent,
        CostPrice = s.CostPrice,
        SalePrice = s.SalePrice,
        Mrp = s.Mrp,
        BinId = s.BinId,
        ReorderLevel = s.ReorderLevel,
        ClearanceDiscountPercent = s.ClearanceDiscountPercent,
        IsPerishable = s.IsPerishable,
        ShelfLifeDays = s.ShelfLifeDays,
        IsActive = s.IsActive,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy
    };

    /// <summary>
    /// Id, SerialNumber and the created and updated fields are left out, so only edits to
    /// user-editable fields change the string; string.Join writes a null field as an empty segment.
    /// </summary>
    protected override string Fingerprint(Product e) => string.Join('|',
        e.Code, e.Name, e.BrandId, e.CategoryId, e.Unit, e.PackUnit, e.PackSize, e.HsnCode,
        e.GstPercent, e.CostPrice, e.SalePrice, e.Mrp, e.BinId, e.ReorderLevel,
        e.ClearanceDiscountPercent, e.IsPerishable, e.ShelfLifeDays, e.IsActive);

    /// <summary>
    /// The ?. on Brand and Category yields null instead of throwing when a navigation object is not
    /// set.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Product No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Brand", e => e.Brand?.Name),
        Col("Category", e => e.Category?.Name),
        Col("Unit", e => e.Unit),
        Col("Pack", e => e.PackUnit),
        Col("Pack size", e => e.PackSize),
        Col("HSN", e => e.HsnCode),
        Col("GST %", e => e.GstPercent),
        Col("Cost price", e => e.CostPrice),
        Col("Sale price", e => e.SalePrice),
        Col("MRP", e => e.Mrp),
        Col("Bin", e => e.BinId),
        Col("Reorder level", e => e.ReorderLevel),
        Col("Clearance %", e => e.ClearanceDiscountPercent),
        Col("Perishable", e => e.IsPerishable),
        Col("Shelf life days", e => e.ShelfLifeDays),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
