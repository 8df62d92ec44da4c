using Best.Controls;
using Best.Components.Printing;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Best.Printing;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Best.Core.Components;

namespace Best.Components.Pages.ContractingModule;

/// <summary>Receipts of client money. One screen serves both shapes: aimed at a project (it fixes the
/// customer) or a direct receipt from a customer - and a receipt may be plain (un-allocated on-account
/// money), allocated to a proposal advance, or against an invoice.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/contracting/receipts")]
public partial class Receipts : EntryPage<Receipt, ContractingDbContext>
{
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Receipt No", e => e.SerialNumber),
        Col("Date", e => e.ReceiptDate),
        Col("Customer", e => e.PayerCustomer?.Name),
        Col("Project", e => e.Project?.Name),
        Col("Proposal", e => e.Proposal?.SerialNumber),
        Col("Invoice", e => e.Invoice?.SerialNumber),
        Col("Amount", e => e.Amount),
        Col("Mode", e => EnumOption<PaymentMethod>.Label(e.PaymentMethod)),
        Col("Ref No", e => e.RefNo),
        Col("Towards", e => e.Remarks),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>
    /// Each pair links a validation field name to the input selector on this page; the selectors
    /// must match the InputIds in the markup.
    /// </summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
        [("ProjectId", "#receiptProjectInput"), ("Amount", "#receiptAmountInput")];

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>Aim the new receipt at this project.</summary>
    [SupplyParameterFromQuery(Name = "projectId")] public int? PrefillProjectId { get; set; }

    /// <summary>…or at this customer, for a receipt that is not for any one project.</summary>
    [SupplyParameterFromQuery(Name = "customerId")] public int? PrefillCustomerId { get; set; }

    /// <summary>Pre-filled amount - a full payment can then be saved at once.</summary>
    [SupplyParameterFromQuery(Name = "amount")] public decimal? PrefillAmount { get; set; }

    /// <summary>Pre-filled Towards - what the money is for.</summary>
    [SupplyParameterFromQuery(Name = "towards")] public string? PrefillTowards { get; set; }

    private bool prefillUsed;

    private List<Project> projects = [];
    private List<Customer> customers = [];
    private List<Invoice> invoices = [];
    private List<Proposal> proposals = [];

    protected override Receipt CreateNew()
    {
        var entity = new Receipt();
        // The query-string prefill is applied only to the first new receipt; later new receipts on
        // the same page start blank. A project prefill wins over a customer prefill, and only the
        // project path carries the amount and Towards text.
        if (!prefillUsed && PrefillProjectId is > 0)
        {
            prefillUsed = true;
            entity.ProjectId = PrefillProjectId;   // aims it at the project...
            entity.Amount = PrefillAmount ?? 0;
            entity.Remarks = PrefillTowards;
        }
        else if (!prefillUsed && PrefillCustomerId is > 0)
        {
            prefillUsed = true;
            entity.CustomerId = PrefillCustomerId;
        }
        return entity;
    }

    /// <summary>The customer this receipt belongs to - the project's customer when it is aimed at one.</summary>
    private int? PayerCustomerId => Entity.ProjectId is { } projectId
        ? projects.FirstOrDefault(p => p.Id == projectId)?.CustomerId
        : Entity.CustomerId;

    /// <summary>Posted business days: a receipt dated on one shows a warning.</summary>
    private HashSet<DateTime> postedDays = [];

    /// <summary>Invoices it may pay: the project's own ones (plus the linked one of the same customer, for an edit),
    /// or - with no project - the customer's.</summary>
    private IEnumerable<Invoice> InvoicesForPayer => Entity.ProjectId is { } projectId
        ? invoices.Where(i => i.ProjectId == projectId
            || (i.Id == Original?.InvoiceId && i.CustomerId == PayerCustomerId))
        : invoices.Where(i => i.CustomerId == PayerCustomerId);

    /// <summary>Proposals it may be towards: the project's own ones, or - with no project - the customer's.</summary>
    private IEnumerable<Proposal> ProposalsForPayer => proposals.Where(p => Entity.ProjectId is { } projectId
        ? p.ProjectId == projectId
        : PayerCustomerId is null || p.Project?.CustomerId == PayerCustomerId);

    protected override string SequenceKey => "Receipt";
    protected override string SerialPrefix => "R";
    protected override string EntityLabel => "receipt";
    protected override string DisplayName(Receipt entity)
    {
        // Falls back to the serial number when neither the project's customer nor the direct
        // customer is in the loaded lists.
        string? who = projects.FirstOrDefault(p => p.Id == entity.ProjectId)?.Customer?.Name
                      ?? customers.FirstOrDefault(c => c.Id == entity.CustomerId)?.Name;
        return who is null ? entity.SerialNumber : $"{who} - {IndianCurrency.Format(entity.Amount)}";
    }

    protected override IQueryable<Receipt> ApplySearch(IQueryable<Receipt> query, string text)
    {
        // LIKE treats [, % and _ as wildcards or sets, so each is wrapped in brackets to match
        // literally; [ is escaped first so the brackets added for % and _ are not escaped again.
        // "50%_a" becomes "%50[%][_]a%".
        string pattern = "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
        return query.Where(r => EF.Functions.Like(r.SerialNumber, pattern)
                                || EF.Functions.Like(r.RefNo!, pattern)
                                || EF.Functions.Like(r.Remarks!, pattern)
                                || EF.Functions.Like(r.Invoice.SerialNumber, pattern)
                                || EF.Functions.Like(r.Project.Name, pattern)
                                || EF.Functions.Like(r.Project.Customer.Name, pattern)
                                || EF.Functions.Like(r.Customer.Name, pattern));
    }

    protected override IQueryable<Receipt> Query(ContractingDbContext context) =>
        context.Receipts
            .Include(r => r.Project).ThenInclude(p => p.Customer)
            .Include(r => r.Customer)
            .Include(r => r.Proposal)
            .Include(r => r.Invoice)
            .OrderByDescending(r => r.CreatedUtc)
            .ThenByDescending(r => r.Id);

    protected override async Task OnLoadedAsync(ContractingDbContext context)
    {
        // Day-end dates are cut to their date part after loading, so the lookup matches
        // Entity.ReceiptDate.Date in the markup even if a stored date carries a time.
        postedDays = (await context.DayEnds.AsNoTracking()
                .Where(d => d.Status == DayEndStatus.Posted)
                .Select(d => d.Date)
                .ToListAsync())
            .Select(d => d.Date)
            .ToHashSet();
        projects = await context.Projects.AsNoTracking().Include(p => p.Customer).OrderBy(p => p.Id).ToListAsync();
        customers = await context.Customers.AsNoTracking().OrderBy(c => c.Id).ToListAsync();
        // Ordering by length first keeps serials in numeric order when they share a prefix, so
        // "INV9" comes before "INV10".
        invoices = await context.Invoices.AsNoTracking()
                                  .OrderBy(i => i.SerialNumber.Length)
                                  .ThenBy(i => i.SerialNumber)
                                  .ThenBy(i => i.Id)
                                  .ToListAsync();
        proposals = await context.Proposals.AsNoTracking()
                                  .Include(p => p.Project).ThenInclude(p => p!.Customer)
                                  .OrderBy(p => p.Id).ToListAsync();
    }

    /// <summary>Switching customer drops an invoice/proposal working for the other one.</summary>
    private void OnCustomerChanged() => DropMismatchedLinks();

    /// <summary>Aiming at a project decides the customer: the two cannot disagree.</summary>
    private void OnProjectChanged()
    {
        // A project fixes the customer through PayerCustomerId, so a customer kept alongside it
        // could disagree with the project's own customer.
        if (Entity.ProjectId is not null) Entity.CustomerId = null;
        DropMismatchedLinks();
    }

    /// <summary>
    /// Must run after ProjectId or CustomerId changes, because InvoicesForPayer and
    /// ProposalsForPayer are worked out from those fields and an old link may no longer be in the
    /// list.
    /// </summary>
    private void DropMismatchedLinks()
    {
        if (Entity.InvoiceId is { } invoiceId
            && !InvoicesForPayer.Any(i => i.Id == invoiceId))
            Entity.InvoiceId = null;
        if (Entity.ProposalId is { } proposalId
            && !ProposalsForPayer.Any(p => p.Id == proposalId))
            Entity.ProposalId = null;
    }

    /// <summary>
    /// The field list must stay in step with Fingerprint and with the editable fields, or edits to
    /// a left-out field would not be seen.
    /// </summary>
    protected override Receipt Clone(Receipt source) => new()
    {
        Id = source.Id, SerialNumber = source.SerialNumber, CreatedUtc = source.CreatedUtc, UpdatedUtc = source.UpdatedUtc,
        ProjectId = source.ProjectId, CustomerId = source.CustomerId, ProposalId = source.ProposalId,
        InvoiceId = source.InvoiceId, Amount = source.Amount, PaymentMethod = source.PaymentMethod,
        ReceiptDate = source.ReceiptDate, RefNo = source.RefNo, Remarks = source.Remarks,
        ShowBankDetails = source.ShowBankDetails
    };

    /// <summary>
    /// Includes only the fields the user can edit, not Id, serial or audit times; a change to any
    /// field here counts as an unsaved edit.
    /// </summary>
    protected override string Fingerprint(Receipt e) => string.Join("|",
        e.ProjectId, e.CustomerId, e.ProposalId, e.InvoiceId, e.Amount, e.PaymentMethod,
        e.ReceiptDate, e.RefNo, e.Remarks, e.ShowBankDetails);

    private PrintAfterSavePrompt? printPrompt;

    protected override async Task AfterSavedAsync(Receipt entity, bool wasEditing)
    {
        // The print offer appears only after saving a new receipt, not after an edit. It is
        // skipped when the prompt component has not rendered yet.
        if (!wasEditing && printPrompt is not null)
            await printPrompt.OfferAsync(entity.Id, entity.SerialNumber);
    }

    private Task PrintNowAsync() => printPrompt?.PrintNowAsync(Entity.Id, Entity.SerialNumber) ?? Task.CompletedTask;
}
