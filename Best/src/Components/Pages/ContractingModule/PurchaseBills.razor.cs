using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Entry;
using Best.Data;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Purchase Bills - a bill from a supplier for work done or materials supplied on a
/// project, optionally against one of its stages. The GST rates of a new bill are
/// prefilled from the company profile.
/// </summary>
public partial class PurchaseBills : EntryPage<PurchaseBill, ContractingDbContext>
{
    /// <summary>Supply type for the bill's tax - local or inter-state.</summary>
    private sealed record SupplyOption(bool Value, string Text);

    /// <summary>How the entered amount relates to GST.</summary>
    private sealed record TaxBasisOption(bool Value, string Text);

    // The required fields of this form and the selectors of their inputs.
    private static readonly (string FieldName, string InputSelector)[] ValidatedFields =
    [
        (nameof(PurchaseBill.ProjectId), "#purchaseBillProjectInput"),
        (nameof(PurchaseBill.SupplierId), "#purchaseBillSupplierInput"),
        (nameof(PurchaseBill.BasicAmount), "#purchaseBillAmountInput"),
        (nameof(PurchaseBill.RoundOff), "#purchaseBillRoundOffInput")
    ];

    // The document store's accepted extensions, as the list SingleFileAttach takes.
    private static readonly List<string> AllowedExtensions = [.. PurchaseBillDocumentStore.AcceptedExtensions.Split(',')];

    private List<Project> projects = [];
    private List<ProjectStage> allStages = [];
    private List<Supplier> suppliers = [];

    private static readonly IReadOnlyList<TaxBasisOption> TaxBasisOptions =
    [
        new(false, "Exclusive - GST added on top"),
        new(true, "Inclusive - amount includes GST")
    ];

    private static readonly IReadOnlyList<SupplyOption> SupplyOptions =
    [
        new(false, "Local - CGST + SGST"),
        new(true, "Inter-state - IGST")
    ];

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Entry No", e => e.SerialNumber),
        Col("Bill Date", e => e.BillDate),
        Col("Supplier", e => e.Supplier?.Name),
        Col("Bill No", e => e.BillNumber),
        Col("Project", e => e.Project?.Name),
        Col("Stage", e => e.Stage?.Name),
        Col("Customer", e => e.Project?.Customer?.Name),
        Col("Amount", e => e.BasicAmount),
        Col("Discount", e => e.Discount),
        Col("CGST", e => e.CgstAmount),
        Col("SGST", e => e.SgstAmount),
        Col("IGST", e => e.IgstAmount),
        Col("Other tax / charges", e => e.OtherChargesAmount),
        Col("Round off", e => e.RoundOff),
        Col("Total", e => e.Amount),
        Col("Scan", e => e.DocumentFileName),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    private byte[]? pendingFileBytes;
    private string? pendingFileName;
    private bool prefillUsed;

// The selected project's stages, in sequence order.
private IEnumerable<ProjectStage> StagesForProject =>
    allStages.Where(s => s.ProjectId == Entity.ProjectId).OrderBy(s => s.Sequence);

/// <summary>Clears a now-mismatched stage when the project changes - the stage picker only
/// ever offers the selected project's stages, so a stale stage id would be hidden and unsaveable.</summary>
private void OnProjectChanged()
{
    // A stage that belongs to another project is cleared. A stage of the new project is kept.
    if (Entity.StageId is int stageId && !StagesForProject.Any(s => s.Id == stageId))
        Entity.StageId = null;
}

// Query parameters that tie the first new bill of the page to a project and/or a supplier.
[SupplyParameterFromQuery(Name = "projectId")]
public int? PrefillProjectId { get; set; }

[SupplyParameterFromQuery(Name = "supplierId")]
public int? PrefillSupplierId { get; set; }

protected override PurchaseBill CreateNew()
{
    var bill = new PurchaseBill
    {
        CgstRate = defaultCgst,
        SgstRate = defaultSgst
    };

    // Only the first new bill of the page takes the query's project and supplier. Later new bills
    // start blank even though the query parameters are still set.
    if (!prefillUsed && ((PrefillProjectId is > 0) || (PrefillSupplierId is > 0)))
    {
        prefillUsed = true;
        // If only one parameter is given, the other field stays 0, which means nothing is picked.
        bill.ProjectId = PrefillProjectId ?? 0;
        bill.SupplierId = PrefillSupplierId ?? 0;
    }

    return bill;
}

protected override string SequenceKey => "PurchaseBill";
protected override string SerialPrefix => "PB";
protected override string EntityLabel => "purchase bill";

/// <summary>
/// Falls back to the entry number when the supplier is not among the loaded suppliers.
/// </summary>
protected override string DisplayName(PurchaseBill entity) =>
    suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.Name ?? entity.SerialNumber;

protected override IQueryable<PurchaseBill> ApplySearch(
    IQueryable<PurchaseBill> query, string text)
{
    // Wildcards in the search text are matched literally. "[" is escaped first so the brackets
    // added for "%" and "_" are not escaped again; for example "50%_a" becomes "%50[%][_]a%".
    var pattern = "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
    return query.Where(b =>
        EF.Functions.Like(b.SerialNumber, pattern) ||
        EF.Functions.Like(b.BillNumber, pattern) ||
        EF.Functions.Like(b.Description, pattern) ||
        EF.Functions.Like(b.OtherChargesLabel, pattern) ||
        EF.Functions.Like(b.DocumentFileName, pattern) ||
        EF.Functions.Like(b.Supplier.Name, pattern) ||
        EF.Functions.Like(b.Project.Name, pattern) ||
        EF.Functions.Like(b.Project.Customer.Name, pattern));
}

protected override IQueryable<PurchaseBill> Query(ContractingDbContext context) =>
    context.PurchaseBills.Include(b => b.Project).ThenInclude(p => p.Customer)
        .Include(b => b.Supplier)
        .Include(b => b.Stage)
        // Keep the breakdown in display order, not whatever order the database returns it in.
        .Include(b => b.TaxLines.OrderBy(l => l.Sequence))
        .OrderByDescending(b => b.CreatedUtc).ThenByDescending(b => b.Id);

protected override async Task OnLoadedAsync(ContractingDbContext context)
{
    var company = await CompanySettings.GetAsync(context);
    defaultCgst = company.DefaultCgstPercent;
    defaultSgst = company.DefaultSgstPercent;
    defaultIgst = company.DefaultIgstPercent;

    // Prefill the tax rates when adding a new bill. The supply type defaults to local
    // (CGST + SGST).
    if (!IsEditing && Entity.Id == 0 && Entity.BasicAmount == 0m)
    {
        // The company defaults are only known once this load has run, so a new bill created before
        // it may hold 0% rates. The rates are re-applied here only while the bill is still
        // untouched (no id, no amount).
        Entity.CgstRate = defaultCgst;
        Entity.SgstRate = defaultSgst;
    }

    // Lookups only - read untracked.
    projects = await context.Projects
        .AsNoTracking()
        .Include(p => p.Customer)
        .OrderBy(p => p.Id)
        .ToListAsync();

    // Active suppliers, plus any that already have bills so an existing bill's supplier still shows.
    suppliers = await context.Suppliers
        .AsNoTracking()
        .Where(s => s.IsActive || s.PurchaseBills.Any())
        .OrderBy(s => s.Id)
        .ToListAsync();

    // Every stage, all projects - loaded once; StagesForProject filters to the selected
    // project.
    allStages = await context.ProjectStages
        .AsNoTracking()
        .OrderBy(s => s.ProjectId).ThenBy(s => s.Sequence)
        .ToListAsync();
}

private decimal defaultCgst;
private decimal defaultSgst;
/// <summary>
/// Until the company profile loads, a switch to inter-state uses 18% IGST, and local supply uses 0%
/// CGST and SGST.
/// </summary>
private decimal defaultIgst = 18m;

private void Recalculate() => Entity.Recalculate();

/// <summary>True when the bill carries IGST instead of CGST + SGST. Setting it switches the
/// rates to the company defaults of that supply type.</summary>
private bool SupplyInterState
{
    // A bill counts as inter-state only when it has IGST and no CGST or SGST. Any mix of these, or
    // all three at zero, reads as local.
    get => Entity.IgstRate > 0m && Entity.CgstRate == 0m && Entity.SgstRate == 0m;
    set
    {
        if (value)
        {
            Entity.CgstRate = 0m;
            Entity.SgstRate = 0m;
            Entity.IgstRate = defaultIgst;
        }
        else
        {
            Entity.CgstRate = defaultCgst;
            Entity.SgstRate = defaultSgst;
            Entity.IgstRate = 0m;
        }
        Recalculate();
    }
}

/// <summary>Numbers the lines 1..n in their current order before saving - the row order the
/// user sees is the breakdown order. Also re-runs the totals so the saved amounts are consistent.</summary>
protected override void PrepareForSave(PurchaseBill entity)
{
    // Sequence is rewritten 1..n on every save, so a removed row leaves no gap. For example, rows
    // 1, 2, 3 with row 2 removed are saved as 1, 2.
    var sequence = 1;
    foreach (var line in entity.TaxLines)
        line.Sequence = sequence++;

    entity.Recalculate();
}

/// <summary>Drops removed rows and updates the kept ones (Id 0 = new) together with the
/// bill itself.</summary>
protected override async Task UpdateAsync(ContractingDbContext context, PurchaseBill entity)
{
    var existingIds = await context.PurchaseBillTaxLines
        .Where(l => l.PurchaseBillId == entity.Id)
        .Select(l => l.Id)
        .ToListAsync();

    // Lines with Id 0 are new, so they never match an existing id and can never be removed here.
    var keptIds = entity.TaxLines.Select(l => l.Id).ToHashSet();
    // Each removed line is deleted through a stub that carries only its key. This avoids loading
    // the line first.
    foreach (var removedId in existingIds.Where(id => !keptIds.Contains(id)))
        context.Remove(new PurchaseBillTaxLine { Id = removedId });

    // Every kept line is tied to this bill.
    foreach (var line in entity.TaxLines)
        line.PurchaseBillId = entity.Id;

    // Updating the bill also attaches its kept lines, so Id 0 lines are inserted and the others
    // are updated.
    context.Update(entity);
}

// Several-rates mode switching - turning it off folds the rows back into the bill's
// single amount (the sum of the taxable amounts) and the first row's rates.

private void SetSeveralRates(bool on)
{
    if (on && !Entity.HasSeveralRates)
    {
        // Start the breakdown from the bill's own single tax state, then add a fresh row
        // unless nothing has been entered yet.
        Entity.TaxLines.Add(new PurchaseBillTaxLine
        {
            TaxableAmount = Entity.TaxableAmount,
            CgstRate = Entity.CgstRate,
            SgstRate = Entity.SgstRate,
            IgstRate = Entity.IgstRate,
            CgstAmount = Entity.CgstAmount,
            SgstAmount = Entity.SgstAmount,
            IgstAmount = Entity.IgstAmount
        });
        // With no amount entered, the copied row is the only row and gets the focus. Otherwise the
        // bill's amount becomes the first row and a second, empty row is added.
        if (Entity.TaxLines[0].TaxableAmount == 0)
            focusFirstRateRow = true;
        else
            AddRateRow();
    }
    else if (!on && Entity.HasSeveralRates)
    {
        // Folding keeps the sum of taxable amounts and only the first row's rates. Rows of 1000 at
        // 18% and 500 at 12% become one amount of 1500 at 18%.
        var first = Entity.TaxLines[0];
        var total = Entity.TaxLines.Sum(l => l.TaxableAmount);
        Entity.TaxLines.Clear();
        // The folded sum replaces the amount as it stood before the breakdown was turned on.
        Entity.BasicAmount = total;
        (Entity.CgstRate, Entity.SgstRate, Entity.IgstRate) =
            (first.CgstRate, first.SgstRate, first.IgstRate);
    }

    Entity.Recalculate();
}

private bool focusNewRateRow;
private bool focusFirstRateRow;

protected override async Task OnAfterRenderAsync(bool firstRender)
{
    await base.OnAfterRenderAsync(firstRender);

    // Binds the rate table's row handling in script while the breakdown is shown.
    if (Entity.HasSeveralRates)
    {
        // The script binding runs after every render while the table is shown, because the table's
        // rows are rebuilt on re-render.
        await JS.InvokeVoidAsync("documentLines.init", "purchaseBillRates");
        if (focusNewRateRow)
        {
            // New rows land at the end of the breakdown (AddRateRow) - focus the just-added row.
            focusNewRateRow = false;
            // A new row takes the focus in preference to the first row when both flags are set;
            // the first-row flag stays set for a later render.
            await JS.InvokeVoidAsync("documentLines.focusLastRow", "purchaseBillRates");
        }
        else if (focusFirstRateRow)
        {
            // Switching several rates on with nothing entered yet shows one empty row - focus it.
            focusFirstRateRow = false;
            await JS.InvokeVoidAsync("documentLines.focusRowAt", "#purchaseBillRates", 0);
        }
    }
}

private void AddRateRow()
{
    focusNewRateRow = true;

    // Keep the IGST-only shape of an inter-state breakdown rather than adding CGST/SGST defaults.
    var referenceRow = Entity.TaxLines.FirstOrDefault();
    // An empty breakdown has no reference row, so the pattern fails and the new row is local.
    var interState = referenceRow is { IgstRate: > 0m, CgstRate: 0m, SgstRate: 0m };

    Entity.TaxLines.Add(interState
        ? new PurchaseBillTaxLine { IgstRate = defaultIgst }
        : new PurchaseBillTaxLine { CgstRate = defaultCgst, SgstRate = defaultSgst });
    Entity.Recalculate();
}

private void RemoveRateRow(int index)
{
    // The breakdown always keeps at least one row; a request to remove the last row is ignored.
    if (Entity.TaxLines.Count <= 1)
        return;

    Entity.TaxLines.RemoveAt(index);
    Entity.Recalculate();
}

private void RoundToRupee()
{
    // Recalculate first so the rounding counterpart is computed against the bill's
    // own current taxable + tax total - then Recalculate once more so the displayed
    // amount reflects the rounded value.
    Entity.Recalculate();
    // The suggested round-off is only meaningful after the totals above are current, so the order
    // of these calls matters.
    Entity.RoundOff = Entity.SuggestedRoundOff;
    Entity.Recalculate();
}

protected override void OnEntityLoaded()
{
    // Loading another bill discards a file that was picked but not yet saved.
    pendingFileBytes = null;
    pendingFileName = null;

    // Recompute the totals from the loaded values so what's shown and what save writes agree.
    Entity.Recalculate();
}

private static string DocumentUrl(PurchaseBill bill) =>
    $"/contracting/purchase-bills/{bill.Id}/document";

private async Task OnFilesUploadingAsync(FilesUploadingEventArgs e)
{
    if (e.Files.FirstOrDefault() is not { } file)
        return;

    if (PurchaseBillDocumentStore.ContentTypeFor(file.Name) is null)
    {
        ShowError($"\"{file.Name}\" is not a PDF or image file.");
        return;
    }

    // Read up to 10 MB and keep it in memory; it is attached once the bill is saved.
    await using var stream = file.OpenReadStream(10L * 1024 * 1024, file.CancellationTokenSource.Token);
    using var buffer = new MemoryStream();
    await stream.CopyToAsync(buffer);
    // The bytes stay in memory until a save attaches them or another bill is loaded.
    pendingFileBytes = buffer.ToArray();
    pendingFileName = file.Name;
    StateHasChanged();
}

protected override async Task AfterSavedAsync(PurchaseBill entity, bool wasEditing)
{
    // Nothing was picked for this save, so the bill's current scan is kept.
    if (pendingFileBytes is null || pendingFileName is null)
        return;

    // A fresh context, separate from the one the bill was saved with.
    await using var context = await DbFactory.CreateDbContextAsync();
    var bill = await context.PurchaseBills.FindAsync(entity.Id);
    // If the bill is not found, the pending file is kept and is not attached.
    if (bill is null)
        return;

    using var content = new MemoryStream(pendingFileBytes);
    // The bill row loaded here is the one the store changes. The save below writes those changes.
    await DocumentStore.AttachAsync(bill, content, pendingFileName);
    await context.SaveChangesAsync();

    // The pending file is cleared only after the attach and save have both finished, so a failure
    // leaves it to be tried on the next save.
    pendingFileBytes = null;
    pendingFileName = null;
}

/// <summary>
/// Ids and line keys are kept, so saving the copy updates the same rows rather than adding new
/// ones.
/// </summary>
protected override PurchaseBill Clone(PurchaseBill source) => new()
{
    Id = source.Id,
    SerialNumber = source.SerialNumber,
    CreatedUtc = source.CreatedUtc,
    UpdatedUtc = source.UpdatedUtc,
    ProjectId = source.ProjectId,
    SupplierId = source.SupplierId,
    StageId = source.StageId,
    PurchaseOrderId = source.PurchaseOrderId,
    BillNumber = source.BillNumber,
    BillDate = source.BillDate,
    BasicAmount = source.BasicAmount,
    Discount = source.Discount,
    TaxInclusive = source.TaxInclusive,
    TaxEditedManually = source.TaxEditedManually,
    CgstRate = source.CgstRate,
    CgstAmount = source.CgstAmount,
    SgstRate = source.SgstRate,
    SgstAmount = source.SgstAmount,
    IgstRate = source.IgstRate,
    IgstAmount = source.IgstAmount,
    OtherChargesLabel = source.OtherChargesLabel,
    OtherChargesAmount = source.OtherChargesAmount,
    RoundOff = source.RoundOff,
    // New objects, not references to the source's lines.
    TaxLines = [..source.TaxLines.OrderBy(l => l.Sequence).Select(l => new PurchaseBillTaxLine
    {
        Id = l.Id,
        PurchaseBillId = l.PurchaseBillId,
        Sequence = l.Sequence,
        TaxableAmount = l.TaxableAmount,
        CgstRate = l.CgstRate,
        CgstAmount = l.CgstAmount,
        SgstRate = l.SgstRate,
        SgstAmount = l.SgstAmount,
        IgstRate = l.IgstRate,
        IgstAmount = l.IgstAmount
    })],
    Amount = source.Amount,
    Description = source.Description,
    DocumentPath = source.DocumentPath,
    DocumentContentType = source.DocumentContentType,
    DocumentFileName = source.DocumentFileName
};

/// <summary>
/// Choosing a file counts as a change even though no bill field moves. Line rates and amounts are
/// compared in their current order.
/// </summary>
protected override string Fingerprint(PurchaseBill e) =>
    string.Join('|',
        e.ProjectId, e.StageId, e.SupplierId, e.BillNumber, e.BillDate,
        e.BasicAmount, e.Discount, e.TaxInclusive, e.TaxEditedManually,
        // Tax amounts count only while they are typed by hand; otherwise they follow from the rates.
        e.TaxEditedManually ? e.CgstAmount : 0m, e.TaxEditedManually ? e.SgstAmount : 0m, e.TaxEditedManually ? e.IgstAmount : 0m,
        e.CgstRate, e.SgstRate, e.IgstRate,
        e.OtherChargesLabel, e.OtherChargesAmount, e.RoundOff,
        e.Description, pendingFileName,
        string.Join(";", e.TaxLines.Select(l => $"{l.TaxableAmount}:{l.CgstRate}:{l.SgstRate}:{l.IgstRate}:{(e.TaxEditedManually ? $"{l.CgstAmount}:{l.SgstAmount}:{l.IgstAmount}" : "")}")));

[Inject]
PurchaseBillDocumentStore DocumentStore { get; set; } = null!;
}
