/*
 * Code-behind for the caution-deposit entry page, filling in hooks that the generic entry base
 * class calls. On load it reads all students and the amount already held for the chosen student,
 * and it refreshes that held amount whenever the student changes, unless the form is disabled.
 * Before saving it requires a payment mode, trims the date, rounds the amount and detaches the
 * student object; after saving it posts the deposit to the books. It also supplies search, list
 * order, cloning, change detection and export columns.
 */
using Best.Controls;
using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Caution-deposit intake. A deposit is money the student gives the academy against
/// damage to be charged later. Simple voucher entry, posted to the books on save.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/caution-deposits")]
public partial class CautionDeposits : EduEntryPage<CautionDeposit>
{
    /// <summary>
    /// Loaded untracked and ordered by serial number in OnLoadedAsync; feeds StudentChoices and the
    /// DisplayName fallback.
    /// </summary>
    private List<Student> students = [];
    /// <summary>
    /// Deposit already held for the selected student, or 0 when no student is picked (StudentId not
    /// above 0).
    /// </summary>
    private decimal held;

    /// <summary>Students a deposit can be taken from: active ones, plus the one already
    /// on this row so editing an old deposit never blanks the field.</summary>
    private IEnumerable<Student> StudentChoices =>
        students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

    protected override string SequenceKey => "EduCautionDeposit";
    protected override string SerialPrefix => "CD";
    protected override string EntityLabel => "caution deposit";

    /// <summary>
    /// Falls back from the included Student to the loaded list, then to the deposit's own serial
    /// number when neither names the student.
    /// </summary>
    protected override string DisplayName(CautionDeposit entity) =>
        entity.Student?.Name
        ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name
        ?? entity.SerialNumber;

    protected override CautionDeposit CreateNew() => new()
    {
        DepositDate = Today,
        PaymentMode = PayMode.Cash
    };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        students = await context.Students.AsNoTracking().OrderBy(s => s.SerialNumber).ToListAsync();
        held = Entity.StudentId > 0
            ? await FeeRules.DepositHeldAsync(context, Entity.StudentId) : 0;
    }

    /// <summary>
    /// Reruns the held lookup for the newly loaded row; the badge redraws through
    /// InvokeAsync(StateHasChanged) once the query finishes.
    /// </summary>
    protected override void OnEntityLoaded() => StudentPickedAsync();

    /// <summary>Keeps the held-deposit badge in step with the student field.</summary>
    private async Task StudentPickedAsync()
    {
        // A disabled form keeps the last held value and skips the database call.
        if (Disabled)
            return;
        // Uses its own short-lived context from the factory, disposed when the method ends.
        await using var context = await DbFactory.CreateDbContextAsync();
        held = Entity.StudentId > 0
            ? await FeeRules.DepositHeldAsync(context, Entity.StudentId)
            : 0;
        await InvokeAsync(StateHasChanged);
    }

    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // The enum's default value counts as no mode chosen, so saving stops with this message.
        if (Entity.PaymentMode == default(PayMode))
        {
            ShowError("Pick how the deposit was received - cash, card, UPI, cheque, "
                + "demand draft or bank transfer.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    protected override void PrepareForSave(CautionDeposit entity)
    {
        base.PrepareForSave(entity);
        // Drops any time part so only the calendar date is stored.
        entity.DepositDate = entity.DepositDate.Date;
        entity.Amount = FeeRules.Round(entity.Amount);
        // Cleared so EF Core saves the link through StudentId alone and does not also attach the
        // loaded Student object.
        entity.Student = null;
    }

    /// <summary>
    /// wasEditing is ignored, so both new and edited deposits are posted.
    /// </summary>
    protected override async Task AfterSavedAsync(CautionDeposit entity, bool wasEditing) =>
        await PostToBooksAsync("deposit", entity.Id);

    protected override IQueryable<CautionDeposit> ApplySearch(IQueryable<CautionDeposit> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(d => EF.Functions.Like(d.SerialNumber, pattern)
            || EF.Functions.Like(d.Student.Name, pattern)
            || EF.Functions.Like(d.Student.SerialNumber, pattern)
            || EF.Functions.Like(d.PaymentReference, pattern));
    }

    /// <summary>
    /// Newest date first; Id breaks ties between deposits on the same day.
    /// </summary>
    protected override IQueryable<CautionDeposit> Query(EducationDbContext context) =>
        context.CautionDeposits.Include(d => d.Student)
            .OrderByDescending(d => d.DepositDate).ThenByDescending(d => d.Id);

    /// <summary>
    /// Copies scalar fields only; the Student navigation is left null.
    /// </summary>
    protected override CautionDeposit Clone(CautionDeposit s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        StudentId = s.StudentId,
        DepositDate = s.DepositDate,
        Amount = s.Amount,
        PaymentMode = s.PaymentMode,
        PaymentReference = s.PaymentReference,
        Notes = s.Notes
    };

    /// <summary>
    /// Only these user-entered fields are compared, with the date's time part dropped, so a change
    /// to time or audit fields alone does not count as an edit.
    /// </summary>
    protected override string Fingerprint(CautionDeposit e) => string.Join("|",
    [
        e.StudentId, e.DepositDate.Date, e.Amount, e.PaymentMode, e.PaymentReference, e.Notes
    ]);

    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        (nameof(CautionDeposit.StudentId), "#cautionDepositStudentInput"),
        (nameof(CautionDeposit.Amount), "#cautionDepositAmountInput"),
    ];

    /// <summary>
    /// Student columns come out empty when the Student navigation was not loaded.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Deposit No", e => e.SerialNumber), Col("Date", e => e.DepositDate),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name), Col("Amount", e => e.Amount),
        Col("Mode", e => FeeRules.Label(e.PaymentMode)),
        Col("Reference", e => e.PaymentReference), Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal), Col("Updated", e => e.UpdatedLocal)
    ];
}
