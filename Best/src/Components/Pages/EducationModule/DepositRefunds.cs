/*
 * Runs the deposit refund entry page: a form for one refund and a grid of saved ones, built by
 * hand on a RenderTreeBuilder with fixed sequence numbers. Picking a student, changing the other
 * deduction or editing the deduction reason calls PrepareAsync, which passes the entity to
 * FeeRules.PrepareRefundAsync. That call returns a problem message, or null when there is none.
 * The page then re-reads the certificate number and re-renders. The same preparation runs again in
 * ValidateBeforeSaveAsync, where any problem blocks the save. After a save the page clears its
 * state and posts the refund to the books. The students list, certificate number and problem
 * message are page state shared by the render methods and these handlers.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Education.Data;
using Education.Models;
using Education.Services;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Refund of a student's deposit: the deposit held, less the dues adjusted against it and any
/// other deduction, paid back to the student and posted to the books once saved.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/deposit-refunds")]
[DepositRefunds.InteractiveNoPrerender]
public class DepositRefunds : EduEntryPage<DepositRefund>
{
    /// <summary>
    /// The validated properties and the input each one's message points at.
    /// </summary>
    static readonly (string Property, string Selector)[] ValidatedFields =
    [
        (nameof(DepositRefund.StudentId), "#depositRefundStudentInput"),
        (nameof(DepositRefund.NoDueCertificateId), "#depositRefundStudentInput"),
        (nameof(DepositRefund.OtherDeduction), "#depositRefundDeductionInput"),
    ];

    /// <summary>
    /// Every student, read without tracking and ordered by serial number in OnLoadedAsync;
    /// StudentChoices filters it and DisplayName falls back on it.
    /// </summary>
    List<Student> students = [];

    /// <summary>
    /// Serial of the certificate the entity points at, shown read-only; null while
    /// NoDueCertificateId is 0 or no such row exists.
    /// </summary>
    string? certificateNumber;
    /// <summary>
    /// Message returned by FeeRules.PrepareRefundAsync. It is shown under the form and blocks
    /// saving while it is not null.
    /// </summary>
    string? refundProblem;

    /// <summary>Active students, plus the one the refund already holds.</summary>
    IEnumerable<Student> StudentChoices => students
        .Where(s => s.Status == StudentStatus.Studying || s.Id == Entity.StudentId);

    /// <summary>
    /// Key, prefix and label handed to the base page.
    /// </summary>
    protected override string SequenceKey => "EduDepositRefund";
    protected override string SerialPrefix => "RF";
    protected override string EntityLabel => "deposit refund";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the page is disabled it renders only NotFoundContent, and PrepareAsync and
        // LoadCertificateAsync return without touching the database.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Deposit Refunds");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        // Sequence 167 follows the 163–166 used by the problem message, so numbers stay unique
        // across the fragments this component builds.
        builder.AddAttribute(167, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        // The warning appears only when the last preparation returned a message.
        if (refundProblem != null)
        {
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "text-warning mt-2");
            builder.AddAttribute(165, "id", "depositRefundProblem");
            builder.AddContent(166, refundProblem);
            builder.CloseElement();
        }
    }

    void BuildFormItems(RenderTreeBuilder builder)
    {
        // Each FormItem call takes four sequence numbers from its start value, so the content
        // starts four higher: here 10–13 for the item and 14 onward for the text box.
        FormItem(builder, 10, "Refund No", 2, b =>
        {
            b.OpenComponent<DxTextBox>(14);
            b.AddComponentParameter(15, "InputId", SerialInputId);
            b.AddComponentParameter(16, "NullText", "#auto on save");
            b.AddComponentParameter(17, "Text", Entity.SerialNumber);
            b.AddComponentParameter(18, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            b.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        });

        FormItem(builder, 21, "Student", 5, b =>
        {
            b.OpenComponent<LookupComboBox<Student>>(25);
            b.AddComponentParameter(26, "Data", StudentChoices);
            b.AddComponentParameter(27, "InputId", "depositRefundStudentInput");
            b.AddComponentParameter(28, "NullText", "#whose deposit is paid back");
            b.AddComponentParameter(29, "ItemLabel", "student");
            b.AddComponentParameter(30, "Value", Entity.StudentId);
            // Picking a student resets the worked-out values and prepares them again through
            // StudentPickedAsync.
            b.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
            {
                Entity.StudentId = value;
                await StudentPickedAsync();
            }));
            b.AddComponentParameter(32, "ValueExpression", (Expression<Func<int>>)(() => Entity.StudentId));
            b.CloseComponent();

            b.OpenComponent<ValidationMessage<int>>(34);
            b.AddComponentParameter(35, "For", (Expression<Func<int>>)(() => Entity.StudentId));
            b.CloseComponent();
        });

        FormItem(builder, 37, "Refund date", 2, b =>
        {
            b.OpenComponent<AppDateEdit<DateTime>>(41);
            b.AddComponentParameter(42, "InputId", "depositRefundDateInput");
            b.AddComponentParameter(43, "ValidationEnabled", (bool?)true);
            b.AddComponentParameter(44, "Date", Entity.RefundDate);
            b.AddComponentParameter(45, "DateChanged",
                EventCallback.Factory.Create<DateTime>(this, value => Entity.RefundDate = value));
            b.AddComponentParameter(46, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.RefundDate));
            b.CloseComponent();
        });

        FormItem(builder, 48, "No Due Certificate", 3, b =>
        {
            b.OpenComponent<DxTextBox>(52);
            b.AddComponentParameter(53, "InputId", "depositRefundCertificateInput");
            // The certificate box has no change callback; its text comes only from
            // certificateNumber.
            b.AddComponentParameter(54, "Text", certificateNumber);
            b.AddComponentParameter(55, "ReadOnly", true);
            b.AddComponentParameter(56, "ValidationEnabled", (bool?)false);
            b.AddComponentParameter(57, "NullText", "#found once the student is picked");
            b.CloseComponent();

            b.OpenComponent<ValidationMessage<int>>(59);
            b.AddComponentParameter(60, "For", (Expression<Func<int>>)(() => Entity.NoDueCertificateId));
            b.CloseComponent();
        });

        // The amount and payment fields render only while a certificate id is on the entity.
        // StudentPickedAsync sets it to 0, so they stay hidden after a student change until the
        // preparation or a loaded refund supplies one again.
        if (Entity.NoDueCertificateId > 0)
        {
            // ReadOnlyAmount takes nine sequence numbers, here 65–73, which is why the next item
            // starts at 75.
            FormItem(builder, 61, "Deposit held", 3, b =>
                ReadOnlyAmount(b, 65, "depositRefundHeldInput", Entity.DepositAmount, () => Entity.DepositAmount));

            FormItem(builder, 75, "Dues adjusted", 3, b =>
                ReadOnlyAmount(b, 79, "depositRefundDuesInput", Entity.DuesAdjusted, () => Entity.DuesAdjusted));

            FormItem(builder, 89, "Other deduction", 3, b =>
            {
                b.OpenComponent<DxSpinEdit<decimal>>(93);
                b.AddComponentParameter(94, "MinValue", 0m);
                b.AddComponentParameter(95, "MaxValue", 9999999999999m);
                b.AddComponentParameter(96, "DisplayFormat", "N2");
                b.AddComponentParameter(97, "ShowSpinButtons", false);
                b.AddComponentParameter(98, "InputId", "depositRefundDeductionInput");
                b.AddComponentParameter(99, "CssClass", "amount-field");
                b.AddComponentParameter(100, "Value", Entity.OtherDeduction);
                b.AddComponentParameter(101, "ValueChanged", EventCallback.Factory.Create<decimal>(this, async value =>
                {
                    Entity.OtherDeduction = value;
                    // A changed deduction reruns the preparation, so the refund amount and problem
                    // message follow the new value.
                    await PrepareAsync();
                }));
                b.AddComponentParameter(102, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.OtherDeduction));
                b.CloseComponent();

                b.OpenComponent<ValidationMessage<decimal>>(104);
                b.AddComponentParameter(105, "For", (Expression<Func<decimal>>)(() => Entity.OtherDeduction));
                b.CloseComponent();
            });

            FormItem(builder, 107, "Refund amount", 3, b =>
                ReadOnlyAmount(b, 111, "depositRefundAmountInput", Entity.RefundAmount, () => Entity.RefundAmount));

            FormItem(builder, 121, "Reason for the deduction", 6, b =>
            {
                b.OpenComponent<DxTextBox>(125);
                b.AddComponentParameter(126, "InputId", "depositRefundReasonInput");
                b.AddComponentParameter(127, "NullText", "#what it is for (a fine adjustment)");
                // The required-field class is only styling, applied while a deduction above zero
                // is entered.
                b.AddComponentParameter(128, "CssClass", Entity.OtherDeduction > 0 ? "required-field" : null);
                b.AddComponentParameter(129, "Text", Entity.DeductionReason);
                b.AddComponentParameter(130, "TextChanged", EventCallback.Factory.Create<string>(this, async value =>
                {
                    Entity.DeductionReason = value;
                    // Editing the reason also reruns the preparation.
                    await PrepareAsync();
                }));
                b.AddComponentParameter(131, "TextExpression", (Expression<Func<string?>>)(() => Entity.DeductionReason));
                b.CloseComponent();
            });

            FormItem(builder, 133, "Mode", 3, b =>
            {
                b.OpenComponent<EduPayModeBox>(137);
                b.AddComponentParameter(138, "InputId", "depositRefundModeInput");
                b.AddComponentParameter(139, "Value", Entity.PaymentMode);
                b.AddComponentParameter(140, "ValueChanged",
                    EventCallback.Factory.Create<PayMode>(this, value => Entity.PaymentMode = value));
                b.CloseComponent();
            });

            FormItem(builder, 142, "Reference", 3, b =>
            {
                b.OpenComponent<DxTextBox>(146);
                b.AddComponentParameter(147, "InputId", "depositRefundReferenceInput");
                b.AddComponentParameter(148, "NullText", "#cheque / transfer reference");
                b.AddComponentParameter(149, "Text", Entity.PaymentReference);
                b.AddComponentParameter(150, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => Entity.PaymentReference = value));
                b.AddComponentParameter(151, "TextExpression", (Expression<Func<string?>>)(() => Entity.PaymentReference));
                b.CloseComponent();
            });

            FormItem(builder, 153, "Notes", 12, b =>
            {
                b.OpenComponent<DxTextBox>(157);
                b.AddComponentParameter(158, "InputId", "depositRefundNotesInput");
                b.AddComponentParameter(159, "NullText", "#optional");
                b.AddComponentParameter(160, "Text", Entity.Notes);
                b.AddComponentParameter(161, "TextChanged",
                    EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
                b.AddComponentParameter(162, "TextExpression", (Expression<Func<string?>>)(() => Entity.Notes));
                b.CloseComponent();
            });
        }
    }

    /// <summary>
    /// Wraps content in a form layout item using sequence through sequence+3; callers must leave
    /// that gap before the next number they use.
    /// </summary>
    static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Caption", caption);
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpan);
        // The item's ChildContent is typed RenderFragment<object>, so the plain fragment is
        // wrapped in a template that ignores its argument.
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a read-only, two-decimal spin edit with validation off, using sequence through
    /// sequence+8; the expression only binds the field for the edit.
    /// </summary>
    static void ReadOnlyAmount(RenderTreeBuilder builder, int sequence, string inputId, decimal value,
        Expression<Func<decimal>> expression)
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ValueExpression", expression);
        builder.AddComponentParameter(sequence + 3, "ReadOnly", true);
        builder.AddComponentParameter(sequence + 4, "DisplayFormat", "N2");
        builder.AddComponentParameter(sequence + 5, "ShowSpinButtons", false);
        builder.AddComponentParameter(sequence + 6, "InputId", inputId);
        builder.AddComponentParameter(sequence + 7, "CssClass", "amount-field");
        builder.AddComponentParameter(sequence + 8, "ValidationEnabled", (bool?)false);
        builder.CloseComponent();
    }

    void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(168);
        builder.AddComponentParameter(169, "VisibleIndex", 0);
        builder.AddComponentParameter(170, "FieldName", "SerialNumber");
        builder.AddComponentParameter(171, "Caption", "Refund No");
        builder.AddComponentParameter(172, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(174);
        builder.AddComponentParameter(175, "VisibleIndex", 1);
        builder.AddComponentParameter(176, "FieldName", "RefundDate");
        builder.AddComponentParameter(177, "Caption", "Date");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(179);
        builder.AddComponentParameter(180, "VisibleIndex", 2);
        builder.AddComponentParameter(181, "Caption", "Student");
        builder.AddComponentParameter(182, "MinWidth", 200);
        // This column has no FieldName, since it shows the student through a template, so sorting
        // is turned off.
        builder.AddComponentParameter(183, "AllowSort", (bool?)false);
        builder.AddAttribute(184, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => b =>
                b.AddContent(185, ((DepositRefund)context.DataItem).Student?.Display)));
        builder.CloseComponent();

        // Each AmountColumn call uses five sequence numbers, so the starts step by six: 187, 193,
        // 199, 205.
        AmountColumn(builder, 187, 3, "DepositAmount", "Deposit", "120px");
        AmountColumn(builder, 193, 4, "DuesAdjusted", "Dues adjusted", "130px");
        AmountColumn(builder, 199, 5, "OtherDeduction", "Other deduction", "140px");
        AmountColumn(builder, 205, 6, "RefundAmount", "Refund", "120px");

        builder.OpenComponent<DxGridDataColumn>(211);
        builder.AddComponentParameter(212, "VisibleIndex", 7);
        builder.AddComponentParameter(213, "Caption", "Mode");
        builder.AddComponentParameter(214, "Width", "190px");
        builder.AddComponentParameter(215, "AllowSort", (bool?)false);
        builder.AddAttribute(216, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => b =>
                b.AddContent(217, FeeRules.Label(((DepositRefund)context.DataItem).PaymentMode))));
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(219);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one shared amount grid column using sequence through sequence+4.
    /// </summary>
    static void AmountColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName,
        string caption, string width)
    {
        builder.OpenComponent<Best.Controls.AmountColumn>(sequence);
        builder.AddComponentParameter(sequence + 1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(sequence + 2, "FieldName", fieldName);
        builder.AddComponentParameter(sequence + 3, "Caption", caption);
        builder.AddComponentParameter(sequence + 4, "Width", width);
        builder.CloseComponent();
    }

    /// <summary>
    /// Tries the loaded Student's name, then the cached students list, then the refund's serial.
    /// For example, a new refund with StudentId 7 and no Student navigation takes the name of the
    /// list entry whose Id is 7.
    /// </summary>
    protected override string DisplayName(DepositRefund entity) =>
        entity.Student?.Name ??
        students.FirstOrDefault(s => s.Id == entity.StudentId)?.Name ??
        entity.SerialNumber;

    /// <summary>
    /// A new refund starts dated today and paid in cash; the amounts and ids keep their defaults
    /// until a student is picked.
    /// </summary>
    protected override DepositRefund CreateNew() => new()
    {
        RefundDate = Today,
        PaymentMode = PayMode.Cash,
    };

    /// <summary>Pickers data, and the certificate a loaded refund already points at.</summary>
    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        students = await context.Students.AsNoTracking()
            .OrderBy(s => s.SerialNumber)
            .ToListAsync();

        // The certificate number is read within the same load as the students.
        certificateNumber = await CertificateNumberAsync(context);

        // A refund without a certificate has no problem to show.
        if (Entity.NoDueCertificateId == 0)
        {
            // When a certificate is present, any problem message already set is kept.
            refundProblem = null;
        }
    }

    /// <summary>The serial of the certificate this refund holds, if any.</summary>
    async Task<string?> CertificateNumberAsync(EducationDbContext context)
    {
        var id = Entity.NoDueCertificateId;
        // An id of 0 or below returns null without querying; an id with no matching row also gives
        // null through FirstOrDefaultAsync.
        return id <= 0
            ? null
            : await context.NoDueCertificates.AsNoTracking().Where(n => n.Id == id)
                .Select(n => n.SerialNumber).FirstOrDefaultAsync();
    }

    protected override void OnEntityLoaded()
    {
        // The previous entity's message is dropped at once. The certificate lookup is started
        // without being awaited, so the form can render before the number arrives.
        refundProblem = null;
        _ = LoadCertificateAsync();
    }

    /// <summary>
    /// Uses its own context from DbFactory. It re-renders through InvokeAsync because it finishes
    /// outside the event that started it.
    /// </summary>
    async Task LoadCertificateAsync()
    {
        if (Disabled)
        {
            return;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        certificateNumber = await CertificateNumberAsync(context);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>A new student clears the certificate and amounts worked out for the previous one,
    /// and the new student's are worked out afresh.</summary>
    async Task StudentPickedAsync()
    {
        // Old values would belong to the previous student, so the certificate id and all three
        // amounts are zeroed before the preparation.
        Entity.NoDueCertificateId = 0;
        Entity.DepositAmount = Entity.DuesAdjusted = Entity.RefundAmount = 0;
        await PrepareAsync();
    }

    /// <summary>
    /// Works out the deposit held, dues adjusted and refund owed for the current student and
    /// deduction, and reads the number of the certificate they stand on.
    /// </summary>
    async Task PrepareAsync()
    {
        // Each call opens a fresh context, reading current data and disposing the context when it
        // ends.
        if (Disabled)
        {
            return;
        }

        await using var context = await DbFactory.CreateDbContextAsync();

        // StudentId 0 means no student is chosen; FeeRules is skipped and no problem is reported.
        refundProblem = Entity.StudentId > 0
            ? await FeeRules.PrepareRefundAsync(context, Entity)
            : null;

        // Read after the preparation, since that is where the entity's certificate id can change.
        certificateNumber = await CertificateNumberAsync(context);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A refund needs a payment mode, and the refund is worked out again before it is saved.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // The enum's zero value counts as no mode picked.
        if (Entity.PaymentMode == default(PayMode))
        {
            ShowError("Pick how the refund is paid - cash, cheque, demand draft or bank transfer.");
            return false;
        }

        // A blank deduction reason is stored as none.
        Entity.DeductionReason = string.IsNullOrWhiteSpace(Entity.DeductionReason)
            ? null
            : Entity.DeductionReason.Trim();

        await using var context = await DbFactory.CreateDbContextAsync();

        // The preparation runs again against fresh data, so the saved amounts match the database
        // at save time rather than what the form last showed.
        refundProblem = await FeeRules.PrepareRefundAsync(context, Entity);

        certificateNumber = await CertificateNumberAsync(context);

        // The problem is kept in refundProblem for the form and also shown as an error, and the
        // save stops.
        if (refundProblem != null)
        {
            ShowError(refundProblem);
            return false;
        }

        return true;
    }

    protected override void PrepareForSave(DepositRefund entity)
    {
        base.PrepareForSave(entity);
        // Only the date part is kept; 14:30 on a day becomes midnight of that day.
        entity.RefundDate = entity.RefundDate.Date;
        // The loaded navigation objects are dropped, leaving only StudentId and NoDueCertificateId
        // to describe the links.
        entity.Student = null;
        entity.NoDueCertificate = null;
    }

    protected override async Task AfterSavedAsync(DepositRefund entity, bool wasEditing)
    {
        // The page state is cleared once the refund is saved.
        certificateNumber = null;
        refundProblem = null;

        // The posting is keyed by "deposit-refund" and the Id the save assigned.
        await PostToBooksAsync("deposit-refund", entity.Id);
    }

    protected override IQueryable<DepositRefund> ApplySearch(IQueryable<DepositRefund> query, string text)
    {
        // One pattern is matched against the refund serial, the student's name and serial, the
        // certificate serial and the payment reference.
        var pattern = LikePattern(text);
        // The null-forgiving operators only satisfy the compiler; EF translates these member
        // accesses into joins in SQL.
        return query.Where(r =>
            EF.Functions.Like(r.SerialNumber, pattern) ||
            EF.Functions.Like(r.Student!.Name, pattern) ||
            EF.Functions.Like(r.Student!.SerialNumber, pattern) ||
            EF.Functions.Like(r.NoDueCertificate!.SerialNumber, pattern) ||
            EF.Functions.Like(r.PaymentReference, pattern));
    }

    /// <summary>
    /// Both navigations are included for the grid, export and search. Refunds are listed newest
    /// date first, and the higher Id comes first on the same date.
    /// </summary>
    protected override IQueryable<DepositRefund> Query(EducationDbContext context) =>
        context.DepositRefunds.Include(r => r.Student).Include(r => r.NoDueCertificate)
            .OrderByDescending(r => r.RefundDate).ThenByDescending(r => r.Id);

    /// <summary>
    /// Copies the scalar fields and audit data only; the Student and NoDueCertificate navigations
    /// are not carried over.
    /// </summary>
    protected override DepositRefund Clone(DepositRefund s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        StudentId = s.StudentId,
        NoDueCertificateId = s.NoDueCertificateId,
        RefundDate = s.RefundDate,
        DepositAmount = s.DepositAmount,
        DuesAdjusted = s.DuesAdjusted,
        OtherDeduction = s.OtherDeduction,
        DeductionReason = s.DeductionReason,
        RefundAmount = s.RefundAmount,
        PaymentMode = s.PaymentMode,
        PaymentReference = s.PaymentReference,
        Notes = s.Notes,
    };

    /// <summary>
    /// Joins the user-entered fields with '|'. The deduction is fixed to two decimals, so 5 and
    /// 5.00 give the same text, and only the date part of RefundDate counts. The worked-out
    /// amounts, certificate and serial are left out.
    /// </summary>
    protected override string Fingerprint(DepositRefund e) => string.Join(
        '|',
        e.StudentId,
        e.RefundDate.Date,
        e.OtherDeduction.ToString("0.00"),
        e.DeductionReason,
        e.PaymentMode,
        e.PaymentReference,
        e.Notes);

    /// <summary>
    /// Rows are exported in this column order; the student and certificate columns come out empty
    /// when their navigation is not loaded.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Refund No", e => e.SerialNumber),
        Col("Date", e => e.RefundDate),
        Col("Admission No", e => e.Student?.SerialNumber),
        Col("Student", e => e.Student?.Name),
        Col("No Due Certificate", e => e.NoDueCertificate?.SerialNumber),
        Col("Deposit", e => e.DepositAmount),
        Col("Dues adjusted", e => e.DuesAdjusted),
        Col("Other deduction", e => e.OtherDeduction),
        Col("Deduction reason", e => e.DeductionReason),
        Col("Refund", e => e.RefundAmount),
        Col("Mode", e => FeeRules.Label(e.PaymentMode)),
        Col("Reference", e => e.PaymentReference),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Attribute applied to this page that sets its render mode to
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
