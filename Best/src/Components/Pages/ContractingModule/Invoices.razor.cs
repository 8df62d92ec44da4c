using Best.Components.Printing;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Best.Printing;
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Sales invoices for confirmed project work. A customer's unadjusted
/// advances are offered; the ticked ones are clipped against this invoice.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/contracting/invoices")]
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
public partial class Invoices : EntryPage<Invoice, ContractingDbContext>
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private List<Project> projects = [];

    private Best.Components.Printing.PrintAfterSavePrompt? printPrompt;

    protected override System.Collections.Generic.IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Invoice No", d => d.SerialNumber),
        Col("Date", d => d.InvoiceDate),
        Col("Project", d => d.Project?.Name),
        Col("Customer", d => d.Customer?.Name),
        Col("Other tax / charges", d => d.OtherChargesAmount),
        Col("Total", d => d.TotalAmount),
        Col("Received", d => d.AmountReceived),
        Col("Balance", d => d.AmountOutstanding),
        Col("Created", d => (object?)d.CreatedLocal),
        Col("Updated", d => (object?)d.UpdatedLocal),
    ];

    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        (nameof(Invoice.ProjectId), "#invoiceProjectInput"),
        (nameof(Invoice.CgstPercent), "#invoiceCgstInput"),
        (nameof(Invoice.SgstPercent), "#invoiceSgstInput"),
        (nameof(Invoice.IgstPercent), "#invoiceIgstInput"),
    ];

    private static readonly IReadOnlyList<SupplyOption> SupplyOptions =
    [
        new SupplyOption(false, "Local - CGST + SGST"),
        new SupplyOption(true, "Inter-state - IGST"),
    ];

    private static readonly IReadOnlyList<TaxBasisOption> TaxBasisOptions =
    [
        new TaxBasisOption(false, "Exclusive - GST added on top"),
        new TaxBasisOption(true, "Inclusive - amounts include GST"),
    ];

    private sealed record SupplyOption(bool Value, string Text);

    private sealed record TaxBasisOption(bool Value, string Text);

    private decimal defaultCgst = 9m;
    private decimal defaultSgst = 9m;
    private decimal defaultIgst = 18m;

    protected override string SequenceKey => "Invoice";
    protected override string SerialPrefix => "I";
    protected override string EntityLabel => "invoice";

    /// <summary>A freshly saved invoice is offered for printing.</summary>
    protected override async Task AfterSavedAsync(Invoice entity, bool wasEditing)
    {
        // Only new invoices are offered for printing; edits to an existing one are not.
        if (!wasEditing && printPrompt is not null)
        {
            await printPrompt.OfferAsync(entity.Id, entity.SerialNumber);
        }
    }

    protected override string DisplayName(Invoice entity)
    {
        var project = projects.FirstOrDefault(p => p.Id == entity.ProjectId);
        return project?.Name ?? entity.SerialNumber;
    }

    protected override IQueryable<Invoice> ApplySearch(IQueryable<Invoice> query, string text)
    {
        // LIKE wildcards in the typed text are escaped with brackets so they match literally; e.g.
        // "50%" becomes "%50[%]%", and "[" is escaped first so the later brackets are not escaped
        // again.
        var pattern = "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
        return query.Where(i =>
            EF.Functions.Like(i.SerialNumber, pattern)
            || EF.Functions.Like(i.CustomerGstin, pattern)
            || EF.Functions.Like(i.Customer.Name, pattern)
            || EF.Functions.Like(i.Project.Name, pattern));
    }

    protected override IQueryable<Invoice> Query(ContractingDbContext context) =>
        context.Invoices
            .Include(i => i.Project).Include(i => i.Customer)
            .Include(i => i.Lines)
            .Include(i => i.Receipts)
            .AsSplitQuery()
            .OrderByDescending(i => i.SerialNumber.Length).ThenByDescending(i => i.SerialNumber)
            .ThenByDescending(i => i.Id);

    protected override async Task OnLoadedAsync(ContractingDbContext context)
    {
        projects = await context.Projects.AsNoTracking().Include(p => p.Customer)
            .OrderBy(p => p.Id).ToListAsync();

        var settings = await CompanySettings.GetAsync(context);
        defaultCgst = settings.DefaultCgstPercent;
        defaultSgst = settings.DefaultSgstPercent;
        defaultIgst = settings.DefaultIgstPercent;

        // Only a brand-new record takes the company default rates; an existing invoice keeps its
        // saved ones.
        if (!IsEditing && Entity.Id == 0)
        {
            Entity.CgstPercent = defaultCgst;
            Entity.SgstPercent = defaultSgst;
        }
    }

    /// <summary>The customer and the customer's GSTIN come from the project;
    /// the field stays editable for a one-off.</summary>
    private void OnProjectChanged()
    {
        var project = projects.FirstOrDefault(p => p.Id == Entity.ProjectId);
        if (project is null)
        {
            return;
        }

        var customerChanged = Entity.CustomerId != 0 && Entity.CustomerId != project.CustomerId;
        Entity.CustomerId = project.CustomerId;
        // A GSTIN already typed is kept while no customer or the same one was picked; the project's
        // customer fills it when it is blank or the customer has changed.
        if (customerChanged || string.IsNullOrWhiteSpace(Entity.CustomerGstin))
        {
            Entity.CustomerGstin = project.Customer?.Gstin;
        }
    }

    /// <summary>The taxable supply picks the head of the charge: CGST + SGST
    /// for a local supply, IGST for an inter-state one.</summary>
    private void OnSupplyChanged()
    {
        if (Entity.InterState)
        {
            Entity.CgstPercent = 0m;
            Entity.SgstPercent = 0m;
            Entity.IgstPercent = defaultIgst;
        }
        else
        {
            Entity.CgstPercent = defaultCgst;
            Entity.SgstPercent = defaultSgst;
            Entity.IgstPercent = 0m;
        }

        // Typed tax amounts belong to the old heads, so they are derived
        // afresh from the new rates while manual entry stays ticked.
        if (Entity.TaxEditedManually)
        {
            // Recalculate only derives the tax amounts while manual entry is off, so the flag is
            // dropped for one pass and then restored; the typed heads are replaced by amounts at
            // the new rates.
            Entity.TaxEditedManually = false;
            Entity.Recalculate();
            Entity.TaxEditedManually = true;
        }
    }

    protected override Invoice CreateNew() => new()
    {
        CgstPercent = defaultCgst,
        SgstPercent = defaultSgst,
        Lines = new List<InvoiceLine>
        {
            new() { SortOrder = 1, IsSectionHeader = true },
            new() { SortOrder = 2 },
        },
    };

    protected override Invoice Clone(Invoice source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        UpdatedUtc = source.UpdatedUtc,
        ProjectId = source.ProjectId,
        CustomerId = source.CustomerId,
        CustomerGstin = source.CustomerGstin,
        InvoiceDate = source.InvoiceDate,
        IncludesGst = source.IncludesGst,
        TaxInclusive = source.TaxInclusive,
        TaxEditedManually = source.TaxEditedManually,
        SeveralRates = source.SeveralRates,
        CgstPercent = source.CgstPercent,
        SgstPercent = source.SgstPercent,
        InterState = source.InterState,
        IgstPercent = source.IgstPercent,
        IgstAmount = source.IgstAmount,
        SubTotal = source.SubTotal,
        CgstAmount = source.CgstAmount,
        SgstAmount = source.SgstAmount,
        TotalAmount = source.TotalAmount,
        RoundOff = source.RoundOff,
        OtherChargesLabel = source.OtherChargesLabel,
        OtherChargesAmount = source.OtherChargesAmount,
        Notes = source.Notes,
        ShowBankDetails = source.ShowBankDetails,
        // The copy carries no receipts, so the adjusted ones are kept as ids.
        AdjustedReceiptIds = source.Receipts.Count > 0
            ? source.Receipts.Select(r => r.Id).ToList()
            : source.AdjustedReceiptIds.ToList(),
        Lines = source.Lines.OrderBy(l => l.SortOrder).Select(l => new InvoiceLine
        {
            Id = l.Id,
            InvoiceId = l.InvoiceId,
            SortOrder = l.SortOrder,
            IsSectionHeader = l.IsSectionHeader,
            Description = l.Description,
            Quantity = l.Quantity,
            Unit = l.Unit,
            Rate = l.Rate,
            GstPercent = l.GstPercent,
        }).ToList(),
    };

    /// <summary>Every value the user can change on the invoice, its lines and
    /// its adjusted advances, joined into one string.</summary>
    protected override string Fingerprint(Invoice e) => string.Join("|",
        e.OtherChargesLabel, e.OtherChargesAmount, e.ProjectId, e.CustomerGstin, e.InvoiceDate,
        e.IncludesGst, e.TaxInclusive, e.TaxEditedManually,
        e.TaxEditedManually ? e.CgstAmount : 0m, e.TaxEditedManually ? e.SgstAmount : 0m,
        e.InterState, e.IgstPercent, e.TaxEditedManually ? e.IgstAmount : 0m,
        e.CgstPercent, e.SgstPercent, e.Notes, e.ShowBankDetails, e.SeveralRates,
        string.Join(",", e.AdjustedReceiptIds.Order()),
        string.Join(";", e.Lines.OrderBy(l => l.SortOrder).Select(l =>
            $"{l.IsSectionHeader}:{l.Description}:{l.Quantity}:{l.Unit}:{l.Rate}:{(e.SeveralRates ? l.GstPercent : 0m)}")));

    /// <summary>'Other tax / charges' with the label the user typed.</summary>
    public static string OtherChargesCaption(Invoice invoice) =>
        string.IsNullOrWhiteSpace(invoice.OtherChargesLabel) ? "Other tax / charges"
        : invoice.OtherChargesLabel.Trim();

    /// <summary>An invoice needs at least one line, a description on every
    /// line and no negative quantity or rate.</summary>
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Section headers do not count, so an invoice holding only headers is rejected.
        if (!Entity.Lines.Any(l => !l.IsSectionHeader))
        {
            ShowError("Add at least one line to the invoice.");
            return Task.FromResult(false);
        }

        // This check covers section headers too, so a header also needs a description.
        if (Entity.Lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
        {
            ShowError("Every line needs a description.");
            return Task.FromResult(false);
        }

        var badLine = Entity.Lines.Where(l => !l.IsSectionHeader)
            .FirstOrDefault(l => l.Quantity < 0m || l.Rate < 0m);
        if (badLine is not null)
        {
            ShowError($"Line {badLine.SortOrder}: the quantity and the rate cannot be negative.");
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    protected override void PrepareForSave(Invoice entity)
    {
        var project = projects.FirstOrDefault(p => p.Id == entity.ProjectId);
        if (project is not null)
        {
            // The customer is taken from the project again at save, in case the project was
            // changed without going through OnProjectChanged.
            entity.CustomerId = project.CustomerId;
        }

        var ordered = entity.Lines.OrderBy(l => l.SortOrder).ToList();
        var order = 1;
        foreach (var line in ordered)
        {
            // Lines are renumbered 1, 2, 3… in their current order, closing gaps left by removed
            // rows.
            line.SortOrder = order++;
            line.Description = line.Description.Trim();
        }

        entity.Recalculate();

        // Receipts are cleared before saving; the adjusted advances travel as AdjustedReceiptIds
        // and are applied separately.
        entity.Receipts = new List<Receipt>();
    }

    protected override Task SaveNewAsync(Invoice entity)
    {
        // Taken before the save: the callbacks run while it is under way.
        var ticked = entity.AdjustedReceiptIds.ToList();

        return SerialNumbers.AddAsync(DbFactory, entity, SequenceKey, SerialPrefix,
            (e, serial) => { e.SerialNumber = serial; e.Receipts = new List<Receipt>(); },
            (context, e) => InvoiceAdvances.Apply(context, e, ticked));
    }

    protected override async Task UpdateAsync(ContractingDbContext context, Invoice entity)
    {
        var persistedLineIds = await context.InvoiceLines
            .Where(l => l.InvoiceId == entity.Id)
            .Select(l => l.Id)
            .ToListAsync();

        var keptLineIds = entity.Lines.Select(l => l.Id).ToHashSet();
        // Lines held in the database but no longer on the invoice are deleted through stub
        // entities carrying only the key, which avoids loading them first.
        foreach (var lineId in persistedLineIds.Where(id => !keptLineIds.Contains(id)))
        {
            context.Remove(new InvoiceLine { Id = lineId });
        }

        foreach (var line in entity.Lines)
        {
            // New lines need the parent key set before Update, or they would not be tied to this
            // invoice.
            line.InvoiceId = entity.Id;
        }

        context.Update(entity);
        await InvoiceAdvances.ApplyAsync(context, entity, entity.AdjustedReceiptIds.ToList());
    }

    // ------------------------------------------------------------------
    // Advance adjustments
    // ------------------------------------------------------------------

    private List<Receipt> advances = new();

    /// <summary>The panel stays open by default — adjusting the customer's
    /// advances is the point of entering an invoice. A chevron collapses it.</summary>
    private bool advancesExpanded = true;
    private (int CustomerId, int InvoiceId)? advancesFor;

    private async Task LoadAdvancesIfChangedAsync()
    {
        // Advances are reloaded only when the customer or the invoice changes; this runs after
        // every render, so without the key it would query the database each time.
        var key = (Entity.CustomerId, Entity.Id);
        if (advancesFor == key)
        {
            return;
        }

        advancesFor = key;
        if (Entity.CustomerId <= 0)
        {
            advances = new List<Receipt>();
            return;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        advances = await InvoiceAdvances.Candidates(context, Entity.CustomerId, Entity.Id)
            .AsNoTracking().ToListAsync();

        // A ticked advance that is no longer offered is dropped.
        Entity.AdjustedReceiptIds.RemoveAll(id => advances.All(r => r.Id != id));
        // The list arrives after rendering has finished, so one more render is asked for to show
        // it.
        StateHasChanged();
    }

    private void SetAdjusted(int receiptId, bool on)
    {
        // Removing first keeps the id in the list at most once, however often the box is ticked.
        Entity.AdjustedReceiptIds.Remove(receiptId);
        if (on)
        {
            Entity.AdjustedReceiptIds.Add(receiptId);
        }
    }

    /// <summary>
    /// Copy the project's latest proposal - a confirmed one first - into the
    /// lines. The rates carry over; each line takes the common GST rate.
    /// </summary>
    private async Task CopyFromProposalAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        var proposal = await context.Proposals.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => p.ProjectId == Entity.ProjectId)
            .OrderByDescending(p => p.Status == ProposalStatus.Confirmed)
            .ThenByDescending(p => p.Id).FirstOrDefaultAsync();
        if (proposal is null)
        {
            ShowError("This project has no proposal to copy from.");
            return;
        }

        // Only asks for confirmation when lines are already present; an empty list is replaced
        // straight away.
        if (Entity.Lines.Count > 0 && !await DialogService.ConfirmAsync(new DevExpress.Blazor.MessageBoxOptions
            {
                Title = "Replace Lines",
                Text = $"Replace the current lines with the {proposal.Lines.Count} from proposal {proposal.SerialNumber}?",
                OkButtonText = "Replace",
                CancelButtonText = "Cancel",
            }))
        {
            return;
        }

        Entity.Lines = proposal.Lines.OrderBy(l => l.SortOrder).Select(l => new InvoiceLine
        {
            SortOrder = l.SortOrder,
            IsSectionHeader = l.IsSectionHeader,
            Description = l.Description,
            Quantity = l.Quantity,
            Unit = l.Unit,
            Rate = l.Rate,
            GstPercent = CommonGstPercent,
        }).ToList();
    }

    /// <summary>
    /// This is the combined rate; for a local supply it is the sum, e.g. 9 + 9 = 18, matching the
    /// IGST default.
    /// </summary>
    private decimal CommonGstPercent => Entity.InterState ? defaultIgst : defaultCgst + defaultSgst;

    /// <summary>
    /// Turning several rates ON seeds every line's GST % with the header rate -
    /// CGST + SGST (local) or IGST (inter-state) - and moves the invoice to
    /// GST-exclusive amounts.
    ///
    /// Turning it OFF takes the first line's GST % back to the header: as IGST
    /// for an inter-state supply, halved into CGST and SGST for a local one.
    /// </summary>
    private void SetSeveralRates(bool on)
    {
        if (on && !Entity.SeveralRates)
        {
            // Each line takes the whole rate, e.g. 9% CGST + 9% SGST seeds 18% on every line.
            var rate = Entity.InterState ? Entity.IgstPercent : Entity.CgstPercent + Entity.SgstPercent;
            foreach (var line in Entity.Lines.Where(l => !l.IsSectionHeader))
            {
                line.GstPercent = rate;
            }

            Entity.SeveralRates = true;
            // Per-line rates are only applied to exclusive amounts, so the invoice is switched to
            // exclusive.
            Entity.TaxInclusive = false;

            // The caret goes to the first line while it is still blank;
            // otherwise a new line is added for it.
            var ordered = Entity.Lines.OrderBy(l => l.SortOrder).ToList();
            var first = ordered.FirstOrDefault(l => !l.IsSectionHeader);
            severalRatesFocusRow = first is not null && string.IsNullOrWhiteSpace(first.Description)
                && first.Rate == 0m ? ordered.IndexOf(first) : AddNewLine;
        }
        else if (!on && Entity.SeveralRates)
        {
            // The first real line decides the header rate; rates on the other lines are lost. With
            // no lines FirstOrDefault gives 0.
            var rate = Entity.Lines.Where(l => !l.IsSectionHeader).OrderBy(l => l.SortOrder)
                .Select(l => l.GstPercent).FirstOrDefault();
            Entity.SeveralRates = false;
            if (Entity.InterState)
            {
                Entity.IgstPercent = rate;
            }
            else
            {
                // An 18% line rate splits into 9% CGST and 9% SGST.
                Entity.CgstPercent = rate / 2m;
                Entity.SgstPercent = rate / 2m;
            }
        }

        Entity.Recalculate();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        await LoadAdvancesIfChangedAsync();

        // The focus row is set while handling the checkbox, but the line grid only exists after
        // rendering, so the script runs here and the value is cleared first so it runs once.
        if (severalRatesFocusRow is int row)
        {
            severalRatesFocusRow = null;
            if (row == AddNewLine)
            {
                await JS.InvokeVoidAsync("documentLines.addLineIn", ".doc-lines");
                return;
            }

            await JS.InvokeVoidAsync("documentLines.focusRowAt", ".doc-lines", row);
        }
    }

    /// <summary>The line row to focus after several rates is turned on;
    /// AddNewLine (-1) adds a new line instead.</summary>
    private const int AddNewLine = -1;
    private int? severalRatesFocusRow;

    private System.Threading.Tasks.Task PrintNowAsync() =>
        printPrompt is not null
            ? printPrompt.PrintNowAsync(Entity.Id, Entity.SerialNumber)
            : System.Threading.Tasks.Task.CompletedTask;

}
