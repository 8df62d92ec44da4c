/*
 * Drives the no-due certificate entry screen on top of the shared EduEntryPage base, building its
 * form and grid by hand with RenderTreeBuilder. Picking a student loads that student's open dues
 * into the shared dues field. The form shows them as badges, with a checkbox that sets the adjust
 * flag. Before a new save, dues are fetched again and checked with FeeRules.NoDueProblem.
 * SaveNewAsync then issues through FeeRules.IssueNoDueAsync and copies the stored values back.
 * AfterSavedAsync posts that day's deposit receipts to the books. An edit keeps only the new
 * remarks and restores every other value from the issued record.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule
{
    /// <summary>
    /// No Due Certificates - issued to a student once fees, library fines and books are settled. What is owed
    /// can be taken from the caution deposit, and the receipts this makes are posted to the books. Each
    /// certificate can be previewed and printed.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/education/no-due")]
    [InteractiveNoPrerender]
    public class NoDueCertificates : EduEntryPage<NoDueCertificate>
    {
        /// <summary>
        /// What the picked student owes, as returned by FeeRules.DuesAsync. It is null when no
        /// student is picked, when an existing certificate is loaded, and after a new save. The
        /// dues panel renders only when it is set.
        /// </summary>
        private StudentDues? dues;
        /// <summary>
        /// State of the adjust-from-deposit checkbox, passed to both FeeRules.NoDueProblem and
        /// FeeRules.IssueNoDueAsync. It is reset to false on every student pick and after a new
        /// save, so a choice made for one student never carries over to the next.
        /// </summary>
        private bool adjust;

        /// <summary>
        /// Sequence key and serial prefix are overrides the base entry page reads. SaveNewAsync
        /// still replaces the serial with the one FeeRules.IssueNoDueAsync returns.
        /// </summary>
        protected override string SequenceKey => "EduNoDue";
        protected override string SerialPrefix => "ND";

        protected override string EntityLabel => "no due certificate";
        /// <summary>
        /// Falls back in three steps: the loaded Student navigation's name, then the name found by
        /// StudentId in the loaded students list, then the certificate's serial number. For
        /// example, a record built by Clone has Student null, so its name comes from the students
        /// list.
        /// </summary>
        protected override string DisplayName(NoDueCertificate entity) => entity.Student?.Name
            ?? students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name ?? entity.SerialNumber;

        /// <summary>
        /// Pairs each validated entity property with the CSS selector of its input, for EntryScreen
        /// to use. Only StudentId is listed, matching the single ValidationMessage in the form.
        /// </summary>
        private static readonly (string Property, string ComponentSelector)[] ValidatedFields =
        [
            (nameof(NoDueCertificate.StudentId), "#noDueStudentInput"),
        ];

        // Active students feed the picker, plus the one already picked (StudentChoices). Editing locks the student.
        private List<Student> students = [];

        /// <summary>
        /// Keeping the current StudentId in the filter lets a certificate whose student is no
        /// longer Studying still show that student's name in the read-only picker.
        /// </summary>
        private IEnumerable<Student> StudentChoices
            => students.Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

        /// <summary>
        /// Returns an empty string for StudentId 0, before any pick, or for an id missing from the
        /// loaded list, so the read-only Class box is blank.
        /// </summary>
        private string ClassOf(int studentId)
            => students.FirstOrDefault(s => s.Id == studentId)?.ClassAndSection ?? string.Empty;

        /// <summary>
        /// Sequence numbers are fixed literals that Blazor uses to diff renders, so keep each one
        /// constant and unique within its builder method. Fields use 6 to 147 and columns use 148
        /// onward.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A disabled page renders only NotFoundContent and returns early. StudentPickedAsync
            // also does nothing while Disabled is set.
            if (Disabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }
            // EntryScreen gets this page as IEntryScreen plus the field and column fragments, and
            // draws the screen around them.
            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "No Due Certificates");
            builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            builder.AddComponentParameter(5, "Fields", (RenderFragment)RenderFields);
            builder.AddComponentParameter(148, "Columns", (RenderFragment)RenderColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the form layout, then the dues panel underneath it for a new certificate.
        /// </summary>
        private void RenderFields(RenderTreeBuilder fields)
        {
            fields.OpenComponent<DxFormLayout>(6);
            fields.AddComponentParameter(7, "CssClass", "w-100 floating-form");
            fields.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Horizontal);
            fields.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderFormItems);
            fields.CloseComponent();

            // The panel needs a new certificate, a picked student and dues already loaded. When
            // editing, the stored DuesNote and DuesAdjusted are shown in read-only fields instead.
            if (!IsEditing && Entity.StudentId > 0 && dues is not null)
            {
                fields.OpenElement(103, "div");
                fields.AddAttribute(104, "class", "mt-2");
                fields.AddAttribute(105, "id", "noDueOwed");
                fields.AddMarkupContent(106, "<strong>What is owed</strong>");
                fields.OpenElement(107, "div");
                fields.AddAttribute(108, "class", "d-flex align-items-center gap-2 mt-1 flex-wrap");

                // Each owed item shows Danger when above zero and Ok when zero. For example, a fee
                // balance of 0 gives an Ok badge reading "Fees balance: 0.00".
                fields.OpenComponent<StatusBadge>(109);
                fields.AddComponentParameter(110, "Tone", dues.FeeBalance > 0 ? BadgeTone.Danger : BadgeTone.Ok);
                fields.AddComponentParameter(111, "Text", $"Fees balance: {dues.FeeBalance:N2}");
                fields.AddComponentParameter(112, "Id", "noDueFees");
                fields.CloseComponent();

                fields.OpenComponent<StatusBadge>(114);
                fields.AddComponentParameter(115, "Tone", dues.LibraryFines > 0 ? BadgeTone.Danger : BadgeTone.Ok);
                fields.AddComponentParameter(116, "Text", $"Library fines: {dues.LibraryFines:N2}");
                fields.AddComponentParameter(117, "Id", "noDueFines");
                fields.CloseComponent();

                fields.OpenComponent<StatusBadge>(119);
                fields.AddComponentParameter(120, "Tone", dues.BooksOut > 0 ? BadgeTone.Danger : BadgeTone.Ok);
                fields.AddComponentParameter(121, "Text", $"Books not returned: {dues.BooksOut}");
                fields.AddComponentParameter(122, "Id", "noDueBooks");
                fields.CloseComponent();

                // The deposit badge is informational rather than a warning: Info when a deposit is
                // held, Muted when none is.
                fields.OpenComponent<StatusBadge>(124);
                fields.AddComponentParameter(125, "Tone", dues.DepositHeld > 0 ? BadgeTone.Info : BadgeTone.Muted);
                fields.AddComponentParameter(126, "Text", $"Caution deposit held: {dues.DepositHeld:N2}");
                fields.AddComponentParameter(127, "Id", "noDueDeposit");
                fields.CloseComponent();
                fields.CloseElement();

                fields.OpenElement(129, "div");
                fields.AddAttribute(130, "class", "mt-2");
                // The checkbox is enabled only when dues.Money is above zero, so with nothing owed
                // it stays off. Toggling it only sets adjust. The resulting re-render then
                // recomputes the problem line below.
                fields.OpenComponent<DxCheckBox<bool>>(131);
                fields.AddComponentParameter(132, "Checked", adjust);
                fields.AddComponentParameter(133, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => { adjust = on; }));
                fields.AddComponentParameter(134, "InputId", "noDueAdjustInput");
                fields.AddComponentParameter(135, "ValidationEnabled", (bool?)false);
                fields.AddComponentParameter(136, "Enabled", dues.Money > 0);
                fields.AddComponentParameter(137, "LabelPosition", LabelPosition.Left);
                fields.AddComponentParameter(138, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(139, "Adjust what is owed from the caution deposit")));
                fields.CloseComponent();
                fields.CloseElement();

                // Recomputed on every render with the current adjust value. Ticking the checkbox
                // can therefore turn a problem message into the ready message without fetching
                // dues again.
                var problem = DuesProblem(dues);
                if (problem is not null)
                {
                    fields.OpenElement(140, "div");
                    fields.AddAttribute(141, "class", "text-danger mt-1");
                    fields.AddAttribute(142, "id", "noDueProblem");
                    fields.AddContent(143, problem);
                    fields.CloseElement();
                }
                else
                {
                    fields.OpenElement(144, "div");
                    fields.AddAttribute(145, "class", "text-success mt-1");
                    fields.AddAttribute(146, "id", "noDueReady");
                    // Money is formatted with N2 in the current culture. For example, 1500 shows
                    // as 1,500.00 under an en-US culture, giving "takes 1,500.00 from the caution
                    // deposit".
                    fields.AddContent(147, dues.Money > 0
                        ? $"Save issues the certificate and takes {dues.Money:N2} from the caution deposit."
                        : "Nothing is owed - Save issues the certificate.");
                    fields.CloseElement();
                }
                fields.CloseElement();
            }
        }

        /// <summary>
        /// Builds the layout items. The certificate's remaining values appear as read-only fields
        /// only while editing.
        /// </summary>
        private void RenderFormItems(RenderTreeBuilder form)
        {
            form.OpenComponent<DxFormLayoutItem>(10);
            form.AddComponentParameter(11, "Caption", "Certificate No");
            form.AddComponentParameter(12, "ColSpanMd", 2);
            // Every item template ignores the layout context it receives and reads Entity
            // directly.
            form.AddComponentParameter(13, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(14);
                item.AddComponentParameter(15, "InputId", SerialInputId);
                // The placeholder reflects that the serial is assigned on save. SaveNewAsync does
                // not pass this box's value to FeeRules.IssueNoDueAsync and overwrites it with the
                // issued serial.
                item.AddComponentParameter(16, "NullText", "#auto on save");
                item.AddComponentParameter(17, "Text", Entity.SerialNumber);
                item.AddComponentParameter(18, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => { Entity.SerialNumber = value; }));
                item.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(21);
            form.AddComponentParameter(22, "Caption", "Student");
            form.AddComponentParameter(23, "ColSpanMd", 5);
            form.AddComponentParameter(24, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<LookupComboBox<Student>>(25);
                item.AddComponentParameter(26, "Data", StudentChoices);
                item.AddComponentParameter(27, "InputId", "noDueStudentInput");
                item.AddComponentParameter(28, "NullText", "#pick the student");
                item.AddComponentParameter(29, "ItemLabel", "student");
                item.AddComponentParameter(30, "ReadOnly", IsEditing);
                item.AddComponentParameter(31, "Value", Entity.StudentId);
                // StudentId is set before StudentPickedAsync runs, because that method reads
                // Entity.StudentId to fetch the dues.
                item.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                {
                    Entity.StudentId = value;
                    await StudentPickedAsync();
                }));
                item.AddComponentParameter(33, "ValueExpression", (Expression<Func<int>>)(() => Entity.StudentId));
                item.CloseComponent();
                // This validation message is for the same StudentId property listed in
                // ValidatedFields.
                item.OpenComponent<ValidationMessage<int>>(35);
                item.AddComponentParameter(36, "For", (Expression<Func<int>>)(() => Entity.StudentId));
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(38);
            form.AddComponentParameter(39, "Caption", "Class");
            form.AddComponentParameter(40, "ColSpanMd", 3);
            form.AddComponentParameter(41, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(42);
                item.AddComponentParameter(43, "InputId", "noDueClassInput");
                // Derived from the loaded students list rather than stored on the certificate, so
                // it follows whichever student is currently picked.
                item.AddComponentParameter(44, "Text", ClassOf(Entity.StudentId));
                item.AddComponentParameter(45, "ReadOnly", true);
                item.AddComponentParameter(46, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(47, "NullText", "#shown once the student is picked");
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(49);
            form.AddComponentParameter(50, "Caption", "Issue date");
            form.AddComponentParameter(51, "ColSpanMd", 2);
            form.AddComponentParameter(52, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Read-only. CreateNew fills it with Today, and SaveNewAsync replaces it with the
                // date the issued record carries.
                item.OpenComponent<AppDateEdit<DateTime>>(53);
                item.AddComponentParameter(54, "InputId", "noDueDateInput");
                item.AddComponentParameter(55, "ValidationEnabled", (bool?)true);
                item.AddComponentParameter(56, "ReadOnly", true);
                item.AddComponentParameter(57, "Date", Entity.IssueDate);
                item.AddComponentParameter(58, "DateChanged",
                    EventCallback.Factory.Create<DateTime>(this, value => { Entity.IssueDate = value; }));
                item.AddComponentParameter(59, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.IssueDate));
                item.CloseComponent();
            }));
            form.CloseComponent();

            // These fields exist only when editing and show what the certificate recorded at issue
            // time.
            if (IsEditing)
            {
                form.OpenComponent<DxFormLayoutItem>(60);
                form.AddComponentParameter(61, "Caption", "What was owed");
                form.AddComponentParameter(62, "ColSpanMd", 6);
                form.AddComponentParameter(63, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTextBox>(64);
                    item.AddComponentParameter(65, "InputId", "noDueNoteInput");
                    // A null DuesNote is shown as "Nothing".
                    item.AddComponentParameter(66, "Text", Entity.DuesNote ?? "Nothing");
                    item.AddComponentParameter(67, "ReadOnly", true);
                    item.AddComponentParameter(68, "ValidationEnabled", (bool?)false);
                    item.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<DxFormLayoutItem>(70);
                form.AddComponentParameter(71, "Caption", "Taken from the deposit");
                form.AddComponentParameter(72, "ColSpanMd", 3);
                form.AddComponentParameter(73, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    // Display only: there is no ValueChanged, so the stored DuesAdjusted cannot be
                    // changed here.
                    item.OpenComponent<DxSpinEdit<decimal>>(74);
                    item.AddComponentParameter(75, "Value", Entity.DuesAdjusted);
                    item.AddComponentParameter(76, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.DuesAdjusted));
                    item.AddComponentParameter(77, "ReadOnly", true);
                    item.AddComponentParameter(78, "DisplayFormat", "N2");
                    item.AddComponentParameter(79, "ShowSpinButtons", false);
                    item.AddComponentParameter(80, "InputId", "noDueAdjustedInput");
                    item.AddComponentParameter(81, "CssClass", "amount-field");
                    item.AddComponentParameter(82, "ValidationEnabled", (bool?)false);
                    item.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<DxFormLayoutItem>(84);
                form.AddComponentParameter(85, "Caption", "Issued by");
                form.AddComponentParameter(86, "ColSpanMd", 3);
                form.AddComponentParameter(87, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTextBox>(88);
                    item.AddComponentParameter(89, "InputId", "noDueIssuedByInput");
                    item.AddComponentParameter(90, "Text", Entity.IssuedBy);
                    item.AddComponentParameter(91, "ReadOnly", true);
                    item.AddComponentParameter(92, "ValidationEnabled", (bool?)false);
                    item.CloseComponent();
                }));
                form.CloseComponent();
            }

            form.OpenComponent<DxFormLayoutItem>(93);
            form.AddComponentParameter(94, "Caption", "Remarks");
            form.AddComponentParameter(95, "ColSpanMd", 12);
            form.AddComponentParameter(96, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(97);
                item.AddComponentParameter(98, "InputId", "noDueRemarksInput");
                item.AddComponentParameter(99, "NullText", "#optional");
                item.AddComponentParameter(100, "Text", Entity.Remarks);
                item.AddComponentParameter(101, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => { Entity.Remarks = value; }));
                item.AddComponentParameter(102, "TextExpression", (Expression<Func<string>>)(() => Entity.Remarks));
                item.CloseComponent();
            }));
            form.CloseComponent();
        }

        /// <summary>
        /// Builds the grid columns. Each FieldName must match a NoDueCertificate property name.
        /// </summary>
        private void RenderColumns(RenderTreeBuilder columns)
        {
            columns.OpenComponent<DxGridDataColumn>(149);
            columns.AddComponentParameter(150, "VisibleIndex", 0);
            columns.AddComponentParameter(151, "FieldName", "SerialNumber");
            columns.AddComponentParameter(152, "Caption", "Certificate No");
            columns.AddComponentParameter(153, "Width", "130px");
            columns.CloseComponent();

            columns.OpenComponent<DateColumn>(155);
            columns.AddComponentParameter(156, "VisibleIndex", 1);
            columns.AddComponentParameter(157, "FieldName", "IssueDate");
            columns.AddComponentParameter(158, "Caption", "Date");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(160);
            columns.AddComponentParameter(161, "VisibleIndex", 2);
            columns.AddComponentParameter(162, "Caption", "Student");
            columns.AddComponentParameter(163, "MinWidth", 200);
            columns.AddComponentParameter(164, "AllowSort", (bool?)false);
            // The Student column has no FieldName, so it reads Student?.Display from the row and
            // has sorting turned off. The Student navigation is available because Query includes
            // it.
            columns.AddComponentParameter(165, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                    cell.AddContent(166, ((NoDueCertificate)context.DataItem).Student?.Display)));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(168);
            columns.AddComponentParameter(169, "VisibleIndex", 3);
            columns.AddComponentParameter(170, "FieldName", "DuesNote");
            columns.AddComponentParameter(171, "Caption", "What was owed");
            columns.AddComponentParameter(172, "MinWidth", 220);
            columns.CloseComponent();

            columns.OpenComponent<AmountColumn>(174);
            columns.AddComponentParameter(175, "VisibleIndex", 4);
            columns.AddComponentParameter(176, "FieldName", "DuesAdjusted");
            columns.AddComponentParameter(177, "Caption", "From deposit");
            columns.AddComponentParameter(178, "Width", "130px");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(180);
            columns.AddComponentParameter(181, "VisibleIndex", 5);
            columns.AddComponentParameter(182, "FieldName", "IssuedBy");
            columns.AddComponentParameter(183, "Caption", "Issued by");
            columns.AddComponentParameter(184, "Width", "170px");
            columns.CloseComponent();

            // Audit columns come from the shared component, with no parameters passed.
            columns.OpenComponent<AuditColumns>(186);
            columns.CloseComponent();

            // Each row links to the print route for its own certificate Id.
            columns.OpenComponent<PrintColumn<NoDueCertificate>>(188);
            columns.AddComponentParameter(189, "HrefFor",
                new Func<NoDueCertificate, string>(n => $"/education/no-due/print/{n.Id}"));
            columns.AddComponentParameter(190, "Title", "Preview and print the No Due Certificate (Ctrl+P)");
            columns.CloseComponent();
        }

        /// <summary>
        /// A new certificate starts with StudentId 0, so the dues panel stays hidden until a
        /// student is picked.
        /// </summary>
        protected override NoDueCertificate CreateNew() => new() { IssueDate = Today };

        /// <summary>
        /// Loads every student, not just those Studying, with Class and Section included. This lets
        /// DisplayName, ClassOf and the picker resolve students who have since left.
        /// </summary>
        protected override async Task OnLoadedAsync(EducationDbContext context)
        {
            students = await context.Students.AsNoTracking()
                .Include(s => s.Class).Include(s => s.Section)
                .OrderBy(s => s.SerialNumber).ToListAsync();
            // Dues are fetched only for an unsaved certificate that already has a student.
            // Otherwise dues is null.
            dues = Entity.Id == 0 && Entity.StudentId > 0
                ? await FeeRules.DuesAsync(context, Entity.StudentId) : null;
        }

        /// <summary>Picking a student checks what is still open on that account.</summary>
        private async Task StudentPickedAsync()
        {
            // Does nothing while the page is disabled.
            if (Disabled)
                return;
            // Clears the previous student's adjust choice before the new dues arrive.
            adjust = false;
            // Opens a fresh context for this lookup, disposed when the method returns.
            await using var context = await DbFactory.CreateDbContextAsync();
            // A StudentId of 0 clears dues, which hides the panel.
            dues = Entity.StudentId > 0 ? await FeeRules.DuesAsync(context, Entity.StudentId) : null;
            // Requests a re-render through InvokeAsync so the new dues and the unticked checkbox
            // appear after the asynchronous fetch.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>Whether saving is allowed, and why not.</summary>
        private string? DuesProblem(StudentDues? owed) => FeeRules.NoDueProblem(owed, adjust,
            students.FirstOrDefault(s => s.Id == Entity.StudentId)?.Name ?? "The student");

        /// <summary>Dues only matter when issuing; they are re-checked just before the save.</summary>
        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            // Blank or whitespace remarks become null, and any other value is trimmed. For
            // example, "  paid  " becomes "paid".
            Entity.Remarks = string.IsNullOrWhiteSpace(Entity.Remarks) ? null : Entity.Remarks.Trim();
            if (IsEditing)
            {
                // Editing changes the remarks and nothing else - the rest is restored from the issued certificate.
                var issued = Original;
                // If Original is null, Entity is saved as it stands.
                if (issued is not null)
                {
                    Entity.StudentId = issued.StudentId;
                    Entity.IssueDate = issued.IssueDate;
                    Entity.DuesNote = issued.DuesNote;
                    Entity.DuesAdjusted = issued.DuesAdjusted;
                    Entity.IssuedBy = issued.IssuedBy;
                }
                return true;
            }

            // Student checks come first, so no context is opened when nothing is picked.
            if (Entity.StudentId <= 0)
            {
                ShowError("Pick the student.");
                return false;
            }
            await using var context = await DbFactory.CreateDbContextAsync();
            // Dues are fetched again from a fresh context rather than reusing the value from the
            // pick, so changes made since then are checked. This also refreshes the panel.
            dues = await FeeRules.DuesAsync(context, Entity.StudentId);
            // Uses the current adjust value. Any problem message stops the save and is shown
            // through ShowError.
            var problem = DuesProblem(dues);
            if (problem is not null)
            {
                ShowError(problem);
                return false;
            }
            return true;
        }

        /// <summary>The Student navigation is not saved with the certificate.</summary>
        protected override void PrepareForSave(NoDueCertificate entity)
        {
            // The base preparation runs first, then the navigation is dropped so only StudentId
            // links the certificate to its student.
            base.PrepareForSave(entity);
            entity.Student = null;
        }

        /// <summary>
        /// Issuing goes through the fee rules, which take what is owed from the caution deposit if asked; a
        /// certificate that could not be issued fails the save with the reason given.
        /// </summary>
        protected override async Task SaveNewAsync(NoDueCertificate entity)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            // Only the student, the adjust flag, the remarks, the signed-in user and Today are
            // passed in. The call returns the issued record or null with a reason.
            var (issued, problem) = await FeeRules.IssueNoDueAsync(context, entity.StudentId, adjust, entity.Remarks,
                SignedInUser, Today);
            // A null result fails the save with the given reason, or with a fixed message when no
            // reason is returned.
            if (issued is null)
                throw new InvalidOperationException(problem ?? "The certificate could not be issued.");
            // Copies the stored Id, serial, date, dues note, amount taken and issuer back onto the
            // page's entity so it matches the saved record.
            entity.Id = issued.Id;
            entity.SerialNumber = issued.SerialNumber;
            entity.IssueDate = issued.IssueDate;
            entity.DuesNote = issued.DuesNote;
            entity.DuesAdjusted = issued.DuesAdjusted;
            entity.IssuedBy = issued.IssuedBy;
        }

        /// <summary>
        /// The receipts taken from the caution deposit are only known once the certificate is saved; each is
        /// posted to the books afterwards.
        /// </summary>
        protected override async Task AfterSavedAsync(NoDueCertificate entity, bool wasEditing)
        {
            // Edits change only remarks, so nothing is posted.
            if (wasEditing)
                return;
            // Clears the adjust flag and dues so the next new certificate starts clean.
            adjust = false;
            dues = null;
            // When nothing was taken from the deposit, there are no receipts to post.
            if (entity.DuesAdjusted <= 0)
                return;

            // Only the date part is compared with ReceiptDate.
            var day = entity.IssueDate.Date;
            List<int> receiptIds;
            // The context is scoped to this block, so it is disposed before posting starts.
            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                // Selects non-cancelled Deposit receipts for this student dated on the issue day,
                // in ascending Id order.
                receiptIds = await context.FeeReceipts.AsNoTracking()
                    .Where(r => r.StudentId == entity.StudentId && r.ReceiptDate == day
                        && r.PaymentMode == PayMode.Deposit && !r.IsCancelled)
                    .OrderBy(r => r.Id).Select(r => r.Id).ToListAsync();
            }
            // Posts each receipt one at a time, in Id order, awaiting each before starting the
            // next.
            foreach (var id in receiptIds)
                await PostToBooksAsync("fee-receipt", id);
        }

        /// <summary>
        /// LikePattern turns the search text into a LIKE pattern. It is matched against the
        /// certificate serial, the student's name, the student's serial number and the issuer.
        /// </summary>
        protected override IQueryable<NoDueCertificate> ApplySearch(IQueryable<NoDueCertificate> query, string text)
        {
            string pattern = LikePattern(text);
            return query.Where(n => EF.Functions.Like(n.SerialNumber, pattern)
                || EF.Functions.Like(n.Student.Name, pattern)
                || EF.Functions.Like(n.Student.SerialNumber, pattern)
                || EF.Functions.Like(n.IssuedBy, pattern));
        }

        /// <summary>
        /// Includes Student for the grid, search and export, and orders newest issue date first,
        /// with ties broken by the higher Id first.
        /// </summary>
        protected override IQueryable<NoDueCertificate> Query(EducationDbContext context)
            => context.NoDueCertificates.Include(n => n.Student)
                .OrderByDescending(n => n.IssueDate).ThenByDescending(n => n.Id);

        /// <summary>
        /// The record carries a Student navigation the row does not copy; <see cref="DisplayName"/> covers
        /// the cases where it was not loaded.
        /// </summary>
        protected override NoDueCertificate Clone(NoDueCertificate s) => new()
        {
            Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
            StudentId = s.StudentId, IssueDate = s.IssueDate, DuesNote = s.DuesNote,
            DuesAdjusted = s.DuesAdjusted, Remarks = s.Remarks, IssuedBy = s.IssuedBy,
        };

        /// <summary>
        /// Joins only StudentId and Remarks with a pipe; a null Remarks becomes empty. For example,
        /// student 42 with remarks "ok" gives "42|ok", and with no remarks gives "42|".
        /// </summary>
        protected override string Fingerprint(NoDueCertificate e)
            => string.Join('|', e.StudentId, e.Remarks);

        /// <summary>
        /// Student-based columns use null-conditional access, so a row without a loaded Student
        /// exports empty cells there.
        /// </summary>
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Certificate No", e => e.SerialNumber),
            Col("Date", e => e.IssueDate),
            Col("Admission No", e => e.Student?.SerialNumber),
            Col("Student", e => e.Student?.Name),
            Col("What was owed", e => e.DuesNote),
            Col("From deposit", e => e.DuesAdjusted),
            Col("Issued by", e => e.IssuedBy),
            Col("Remarks", e => e.Remarks),
            Col("Created", e => e.CreatedLocal), Col("Updated", e => e.UpdatedLocal),
        ];

        /// <summary>
        /// A RenderModeAttribute subclass whose Mode returns RenderModes.InteractiveNoPrerender.
        /// </summary>
        private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
