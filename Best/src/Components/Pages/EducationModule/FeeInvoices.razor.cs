/*
 * Runs the fee invoice entry page as a hand-built render tree on top of EduEntryPage<FeeInvoice>.
 * OnLoadedAsync fills in-memory lists of students, academic years and fee categories, plus the fee
 * settings, and the form looks these up by id. Every edit to a line goes through a handler that
 * may set a default concession and then calls FeeRules.Recalculate on the shared Entity, so the
 * totals panel matches the lines on every render. Saving runs in this order:
 * ValidateBeforeSaveAsync, PrepareForSave, then SaveNewAsync or UpdateAsync, which strip
 * navigation objects and replace the lines, and finally AfterSavedAsync. Adding the late fee and
 * cancelling are separate database steps run through StepAsync, which is guarded by CanStep and
 * the busy flag and reloads the invoice when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Controls;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Components.Pages.EducationModule
{
    /// <summary>Entry page for school fee invoices. A <see cref="FeeReceipt"/> relieves one of what is due.</summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/education/fee-invoices")]
    [FeeInvoices.PageRenderMode]
    public class FeeInvoices : EduEntryPage<FeeInvoice>
    {
        /// <summary>
        /// Upper bound for every editable amount on the page, both line amounts and the waived
        /// fine; the spin edits also hold each value at zero or more.
        /// </summary>
        private const decimal MaxAmount = 9999999999999m;

        /// <summary>
        /// Handed to EntryScreen as ValidatedFields, pairing an entity property name with the CSS
        /// selector of the input that edits it. Only the student is listed.
        /// </summary>
        private static readonly (string Field, string Selector)[] ValidatedFields =
        {
            (nameof(FeeInvoice.StudentId), "#feeInvoiceStudentInput"),
        };

        /// <summary>
        /// Columns for export, each built from a caption and a getter. The student and class
        /// getters use null-conditional access, so an invoice loaded without its Student gives
        /// empty cells instead of throwing. Status goes through StatusLabel alone, so an export
        /// never says "Overdue" the way the grid and badges can.
        /// </summary>
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Invoice No", e => e.SerialNumber),
            Col("Date", e => e.InvoiceDate),
            Col("Admission No", e => e.Student?.SerialNumber),
            Col("Student", e => e.Student?.Name),
            Col("Class", e => e.Student?.Class?.Name),
            Col("Period", e => e.Period),
            Col("Total", e => e.TotalAmount),
            Col("Concession", e => e.ConcessionAmount),
            Col("Late fee", e => e.FineAmount),
            Col("Late fee waived", e => e.FineWaived),
            Col("Waiver reason", e => e.FineWaiverReason),
            Col("Net", e => e.NetAmount),
            Col("Received", e => e.PaidAmount),
            Col("Balance", e => e.Balance),
            Col("Due date", e => e.DueDate),
            Col("Status", e => StatusLabel(e.Status)),
            Col("Notes", e => e.Notes),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal),
        ];

        /// <summary>
        /// Filled once in OnLoadedAsync. The lookups below (ClassOf, ConcessionPercentOf,
        /// CategoryName, StudentNameOf) search these lists in memory rather than querying the
        /// database.
        /// </summary>
        private List<Student> students = [];
        private List<AcademicYear> years = [];
        private List<FeeCategory> categories = [];
        private EduSettings settings = new();
        /// <summary>
        /// Id of the year AcademicRules reports as current, or 0 when there is none. CreateNew and
        /// OnLoadedAsync both copy it onto a new invoice.
        /// </summary>
        private int currentYearId;

        /// <summary>
        /// True only while StepAsync runs. It feeds CanStep, so both step buttons disable and a
        /// second click returns early, and it is passed to the confirm dialog as Busy.
        /// </summary>
        private bool busy;
        // The line table's script is bound once per record - it is bound again only when the record itself changes.
        private object? linesBoundFor;
        /// <summary>Asks the office to confirm that an invoice the school has decided about is not owed.</summary>
        private bool confirmCancel;

        /// <summary>Students that can still take an invoice, and the one already picked even if lately left.</summary>
        private IEnumerable<Student> StudentChoices =>
            students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

        /// <summary>Academic years to choose from, and the one the invoice already carries.</summary>
        private IEnumerable<AcademicYear> YearChoices =>
            years.Where(y => y.IsActive || y.Id == Entity.AcademicYearId);

        /// <summary>Fee heads to choose from, and the one the line already carries.</summary>
        private IEnumerable<FeeCategory> CategoryChoicesFor(FeeInvoiceLine line) =>
            categories.Where(c => c.IsActive || c.Id == line.FeeCategoryId);

        /// <summary>
        /// Returns null for a line with no category (id 0) or one not in the loaded list, so a
        /// read-only row shows an empty cell.
        /// </summary>
        private string? CategoryName(int id) => categories.FirstOrDefault(c => c.Id == id)?.Display;

        /// <summary>
        /// Empty for id 0 or an unknown student, which leaves the read-only Class box blank until a
        /// student is picked.
        /// </summary>
        private string ClassOf(int studentId) =>
            students.FirstOrDefault(s => s.Id == studentId)?.ClassAndSection ?? string.Empty;

        /// <summary>
        /// 0 for no student or an unknown one. That makes DefaultConcession return 0 and keeps the
        /// concession badge hidden.
        /// </summary>
        private decimal ConcessionPercentOf(int studentId) =>
            students.FirstOrDefault(s => s.Id == studentId)?.ConcessionPercent ?? 0;

        /// <summary>An invoice the school has cancelled is read-only.</summary>
        private bool Editable => Entity.Status != InvoiceStatus.Cancelled;

        /// <summary>Whether the school can step to another invoice from here.</summary>
        private bool CanStep => IsEditing && !busy && !HasUnsavedChanges();

        /// <summary>The late fee the invoice would carry as of today.</summary>
        private decimal LateFeeNow => FeeRules.LateFine(Entity, Today, settings);

        protected override string SequenceKey => "EduFeeInvoice";
        protected override string SerialPrefix => "FI";
        protected override string EntityLabel => "fee invoice";

        /// <summary>
        /// Falls back in order: the loaded Student's name, then the name from the students list,
        /// then the serial number. A cloned invoice carries no Student object, so the second step
        /// is what names it.
        /// </summary>
        protected override string DisplayName(FeeInvoice entity) =>
            entity.Student?.Name ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name ?? entity.SerialNumber;

        /// <summary>
        /// Both dates start as today, and the year comes from currentYearId, which is still 0 if
        /// this runs before OnLoadedAsync; OnLoadedAsync fills the year in afterwards. The single
        /// blank line gives the table a row to type into. ValidateBeforeSaveAsync drops it if it is
        /// left untouched.
        /// </summary>
        protected override FeeInvoice CreateNew() => new()
        {
            InvoiceDate = Today,
            DueDate = Today,
            AcademicYearId = currentYearId,
            Lines = { new FeeInvoiceLine() },
        };

        /// <summary>
        /// All three lists are loaded AsNoTracking because they only feed choices and labels.
        /// Students include Class and Section, which ClassAndSection and the grid's class column
        /// read. Years are newest first, so the most recent start date heads the combo box.
        /// </summary>
        protected override async Task OnLoadedAsync(EducationDbContext context)
        {
            students = await context.Students.AsNoTracking()
                .Include(s => s.Class)
                .Include(s => s.Section)
                .OrderBy(s => s.SerialNumber)
                .ToListAsync();

            years = await context.AcademicYears.AsNoTracking()
                .OrderByDescending(y => y.StartDate)
                .ToListAsync();

            categories = await context.FeeCategories.AsNoTracking()
                .OrderBy(c => c.Code)
                .ToListAsync();

            // Settings are kept for LateFeeNow, which recomputes the possible fine on every
            // render.
            settings = await FeeRules.SettingsAsync(context);
            currentYearId = (await AcademicRules.CurrentYearAsync(context))?.Id ?? 0;

            // Falling back to the open year only while a brand-new invoice yet to be saved; an
            // existing one keeps whatever year it was written against.
            if (Entity.Id == 0 && Entity.AcademicYearId == 0)
            {
                Entity.AcademicYearId = currentYearId;
            }
        }

        /// <summary>
        /// Runs the line table's script after the base hook has run.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // Skipped while the page shows NotFoundContent (Disabled) or is still loading, because
            // the table does not exist yet. It is also skipped when this exact Entity object was
            // already bound. Because the check compares references, any new Entity object triggers
            // init again, including a reload of the same invoice.
            if (Disabled || IsLoading || ReferenceEquals(linesBoundFor, Entity))
            {
                return;
            }
            linesBoundFor = Entity;
            // The argument is the id RenderLines puts on the table's wrapper div. The two must
            // stay equal.
            await JS.InvokeVoidAsync("documentLines.init", "feeInvoiceLines");
        }

        /// <summary>
        /// Only PartlyPaid needs a friendlier label; every other status shows its enum name.
        /// </summary>
        private static string StatusLabel(InvoiceStatus status) => status switch
        {
            InvoiceStatus.PartlyPaid => "Partly paid",
            _ => status.ToString(),
        };

        /// <summary>
        /// Overdue takes priority over the stored status in both the form badge and the grid. The
        /// stored Status is not changed.
        /// </summary>
        private string StatusText(FeeInvoice invoice) =>
            invoice.IsOverdue(Today) ? "Overdue" : StatusLabel(invoice.Status);

        /// <summary>
        /// An overdue invoice is always Danger, whatever its status. Any status not listed, for
        /// example one still unpaid, falls to Warn.
        /// </summary>
        private BadgeTone StatusTone(FeeInvoice invoice) => invoice.IsOverdue(Today)
            ? BadgeTone.Danger
            : invoice.Status switch
            {
                InvoiceStatus.Paid => BadgeTone.Ok,
                InvoiceStatus.PartlyPaid => BadgeTone.Info,
                InvoiceStatus.Cancelled => BadgeTone.Muted,
                _ => BadgeTone.Warn,
            };

        /// <summary>
        /// Every handler that changes amounts, lines or the waived fine calls this, so the totals
        /// panel never shows figures from before the edit.
        /// </summary>
        private void Recalculate() => FeeRules.Recalculate(Entity);

        /// <summary>Concession for a new amount on a line.</summary>
        private decimal DefaultConcession(FeeInvoiceLine line, decimal amount)
        {
            // The percent comes from the student currently on the invoice, so StudentPicked must
            // set StudentId before anything calls this.
            var percent = ConcessionPercentOf(Entity.StudentId);
            // The line counts as exempt when the invoice is tied to an exam, or when the line's
            // category has Kind Transport. The category is read from line.FeeCategoryId, so
            // CategoryPicked stores the new id before calling here.
            var examFee = Entity.ExamId is not null
                || categories.FirstOrDefault(c => c.Id == line.FeeCategoryId)?.Kind == FeeKind.Transport;
            // Example: amount 1500 at 10% gives FeeRules.Round(150) = 150. A 0% student, an exam
            // invoice or a transport line gets 0.
            return percent <= 0 || examFee ? 0 : FeeRules.Round(amount * percent / 100m);
        }

        /// <summary>A picked student's concession is put on the lines of a new invoice.</summary>
        private void StudentPicked()
        {
            // Only an unsaved invoice has its concessions reset. On a saved invoice, changing the
            // student keeps the stored concessions, though the class box and the concession badge
            // still follow the new student.
            if (Entity.Id == 0)
            {
                // Lines with no amount yet are skipped. AmountTyped or CategoryPicked sets their
                // concession once an amount is typed. Any concession already typed on the other
                // lines is overwritten.
                foreach (var line in Entity.Lines.Where(l => l.Amount > 0))
                {
                    line.Concession = DefaultConcession(line, line.Amount);
                }
                Recalculate();
            }
        }

        /// <summary>A picked fee heading fills the description and works out this student's concession.</summary>
        private void CategoryPicked(FeeInvoiceLine line, int categoryId)
        {
            // The old category's name is captured before the id is overwritten. Without it the
            // code could not tell whether the description still holds the automatic text.
            var previous = categories.FirstOrDefault(c => c.Id == line.FeeCategoryId)?.Name;
            line.FeeCategoryId = categoryId;

            var category = categories.FirstOrDefault(c => c.Id == categoryId);
            // The description is replaced only when it is blank or still equals the old category's
            // Name. Example: "Tuition" changes to "Transport" when Transport is picked, but
            // "Tuition for June" stays. The comparison uses Name, not the Display text shown in
            // the combo box.
            if (category is not null && (string.IsNullOrWhiteSpace(line.Description) || line.Description == previous))
            {
                line.Description = category.Name;
            }

            // Only a line not yet saved (Id 0) that already has an amount gets its concession
            // reset. A saved line keeps its stored concession.
            if (line.Id == 0 && line.Amount > 0)
            {
                line.Concession = DefaultConcession(line, line.Amount);
            }
            Recalculate();
        }

        private void AmountTyped(FeeInvoiceLine line, decimal amount)
        {
            // A concession sitting at its automatic value follows the new amount - the bookkeeper
            // would otherwise be fixing it on every line.
            var followConcession = line.Id == 0 && line.Concession == DefaultConcession(line, line.Amount);
            line.Amount = amount;
            if (followConcession)
            {
                line.Concession = DefaultConcession(line, amount);
            }
            Recalculate();
        }

        private void ConcessionTyped(FeeInvoiceLine line, decimal concession)
        {
            // Taken as typed. The spin edit limits it to between 0 and MaxAmount, and it is not
            // checked against the line's amount here.
            line.Concession = concession;
            Recalculate();
        }

        private void AddLine()
        {
            // A new line has Id 0, so the concession defaults in CategoryPicked and AmountTyped
            // apply to it.
            Entity.Lines.Add(new FeeInvoiceLine());
            Recalculate();
        }

        private void RemoveLine(FeeInvoiceLine line)
        {
            // Removed by reference. Rows are keyed on the line object, so the rows that remain
            // keep their own inputs.
            Entity.Lines.Remove(line);
            Recalculate();
        }

        protected override Task<bool> ValidateBeforeSaveAsync()
        {
            // Checks Original, the invoice as it was loaded, not the edited Entity. A cancelled
            // invoice is refused even though the form shows it read-only.
            if (Original?.Status == InvoiceStatus.Cancelled)
            {
                ShowError($"Invoice {Entity.SerialNumber} is cancelled - it can only be read.");
                return Task.FromResult(false);
            }

            // A fresh line is left in the form as a courtesy; an untouched one is thrown away.
            Entity.Lines.RemoveAll(l => l.FeeCategoryId == 0 && l.Amount == 0 && string.IsNullOrWhiteSpace(l.Description));
            // Totals are recalculated after blank lines are dropped, so the checks below see the
            // same figures that will be saved.
            Recalculate();

            var problems = FeeRules.InvoiceProblems(Entity);
            if (Entity.StudentId <= 0)
            {
                // The missing student goes to the front of the list and the missing year to the
                // end.
                problems.Insert(0, "Pick the student.");
            }
            if (Entity.AcademicYearId <= 0)
            {
                problems.Add("Pick the academic year.");
            }
            if (problems.Count > 0)
            {
                // At most the first four problems are shown, joined by spaces into one message.
                ShowError(string.Join(" ", problems.Take(4)));
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        protected override void PrepareForSave(FeeInvoice entity)
        {
            // Runs the base preparation first, then normalises this page's own fields on the
            // entity being saved, which is not necessarily the Entity the form shows.
            base.PrepareForSave(entity);

            // Dropping the time part keeps the dates equal to what the Fingerprint compares, since
            // that also uses .Date.
            entity.InvoiceDate = entity.InvoiceDate.Date;
            entity.DueDate = entity.DueDate.Date;
            // A blank or whitespace-only period or waiver reason becomes null instead of an empty
            // string; other text is trimmed.
            entity.Period = string.IsNullOrWhiteSpace(entity.Period) ? null : entity.Period.Trim();
            entity.FineWaiverReason = string.IsNullOrWhiteSpace(entity.FineWaiverReason) ? null : entity.FineWaiverReason.Trim();
            // Recalculated on the object actually being saved, so stored totals match its lines
            // after the trimming above.
            FeeRules.Recalculate(entity);
        }

        /// <summary>An invoice is pushed to the context as a clone of the record being edited, so the
        /// objects a grid or a search brought with it are dropped before it is saved.</summary>
        private static void ClearObjects(FeeInvoice entity, int invoiceId)
        {
            // These navigations are set to null because context.Update and Add walk the whole
            // object graph and would otherwise start tracking the student, year, exam and category
            // rows as well.
            entity.Student = null;
            entity.AcademicYear = null;
            entity.Exam = null;
            foreach (var line in entity.Lines)
            {
                // Each line gets the invoice's id: the real id on an update, and 0 from
                // SaveNewAsync for an invoice not yet inserted.
                line.FeeInvoiceId = invoiceId;
                line.FeeInvoice = null;
                line.FeeCategory = null;
            }
        }

        protected override async Task UpdateAsync(EducationDbContext context, FeeInvoice entity)
        {
            // The lines are replaced by the ones on the page - a line the bookkeeper removed has to
            // go, not linger behind the FK.
            var removed = await context.FeeInvoiceLines
                .Where(l => l.FeeInvoiceId == entity.Id)
                .ToListAsync();
            context.FeeInvoiceLines.RemoveRange(removed);

            // With Id reset to 0, Update treats each page line as a new row. It also avoids
            // clashing with the deleted line of the same key that the context is already tracking.
            foreach (var line in entity.Lines)
            {
                line.Id = 0;
            }
            ClearObjects(entity, entity.Id);
            // Update marks the invoice and its new lines. Nothing is written until the context is
            // saved.
            context.Update(entity);
        }

        protected override Task SaveNewAsync(FeeInvoice entity)
        {
            // A new invoice has no id yet, so its lines carry 0 and are linked through the Lines
            // collection.
            ClearObjects(entity, 0);
            return base.SaveNewAsync(entity);
        }

        /// <summary>Recomputes what the receipts have relieved the invoice of, and posts it.</summary>
        protected override async Task AfterSavedAsync(FeeInvoice entity, bool wasEditing)
        {
            // A short-lived context of its own refreshes the paid figure. It is disposed before
            // posting begins. This runs after both a new save and an edit.
            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                await FeeRules.RefreshPaidAsync(context, entity.Id);
            }
            await PostToBooksAsync("fee-invoice", entity.Id);
        }

        /// <summary>Works out the fine so far and writes it onto the invoice.</summary>
        private Task AddLateFeeAsync() => StepAsync(async context =>
        {
            // The fine before the step is read from the form's Entity. If the form is out of date,
            // the comparison is made against what was loaded.
            var before = Entity.FineAmount;
            var after = await FeeRules.ApplyLateFineAsync(context, Entity.Id, Today);
            // Posted is true only when the fine rose, for example from 0 to 50. StepAsync then
            // posts the invoice and shows "Late fee of 50.00 is now on the invoice." as a success.
            // An unchanged fine gives an info message and no posting.
            return (null, after > before
                ? $"Late fee of {after:N2} is now on the invoice."
                : "No more late fee has run up - the invoice is as it was.", after > before);
        });

        /// <summary>The student a cancellation is for, for the question asked first.</summary>
        private string? StudentNameOf(int studentId) =>
            students.FirstOrDefault(s => s.Id == studentId)?.Name;

        /// <summary>Asks before an invoice the school has decided not to collect is cancelled for good.</summary>
        private void AskCancel()
        {
            // Repeats the conditions that control the Cancel button's Enabled state. An invoice
            // already cancelled, one with money received, or one with unsaved edits never opens
            // the dialog.
            if (!CanStep || Entity.Status == InvoiceStatus.Cancelled || Entity.PaidAmount > 0)
            {
                return;
            }
            confirmCancel = true;
        }

        private async Task ConfirmCancelAsync()
        {
            // The dialog is closed before the step runs, so it is gone whatever the step returns.
            // StepAsync checks CanStep again.
            confirmCancel = false;
            await CancelInvoiceAsync();
        }

        /// <summary>Cancels the invoice outright - for one whose balance the school decided not to collect.</summary>
        private Task CancelInvoiceAsync() => StepAsync(async context =>
        {
            // Loaded with tracking, unlike the page's own queries, so that SaveChangesAsync writes
            // the new status.
            var invoice = await context.FeeInvoices.FirstOrDefaultAsync(i => i.Id == Entity.Id);
            if (invoice is null)
            {
                return ("The invoice is no longer there.", null, false);
            }
            // Checks live receipts in the database rather than the form's PaidAmount. Receipts
            // marked IsCancelled do not block the cancellation.
            var hasReceipts = await context.FeeReceipts.AnyAsync(r => r.FeeInvoiceId == invoice.Id && !r.IsCancelled);
            if (hasReceipts)
            {
                return ("Invoice " + invoice.SerialNumber + " has money received on it - cancel its receipts first.", null, false);
            }

            // Only the status and the update stamps change. The amounts stay on record as they
            // were.
            invoice.Status = InvoiceStatus.Cancelled;
            invoice.UpdatedUtc = DateTime.UtcNow;
            invoice.UpdatedBy = SignedInUser;
            await context.SaveChangesAsync();
            return (null, "Invoice " + invoice.SerialNumber + " cancelled.", true);
        });

        /// <summary>Runs one change of the open invoice - its late fee put on, or the invoice cancelled.</summary>
        private async Task StepAsync(Func<EducationDbContext, Task<(string? Error, string? Info, bool Posted)>> step)
        {
            // Also stops a second click while busy, and stops a step on an unsaved or new invoice.
            if (!CanStep)
            {
                return;
            }

            busy = true;
            try
            {
                // The id is captured before anything else, because LoadForEdit later replaces
                // Entity.
                var id = Entity.Id;
                FeeInvoice? reloaded;
                (string? Error, string? Info, bool Posted) result;

                await using (var context = await DbFactory.CreateDbContextAsync())
                {
                    // The step's context is disposed before posting and reloading, so its tracked
                    // changes never mix with later work.
                    result = await step(context);
                }
                // On an error nothing is posted or reloaded, and the form keeps what it showed.
                if (result.Error is not null)
                {
                    ShowError(result.Error);
                    return;
                }
                // A cancellation, unlike a fine, is posted to the books.
                if (result.Posted)
                {
                    await PostToBooksAsync("fee-invoice", id);
                }

                // Refreshes the base page's data first. The open record is then re-read separately
                // below.
                await ReloadAsync();

                await using (var fresh = await DbFactory.CreateDbContextAsync())
                {
                    // Re-read through Query so the student, class and ordered lines come back. If
                    // the invoice is gone, the form keeps its old copy.
                    reloaded = await Query(fresh).AsNoTracking().FirstOrDefaultAsync(i => i.Id == id);
                    if (reloaded is not null)
                    {
                        LoadForEdit(reloaded);
                    }
                }

                if (result.Posted)
                {
                    // Info is read with the null-forgiving operator. Both steps supply it whenever
                    // they return no error.
                    ShowSuccess(result.Info!);
                }
                else
                {
                    ShowInfo(result.Info!);
                }
            }
            finally
            {
                // Cleared in finally, so a step that throws still re-enables the buttons.
                busy = false;
            }
        }

        protected override IQueryable<FeeInvoice> ApplySearch(IQueryable<FeeInvoice> query, string text)
        {
            // The same pattern is matched against the serial number, student name, admission
            // number and period. Any one match is enough. An invoice with no period does not match
            // on that field.
            var pattern = LikePattern(text);
            return query.Where(i =>
                EF.Functions.Like(i.SerialNumber, pattern) ||
                EF.Functions.Like(i.Student.Name, pattern) ||
                EF.Functions.Like(i.Student.SerialNumber, pattern) ||
                EF.Functions.Like(i.Period, pattern));
        }

        /// <summary>
        /// Includes the student and class for the grid, and the lines ordered by SortOrder. Newest
        /// invoice date comes first, and the id breaks ties between invoices of the same day so the
        /// order stays stable.
        /// </summary>
        protected override IQueryable<FeeInvoice> Query(EducationDbContext context) => context.FeeInvoices
            .Include(i => i.Student).ThenInclude(s => s.Class)
            .Include(i => i.Lines.OrderBy(l => l.SortOrder))
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.Id);

        /// <summary>
        /// Copies scalar fields only. Student, AcademicYear and Exam stay null on the copy, and the
        /// lines come in SortOrder without their FeeInvoice or FeeCategory objects.
        /// </summary>
        protected override FeeInvoice Clone(FeeInvoice s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            StudentId = s.StudentId,
            AcademicYearId = s.AcademicYearId,
            InvoiceDate = s.InvoiceDate,
            DueDate = s.DueDate,
            ExamId = s.ExamId,
            Period = s.Period,
            TotalAmount = s.TotalAmount,
            ConcessionAmount = s.ConcessionAmount,
            FineAmount = s.FineAmount,
            FineWaived = s.FineWaived,
            FineWaiverReason = s.FineWaiverReason,
            NetAmount = s.NetAmount,
            PaidAmount = s.PaidAmount,
            Status = s.Status,
            Notes = s.Notes,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
            Lines = s.Lines.OrderBy(l => l.SortOrder).Select(l => new FeeInvoiceLine
            {
                Id = l.Id,
                FeeInvoiceId = l.FeeInvoiceId,
                FeeCategoryId = l.FeeCategoryId,
                Description = l.Description,
                Amount = l.Amount,
                Concession = l.Concession,
                SortOrder = l.SortOrder,
            }).ToList(),
        };

        /// <summary>
        /// Builds one string from the fields the form edits. Amounts use "0.00" because decimal
        /// keeps its scale: 100m and 100.00m would otherwise print as "100" and "100.00" and look
        /// different. Lines are joined in list order, so reordering counts as a change. Totals, the
        /// fine, paid and status are not included.
        /// </summary>
        protected override string Fingerprint(FeeInvoice e) => string.Join("|",
            e.StudentId, e.AcademicYearId, e.InvoiceDate.Date, e.DueDate.Date,
            e.Period, e.Notes, e.FineWaived.ToString("0.00"), e.FineWaiverReason,
            string.Join(";", e.Lines.Select(l =>
                string.Join(",", l.FeeCategoryId, l.Description, l.Amount.ToString("0.00"), l.Concession.ToString("0.00")))));

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A disabled page renders only NotFoundContent, with no form, grid or dialog.
            if (Disabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "Fee Invoices");
            // The page passes itself as IEntryScreen, together with the field and column fragments
            // the screen renders.
            builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            builder.AddComponentParameter(5, "Fields", (RenderFragment)RenderFields);
            builder.AddComponentParameter(6, "Columns", (RenderFragment)RenderColumns);
            builder.CloseComponent();

            // The confirm dialog sits beside the entry screen. Visible follows confirmCancel, and
            // VisibleChanged writes it back, so closing with "Keep it" clears the flag.
            builder.OpenComponent<ConfirmDialog>(7);
            builder.AddComponentParameter(8, "HeaderText", "Cancel invoice");
            builder.AddComponentParameter(9, "Width", "480px");
            builder.AddComponentParameter(10, "ConfirmText", "Cancel invoice");
            builder.AddComponentParameter(11, "CancelText", "Keep it");
            builder.AddComponentParameter(12, "Danger", true);
            builder.AddComponentParameter(13, "ConfirmCssClass", "fee-invoice-cancel-confirm");
            builder.AddComponentParameter(14, "Busy", busy);
            builder.AddComponentParameter(15, "OnConfirm", EventCallback.Factory.Create(this, ConfirmCancelAsync));
            builder.AddComponentParameter(16, "Visible", confirmCancel);
            builder.AddComponentParameter(17, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => confirmCancel = value));
            builder.AddComponentParameter(18, "ChildContent", (RenderFragment)RenderCancelQuestion);
            builder.CloseComponent();
        }

        private void RenderFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayout>(0);
            builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderHeader);
            builder.CloseComponent();

            // Regions let each helper start its own sequence numbers at 0 without clashing with
            // this method's numbers.
            builder.OpenRegion(4);
            RenderBadges(builder);
            builder.CloseRegion();

            builder.OpenRegion(5);
            RenderLines(builder);
            builder.CloseRegion();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row g-3 mt-1");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-md-7");
            builder.OpenComponent<DxFormLayout>(10);
            builder.AddComponentParameter(11, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(12, "CaptionPosition", CaptionPosition.Horizontal);
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)RenderLateFee);
            builder.CloseComponent();
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "d-flex flex-wrap gap-2 mt-2");
            builder.OpenComponent<DxButton>(16);
            builder.AddComponentParameter(17, "Text", "Cancel invoice");
            builder.AddComponentParameter(18, "Id", "feeInvoiceCancelBtn");
            builder.AddComponentParameter(19, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AskCancel));
            // tabindex -1 keeps the button out of keyboard tab order through the form.
            builder.AddComponentParameter(20, "tabindex", "-1");
            // Uses the same conditions as AskCancel: steps allowed, not already cancelled, and
            // nothing received.
            builder.AddComponentParameter(21, "Enabled", CanStep && Entity.Status != InvoiceStatus.Cancelled && Entity.PaidAmount <= 0);
            builder.AddComponentParameter(22, "RenderStyle", ButtonRenderStyle.Danger);
            builder.AddComponentParameter(23, "RenderStyleMode", ButtonRenderStyleMode.Text);
            builder.AddComponentParameter(24, "title", "Only an invoice with nothing received can be cancelled");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "col-md-5");
            builder.OpenRegion(27);
            RenderTotals(builder);
            builder.CloseRegion();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            FormItem(builder, 0, "Invoice No", 2, b =>
            {
                b.OpenComponent<DxTextBox>(0);
                b.AddComponentParameter(1, "InputId", SerialInputId);
                b.AddComponentParameter(2, "NullText", "#auto on save");
                b.AddComponentParameter(3, "Text", Entity.SerialNumber);
                b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                b.CloseComponent();
            });

            // Choices are limited to students still studying, plus the one already on the invoice.
            FormItem(builder, 1, "Student", 4, b =>
            {
                b.OpenComponent<LookupComboBox<Student>>(0);
                b.AddComponentParameter(1, "Data", StudentChoices);
                b.AddComponentParameter(2, "InputId", "feeInvoiceStudentInput");
                b.AddComponentParameter(3, "NullText", "#pick the student");
                b.AddComponentParameter(4, "ItemLabel", "student");
                b.AddComponentParameter(5, "Value", Entity.StudentId);
                b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
                {
                    // The id is set before StudentPicked, because DefaultConcession reads
                    // Entity.StudentId.
                    Entity.StudentId = value;
                    StudentPicked();
                }));
                b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.StudentId));
                b.CloseComponent();
                b.OpenComponent<ValidationMessage<int>>(8);
                b.AddComponentParameter(9, "For", (Expression<Func<int>>)(() => Entity.StudentId));
                b.CloseComponent();
            });

            FormItem(builder, 2, "Class", 3, b =>
            {
                // Read-only and derived from the student, so validation is switched off for it.
                b.OpenComponent<DxTextBox>(0);
                b.AddComponentParameter(1, "InputId", "feeInvoiceClassInput");
                b.AddComponentParameter(2, "Text", ClassOf(Entity.StudentId));
                b.AddComponentParameter(3, "ReadOnly", true);
                b.AddComponentParameter(4, "ValidationEnabled", (bool?)false);
                b.AddComponentParameter(5, "NullText", "#shown once the student is picked");
                b.CloseComponent();
            });

            FormItem(builder, 3, "Academic year", 3, b =>
            {
                b.OpenComponent<LookupComboBox<AcademicYear>>(0);
                b.AddComponentParameter(1, "Data", YearChoices);
                b.AddComponentParameter(2, "InputId", "feeInvoiceYearInput");
                b.AddComponentParameter(3, "NullText", "#pick the year");
                b.AddComponentParameter(4, "ItemLabel", "academic year");
                b.AddComponentParameter(5, "Value", Entity.AcademicYearId);
                b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.AcademicYearId = value));
                b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.AcademicYearId));
                b.CloseComponent();
            });

            FormItem(builder, 4, "Invoice date", 2, b =>
            {
                b.OpenComponent<AppDateEdit<DateTime>>(0);
                b.AddComponentParameter(1, "InputId", "feeInvoiceDateInput");
                b.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
                b.AddComponentParameter(3, "Date", Entity.InvoiceDate);
                b.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.InvoiceDate = value));
                b.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.InvoiceDate));
                b.CloseComponent();
            });

            FormItem(builder, 5, "Due date", 2, b =>
            {
                b.OpenComponent<AppDateEdit<DateTime>>(0);
                b.AddComponentParameter(1, "InputId", "feeInvoiceDueInput");
                b.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
                // The picker will not offer a due date earlier than the invoice date.
                b.AddComponentParameter(3, "MinDate", (DateTime?)Entity.InvoiceDate);
                b.AddComponentParameter(4, "Date", Entity.DueDate);
                b.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.DueDate = value));
                b.AddComponentParameter(6, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DueDate));
                b.CloseComponent();
            });

            FormItem(builder, 6, "Period", 3, b =>
            {
                b.OpenComponent<DxTextBox>(0);
                b.AddComponentParameter(1, "InputId", "feeInvoicePeriodInput");
                b.AddComponentParameter(2, "NullText", "#Term 1, June - optional");
                b.AddComponentParameter(3, "Text", Entity.Period);
                b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Period = value));
                b.AddComponentParameter(5, "TextExpression", (Expression<Func<string?>>)(() => Entity.Period));
                b.CloseComponent();
            });

            FormItem(builder, 7, "Notes", 5, b =>
            {
                b.OpenComponent<DxTextBox>(0);
                b.AddComponentParameter(1, "InputId", "feeInvoiceNotesInput");
                b.AddComponentParameter(2, "NullText", "#optional");
                b.AddComponentParameter(3, "Text", Entity.Notes);
                b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
                b.AddComponentParameter(5, "TextExpression", (Expression<Func<string?>>)(() => Entity.Notes));
                b.CloseComponent();
            });
        }

        private void RenderBadges(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-items-center gap-3 mt-2 mb-1 flex-wrap");
            builder.AddMarkupContent(2, "<strong>Fees</strong>");
            // The status badge uses the same text and tone as the grid's status column.
            Badge(builder, 3, StatusTone(Entity), StatusText(Entity), "feeInvoiceStatus");
            if (Entity.ExamId.HasValue)
            {
                Badge(builder, 4, BadgeTone.Info, "Examination fee", "feeInvoiceExamBadge");
            }
            var percent = ConcessionPercentOf(Entity.StudentId);
            if (percent > 0)
            {
                // The "0.##" format shows 12.5 as "Concession 12.5%" and 10 as "Concession 10%".
                Badge(builder, 5, BadgeTone.Muted, $"Concession {percent:0.##}%", "feeInvoiceConcessionBadge");
            }
            builder.CloseElement();
        }

        private void RenderLines(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "doc-lines");
            builder.AddAttribute(2, "id", "feeInvoiceLines");
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "class", "table table-sm align-middle mb-2");
            builder.OpenElement(5, "thead");
            builder.OpenElement(6, "tr");
            builder.AddMarkupContent(7, "<th class=\"doc-lines-no\">#</th>");
            builder.AddMarkupContent(8, "<th style=\"width: 26%\">Fee category</th>");
            builder.AddMarkupContent(9, "<th>Description</th>");
            builder.AddMarkupContent(10, "<th class=\"text-end\" style=\"width: 14%\">Amount</th>");
            builder.AddMarkupContent(11, "<th class=\"text-end\" style=\"width: 14%\">Concession</th>");
            builder.AddMarkupContent(12, "<th class=\"text-end\" style=\"width: 12%\">Net</th>");
            // The actions header appears only when editable, matching the remove-button cell each
            // editable row adds.
            if (Editable)
            {
                builder.AddMarkupContent(13, "<th class=\"doc-lines-actions\"></th>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "tbody");
            // Row numbers are counted here, not taken from SortOrder, so they always run 1, 2, 3
            // in list order.
            var number = 0;
            foreach (var line in Entity.Lines)
            {
                var row = ++number;
                builder.OpenElement(15, "tr");
                // Keying on the line object keeps each row's inputs with their own line when a
                // middle row is removed.
                builder.SetKey(line);
                builder.OpenElement(16, "td");
                builder.AddAttribute(17, "class", "doc-lines-no");
                builder.AddContent(18, row);
                builder.CloseElement();
                if (Editable)
                {
                    // Editable and read-only rows go in separate regions, so their internal
                    // sequence numbers never collide.
                    builder.OpenRegion(19);
                    RenderEditableLine(builder, line, row);
                    builder.CloseRegion();
                }
                else
                {
                    builder.OpenRegion(20);
                    RenderReadOnlyLine(builder, line);
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (Editable)
            {
                builder.OpenComponent<AddRowButton>(21);
                builder.AddComponentParameter(22, "Text", "Add line");
                builder.AddComponentParameter(23, "CssClass", "add-line-btn");
                builder.AddComponentParameter(24, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
                builder.AddComponentParameter(25, "Title", "Add line (Ctrl+L)");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        private void RenderEditableLine(RenderTreeBuilder builder, FeeInvoiceLine line, int row)
        {
            builder.OpenElement(0, "td");
            builder.OpenComponent<DxComboBox<FeeCategory, int>>(1);
            // Choices are active categories plus the one this line already carries. Display is the
            // text shown, and Id is the value.
            builder.AddComponentParameter(2, "Data", CategoryChoicesFor(line));
            builder.AddComponentParameter(3, "TextFieldName", "Display");
            builder.AddComponentParameter(4, "ValueFieldName", "Id");
            builder.AddComponentParameter(5, "Value", line.FeeCategoryId);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, id => CategoryPicked(line, id)));
            builder.AddComponentParameter(7, "NullText", "#pick the fee");
            // Input ids carry the row number, so they shift when an earlier row is removed.
            builder.AddComponentParameter(8, "InputId", $"feeInvoiceLineCategory{row}");
            builder.AddComponentParameter(9, "SearchMode", ListSearchMode.AutoSearch);
            builder.AddComponentParameter(10, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
            builder.AddComponentParameter(11, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
            builder.AddComponentParameter(12, "ValidationEnabled", (bool?)false);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(13, "td");
            builder.OpenComponent<DxTextBox>(14);
            builder.AddComponentParameter(15, "Text", line.Description);
            // The description only sets text, so no recalculation follows it.
            builder.AddComponentParameter(16, "TextChanged", EventCallback.Factory.Create<string>(this, text => line.Description = text));
            builder.AddComponentParameter(17, "NullText", "#what it is for");
            builder.AddComponentParameter(18, "InputId", $"feeInvoiceLineDescription{row}");
            builder.AddComponentParameter(19, "ValidationEnabled", (bool?)false);
            builder.CloseComponent();
            builder.CloseElement();

            AmountCell(builder, 20, line.Amount, value => AmountTyped(line, value), () => line.Amount, $"feeInvoiceLineAmount{row}");
            AmountCell(builder, 21, line.Concession, value => ConcessionTyped(line, value), () => line.Concession, $"feeInvoiceLineConcession{row}");

            builder.OpenElement(22, "td");
            builder.AddAttribute(23, "class", "text-end");
            builder.AddContent(24, line.Net.ToString("N2"));
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "doc-lines-actions text-nowrap");
            builder.OpenComponent<RowRemoveButton>(27);
            builder.AddComponentParameter(28, "CssClass", "doc-line-remove");
            builder.AddComponentParameter(29, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLine(line)));
            builder.AddComponentParameter(30, "Title", "Remove the line (Ctrl+Delete)");
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void AmountCell(RenderTreeBuilder builder, int sequence, decimal value, Action<decimal> changed,
            Expression<Func<decimal>> expression, string inputId)
        {
            // One region per cell, so the amount and concession cells can share sequence numbers
            // inside.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.OpenComponent<DxSpinEdit<decimal>>(1);
            builder.AddComponentParameter(2, "ShowSpinButtons", false);
            builder.AddComponentParameter(3, "Value", value);
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<decimal>(this, changed));
            builder.AddComponentParameter(5, "ValueExpression", expression);
            builder.AddComponentParameter(6, "MinValue", 0m);
            builder.AddComponentParameter(7, "MaxValue", MaxAmount);
            builder.AddComponentParameter(8, "DisplayFormat", "N2");
            builder.AddComponentParameter(9, "CssClass", "amount-field");
            builder.AddComponentParameter(10, "InputId", inputId);
            builder.AddComponentParameter(11, "ValidationEnabled", (bool?)false);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Used for a cancelled invoice. There is no actions cell, to match the header.
        /// </summary>
        private void RenderReadOnlyLine(RenderTreeBuilder builder, FeeInvoiceLine line)
        {
            builder.OpenElement(0, "td");
            builder.AddContent(1, CategoryName(line.FeeCategoryId));
            builder.CloseElement();
            builder.OpenElement(2, "td");
            builder.AddContent(3, line.Description);
            builder.CloseElement();
            builder.OpenElement(4, "td");
            builder.AddAttribute(5, "class", "text-end");
            builder.AddContent(6, line.Amount.ToString("N2"));
            builder.CloseElement();
            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "class", "text-end");
            builder.AddContent(9, line.Concession.ToString("N2"));
            builder.CloseElement();
            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "class", "text-end");
            builder.AddContent(12, line.Net.ToString("N2"));
            builder.CloseElement();
        }

        private void RenderLateFee(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayoutGroup>(0);
            builder.AddComponentParameter(1, "Caption", "Late fee");
            builder.AddComponentParameter(2, "ColSpanMd", 12);
            builder.AddComponentParameter(3, "CssClass", "pos-payment-card");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(group =>
            {
                // The fine shown is read-only. It changes only when "Add the late fee so far"
                // writes it in the database and the invoice is reloaded.
                FormItem(group, 0, "Late fee charged", 4, b =>
                {
                    b.OpenComponent<DxSpinEdit<decimal>>(0);
                    b.AddComponentParameter(1, "Value", Entity.FineAmount);
                    b.AddComponentParameter(2, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.FineAmount));
                    b.AddComponentParameter(3, "ReadOnly", true);
                    b.AddComponentParameter(4, "DisplayFormat", "N2");
                    b.AddComponentParameter(5, "ShowSpinButtons", false);
                    b.AddComponentParameter(6, "InputId", "feeInvoiceFineInput");
                    b.AddComponentParameter(7, "CssClass", "amount-field");
                    b.AddComponentParameter(8, "ValidationEnabled", (bool?)false);
                    b.CloseComponent();
                });

                FormItem(group, 1, null, 8, b =>
                {
                    b.OpenElement(0, "div");
                    b.AddAttribute(1, "class", "d-flex align-items-center gap-2 flex-wrap");
                    b.OpenComponent<DxButton>(2);
                    b.AddComponentParameter(3, "Text", "Add the late fee so far");
                    b.AddComponentParameter(4, "Id", "feeInvoiceLateFeeBtn");
                    b.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddLateFeeAsync));
                    // Unlike cancelling, the late fee can be added to an invoice that has money
                    // received on it.
                    b.AddComponentParameter(6, "Enabled", CanStep && Entity.Status != InvoiceStatus.Cancelled);
                    b.AddComponentParameter(7, "tabindex", "-1");
                    b.AddComponentParameter(8, "RenderStyle", ButtonRenderStyle.Secondary);
                    b.AddComponentParameter(9, "title", "Put the late fee run up to today on the invoice");
                    b.CloseComponent();
                    b.OpenElement(10, "span");
                    b.AddAttribute(11, "class", "text-muted");
                    b.AddAttribute(12, "id", "feeInvoiceLateFeeNow");
                    b.AddContent(13, "As of today it would be ");
                    // LateFeeNow is recomputed on every render from today's date. It can differ
                    // from the charged fine until the button is used.
                    b.AddContent(14, LateFeeNow.ToString("N2"));
                    b.CloseElement();
                    b.CloseElement();
                });

                FormItem(group, 2, "Waived", 4, b =>
                {
                    b.OpenComponent<DxSpinEdit<decimal>>(0);
                    b.AddComponentParameter(1, "MinValue", 0m);
                    b.AddComponentParameter(2, "MaxValue", MaxAmount);
                    b.AddComponentParameter(3, "DisplayFormat", "N2");
                    b.AddComponentParameter(4, "ShowSpinButtons", false);
                    b.AddComponentParameter(5, "InputId", "feeInvoiceWaivedInput");
                    b.AddComponentParameter(6, "CssClass", "amount-field");
                    b.AddComponentParameter(7, "ReadOnly", !Editable);
                    b.AddComponentParameter(8, "Value", Entity.FineWaived);
                    b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value =>
                    {
                        Entity.FineWaived = value;
                        // The waived fine changes the net amount, so the totals are recalculated.
                        Recalculate();
                    }));
                    b.AddComponentParameter(10, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.FineWaived));
                    b.CloseComponent();
                });

                FormItem(group, 3, "Reason", 8, b =>
                {
                    b.OpenComponent<DxTextBox>(0);
                    b.AddComponentParameter(1, "InputId", "feeInvoiceWaiverReasonInput");
                    b.AddComponentParameter(2, "NullText", "#why it is let off (a fine adjustment)");
                    b.AddComponentParameter(3, "ReadOnly", !Editable);
                    b.AddComponentParameter(4, "Text", Entity.FineWaiverReason);
                    b.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.FineWaiverReason = value));
                    b.AddComponentParameter(6, "TextExpression", (Expression<Func<string?>>)(() => Entity.FineWaiverReason));
                    b.CloseComponent();
                });
            }));
            builder.CloseComponent();
        }

        private void RenderTotals(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pos-totals");
            builder.AddAttribute(2, "id", "feeInvoiceTotals");
            TotalRow(builder, 3, null, "Total", Entity.TotalAmount);
            TotalRow(builder, 4, "text-muted", "Concession", Entity.ConcessionAmount);
            TotalRow(builder, 5, null, "Late fee", Entity.FineAmount);
            TotalRow(builder, 6, "text-muted", "Late fee waived", Entity.FineWaived);
            TotalRow(builder, 7, "pos-totals-total", "Net", Entity.NetAmount);
            TotalRow(builder, 8, null, "Received", Entity.PaidAmount);

            builder.OpenElement(9, "div");
            // Only a positive balance is shown in red. A null class leaves the attribute out.
            builder.AddAttribute(10, "class", Entity.Balance > 0 ? "text-danger" : null);
            builder.OpenElement(11, "span");
            builder.AddContent(12, "Balance ");
            // The overdue check follows the same Today as the status badge, so the two agree.
            if (Entity.IsOverdue(Today))
            {
                Badge(builder, 13, BadgeTone.Danger, "Overdue", "feeInvoiceOverdue", "ms-2");
            }
            builder.CloseElement();
            builder.OpenElement(14, "span");
            builder.AddContent(15, Entity.Balance.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A null cssClass omits the class attribute. Each row is a region, so every call can reuse
        /// sequences 0 to 5.
        /// </summary>
        private static void TotalRow(RenderTreeBuilder builder, int sequence, string? cssClass, string label, decimal amount)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenElement(2, "span");
            builder.AddContent(3, label);
            builder.CloseElement();
            builder.OpenElement(4, "span");
            builder.AddContent(5, amount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void RenderColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "VisibleIndex", 0);
            builder.AddComponentParameter(2, "FieldName", "SerialNumber");
            builder.AddComponentParameter(3, "Caption", "Invoice No");
            builder.AddComponentParameter(4, "Width", "110px");
            builder.CloseComponent();

            builder.OpenComponent<DateColumn>(5);
            builder.AddComponentParameter(6, "VisibleIndex", 1);
            builder.AddComponentParameter(7, "FieldName", "InvoiceDate");
            builder.AddComponentParameter(8, "Caption", "Date");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(9);
            builder.AddComponentParameter(10, "VisibleIndex", 2);
            builder.AddComponentParameter(11, "Caption", "Student");
            builder.AddComponentParameter(12, "MinWidth", 190);
            builder.AddComponentParameter(13, "AllowSort", (bool?)false);
            // There is no FieldName, so the column cannot sort. It shows Student.Display, which is
            // empty when the invoice came without its student.
            builder.AddComponentParameter(14, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, ((FeeInvoice)context.DataItem).Student?.Display)));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(15);
            builder.AddComponentParameter(16, "VisibleIndex", 3);
            builder.AddComponentParameter(17, "FieldName", "Student.Class.Name");
            builder.AddComponentParameter(18, "Caption", "Class");
            builder.AddComponentParameter(19, "Width", "140px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(20);
            builder.AddComponentParameter(21, "VisibleIndex", 4);
            builder.AddComponentParameter(22, "FieldName", "Period");
            builder.AddComponentParameter(23, "Width", "120px");
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(24);
            builder.AddComponentParameter(25, "VisibleIndex", 5);
            builder.AddComponentParameter(26, "FieldName", "NetAmount");
            builder.AddComponentParameter(27, "Caption", "Net");
            builder.AddComponentParameter(28, "Width", "115px");
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(29);
            builder.AddComponentParameter(30, "VisibleIndex", 6);
            builder.AddComponentParameter(31, "FieldName", "PaidAmount");
            builder.AddComponentParameter(32, "Caption", "Received");
            builder.AddComponentParameter(33, "Width", "115px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(34);
            builder.AddComponentParameter(35, "VisibleIndex", 7);
            builder.AddComponentParameter(36, "Caption", "Balance");
            builder.AddComponentParameter(37, "Width", "110px");
            builder.AddComponentParameter(38, "AllowSort", (bool?)false);
            builder.AddComponentParameter(39, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                var balance = ((FeeInvoice)context.DataItem).Balance;
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "d-block text-end " + (balance > 0 ? "text-danger" : null));
                // A zero balance shows an empty cell. A positive one is right-aligned in red.
                cell.AddContent(2, balance == 0 ? "" : balance.ToString("N2"));
                cell.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<DateColumn>(40);
            builder.AddComponentParameter(41, "VisibleIndex", 8);
            builder.AddComponentParameter(42, "FieldName", "DueDate");
            builder.AddComponentParameter(43, "Caption", "Due date");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(44);
            builder.AddComponentParameter(45, "VisibleIndex", 9);
            builder.AddComponentParameter(46, "Caption", "Status");
            builder.AddComponentParameter(47, "Width", "115px");
            builder.AddComponentParameter(48, "AllowSort", (bool?)false);
            builder.AddComponentParameter(49, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                var invoice = (FeeInvoice)context.DataItem;
                // Shares StatusTone and StatusText with the form, so an overdue invoice reads
                // "Overdue" here too.
                Badge(cell, 0, StatusTone(invoice), StatusText(invoice), null);
            }));
            builder.CloseComponent();

            builder.OpenComponent<AuditColumns>(50);
            builder.CloseComponent();

            builder.OpenComponent<PrintColumn<FeeInvoice>>(51);
            // The print link is built from the invoice id alone.
            builder.AddComponentParameter(52, "HrefFor", new Func<FeeInvoice, string>(i => $"/education/fee-invoices/print/{i.Id}"));
            builder.AddComponentParameter(53, "Title", "Preview and print the fee invoice (Ctrl+P)");
            builder.CloseComponent();
        }

        private void RenderCancelQuestion(RenderTreeBuilder builder)
        {
            var student = StudentNameOf(Entity.StudentId);
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "mb-2");
            builder.AddContent(2, "Cancel invoice ");
            builder.AddContent(3, Entity.SerialNumber);
            // " of " and the name are added only when the student is found in the loaded list.
            builder.AddContent(4, student is not null ? " of " + student : null);
            builder.AddContent(5, " for ");
            builder.AddContent(6, Entity.NetAmount.ToString("N2"));
            builder.AddContent(7, "?");
            builder.CloseElement();
            builder.AddMarkupContent(8, "<p class=\"mb-0 small text-muted\">A cancelled invoice stays on record but nothing is owed on it any more, and it cannot be brought back.</p>");
        }

        /// <summary>
        /// content ignores the layout item's context. A null caption leaves the parameter out, as
        /// the late fee button row does.
        /// </summary>
        private static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<DxFormLayoutItem>(0);
            if (caption is not null)
            {
                builder.AddComponentParameter(1, "Caption", caption);
            }
            builder.AddComponentParameter(2, "ColSpanMd", colSpan);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Optional parameters are added only when given, so StatusBadge keeps its own defaults
        /// otherwise.
        /// </summary>
        private static void Badge(RenderTreeBuilder builder, int sequence, BadgeTone tone, string text, string? id, string? cssClass = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<StatusBadge>(0);
            builder.AddComponentParameter(1, "Tone", tone);
            builder.AddComponentParameter(2, "Text", text);
            if (cssClass is not null)
            {
                builder.AddComponentParameter(3, "CssClass", cssClass);
            }
            if (id is not null)
            {
                builder.AddComponentParameter(4, "Id", id);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Supplies the render mode that the [FeeInvoices.PageRenderMode] attribute on the class
        /// applies, taken from RenderModes.InteractiveNoPrerender.
        /// </summary>
        private sealed class PageRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
