/*
 * Handles stock transfer documents by overriding hooks of the shared PosDocumentPage base with
 * transfer-specific rules. Validation drops blank lines, recalculates totals, checks the
 * destination, and then checks for stock shortages at the source location. Saving normalizes the
 * date and sets taxability from the home GSTINs of the two locations. After a save, the transfer
 * is posted to the stock ledger and stock is reloaded. The class also supplies listing, search,
 * cloning, fingerprinting and export columns.
 */
using Best.Controls;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>A stock transfer between locations - stock leaving one place and reaching another - or into
/// the common yard.</summary>
public partial class StockTransfers : PosDocumentPage<StockTransfer, StockTransferLine>
{
    private static readonly (string, string)[] ValidatedFields =
    [
        (nameof(StockTransfer.ToLocationId), "#stockTransferToInput")
    ];

    protected override string SequenceKey => "StockTransfer";
    protected override string SerialPrefix => "ST";
    protected override string EntityLabel => "transfer";

    /// <summary>
    /// A location that is not found gives a null name, which string concatenation treats as empty;
    /// for example, an unknown source with a destination named Yard reads " to Yard".
    /// </summary>
    protected override string DisplayName(StockTransfer entity)
        => Locations.FirstOrDefault(l => l.Id == entity.LocationId)?.Name
           + " to " + Locations.FirstOrDefault(l => l.Id == entity.ToLocationId)?.Name;

    protected override List<StockTransferLine> LinesOf(StockTransfer document) => document.Lines;
    protected override IQueryable<StockTransferLine> StoredLines(PointOfSaleDbContext context, int documentId)
        => context.StockTransferLines.Where(l => l.StockTransferId == documentId);

    /// <summary>
    /// Clearing the navigations leaves the foreign key as the line's only link, so EF does not also
    /// track or insert the referenced transfer or product.
    /// </summary>
    protected override void Attach(StockTransferLine line, int documentId)
    {
        line.StockTransferId = documentId;
        line.StockTransfer = null;
        line.Product = null;
    }

    protected override void ClearObjects(StockTransfer entity)
    {
        entity.Location = null;
        entity.ToLocation = null;
    }

    protected override StockTransfer CreateNew()
    {
        // A new transfer starts with one empty line; ValidateBeforeSaveAsync discards it if it is
        // still empty at save time.
        var t = new StockTransfer { DocumentDate = Today, LocationId = DefaultLocationId };
        t.Lines.Add(new StockTransferLine());
        return t;
    }

    private void Recalculate() => PosTotals.Recalculate(Entity);

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // This removes only lines with neither a product nor a quantity, so a half-filled line is
        // kept and reported by LineProblems.
        Entity.Lines.RemoveAll(l => l.ProductId == 0 && l.Quantity == 0m);
        Recalculate();
        var problems = PosWorkflow.LineProblems(Entity);
        // Destination problems are inserted at the front so they survive the four-message cut when
        // the error is shown.
        if (Entity.ToLocationId <= 0)
        {
            problems.Insert(0, "Pick the location the goods go to.");
        }
        else if (Entity.ToLocationId == Entity.LocationId)
        {
            problems.Insert(0, "From and To are the same location.");
        }

        // The shortage query hits the database, so it runs only once every other check has passed.
        if (problems.Count == 0)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            problems.AddRange(await StockLedger.ShortagesAsync(context, Entity.LocationId,
                StockLedger.Wanted(Entity.Lines), StockMovementKind.TransferOut, Entity.Id));
        }

        if (problems.Count > 0)
        {
            // Only the first four problems are shown, joined into one message.
            ShowError(string.Join(" ", problems.Take(4)));
            return false;
        }

        return true;
    }

    /// <summary>Entered date is a calendar day - the time of day carries no meaning. Taxability is set from
    /// the home GSTINs of the two locations (<see cref="PosBranches"/>).</summary>
    protected override void PrepareForSave(StockTransfer entity)
    {
        base.PrepareForSave(entity);
        // Dropping the time keeps the stored value a plain calendar day.
        entity.DocumentDate = entity.DocumentDate.Date;
        var (fromTax, toTax) = PosBranches.TransferTax(HomeOfLocation(entity.LocationId), HomeOfLocation(entity.ToLocationId));
        PosBranches.ApplyTransferTax(entity, fromTax, toTax, Products);
    }

    /// <summary>What kind of movement the chosen from-to makes, shown on the page - a tax invoice or a
    /// delivery challan.</summary>
    private (bool Tax, string Text)? TransferKind
    {
        get
        {
            // This returns null while either location is unset or unknown, such as before a
            // destination is picked.
            if (LocationOf(Entity.LocationId) is not { } from
                || LocationOf(Entity.ToLocationId) is not { } to)
            {
                return null;
            }

            var (fromTax, toTax) = PosBranches.TransferTax(HomeOfLocation(from.Id), HomeOfLocation(to.Id));
            var fromBranch = BranchOfLocation(from.Id);
            var toBranch = BranchOfLocation(to.Id);
            // The common yard is tested first, so yard-to-branch reads "From the common yard".
            // Branch to branch needs both branches known and different; any other case, including
            // an unknown branch, reads "Within the branch".
            var route = from.IsCommonYard ? "From the common yard"
                     : to.IsCommonYard ? "To the common yard"
                     : fromBranch is not null && toBranch is not null && fromBranch.Id != toBranch.Id
                         ? "Branch to branch - " + fromBranch.Code + " to " + toBranch.Code
                         : "Within the branch";
            // The first flag chooses a tax invoice or a delivery challan. The second flag chooses
            // IGST or CGST + SGST.
            var text = fromTax
                ? route + " - tax invoice, GST at cost (" + (toTax ? "IGST" : "CGST + SGST") + ")"
                : route + " - delivery challan, same GSTIN";
            return (fromTax, text);
        }
    }

    protected override async Task AfterSavedAsync(StockTransfer entity, bool wasEditing)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        await StockLedger.PostAsync(context, entity,
            Locations.FirstOrDefault(l => l.Id == entity.LocationId)?.Name,
            Locations.FirstOrDefault(l => l.Id == entity.ToLocationId)?.Name);
        // Reloading refreshes the page's stock figures after the ledger posting.
        await LoadStockAsync();
    }

    protected override IQueryable<StockTransfer> ApplySearch(IQueryable<StockTransfer> query, string text)
    {
        var pattern = LikePattern(text);
        // A match on the serial, either location name, the vehicle number or any line description
        // selects the transfer.
        return query.Where(t => EF.Functions.Like(t.SerialNumber, pattern)
                             || EF.Functions.Like(t.Location!.Name, pattern)
                             || EF.Functions.Like(t.ToLocation!.Name, pattern)
                             || EF.Functions.Like(t.VehicleNo, pattern)
                             || t.Lines.Any(l => EF.Functions.Like(l.Description, pattern)));
    }

    /// <summary>
    /// The newest documents come first, and ties on date go to the higher Id; lines load in their
    /// SortOrder.
    /// </summary>
    protected override IQueryable<StockTransfer> Query(PointOfSaleDbContext context)
        => context.StockTransfers
            .Include(t => t.Location).Include(t => t.ToLocation)
            .Include(t => t.Lines.OrderBy(l => l.SortOrder))
            .OrderByDescending(t => t.DocumentDate).ThenByDescending(t => t.Id);

    /// <inheritdoc />
    protected override StockTransfer Clone(StockTransfer s)
    {
        // The lines carry over along with the header.
        var copy = new StockTransfer
        {
            ToLocationId = s.ToLocationId,
            VehicleNo = s.VehicleNo,
            Taxable = s.Taxable,
            Lines = s.Lines.OrderBy(l => l.SortOrder).Select(l =>
            {
                var line = CopyLine(l);
                // Each copied line keeps the source transfer's StockTransferId.
                line.StockTransferId = l.StockTransferId;
                return line;
            }).ToList()
        };
        // CopyHeader fills the common header fields after the transfer-specific ones are set.
        CopyHeader(s, copy);
        return copy;
    }

    /// <inheritdoc />
    protected override string Fingerprint(StockTransfer e)
        => string.Join("|", HeaderPrint(e), e.ToLocationId, e.VehicleNo, LinesPrint(e.Lines));

    /// <summary>
    /// The Items column exports the count of lines, not quantities.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Transfer No", e => e.SerialNumber),
        Col("Date", e => e.DocumentDate),
        Col("From", e => e.Location?.Name),
        Col("To", e => e.ToLocation?.Name),
        Col("Items", e => e.Lines.Count),
        Col("Vehicle", e => e.VehicleNo),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
