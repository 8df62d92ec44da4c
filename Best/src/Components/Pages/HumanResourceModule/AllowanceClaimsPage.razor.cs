/*
 * Runs the entry screen for allowance claims: the form, the bill attachment, the searchable grid
 * and the export all work on the base page's Entity. OnLoadedAsync fills the employee and pay-head
 * lists and the claim cut-off day, and every salary-month calculation here depends on that day. On
 * save the base page calls ValidateBeforeSaveAsync, then PrepareForSave, then UpdateAsync for an
 * edit, then AfterSavedAsync. A chosen bill stays in pendingFileBytes until AfterSavedAsync, which
 * writes it to the document store against the saved claim's id. OnEntityLoaded discards a pending
 * bill whenever a different claim is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule
{
    /// <summary>
    /// Employee claims - reimbursements of an allowance (meal, communication, travelling, medical...)
    /// beyond the allotment, each with its bill attached.
    ///
    /// Before a save the claim goes through <see cref="AllowanceClaims.Problems"/>. A Paid claim can
    /// only be read, and only its payroll run makes a claim Paid.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/human-resource/allowance-claims")]
    [AllowanceClaimsPage.InteractiveNoPrerender]
    public class AllowanceClaimsPage : HrEntryPage<AllowanceClaim>
    {
        /// <summary>
        /// Largest bill accepted, 5 * 1024 * 1024 = 5,242,880 bytes. The same value limits the
        /// picker in BuildBillAttach and the read stream in OnFilesUploadingAsync.
        /// </summary>
        private const int MaxBillBytes = 5 * 1024 * 1024;

        /// <summary>
        /// Pairs of entity property name and input CSS selector, passed to EntryScreen as
        /// ValidatedFields; the ids match the inputs built in BuildFormItems.
        /// </summary>
        private static readonly (string, string)[] ValidatedFields =
        [
            ("Description", "#claimDescriptionInput"),
            ("Amount", "#claimAmountInput")
        ];

        /// <summary>
        /// Built once, from the extensions the employee document store accepts, and passed to the
        /// picker so it offers the same file types the store takes.
        /// </summary>
        private static readonly List<string> AllowedExtensions = EmployeeDocumentStore.AcceptedExtensions.ToList();

        // ---- dropdown sources ----
        private List<Employee> employees = [];
        /// <summary>
        /// Holds only pay heads of kind AllowanceClaim, sorted by name; Head, Limit and HeadChoices
        /// all look here.
        /// </summary>
        private List<PayHead> heads = [];
        /// <summary>
        /// Defaults to 20 until OnLoadedAsync reads the statutory rules, so a render before loading
        /// finishes uses 20.
        /// </summary>
        private int cutOffDay = 20;

        // The bill chosen this session, held in memory until Save - nothing touches the disk otherwise.
        private byte[]? pendingFileBytes;
        /// <summary>
        /// Set together with pendingFileBytes and cleared together with it; AfterSavedAsync acts
        /// only when both are set.
        /// </summary>
        private string? pendingFileName;

        // Allotment already given for (Entity.EmployeeId, Entity.PayHeadId, the claim's salary month).
        private decimal used;

        // ---- HrEntryPage wiring ----
        protected override string SequenceKey => "AllowanceClaim";
        /// <summary>
        /// Claim numbers are generated with this prefix under the "AllowanceClaim" sequence key
        /// when the number is left blank.
        /// </summary>
        protected override string SerialPrefix => "CL";
        protected override string EntityLabel => "claim";
        /// <summary>
        /// A new claim's Employee navigation is not loaded, so the name comes from the in-memory
        /// employee list by id; with neither, the result is an empty string.
        /// </summary>
        protected override string DisplayName(AllowanceClaim entity) =>
            entity.Employee?.Name ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name ?? string.Empty;
        /// <summary>
        /// A new claim starts dated today, so the salary month box shows the month a claim made now
        /// would go to.
        /// </summary>
        protected override AllowanceClaim CreateNew() => new() { SubmittedOn = Today };

        /// <summary>
        /// Runs against the context the base page supplies; the later loads depend on the defaults
        /// being in place first.
        /// </summary>
        protected override async Task OnLoadedAsync(HumanResourceDbContext context)
        {
            // Called before the pay-head query so that any allowance heads it adds are already in
            // the list that query reads.
            await AllowanceClaims.EnsureDefaultsAsync(context, SignedInUser);

            // Read without tracking, because these rows only feed the dropdowns and DisplayName
            // and are never saved from here.
            employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();
            // Inactive heads are kept in the list; HeadChoices hides them except the claim's own
            // head.
            heads = await context.PayHeads.AsNoTracking()
                .Where(h => h.Kind == PayHeadKind.AllowanceClaim).OrderBy(h => h.Name).ToListAsync();
            // The cut-off day comes from the statutory rules, so a change there alters how new
            // saves derive the salary month.
            cutOffDay = (await StatutoryRules.GetAsync(context)).ClaimCutOffDay;
        }

        /// <summary>
        /// Clears the pending bill so a file picked for one claim is never attached to the next one
        /// loaded.
        /// </summary>
        protected override void OnEntityLoaded()
        {
            pendingFileBytes = null;
            pendingFileName = null;
        }

        /// <summary>
        /// Gives the bill's download route only for a saved claim that has a bill; otherwise it
        /// gives null, which leaves the link out of the picker and the grid.
        /// </summary>
        private static string BillUrl(AllowanceClaim claim) =>
            claim.Id != 0 && claim.HasBill ? $"/human-resource/allowance-claims/{claim.Id}/bill" : null!;

        /// <summary>
        /// Inactive employees are hidden, but the claim's current employee always stays in the list
        /// so an older claim still shows its name.
        /// </summary>
        private IEnumerable<Employee> EmployeeChoices =>
            employees.Where(e => e.IsActive || e.Id == Entity.EmployeeId);

        /// <summary>
        /// Same rule as EmployeeChoices: active heads plus the head already on the claim.
        /// </summary>
        private IEnumerable<PayHead> HeadChoices =>
            heads.Where(h => h.IsActive || h.Id == Entity.PayHeadId);

        /// <summary>Entity.PayHeadId's allowance, or null when there is none.</summary>
        private PayHead? Head => heads.FirstOrDefault(h => h.Id == Entity.PayHeadId);

        /// <summary>
        /// Monthly allotment of the chosen head; 0 when no head is chosen or its id is not in the
        /// list.
        /// </summary>
        private decimal Limit => Head?.Amount ?? 0m;

        /// <summary>
        /// Maps status to badge colour for the grid; Submitted and any other value fall to Muted.
        /// </summary>
        private static BadgeTone Tone(ClaimStatus status) => status switch
        {
            ClaimStatus.Approved => BadgeTone.Info,
            ClaimStatus.Rejected => BadgeTone.Danger,
            ClaimStatus.Paid => BadgeTone.Ok,
            _ => BadgeTone.Muted
        };

        /// <summary>
        /// A change to Status fills in the approved amount on Approved, when it is still blank, and
        /// clears it on Submitted or Rejected.
        /// </summary>
        private async Task StatusChanged()
        {
            // Only a blank approved amount is filled, so an amount already typed survives a switch
            // to Approved.
            if (Entity.Status == ClaimStatus.Approved && Entity.ApprovedAmount == 0m)
            {
                // Used must be fresh before Approvable, because it depends on the employee, head
                // and date on the form right now.
                await LoadUsedAsync();
                // Approvable is given the bill amount, the monthly allotment and what is already
                // used, and its result becomes the suggested approved amount.
                Entity.ApprovedAmount = AllowanceClaims.Approvable(Entity.Amount, Limit, used);
            }
            else if (Entity.Status is ClaimStatus.Submitted or ClaimStatus.Rejected)
            {
                // Paid takes neither branch, so its amount stays; Approved with a non-zero amount
                // is also left as it is.
                Entity.ApprovedAmount = 0m;
            }
        }

        /// <summary>Loads what is already given of the allotment for the claim's salary month.</summary>
        private async Task LoadUsedAsync()
        {
            // A short-lived context of its own, separate from the one the base page loads with.
            await using var context = await DbFactory.CreateDbContextAsync();
            // Until both an employee and a head are picked there is nothing to look up, so used is
            // 0. The month passed is the salary month from the submitted date and cut-off: with
            // cut-off 20, a claim on 20 March counts against March and one on 21 March against
            // April.
            used = Entity.EmployeeId > 0 && Entity.PayHeadId > 0
                ? await AllowanceClaims.UsedAsync(context, Entity,
                    AllowanceClaims.SalaryMonthOf(Entity.SubmittedOn, cutOffDay))
                : 0m;
        }

        /// <summary>The files the file picker raises - only the bill for now.</summary>
        private async Task OnFilesUploadingAsync(FilesUploadingEventArgs e)
        {
            // Only the first file is taken; any others in the same pick are ignored.
            var file = e.Files.FirstOrDefault();
            // An empty pick leaves any bill already pending as it is.
            if (file is null) return;

            // A null content type means the store has no type for the file's extension, so the
            // file is refused before any bytes are read.
            if (EmployeeDocumentStore.ContentTypeFor(file.Name) is null)
            {
                // Returns without touching pendingFileBytes, so an earlier valid pick is still
                // attached on save.
                ShowError($"\"{file.Name}\" is not a PDF or image file.");
                return;
            }

            // The read is limited to MaxBillBytes and uses the upload's own cancellation token.
            await using var stream = file.OpenReadStream(MaxBillBytes,
                file.CancellationTokenSource.Token);
            // The whole file is buffered, because the claim may have no id yet and the store needs
            // one to file it under the employee.
            using var buffer = new MemoryStream();
            // Copying finishes before the stream is disposed at the end of the method.
            await stream.CopyToAsync(buffer);

            // Only stored once Save, against the id the form does not have yet.
            pendingFileBytes = buffer.ToArray();
            // The name is also in Fingerprint, so picking a bill marks the form as changed even
            // when no field was edited.
            pendingFileName = file.Name;
            // Rerenders so the picker shows the pending name and the "Will be attached on" text.
            StateHasChanged();
        }

        /// <summary>
        /// Returns false to stop the save, after showing why; the checks run in the order below.
        /// </summary>
        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            // Looks at Original, the claim as loaded, rather than the form, so a Paid claim is
            // refused whatever status the form now shows.
            if (Original?.Status == ClaimStatus.Paid)
            {
                // The message names the payroll run already on the claim.
                ShowError($"Claim {Entity.SerialNumber} was paid with payroll run {Entity.PayrollRunNumber} - it can only be read.");
                return false;
            }

            // A claim only becomes Paid from its payroll run - never by hand here.
            if (Entity.Status == ClaimStatus.Paid)
            {
                // Paid is set only by finalising the payroll run, so choosing Paid in the form is
                // refused.
                ShowError("A claim becomes Paid by itself when its payroll run is finalised - leave it Approved.");
                return false;
            }

            // Trimmed before Problems runs, so a description of spaces alone counts as empty; a
            // null becomes an empty string.
            Entity.Description = Entity.Description?.Trim() ?? string.Empty;
            // Used is reloaded here as well as in StatusChanged, since the employee, head or date
            // may have changed since then.
            await LoadUsedAsync();

            // A pending file counts as a bill, so a claim whose bill is attached on this save
            // passes the bill check. The head name and limit come from the in-memory head list.
            var problems = AllowanceClaims.Problems(Entity, Head?.Name, Limit, used,
                hasBill: Entity.HasBill || pendingFileBytes is not null);
            // All problems are joined into one message separated by spaces, and nothing is saved.
            if (problems.Count > 0)
            {
                ShowError(string.Join(" ", problems));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after validation passes and before the row is written; it shapes stored values the
        /// form does not set directly.
        /// </summary>
        protected override void PrepareForSave(AllowanceClaim entity)
        {
            // The base page's preparation runs first, and the claim-specific fields are set after
            // it.
            base.PrepareForSave(entity);

            // The salary month is always worked out from the date and the cut-off day - never taken
            // from the form.
            entity.SubmittedOn = entity.SubmittedOn.Date;
            // SalaryMonth is recomputed on every save, so editing the submitted date can move a
            // claim to another month.
            entity.SalaryMonth = AllowanceClaims.SalaryMonthOf(entity.SubmittedOn, cutOffDay);

            // A claim sent back to Submitted or Rejected loses its approved amount and any payroll
            // run link, so a payroll run does not pay it.
            if (entity.Status is ClaimStatus.Submitted or ClaimStatus.Rejected)
            {
                // Matches what StatusChanged does in the form, so a value typed in after the
                // status change is cleared too.
                entity.ApprovedAmount = 0m;
                entity.PayrollRunId = null;
                entity.PayrollRunNumber = null;
            }

            // For a Submitted claim getting its first bill on this save, HasBill is still false,
            // because the file is only stored later. The note is built as usual and the phrase
            // "Waiting for the bill to be uploaded", if it appears, is replaced with "Bill
            // uploaded, waiting to be checked".
            entity.StatusNote = pendingFileBytes is not null && !entity.HasBill
                && entity.Status == ClaimStatus.Submitted
                ? AllowanceClaims.StatusNoteOf(entity, cutOffDay).Replace("Waiting for the bill to be uploaded",
                    "Bill uploaded, waiting to be checked")
                : AllowanceClaims.StatusNoteOf(entity, cutOffDay);
        }

        /// <summary>
        /// Used for edits; it marks the claim for update and leaves saving to the base page.
        /// </summary>
        protected override Task UpdateAsync(HumanResourceDbContext context, AllowanceClaim entity)
        {
            // The navigations loaded by Query are nulled so that Update marks only the claim's own
            // row, not the employee and pay head reached through it.
            entity.Employee = null!;
            entity.PayHead = null!;
            context.Update(entity);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Once the claim has its id, the chosen bill is stored in the same store the employee
        /// documents use and attached to the saved claim.
        /// </summary>
        protected override async Task AfterSavedAsync(AllowanceClaim entity, bool wasEditing)
        {
            // With no pending bill only the approval notice below can apply.
            if (pendingFileBytes is not null && pendingFileName is not null)
            {
                // The same document store the picker's extension list came from.
                var store = Services.GetRequiredService<EmployeeDocumentStore>();
                // A new context, because the base page's save context is not available here.
                await using var context = await DbFactory.CreateDbContextAsync();
                // The claim is read back by the id it got on save, so the bill is filed under the
                // stored employee id.
                var saved = await context.AllowanceClaims.FirstOrDefaultAsync(c => c.Id == entity.Id);
                // If the row is not found, the bill is dropped quietly and the pending state is
                // still cleared below.
                if (saved is not null)
                {
                    // Only DocumentUploadException is handled here; any other exception leaves the
                    // method before the pending state is cleared.
                    try
                    {
                        // The buffered bytes are wrapped in a fresh stream, so the same bytes
                        // could be stored again.
                        using var content = new MemoryStream(pendingFileBytes);
                        // The store is given the employee id, the content, the chosen file name
                        // and false, and returns the stored, display and content-type names
                        // written below.
                        var stored = await store.SaveAsync(saved.EmployeeId, content, pendingFileName, false);
                        // The previous stored file name is kept so the replaced file can be
                        // removed.
                        var old = saved.StoredFileName;
                        saved.StoredFileName = stored.StoredFileName;
                        saved.BillFileName = stored.DisplayFileName;
                        saved.ContentType = stored.ContentType;
                        saved.StatusNote = AllowanceClaims.StatusNoteOf(saved, cutOffDay);
                        await context.SaveChangesAsync();
                        // The old file is deleted only after the row points at the new one; if
                        // SaveChangesAsync throws, the row still refers to a file that exists.
                        store.Delete(old);
                    }
                    catch (DocumentUploadException ex)
                    {
                        // The claim itself is already saved - only the file failed.
                        ShowError($"The claim is saved, but the bill was not attached: {ex.Message}");
                    }
                }

                // Cleared whether or not the attach worked, so a failed file is not retried on the
                // next save.
                pendingFileBytes = null;
                pendingFileName = null;
                // Reloads so the form and grid show the bill name, link and updated status note.
                await ReloadAsync();
            }

            // Shown after each save of an Approved claim, with or without a bill.
            if (entity.Status == ClaimStatus.Approved)
            {
                // The month is the stored SalaryMonth, so the notice names the payroll month that
                // PrepareForSave derived.
                ShowInfo($"Claim {entity.SerialNumber} approved - the {entity.SalaryMonth:MMMM yyyy} payroll run pays it with the salary. Generate the run's lines again if a draft run is already open.");
            }
        }

        /// <summary>
        /// The search text becomes one LIKE pattern, and a claim matches when any of seven columns
        /// matches it.
        /// </summary>
        protected override IQueryable<AllowanceClaim> ApplySearch(IQueryable<AllowanceClaim> query, string text)
        {
            // LikePattern builds the pattern; each column below is compared with the same one.
            var pattern = LikePattern(text);
            // Employee and PayHead are reached through navigations, so EF turns these into joins
            // in the SQL query.
            return query.Where(c =>
                EF.Functions.Like(c.SerialNumber, pattern)
                || EF.Functions.Like(c.Employee.Name, pattern)
                || EF.Functions.Like(c.Employee.SerialNumber, pattern)
                || EF.Functions.Like(c.PayHead.Name, pattern)
                || EF.Functions.Like(c.Description, pattern)
                || EF.Functions.Like(c.StatusNote, pattern)
                || EF.Functions.Like(c.BillNumber, pattern));
        }

        /// <summary>
        /// Employee and PayHead are included for the grid, DisplayName and export. Newest
        /// submission comes first, and for the same date the higher id comes first, so the order is
        /// stable.
        /// </summary>
        protected override IQueryable<AllowanceClaim> Query(HumanResourceDbContext context) =>
            context.AllowanceClaims.Include(c => c.Employee).Include(c => c.PayHead)
                .OrderByDescending(c => c.SubmittedOn).ThenByDescending(c => c.Id);

        /// <summary>
        /// Copies every scalar column listed and leaves the Employee and PayHead navigations unset.
        /// </summary>
        protected override AllowanceClaim Clone(AllowanceClaim s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            EmployeeId = s.EmployeeId,
            PayHeadId = s.PayHeadId,
            Description = s.Description,
            BillNumber = s.BillNumber,
            BillDate = s.BillDate,
            Amount = s.Amount,
            ApprovedAmount = s.ApprovedAmount,
            SubmittedOn = s.SubmittedOn,
            SalaryMonth = s.SalaryMonth,
            Status = s.Status,
            StatusNote = s.StatusNote,
            Remarks = s.Remarks,
            PayrollRunId = s.PayrollRunId,
            PayrollRunNumber = s.PayrollRunNumber,
            PaidOn = s.PaidOn,
            StoredFileName = s.StoredFileName,
            BillFileName = s.BillFileName,
            ContentType = s.ContentType,
            CreatedUtc = s.CreatedUtc,
            UpdatedUtc = s.UpdatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedBy = s.UpdatedBy
        };

        // Only the form's values - navigations and the served file's metadata never reach this.
        protected override string Fingerprint(AllowanceClaim e) =>
            string.Join("|", e.EmployeeId, e.PayHeadId, e.Description, e.BillNumber, e.BillDate, e.Amount,
                e.ApprovedAmount, e.SubmittedOn.Date, e.Status, e.Remarks, pendingFileName);

        // ---- export ----
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Claim No", e => e.SerialNumber),
            Col("Employee Code", e => e.Employee?.SerialNumber),
            Col("Employee", e => e.Employee?.Name),
            Col("Allowance", e => e.PayHead?.Name),
            Col("Description", e => e.Description),
            Col("Bill no", e => e.BillNumber),
            Col("Bill date", e => e.BillDate),
            Col("Submitted", e => e.SubmittedOn),
            Col("Bill amount", e => e.Amount),
            Col("Approved", e => e.ApprovedAmount),
            Col("Salary month", e => e.SalaryMonth.ToString("MMM yyyy")),
            Col("Status", e => e.Status.ToString()),
            Col("Where it stands", e => e.StatusNote),
            Col("Payroll run", e => e.PayrollRunNumber),
            Col("Paid on", e => e.PaidOn),
            Col("Remarks", e => e.Remarks),
            Col("Bill file", e => e.BillFileName),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal)
        ];

        // ---- layout ----
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When the base page reports Disabled, a not-found block is shown instead of the
            // screen.
            if (Disabled)
            {
                // Sequence 0 belongs to this branch; the screen below starts at 1, so the two
                // branches never share a number.
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            // The form, the bill attachment and the grid columns are handed to EntryScreen as
            // render fragments, and the page itself as IEntryScreen.
            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "Allowance Claims");
            builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            builder.AddComponentParameter(5, "FormInsidePane", true);
            builder.AddComponentParameter(6, "Fields", (RenderFragment)BuildFields);
            builder.AddComponentParameter(7, "AfterForm", (RenderFragment)BuildBillAttach);
            builder.AddComponentParameter(8, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Puts the form layout above a short note line.
        /// </summary>
        private void BuildFields(RenderTreeBuilder builder)
        {
            // The layout's child content is BuildFormItems, which adds each captioned field.
            builder.OpenComponent<DxFormLayout>(0);
            builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(2, "CaptionPosition", default(CaptionPosition));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormItems);
            builder.CloseComponent();

            // The paragraph has a fixed id, claimStatusNote, whichever branch fills it.
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "small mt-2 mb-0");
            builder.AddAttribute(6, "id", "claimStatusNote");
            // A saved claim with a note shows the note in bold; a new claim, or one with no note,
            // shows the hint instead.
            if (Entity.Id != 0 && !string.IsNullOrEmpty(Entity.StatusNote))
            {
                builder.OpenElement(7, "strong");
                builder.AddContent(8, Entity.StatusNote);
                builder.CloseElement();
            }
            else
            {
                // The hint states the current cut-off rule, and the allotment when the chosen head
                // has one.
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "text-muted");
                builder.AddContent(11, "A claim submitted on or before the ");
                builder.AddContent(12, cutOffDay);
                builder.AddContent(13, "th goes with that month's salary; a later one with the next month's.");
                // With a limit of 0 the content is null and nothing is added, so the sentence is
                // left out. For example, a head of 1,500 shows " The … allowance is 1,500.00 a
                // month for an employee."
                builder.AddContent(14, Limit > 0m
                    ? $" The {Head?.Name} allowance is {Limit:N2} a month for an employee."
                    : null);
                builder.AddContent(15, " The allowances are set up under Pay Heads.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Each AddItem call gets a starting sequence ten apart, leaving room for the three numbers
        /// AddItem adds after it.
        /// </summary>
        private void BuildFormItems(RenderTreeBuilder builder)
        {
            // A blank claim number stays blank in the form, and the page fills it on save, as the
            // "#auto on save" hint says.
            AddItem(builder, 0, "Claim No", 2, content =>
                AddTextBox(content, SerialInputId, "#auto on save", null, Entity.SerialNumber,
                    value => Entity.SerialNumber = value, () => Entity.SerialNumber));

            // The employee picker writes straight to Entity.EmployeeId; LoadUsedAsync reads that
            // id the next time it runs.
            AddItem(builder, 10, "Employee", 5, content =>
            {
                content.OpenComponent<LookupComboBox<Employee>>(0);
                content.AddComponentParameter(1, "Data", EmployeeChoices);
                content.AddComponentParameter(2, "InputId", "claimEmployeeInput");
                content.AddComponentParameter(3, "NullText", "#pick the employee");
                content.AddComponentParameter(4, "ItemLabel", "employee");
                content.AddComponentParameter(5, "ValidationEnabled", false);
                content.AddComponentParameter(6, "Value", Entity.EmployeeId);
                content.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => Entity.EmployeeId = value));
                content.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
                content.CloseComponent();
            });

            // The selected head drives Head and Limit, so changing it also changes the hint and
            // the next Approvable result.
            AddItem(builder, 20, "Allowance", 2, content =>
            {
                content.OpenComponent<LookupComboBox<PayHead>>(0);
                content.AddComponentParameter(1, "Data", HeadChoices);
                content.AddComponentParameter(2, "InputId", "claimTypeInput");
                content.AddComponentParameter(3, "NullText", "#which allowance");
                content.AddComponentParameter(4, "ItemLabel", "allowance");
                content.AddComponentParameter(5, "ValidationEnabled", false);
                content.AddComponentParameter(6, "Value", Entity.PayHeadId);
                content.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<int>(this, value => Entity.PayHeadId = value));
                content.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.PayHeadId));
                content.CloseComponent();
            });

            // Validation is on for this date; SubmittedOn feeds both the salary month box and the
            // month that used is counted for.
            AddItem(builder, 30, "Submitted on", 3, content =>
            {
                content.OpenComponent<AppDateEdit<DateTime>>(0);
                content.AddComponentParameter(1, "InputId", "claimSubmittedInput");
                content.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
                content.AddComponentParameter(3, "Date", Entity.SubmittedOn);
                content.AddComponentParameter(4, "DateChanged",
                    EventCallback.Factory.Create<DateTime>(this, value => Entity.SubmittedOn = value));
                content.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.SubmittedOn));
                content.CloseComponent();
            });

            // The description is marked required and shows its validation message under the box.
            AddItem(builder, 40, "Description", 5, content =>
            {
                AddTextBox(content, "claimDescriptionInput", "#which bill - the month, the number", "required-field",
                    Entity.Description, value => Entity.Description = value, () => Entity.Description);
                content.OpenComponent<ValidationMessage<string>>(10);
                content.AddComponentParameter(11, "For", (Expression<Func<string>>)(() => Entity.Description));
                content.CloseComponent();
            });

            AddItem(builder, 50, "Bill no", 2, content =>
                AddTextBox(content, "claimBillNoInput", "#optional", null, Entity.BillNumber,
                    value => Entity.BillNumber = value, () => Entity.BillNumber));

            // The bill date is optional and nullable, with validation off.
            AddItem(builder, 60, "Bill date", 2, content =>
            {
                content.OpenComponent<AppDateEdit<DateTime?>>(0);
                content.AddComponentParameter(1, "InputId", "claimBillDateInput");
                content.AddComponentParameter(2, "ValidationEnabled", (bool?)false);
                content.AddComponentParameter(3, "Date", Entity.BillDate);
                content.AddComponentParameter(4, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, value => Entity.BillDate = value));
                content.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.BillDate));
                content.CloseComponent();
            });

            // The bill amount is the amount Approvable and Problems receive as Entity.Amount.
            AddItem(builder, 70, "Bill amount", 3, content =>
            {
                AddAmountEdit(content, "claimAmountInput", "required-field amount-field", Entity.Amount,
                    value => Entity.Amount = value, () => Entity.Amount);
                content.OpenComponent<ValidationMessage<decimal>>(10);
                content.AddComponentParameter(11, "For", (Expression<Func<decimal>>)(() => Entity.Amount));
                content.CloseComponent();
            });

            // Changing the status runs StatusChanged at once, so the approved amount is filled or
            // cleared as the user picks.
            AddItem(builder, 80, "Status", 2, content =>
            {
                content.OpenComponent<EnumComboBox<ClaimStatus>>(0);
                content.AddComponentParameter(1, "InputId", "claimStatusInput");
                content.AddComponentParameter(2, "ValidationEnabled", false);
                // Disabled once the claim is Paid, which together with the check in
                // ValidateBeforeSaveAsync keeps a Paid claim read-only.
                content.AddComponentParameter(3, "Enabled", Entity.Status != ClaimStatus.Paid);
                content.AddComponentParameter(4, "Value", Entity.Status);
                // The status is set before StatusChanged runs, because that method reads
                // Entity.Status.
                content.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<ClaimStatus>(this, async status =>
                {
                    Entity.Status = status;
                    await StatusChanged();
                }));
                content.AddComponentParameter(6, "ValueExpression", (Expression<Func<ClaimStatus>>)(() => Entity.Status));
                content.CloseComponent();
            });

            // Editable by hand; StatusChanged only fills it while it is still 0.
            AddItem(builder, 90, "Approved amount", 3, content =>
                AddAmountEdit(content, "claimApprovedInput", "amount-field", Entity.ApprovedAmount,
                    value => Entity.ApprovedAmount = value, () => Entity.ApprovedAmount));

            // Shown read-only and recomputed on each render from the date and cut-off, the same
            // way PrepareForSave derives the stored SalaryMonth.
            AddItem(builder, 100, "Salary month", 2, content =>
            {
                content.OpenComponent<DxTextBox>(0);
                // Formatted as a short month and year, the format the grid and export use too.
                content.AddComponentParameter(1, "Text",
                    AllowanceClaims.SalaryMonthOf(Entity.SubmittedOn, cutOffDay).ToString("MMM yyyy"));
                content.AddComponentParameter(2, "ReadOnly", true);
                content.AddComponentParameter(3, "ValidationEnabled", (bool?)false);
                content.AddComponentParameter(4, "InputId", "claimSalaryMonthInput");
                content.CloseComponent();
            });

            // Free text, not required.
            AddItem(builder, 110, "Remarks", 5, content =>
                AddTextBox(content, "claimRemarksInput", "#what was checked, why a part or all is not allowed", null,
                    Entity.Remarks, value => Entity.Remarks = value, () => Entity.Remarks));
        }

        /// <summary>
        /// Wraps content in a captioned form item, using sequence through sequence + 3; with a
        /// start of 40, that is 40 to 43.
        /// </summary>
        private static void AddItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
        {
            // The column span is for medium screens and up.
            builder.OpenComponent<DxFormLayoutItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
            builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
            // The item's context object is ignored; the same content fragment is returned for it.
            builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds a text box two-way bound through the setter and expression the caller gives.
        /// </summary>
        private void AddTextBox(RenderTreeBuilder builder, string inputId, string nullText, string? cssClass,
            string value, Action<string> setter, Expression<Func<string>> expression)
        {
            builder.OpenComponent<DxTextBox>(0);
            builder.AddComponentParameter(1, "InputId", inputId);
            // CssClass is added only when given; the other sequence numbers stay fixed either way.
            if (cssClass is not null)
            {
                builder.AddComponentParameter(2, "CssClass", cssClass);
            }
            builder.AddComponentParameter(3, "NullText", nullText);
            builder.AddComponentParameter(4, "Text", value);
            builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setter));
            builder.AddComponentParameter(6, "TextExpression", expression);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds a decimal spin edit without spin buttons, shown with two decimals.
        /// </summary>
        private void AddAmountEdit(RenderTreeBuilder builder, string inputId, string cssClass, decimal value,
            Action<decimal> setter, Expression<Func<decimal>> expression)
        {
            builder.OpenComponent<DxSpinEdit<decimal>>(0);
            // The minimum of 0 keeps negative amounts out of the editor.
            builder.AddComponentParameter(1, "MinValue", 0m);
            // Upper bound 9,999,999,999,999.
            builder.AddComponentParameter(2, "MaxValue", 9999999999999m);
            builder.AddComponentParameter(3, "DisplayFormat", "N2");
            builder.AddComponentParameter(4, "ShowSpinButtons", false);
            builder.AddComponentParameter(5, "InputId", inputId);
            builder.AddComponentParameter(6, "CssClass", cssClass);
            builder.AddComponentParameter(7, "Value", value);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setter));
            builder.AddComponentParameter(9, "ValueExpression", expression);
            builder.CloseComponent();
        }

        /// <summary>
        /// Only the picked file's name and an existing bill's name and link are passed; the bytes
        /// stay in this page until AfterSavedAsync.
        /// </summary>
        private void BuildBillAttach(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SingleFileAttach>(0);
            builder.AddComponentParameter(1, "Label", "Bill");
            builder.AddComponentParameter(2, "CssClass", "mt-3 claim-bill-upload");
            builder.AddComponentParameter(3, "InputCssClass", "claim-bill-file");
            builder.AddComponentParameter(4, "AllowedExtensions", AllowedExtensions);
            builder.AddComponentParameter(5, "MaxBytes", MaxBillBytes);
            builder.AddComponentParameter(6, "FilesUploading",
                EventCallback.Factory.Create<FilesUploadingEventArgs>(this, OnFilesUploadingAsync));
            // A non-null name makes the picker show the pending file together with the text below.
            builder.AddComponentParameter(7, "PendingFileName", pendingFileName);
            // The label follows IsEditing, reading "Update" for an existing claim and "Save" for a
            // new one.
            builder.AddComponentParameter(8, "PendingText", "Will be attached on " + (IsEditing ? "Update" : "Save"));
            builder.AddComponentParameter(9, "CurrentFileName", Entity.HasBill ? Entity.BillFileName : null);
            // Null for a new claim or one without a bill, so no link is shown.
            builder.AddComponentParameter(10, "CurrentFileUrl", BillUrl(Entity));
            builder.CloseComponent();
        }

        /// <summary>
        /// The grid columns in fixed order, with VisibleIndex 0 to 10 and then the shared audit
        /// columns.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "VisibleIndex", 0);
            builder.AddComponentParameter(2, "FieldName", "SerialNumber");
            builder.AddComponentParameter(3, "Caption", "Claim No");
            builder.AddComponentParameter(4, "Width", "100px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(5);
            builder.AddComponentParameter(6, "VisibleIndex", 1);
            builder.AddComponentParameter(7, "Caption", "Employee");
            builder.AddComponentParameter(8, "MinWidth", 160);
            // The employee cell shows the navigation's Display text and is left empty when
            // Employee is not loaded.
            builder.AddComponentParameter(9, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                    cell.AddContent(0, ((AllowanceClaim)context.DataItem).Employee?.Display)));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(10);
            builder.AddComponentParameter(11, "VisibleIndex", 2);
            builder.AddComponentParameter(12, "FieldName", "PayHead.Name");
            builder.AddComponentParameter(13, "Caption", "Allowance");
            builder.AddComponentParameter(14, "Width", "120px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(15);
            builder.AddComponentParameter(16, "VisibleIndex", 3);
            builder.AddComponentParameter(17, "FieldName", "Description");
            builder.AddComponentParameter(18, "MinWidth", 160);
            builder.CloseComponent();

            builder.OpenComponent<DateColumn>(19);
            builder.AddComponentParameter(20, "VisibleIndex", 4);
            builder.AddComponentParameter(21, "FieldName", "SubmittedOn");
            builder.AddComponentParameter(22, "Caption", "Submitted");
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(23);
            builder.AddComponentParameter(24, "VisibleIndex", 5);
            builder.AddComponentParameter(25, "FieldName", "Amount");
            builder.AddComponentParameter(26, "Caption", "Bill");
            builder.AddComponentParameter(27, "Width", "100px");
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(28);
            builder.AddComponentParameter(29, "VisibleIndex", 6);
            builder.AddComponentParameter(30, "FieldName", "ApprovedAmount");
            builder.AddComponentParameter(31, "Caption", "Approved");
            builder.AddComponentParameter(32, "Width", "105px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(33);
            builder.AddComponentParameter(34, "VisibleIndex", 7);
            builder.AddComponentParameter(35, "Caption", "Salary month");
            builder.AddComponentParameter(36, "Width", "110px");
            // Sorting is off for columns drawn by a template and bound to no field.
            builder.AddComponentParameter(37, "AllowSort", (bool?)false);
            builder.AddComponentParameter(38, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                    cell.AddContent(0, ((AllowanceClaim)context.DataItem).SalaryMonth.ToString("MMM yyyy"))));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(39);
            builder.AddComponentParameter(40, "VisibleIndex", 8);
            builder.AddComponentParameter(41, "Caption", "Status");
            builder.AddComponentParameter(42, "Width", "105px");
            builder.AddComponentParameter(43, "AllowSort", (bool?)false);
            builder.AddComponentParameter(44, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                {
                    var claim = (AllowanceClaim)context.DataItem;
                    cell.OpenComponent<StatusBadge>(0);
                    // Tone gives the badge colour and the enum name gives its text.
                    cell.AddComponentParameter(1, "Tone", Tone(claim.Status));
                    cell.AddComponentParameter(2, "Text", claim.Status.ToString());
                    cell.CloseComponent();
                }));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(45);
            builder.AddComponentParameter(46, "VisibleIndex", 9);
            builder.AddComponentParameter(47, "FieldName", "StatusNote");
            builder.AddComponentParameter(48, "Caption", "Where it stands");
            builder.AddComponentParameter(49, "MinWidth", 260);
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(50);
            builder.AddComponentParameter(51, "VisibleIndex", 10);
            builder.AddComponentParameter(52, "Caption", "Bill");
            builder.AddComponentParameter(53, "Width", "70px");
            builder.AddComponentParameter(54, "AllowSort", (bool?)false);
            builder.AddComponentParameter(55, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                {
                    var claim = (AllowanceClaim)context.DataItem;
                    // Claims without a bill get an empty cell.
                    if (claim.HasBill)
                    {
                        cell.OpenElement(0, "a");
                        cell.AddAttribute(1, "href", BillUrl(claim));
                        cell.AddAttribute(2, "target", "_blank");
                        cell.AddAttribute(3, "rel", "noopener");
                        // Stops the click from reaching the grid row, so opening the bill in a new
                        // tab does not also act on the row.
                        cell.AddEventStopPropagationAttribute(4, "onclick", true);
                        cell.AddContent(5, "View");
                        cell.CloseElement();
                    }
                }));
            builder.CloseComponent();

            // Appends the shared audit columns after the claim columns.
            builder.OpenComponent<AuditColumns>(56);
            builder.CloseComponent();
        }

        /// <summary>
        /// Private attribute applied to this page that sets its render mode.
        /// </summary>
        private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
        {
            /// <summary>
            /// Supplies the InteractiveNoPrerender mode from RenderModes.
            /// </summary>
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
