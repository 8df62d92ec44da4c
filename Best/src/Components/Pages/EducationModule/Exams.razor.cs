/*
 * Runs the examination entry page by filling in the hooks of the shared EduEntryPage<Exam> base:
 * the base calls these overrides to create, load, check, prepare, search, copy and compare
 * examination records. OnLoadedAsync fills the year list and the current year id, which CreateNew,
 * the year dropdown and a blank entity then use. Saving goes through ValidateBeforeSaveAsync,
 * which checks the dates against any scheduled papers using its own short-lived context, and then
 * PrepareForSave, which trims the entity down to its header values. The screen itself is built by
 * hand as a render tree: EntryScreen gets this page as its IEntryScreen, plus the form and
 * grid-column fragments defined below.
 */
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
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The nested InteractiveNoPrerenderAttribute at the end of the class sets the page's render mode;
/// the policy and route gate and address the page.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/exams")]
[Exams.InteractiveNoPrerender]
public class Exams : EduEntryPage<Exam>
{
    /// <summary>
    /// Per-entity settings read by the base class: a sequence key, the "EX" prefix and the label
    /// used for an examination.
    /// </summary>
    protected override string SequenceKey => "EduExam";
    protected override string SerialPrefix => "EX";
    protected override string EntityLabel => "examination";

    protected override string DisplayName(Exam entity) => entity.Name;

    /// <summary>
    /// Id of the current academic year, or 0 when none is found; it is set only by OnLoadedAsync,
    /// so a CreateNew call before loading gives a year id of 0.
    /// </summary>
    private int currentYearId;

    /// <summary>
    /// Pairs each entity property with the CSS selector of its input; the selectors match the
    /// InputId values given in NameField, YearField and FeeField, so renaming an input id means
    /// changing it here too.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        ("Name", "#examNameInput"),
        ("AcademicYearId", "#examYearInput"),
        ("ExamFee", "#examFeeInput"),
    ];

    protected override Exam CreateNew() => new() { StartDate = Today, AcademicYearId = currentYearId };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Newest first - the latest years sit at the top of the year dropdown.
        years = await context.AcademicYears.AsNoTracking().OrderByDescending(y => y.StartDate).ToListAsync();
        // CurrentYearAsync can return null, which the next line turns into 0.
        var current = await AcademicRules.CurrentYearAsync(context);
        currentYearId = current?.Id ?? 0;
        // Only a new, unsaved entity with no year yet gets the current year, so a year already
        // chosen or loaded is never overwritten.
        if (Entity.Id == 0 && Entity.AcademicYearId == 0)
            Entity.AcademicYearId = currentYearId;
    }

    /// <summary>
    /// Empty until OnLoadedAsync runs, so YearChoices offers nothing before the first load.
    /// </summary>
    private List<AcademicYear> years = new();

    /// <summary>The year dropdown's source: every active year, plus the one this examination already has (so an examination under a since-closed year can still be opened and fixed). Newest first.</summary>
    private IEnumerable<AcademicYear> YearChoices =>
        years.Where(y => y.IsActive || y.Id == Entity.AcademicYearId);

    /// <summary>The columns the export writes.</summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Exam No", e => e.SerialNumber),
        Col("Name", e => e.Name),
        Col("Year", e => e.AcademicYear?.Name),
        Col("Type", e => e.ExamType),
        Col("Starts", e => e.StartDate),
        Col("Ends", e => e.EndDate),
        Col("Fee", e => e.ExamFee),
        Col("Final", e => e.IsFinal),
        Col("Published", e => e.IsPublished),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Returns false after showing an error, so the save stops; the name is trimmed first, and a
    /// null name becomes an empty string, even when a later check fails.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // Only checked when an end date is set, and only on the date parts: a start of 10 Mar at
        // 15:00 with an end of 10 Mar at 09:00 passes, while a start of 10 Mar with an end of 9
        // Mar fails.
        if (Entity.EndDate is { } end && Entity.StartDate.Date > end.Date)
        {
            ShowError("The examination cannot end before it starts.");
            return false;
        }

        // Dates that have papers on a saved examination must stay inside the range - a typo here would orphan the
        // papers dated outside it, and the office would never know why one disappeared from the schedule.
        if (Entity.Id != 0)
        {
            // A separate context is opened just for this query and disposed in the finally block,
            // so the check reads the stored papers without tracking anything.
            var context = await DbFactory.CreateDbContextAsync();
            try
            {
                var paperDates = await context.ExamPapers.AsNoTracking().Where(p => p.ExamId == Entity.Id)
                    .Select(p => p.ExamDate).ToListAsync();
                // Example: with papers on 5 Mar and 12 Mar, moving the start to 6 Mar fails here;
                // clearing the end date removes the upper-bound test entirely.
                if (paperDates.Any(d => d.Date < Entity.StartDate.Date
                    || (Entity.EndDate is { } e && d.Date > e.Date)))
                {
                    // Any() was true, so the list is non-empty and Min and Max have values; the
                    // message gives the span of all papers, not just the ones outside the range.
                    ShowError($"Papers of this examination are scheduled from {paperDates.Min():dd-MMM-yyyy} to "
                        + $"{paperDates.Max():dd-MMM-yyyy} - the dates must cover them (or change the papers under Exam Schedule first).");
                    return false;
                }
            }
            finally { await context.DisposeAsync(); }
        }

        // A new examination (Id 0) skips the paper check, since no papers can point at it yet.
        return true;
    }

    /// <summary>
    /// Runs the base preparation first, then normalises the dates and clears the navigation
    /// properties, so only the header's own values and the year key go on to be saved.
    /// </summary>
    protected override void PrepareForSave(Exam entity)
    {
        base.PrepareForSave(entity);
        // Keep the dates without a time of day.
        entity.StartDate = entity.StartDate.Date;
        entity.EndDate = entity.EndDate?.Date;
        // Clearing the loaded year object leaves AcademicYearId as the only link to the year.
        entity.AcademicYear = null!;
        entity.Papers = [];     // never touch lines through the header
    }

    /// <summary>
    /// LikePattern comes from the base; a row matches when the text appears in its serial number,
    /// its name or its year's name.
    /// </summary>
    protected override IQueryable<Exam> ApplySearch(IQueryable<Exam> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(e => EF.Functions.Like(e.SerialNumber, pattern) || EF.Functions.Like(e.Name, pattern)
            || EF.Functions.Like(e.AcademicYear.Name, pattern));
    }

    /// <summary>
    /// The Include supplies the year object that the "AcademicYear.Name" grid column, the export's
    /// Year column and the year search rely on; the newest start date comes first, and for equal
    /// dates the higher Id comes first.
    /// </summary>
    protected override IQueryable<Exam> Query(EducationDbContext context) =>
        context.Exams.Include(e => e.AcademicYear).OrderByDescending(e => e.StartDate)
            .ThenByDescending(e => e.Id);

    /// <summary>
    /// Copies the scalar and audit fields only; the AcademicYear and Papers navigations are left
    /// unset on the copy.
    /// </summary>
    protected override Exam Clone(Exam s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Name = s.Name, AcademicYearId = s.AcademicYearId, ExamType = s.ExamType,
        StartDate = s.StartDate, EndDate = s.EndDate, ExamFee = s.ExamFee,
        IsFinal = s.IsFinal, IsPublished = s.IsPublished, IsActive = s.IsActive,
    };

    /// <summary>
    /// Joins only the user-editable values, with dates cut to their date part, so a change of
    /// serial number, audit fields or time of day does not change the fingerprint.
    /// </summary>
    protected override string Fingerprint(Exam e) => string.Join("|",
        e.Name, e.AcademicYearId, e.ExamType, e.StartDate.Date, e.EndDate?.Date,
        e.ExamFee, e.IsFinal, e.IsPublished, e.IsActive);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the base reports the page as disabled, a not-found view is shown in place of the
        // whole entry screen.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Examinations");
        // The page hands itself to EntryScreen, which drives the entry workflow through the
        // IEntryScreen interface.
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the form items in a horizontal-caption layout and adds a fixed hint paragraph below
    /// it.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "<p class=\"small text-muted mb-0 mt-2\" id=\"examHint\">"
            + "A fee of 0 means no examination fee. The papers (class, subject, date, marks) are typed under Exam Schedule; "
            + "a provisional certificate is given for passing a final examination.</p>");
    }

    /// <summary>
    /// Each call passes its own sequence number, which FormItem uses as a region, and a
    /// medium-screen column span; the three checkboxes have no caption because their labels sit
    /// beside the box.
    /// </summary>
    private void BuildFormItems(RenderTreeBuilder builder)
    {
        FormItem(builder, 0, "Exam No", 2, SerialField);
        FormItem(builder, 1, "Name", 5, NameField);
        FormItem(builder, 2, "Academic year", 3, YearField);
        FormItem(builder, 3, "Type", 2, TypeField);
        FormItem(builder, 4, "Starts on", 2, StartField);
        FormItem(builder, 5, "Ends on", 2, EndField);
        FormItem(builder, 6, "Examination fee", 2, FeeField);
        FormItem(builder, 7, null, 2, b => CheckBoxField(b, "examFinalInput", "Final examination",
            Entity.IsFinal, v => Entity.IsFinal = v, () => Entity.IsFinal));
        FormItem(builder, 8, null, 2, b => CheckBoxField(b, "examPublishedInput", "Results published",
            Entity.IsPublished, v => Entity.IsPublished = v, () => Entity.IsPublished));
        FormItem(builder, 9, null, 2, b => CheckBoxField(b, "examActiveInput", "Active",
            Entity.IsActive, v => Entity.IsActive = v, () => Entity.IsActive));
    }

    /// <summary>
    /// OpenRegion gives each item its own sequence space, so the inner numbers 0 to 3 can repeat
    /// across items without clashing in the render tree.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption != null)
            builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        // The layout item expects a RenderFragment<object>; its argument is ignored and the plain
        // content fragment is returned.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses two sequence numbers, sequence and sequence + 1, so callers place it after their last
    /// used number (7, 8 and 10 below).
    /// </summary>
    private static void ValidationMessageFor<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    private void SerialField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        // SerialInputId comes from the base; the serial can be typed, and the placeholder says it
        // is filled in on save when left empty.
        builder.AddComponentParameter(1, "InputId", SerialInputId);
        builder.AddComponentParameter(2, "NullText", "#auto on save");
        builder.AddComponentParameter(3, "Text", Entity.SerialNumber);
        builder.AddComponentParameter(4, "TextChanged",
            EventCallback.Factory.Create<string>(this, value => { Entity.SerialNumber = value; }));
        builder.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
        builder.CloseComponent();
    }

    private void NameField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", "examNameInput");
        builder.AddComponentParameter(2, "CssClass", "required-field");
        builder.AddComponentParameter(3, "NullText", "#e.g. Quarterly Examination");
        builder.AddComponentParameter(4, "Text", Entity.Name);
        builder.AddComponentParameter(5, "TextChanged",
            EventCallback.Factory.Create<string>(this, value => { Entity.Name = value; }));
        builder.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
        builder.CloseComponent();
        ValidationMessageFor(builder, 7, () => Entity.Name);
    }

    private void YearField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LookupComboBox<AcademicYear>>(0);
        // YearChoices is evaluated at render time, so it reflects the entity's current year id:
        // that year stays listed even when it is no longer active.
        builder.AddComponentParameter(1, "Data", YearChoices);
        builder.AddComponentParameter(2, "InputId", "examYearInput");
        builder.AddComponentParameter(3, "NullText", "#the year it belongs to");
        builder.AddComponentParameter(4, "ItemLabel", "academic year");
        builder.AddComponentParameter(5, "Value", Entity.AcademicYearId);
        builder.AddComponentParameter(6, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => { Entity.AcademicYearId = value; }));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.AcademicYearId));
        builder.CloseComponent();
        ValidationMessageFor(builder, 8, () => Entity.AcademicYearId);
    }

    private void TypeField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EnumComboBox<ExamType>>(0);
        builder.AddComponentParameter(1, "InputId", "examTypeInput");
        builder.AddComponentParameter(2, "Value", Entity.ExamType);
        builder.AddComponentParameter(3, "ValueChanged",
            EventCallback.Factory.Create<ExamType>(this, value => { Entity.ExamType = value; }));
        builder.AddComponentParameter(4, "ValueExpression", (Expression<Func<ExamType>>)(() => Entity.ExamType));
        builder.CloseComponent();
    }

    private void StartField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppDateEdit<DateTime>>(0);
        builder.AddComponentParameter(1, "InputId", "examStartInput");
        // Required marks the start date as mandatory; the end date field below omits it and
        // accepts null.
        builder.AddComponentParameter(2, "Required", (bool?)true);
        builder.AddComponentParameter(3, "Date", Entity.StartDate);
        builder.AddComponentParameter(4, "DateChanged",
            EventCallback.Factory.Create<DateTime>(this, value => { Entity.StartDate = value; }));
        builder.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.StartDate));
        builder.CloseComponent();
    }

    private void EndField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppDateEdit<DateTime?>>(0);
        builder.AddComponentParameter(1, "InputId", "examEndInput");
        // MinDate stops the picker from offering a date before the start; ValidateBeforeSaveAsync
        // still rejects a typed end date that comes before it.
        builder.AddComponentParameter(2, "MinDate", (DateTime?)Entity.StartDate);
        builder.AddComponentParameter(3, "PickerDate", (DateTime?)Entity.StartDate);
        builder.AddComponentParameter(4, "NullText", "#optional");
        builder.AddComponentParameter(5, "Date", Entity.EndDate);
        builder.AddComponentParameter(6, "DateChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => { Entity.EndDate = value; }));
        builder.AddComponentParameter(7, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.EndDate));
        builder.CloseComponent();
    }

    private void FeeField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(0);
        builder.AddComponentParameter(1, "MinValue", 0m);
        // The fee is bounded to 0 through 9999999999999 and shown with two decimals; per the hint
        // text, 0 means no fee.
        builder.AddComponentParameter(2, "MaxValue", 9999999999999m);
        builder.AddComponentParameter(3, "DisplayFormat", "N2");
        builder.AddComponentParameter(4, "ShowSpinButtons", false);
        builder.AddComponentParameter(5, "InputId", "examFeeInput");
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", Entity.ExamFee);
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<decimal>(this, value => { Entity.ExamFee = value; }));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.ExamFee));
        builder.CloseComponent();
        ValidationMessageFor(builder, 10, () => Entity.ExamFee);
    }

    /// <summary>
    /// Shared by the three flags: the setter writes the property and the expression ties the
    /// checkbox to that same property for validation.
    /// </summary>
    private void CheckBoxField(RenderTreeBuilder builder, string inputId, string label, bool value,
        Action<bool> setValue, Expression<Func<bool>> field)
    {
        builder.OpenComponent<DxCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        builder.AddComponentParameter(2, "LabelPosition", LabelPosition.Right);
        builder.AddComponentParameter(3, "Checked", value);
        builder.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(5, "CheckedExpression", field);
        // The label is rendered as the checkbox's child content, placed to its right.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers run on through the whole fragment (0 to 39), since the columns share one
    /// sequence space without regions.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Exam No");
        builder.AddComponentParameter(4, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 1);
        builder.AddComponentParameter(7, "FieldName", "Name");
        builder.AddComponentParameter(8, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(9);
        builder.AddComponentParameter(10, "VisibleIndex", 2);
        // The dotted field name reads through the navigation loaded by the Include in Query.
        builder.AddComponentParameter(11, "FieldName", "AcademicYear.Name");
        builder.AddComponentParameter(12, "Caption", "Year");
        builder.AddComponentParameter(13, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<ExamType>>(14);
        builder.AddComponentParameter(15, "VisibleIndex", 3);
        builder.AddComponentParameter(16, "FieldName", "ExamType");
        builder.AddComponentParameter(17, "Caption", "Type");
        builder.AddComponentParameter(18, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(19);
        builder.AddComponentParameter(20, "VisibleIndex", 4);
        builder.AddComponentParameter(21, "FieldName", "StartDate");
        builder.AddComponentParameter(22, "Caption", "Starts");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(23);
        builder.AddComponentParameter(24, "VisibleIndex", 5);
        builder.AddComponentParameter(25, "FieldName", "EndDate");
        builder.AddComponentParameter(26, "Caption", "Ends");
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(27);
        builder.AddComponentParameter(28, "VisibleIndex", 6);
        builder.AddComponentParameter(29, "FieldName", "ExamFee");
        builder.AddComponentParameter(30, "Caption", "Fee");
        builder.AddComponentParameter(31, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(32);
        builder.AddComponentParameter(33, "VisibleIndex", 7);
        // This column has no FieldName; it draws a badge from each row's IsPublished, so sorting
        // is turned off.
        builder.AddComponentParameter(34, "Caption", "Results");
        builder.AddComponentParameter(35, "Width", "140px");
        builder.AddComponentParameter(36, "AllowSort", (bool?)false);
        builder.AddComponentParameter(37, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => badge =>
            {
                var exam = (Exam)cell.DataItem;
                badge.OpenComponent<StatusBadge>(0);
                badge.AddComponentParameter(1, "Tone", exam.IsPublished ? BadgeTone.Ok : BadgeTone.Muted);
                badge.AddComponentParameter(2, "Text", exam.IsPublished ? "Published" : "Not published");
                badge.CloseComponent();
            }));
        builder.CloseComponent();

        // The active flag and audit columns come from shared components that take no parameters
        // here.
        builder.OpenComponent<ActiveColumn>(38);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(39);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lets the page state its render mode as an attribute, using the app's
    /// RenderModes.InteractiveNoPrerender setting.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
