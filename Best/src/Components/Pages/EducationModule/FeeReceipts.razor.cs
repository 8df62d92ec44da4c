using Best.Controls;
using Best.Core.Components;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>Fee Receipts - the money received, always against a bill. Picking the student narrows the bills to their outstanding ones; picking the bill copies in what is still owed - a late fee counted in. Saving or cancelling re-works the bill, and a cancelled receipt no longer counts.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/fee-receipts")]
public partial class FeeReceipts : EduEntryPage<FeeReceipt>
{
    /// <summary>
    /// Pairs a validated field with the input that shows its message.
    /// </summary>
    private static readonly (string From, string To)[] ValidatedFields =
    [
        (nameof(FeeReceipt.FeeInvoiceId), "#feeReceiptInvoiceInput"),
        (nameof(FeeReceipt.Amount), "#feeReceiptAmountInput")
    ];

    private List<Student> students = [];
    private List<FeeInvoice> invoices = [];
    private EduSettings settings = new();

    /// <summary>The invoice the receipt was against before this save (0 for a new one).</summary>
    private int previousInvoiceId;

    protected override IReadOnlyList<EntryPage<FeeReceipt, EducationDbContext>.ExportColumn> ExportColumns { get; } =
    [
        Col("Receipt No", e => e.SerialNumber),
        Col("Date", e => e.ReceiptDate),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name),
        Col("Invoice No", e => e.FeeInvoice?.SerialNumber),
        Col("Amount", e => e.Amount),
        Col("Mode", e => FeeRules.Label(e.PaymentMode)),
        Col("Reference", e => e.PaymentReference),
        Col("Status", e => e.IsCancelled ? "Cancelled" : "Received"),
        Col("Cancel reason", e => e.CancelReason),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];

    /// <summary>What would be added to the bill as a late fee if this receipt were saved now according to the settings.</summary>
    private decimal LateFeeToAdd =>
        IsEditing || SelectedInvoice is not { } invoice
            ? 0
            : FeeRules.LateFineToAdd(invoice, Entity.ReceiptDate, settings);

    /// <summary>the current students, plus the one the receipt is for</summary>
    private IEnumerable<Student> StudentChoices =>
        students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

    /// <summary>the invoices the receipt can cover</summary>
    private IEnumerable<InvoiceChoice> InvoiceChoices =>
        invoices
            .Where(i => i.Id == Entity.FeeInvoiceId
                        || (i.Balance > 0 && (Entity.StudentId == 0 || i.StudentId == Entity.StudentId)))
            .Select(i => new InvoiceChoice(i.Id, InvoiceText(i)));

    /// <summary>the bill the slip points at, for the snapshot lines</summary>
    private FeeInvoice? SelectedInvoice => Entity.FeeInvoiceId > 0
        ? invoices.FirstOrDefault(i => i.Id == Entity.FeeInvoiceId)
        : null;

    /// <summary>A receipt made by a No Due Certificate from the caution deposit - it can only be read.</summary>
    private bool FromDeposit => Entity.PaymentMode == PayMode.Deposit;

    private string InvoiceText(FeeInvoice invoice)
    {
        var period = string.IsNullOrWhiteSpace(invoice.Period) ? "Fees" : invoice.Period;
        // The student's name is added only while no student is picked, since then bills of every
        // student are listed.
        var who = Entity.StudentId == 0 ? " - " + invoice.Student?.Name : string.Empty;

        return $"{invoice.SerialNumber} - {period}{who} - balance {invoice.Balance:N2}";
    }

    protected override string SequenceKey => "EduFeeReceipt";

    protected override string SerialPrefix => "FR";

    protected override string EntityLabel => "fee receipt";

    /// <summary>
    /// Falls back to the loaded student list, then to the serial number, when the navigation is not
    /// loaded.
    /// </summary>
    protected override string DisplayName(FeeReceipt entity) =>
        entity.Student?.Name ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name ?? entity.SerialNumber;

    /// <summary>
    /// Cash is the default mode; deposit is never offered here, as saving refuses it.
    /// </summary>
    protected override FeeReceipt CreateNew() => new()
    {
        ReceiptDate = Today,   // a receipt defaults to today
        PaymentMode = PayMode.Cash
    };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        students = await context.Students.AsNoTracking().OrderBy(s => s.SerialNumber).ToListAsync();
        settings = await FeeRules.SettingsAsync(context);
        await LoadInvoicesAsync(context);
    }

    /// <summary>the outstanding bills, plus the one this receipt points at (which may be settled by it)</summary>
    private async Task LoadInvoicesAsync(EducationDbContext context)
    {
        // The receipt's own bill is always loaded, even if settled or cancelled, so the combo box
        // and the balance line can still show it.
        var own = Entity.FeeInvoiceId;

        invoices = await context.FeeInvoices.AsNoTracking()
            .Include(i => i.Student)
            .Where(i => i.Id == own
                        || (i.Status != InvoiceStatus.Cancelled && i.NetAmount > i.PaidAmount))
            .OrderBy(i => i.DueDate).ThenBy(i => i.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Fire and forget: the page is not held up while the bills reload; RefreshInvoicesAsync
    /// redraws when done.
    /// </summary>
    protected override void OnEntityLoaded() => _ = RefreshInvoicesAsync();

    /// <summary>Re-reads the outstanding bills and redraws the page.</summary>
    private async Task RefreshInvoicesAsync()
    {
        // A disabled page shows only the not-found content, so there is nothing to reload.
        if (Disabled)
        {
            return;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        await LoadInvoicesAsync(context);
        await InvokeAsync(StateHasChanged);
    }

    private async Task StudentPickedAsync()
    {
        // a bill that belongs to somebody else cannot be paid with this receipt
        if (SelectedInvoice != null && Entity.StudentId != 0 && SelectedInvoice.StudentId != Entity.StudentId)
        {
            Entity.FeeInvoiceId = 0;
        }

        await RefreshInvoicesAsync();
    }

    /// <summary>The school picks the bill the money was received for - carry its student over (it fixes which bills are offered), and default the amount to what is owed on it, late fee included.</summary>
    private async Task InvoicePickedAsync(int invoiceId)
    {
        Entity.FeeInvoiceId = invoiceId;

        if (invoiceId <= 0)
        {
            return;
        }

        // The bills are re-read before the amount is suggested, so the balance is current rather
        // than the one loaded earlier.
        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            await LoadInvoicesAsync(context);
        }

        if (SelectedInvoice is { } invoice)
        {
            Entity.StudentId = invoice.StudentId;
            // Suggests the balance plus any late fee not yet added, e.g. 4,500.00 owed with a
            // 200.00 fee gives 4,700.00; Math.Max keeps it at 0 or more.
            Entity.Amount = Math.Max(0, invoice.Balance + LateFeeToAdd);
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Moving the receipt date moves the dates the late-fee rule is built on, so the amount - and the late fee - are asked again.</summary>
    private void ReceiptDateChanged()
    {
        // Only a new receipt is re-suggested; an edited one keeps its amount, and LateFeeToAdd is
        // 0 while editing.
        if (!IsEditing && SelectedInvoice is { } invoice)
        {
            Entity.Amount = Math.Max(0, invoice.Balance + LateFeeToAdd);
        }
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A receipt already made from the caution deposit, or one switched to the deposit mode
        // here, is refused; deposit receipts come only from a No Due Certificate.
        if (Original?.PaymentMode == PayMode.Deposit || Entity.PaymentMode == PayMode.Deposit)
        {
            ShowError(Original?.PaymentMode == PayMode.Deposit
                ? $"Receipt {Entity.SerialNumber} was made by a No Due Certificate from the caution deposit - it can only be read."
                : "Pick how the money was received - cash, card, UPI, cheque, demand draft or bank transfer.");

            return false;
        }

        // Whitespace counts as no reason, and a reason on a receipt that is not cancelled is
        // dropped, so only a cancelled receipt ever keeps one.
        Entity.CancelReason = Entity.IsCancelled && !string.IsNullOrWhiteSpace(Entity.CancelReason)
            ? Entity.CancelReason.Trim()
            : null;

        if (Entity.IsCancelled && Entity.CancelReason is null)
        {
            ShowError("Say why the receipt is cancelled.");

            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();

        // a late fee owed by the receipt date is put on the bill first
        if (!IsEditing && Entity.FeeInvoiceId > 0 && !Entity.IsCancelled)
        {
            await FeeRules.ApplyLateFineAsync(context, Entity.FeeInvoiceId, Entity.ReceiptDate);
        }

        var problems = await FeeRules.ReceiptProblemsAsync(context, Entity);

        if (problems.Count > 0)
        {
            ShowError(string.Join(" ", problems));

            return false;
        }

        // The student is always taken from the bill, so a receipt can never name a different
        // student than its invoice.
        Entity.StudentId = await context.FeeInvoices.Where(i => i.Id == Entity.FeeInvoiceId)
            .Select(i => i.StudentId).FirstAsync();

        // Kept for AfterSavedAsync: if an edit moves the receipt to another bill, the old bill
        // must be re-worked as well.
        previousInvoiceId = Original?.FeeInvoiceId ?? 0;

        return true;
    }

    protected override void PrepareForSave(FeeReceipt entity)
    {
        base.PrepareForSave(entity);

        // The time part is dropped so the late-fee rule and the fingerprint both work on the
        // calendar day.
        entity.ReceiptDate = entity.ReceiptDate.Date;
        entity.Amount = FeeRules.Round(entity.Amount);

        // the links are saved by id only
        entity.Student = null;
        entity.FeeInvoice = null;
    }

    protected override async Task AfterSavedAsync(FeeReceipt entity, bool wasEditing)
    {
        // On a move, both bills are re-worked and re-posted; on a new receipt or an unchanged bill
        // only the current one is.
        var moved = wasEditing && previousInvoiceId > 0 && previousInvoiceId != entity.FeeInvoiceId;

        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            await FeeRules.RefreshPaidAsync(context, entity.FeeInvoiceId);

            if (moved)
            {
                await FeeRules.RefreshPaidAsync(context, previousInvoiceId);
            }
        }

        // The receipt is posted first, then its bill, whose paid amount RefreshPaidAsync has just
        // updated.
        await PostToBooksAsync("fee-receipt", entity.Id);
        await PostToBooksAsync("fee-invoice", entity.FeeInvoiceId);

        if (moved)
        {
            await PostToBooksAsync("fee-invoice", previousInvoiceId);
        }
    }

    protected override IQueryable<FeeReceipt> ApplySearch(IQueryable<FeeReceipt> query, string text)
    {
        var pattern = LikePattern(text);

        return query.Where(r =>
            EF.Functions.Like(r.SerialNumber, pattern)
            || EF.Functions.Like(r.Student.Name, pattern)
            || EF.Functions.Like(r.Student.SerialNumber, pattern)
            || EF.Functions.Like(r.FeeInvoice.SerialNumber, pattern)
            || EF.Functions.Like(r.PaymentReference, pattern));
    }

    protected override IQueryable<FeeReceipt> Query(EducationDbContext context) =>
        context.FeeReceipts.Include(r => r.Student).Include(r => r.FeeInvoice)
            .OrderByDescending(r => r.ReceiptDate).ThenByDescending(r => r.Id);

    protected override FeeReceipt Clone(FeeReceipt s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,

        FeeInvoiceId = s.FeeInvoiceId,
        StudentId = s.StudentId,
        ReceiptDate = s.ReceiptDate,
        Amount = s.Amount,
        PaymentMode = s.PaymentMode,
        PaymentReference = s.PaymentReference,
        IsCancelled = s.IsCancelled,
        CancelReason = s.CancelReason,
        Notes = s.Notes
    };

    /// <summary>
    /// Amount is formatted to two places so that, for example, 100 and 100.00 count as the same
    /// value.
    /// </summary>
    protected override string Fingerprint(FeeReceipt e) => string.Join("|",
        e.FeeInvoiceId, e.StudentId, e.ReceiptDate.Date, e.Amount.ToString("0.00"), e.PaymentMode,
        e.PaymentReference, e.IsCancelled, e.CancelReason, e.Notes);

    /// <summary>A bill the receipt can cover, as the combo box shows it.</summary>
    public sealed record InvoiceChoice(int Id, string Text);
}
