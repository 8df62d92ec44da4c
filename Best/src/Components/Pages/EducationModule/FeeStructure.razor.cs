/*
 * Provides the create, edit, search and export screen for fee structure rows, building its form
 * and grid in C# render code instead of markup. The base entry page calls the hooks here:
 * OnLoadedAsync loads the year, class and category lists and defaults the year,
 * ValidateBeforeSaveAsync rejects a duplicate (year, class, category), and PrepareForSave
 * normalizes the row before it is stored. Query and ApplySearch feed the grid, while Clone and
 * Fingerprint give the base a copy of the row and a comparable string of its editable fields. The
 * three lookup lists are shared state read by the choice filters, DisplayName and the form, so
 * they stay empty until OnLoadedAsync has run.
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
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Fee structure - what a class owes for a fee in a year, e.g. "Grade 5-A tuition fee is 8,500 a month".
/// One row per (year, class, category).
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/fee-structure")]
[FeeStructure.PageRenderModeAttribute]
public class FeeStructure : EduEntryPage<Education.Models.FeeStructure>
{
    /// <summary>
    /// Filled only by OnLoadedAsync; before that the combo boxes have no items and DisplayName
    /// finds no names.
    /// </summary>
    private List<AcademicYear> years = new();
    private List<SchoolClass> classes = new();
    private List<FeeCategory> categories = new();
    /// <summary>
    /// Holds 0 when no current year exists, and CreateNew copies it into each new row.
    /// </summary>
    private int currentYearId;

    /// <summary>Active years and the row's own year (an inactive year still shows on old rows).</summary>
    private IEnumerable<AcademicYear> YearChoices =>
        years.Where(y => y.IsActive || y.Id == Entity.AcademicYearId);

    /// <summary>Same for classes and categories.</summary>
    private IEnumerable<SchoolClass> ClassChoices =>
        classes.Where(c => c.IsActive || c.Id == Entity.ClassId);

    /// <summary>
    /// Like the two filters above, this is re-evaluated on every render, so the list follows the
    /// row's current FeeCategoryId.
    /// </summary>
    private IEnumerable<FeeCategory> CategoryChoices =>
        categories.Where(c => c.IsActive || c.Id == Entity.FeeCategoryId);

    protected override string SequenceKey => "EduFeeStructure";
    protected override string SerialPrefix => "FS";

    protected override string EntityLabel => "fee structure";

    /// <summary>
    /// A missing name concatenates as an empty string and Trim drops the dangling separator: class
    /// "Grade 5-A" with no category gives "Grade 5-A - ", trimmed to "Grade 5-A". If both names are
    /// missing the result is "". A name that itself ends in '-' would lose that character too.
    /// </summary>
    protected override string DisplayName(Education.Models.FeeStructure entity) =>
        (classes.FirstOrDefault(c => c.Id == entity.ClassId)?.Name + " - " +
         categories.FirstOrDefault(c => c.Id == entity.FeeCategoryId)?.Name).Trim(' ', '-');

    /// <summary>
    /// If this runs before OnLoadedAsync, currentYearId is still 0; OnLoadedAsync then fills in the
    /// year for a new row that still has 0.
    /// </summary>
    protected override Education.Models.FeeStructure CreateNew() =>
        new() { AcademicYearId = currentYearId, DueDate = Today };

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Read-only lookups are not tracked. Years come newest first, and classes are ordered by
        // level and then by code.
        years = await context.AcademicYears.AsNoTracking()
            .OrderByDescending(y => y.StartDate).ToListAsync();
        classes = await context.Classes.AsNoTracking()
            .OrderBy(c => c.Level).ThenBy(c => c.Code).ToListAsync();
        categories = await context.FeeCategories.AsNoTracking()
            .OrderBy(c => c.Code).ToListAsync();

        // Default the year to the current one when it is a new row.
        var current = await AcademicRules.CurrentYearAsync(context);
        // A null current year becomes 0, which is the same "nothing picked" value the year combo
        // uses.
        currentYearId = current?.Id ?? 0;
        // Only a new row (Id 0) with no year yet is changed, so an existing row or a year already
        // chosen is never overwritten.
        if (Entity.Id == 0 && Entity.AcademicYearId == 0)
        {
            Entity.AcademicYearId = currentYearId;
        }
    }

    /// <summary>
    /// One fee per (year, class, category); the unique index would throw otherwise.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // A short-lived context of its own keeps this check apart from the context that loaded the
        // page.
        await using var context = await DbFactory.CreateDbContextAsync();
        // The Id test excludes the row being edited. A new row has Id 0, so every saved row with
        // the same year, class and category counts as a duplicate.
        var duplicate = await context.FeeStructures.AnyAsync(f =>
            f.AcademicYearId == Entity.AcademicYearId && f.ClassId == Entity.ClassId
            && f.FeeCategoryId == Entity.FeeCategoryId && f.Id != Entity.Id);
        // Returning false reports to the caller that the save should not go ahead. The message
        // points the user to the existing row instead.
        if (duplicate)
        {
            ShowError("This class already has this fee for the year - open that row and change it.");
            return false;
        }
        return true;
    }

    protected override void PrepareForSave(Education.Models.FeeStructure entity)
    {
        base.PrepareForSave(entity);
        // The amount goes through FeeRules.Round before storing, after the base preparation has
        // run.
        entity.Amount = FeeRules.Round(entity.Amount);
        // Drops any time of day, so a due date picked with a time of 14:30 is stored at midnight
        // of that day; Fingerprint also compares only the date part.
        entity.DueDate = entity.DueDate.Date;
        // Clearing the navigation objects loaded by Query's Include leaves only the foreign key
        // ids. This keeps EF from also trying to attach or insert the year, class and category
        // entities when the fee row is saved.
        entity.AcademicYear = null!;
        entity.Class = null!;
        entity.FeeCategory = null!;
    }

    protected override IQueryable<Education.Models.FeeStructure> ApplySearch(
        IQueryable<Education.Models.FeeStructure> query, string text)
    {
        // One pattern is matched against the serial and the three related names. EF translates the
        // navigation properties into joins, so no Include is needed for the filter itself.
        var pattern = LikePattern(text);
        return query.Where(f =>
            EF.Functions.Like(f.SerialNumber, pattern) ||
            EF.Functions.Like(f.AcademicYear.Name, pattern) ||
            EF.Functions.Like(f.Class.Name, pattern) ||
            EF.Functions.Like(f.FeeCategory.Name, pattern));
    }

    /// <summary>
    /// The Includes give the grid and export the related names. The order is newest year first,
    /// then class level, class code and category code, matching the lookup list order.
    /// </summary>
    protected override IQueryable<Education.Models.FeeStructure> Query(EducationDbContext context) =>
        context.FeeStructures
            .Include(f => f.AcademicYear).Include(f => f.Class).Include(f => f.FeeCategory)
            .OrderByDescending(f => f.AcademicYear.StartDate).ThenBy(f => f.Class.Level)
            .ThenBy(f => f.Class.Code).ThenBy(f => f.FeeCategory.Code);

    /// <summary>
    /// Copies scalar and audit fields only; the year, class and category navigation objects are
    /// left unset in the copy.
    /// </summary>
    protected override Education.Models.FeeStructure Clone(Education.Models.FeeStructure s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        AcademicYearId = s.AcademicYearId,
        ClassId = s.ClassId,
        FeeCategoryId = s.FeeCategoryId,
        Amount = s.Amount,
        Frequency = s.Frequency,
        DueDate = s.DueDate,
        IsActive = s.IsActive
    };

    /// <summary>
    /// Only editable values are joined, so a serial or audit change does not alter the result. For
    /// example, year 3, class 7, category 2, amount 8500 gives "3|7|2|8500|" followed by the
    /// frequency name, the date and True or False.
    /// </summary>
    protected override string Fingerprint(Education.Models.FeeStructure e) =>
        string.Join("|", e.AcademicYearId, e.ClassId, e.FeeCategoryId, e.Amount, e.Frequency, e.DueDate.Date, e.IsActive);

    /// <summary>
    /// Null-conditional access is used because the navigation objects can be null, for example on a
    /// row whose references PrepareForSave has cleared.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new[]
    {
        Col("Structure No", e => e.SerialNumber),
        Col("Year", e => e.AcademicYear?.Name),
        Col("Class", e => e.Class?.Name),
        Col("Category", e => e.FeeCategory?.Name),
        Col("Amount", e => e.Amount),
        Col("Frequency", e => e.Frequency.ToString()),
        Col("Due date", e => e.DueDate),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    };

    /// <summary>Fields checked before save. Year, class, category pick and fill - serial excluded (auto).</summary>
    private static readonly (string PropertyName, string ElementId)[] ValidatedFields =
    {
        (nameof(Education.Models.FeeStructure.AcademicYearId), "#feeStructureYearInput"),
        (nameof(Education.Models.FeeStructure.ClassId), "#feeStructureClassInput"),
        (nameof(Education.Models.FeeStructure.FeeCategoryId), "#feeStructureCategoryInput"),
        (nameof(Education.Models.FeeStructure.Amount), "#feeStructureAmountInput")
    };

    /// <summary>
    /// Sequence numbers are fixed constants so Blazor can diff renders. A disabled page shows only
    /// NotFoundContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Fee Structure");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // The fields and columns are passed as fragments, so EntryScreen decides where and when to
        // render them.
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // The serial box stays editable. A blank value shows the placeholder, and the number is
        // filled in on save.
        FormItem(builder, 0, "Structure No", 2, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", SerialInputId);
            b.AddComponentParameter(2, "NullText", "#auto on save");
            b.AddComponentParameter(3, "Text", Entity.SerialNumber);
            b.AddComponentParameter(4, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        });

        // Each lookup binds to an int id, where 0 means nothing is picked. Its ValueExpression
        // lets validation find the field.
        FormItem(builder, 1, "Academic year", 3, b =>
        {
            b.OpenComponent<LookupComboBox<AcademicYear>>(0);
            b.AddComponentParameter(1, "Data", YearChoices);
            b.AddComponentParameter(2, "InputId", "feeStructureYearInput");
            b.AddComponentParameter(3, "NullText", "#pick the year");
            b.AddComponentParameter(4, "ItemLabel", "academic year");
            b.AddComponentParameter(5, "Value", Entity.AcademicYearId);
            b.AddComponentParameter(6, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => Entity.AcademicYearId = value));
            b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.AcademicYearId));
            b.CloseComponent();
            // The validation message sits inside the same fragment, after the combo box is closed,
            // and uses the next free sequence number.
            ValidationFor(b, 8, () => Entity.AcademicYearId);
        });

        FormItem(builder, 2, "Class", 3, b =>
        {
            b.OpenComponent<LookupComboBox<SchoolClass>>(0);
            b.AddComponentParameter(1, "Data", ClassChoices);
            b.AddComponentParameter(2, "InputId", "feeStructureClassInput");
            b.AddComponentParameter(3, "NullText", "#pick the class");
            b.AddComponentParameter(4, "ItemLabel", "class");
            b.AddComponentParameter(5, "Value", Entity.ClassId);
            b.AddComponentParameter(6, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => Entity.ClassId = value));
            b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.ClassId));
            b.CloseComponent();
            ValidationFor(b, 8, () => Entity.ClassId);
        });

        FormItem(builder, 3, "Fee category", 4, b =>
        {
            b.OpenComponent<LookupComboBox<FeeCategory>>(0);
            b.AddComponentParameter(1, "Data", CategoryChoices);
            b.AddComponentParameter(2, "InputId", "feeStructureCategoryInput");
            b.AddComponentParameter(3, "NullText", "#pick the fee");
            b.AddComponentParameter(4, "ItemLabel", "fee category");
            b.AddComponentParameter(5, "Value", Entity.FeeCategoryId);
            b.AddComponentParameter(6, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => Entity.FeeCategoryId = value));
            b.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.FeeCategoryId));
            b.CloseComponent();
            ValidationFor(b, 8, () => Entity.FeeCategoryId);
        });

        FormItem(builder, 4, "Amount", 3, b =>
        {
            // Negative amounts are blocked by MinValue 0. The value is shown with two decimals and
            // has no spin buttons.
            b.OpenComponent<DxSpinEdit<decimal>>(0);
            b.AddComponentParameter(1, "MinValue", 0m);
            b.AddComponentParameter(2, "MaxValue", 9_999_999_999_999m);
            b.AddComponentParameter(3, "DisplayFormat", "N2");
            b.AddComponentParameter(4, "ShowSpinButtons", false);
            b.AddComponentParameter(5, "InputId", "feeStructureAmountInput");
            b.AddComponentParameter(6, "CssClass", "amount-field required-field");
            b.AddComponentParameter(7, "Value", Entity.Amount);
            b.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => Entity.Amount = value));
            b.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.Amount));
            b.CloseComponent();
            ValidationFor(b, 10, () => Entity.Amount);
        });

        FormItem(builder, 5, "Frequency", 3, b =>
        {
            b.OpenComponent<EnumComboBox<FeeFrequency>>(0);
            b.AddComponentParameter(1, "InputId", "feeStructureFrequencyInput");
            b.AddComponentParameter(2, "Value", Entity.Frequency);
            b.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<FeeFrequency>(this, value => Entity.Frequency = value));
            b.AddComponentParameter(4, "ValueExpression", (Expression<Func<FeeFrequency>>)(() => Entity.Frequency));
            b.CloseComponent();
        });

        FormItem(builder, 6, "Due date", 3, b =>
        {
            b.OpenComponent<AppDateEdit<DateTime>>(0);
            b.AddComponentParameter(1, "InputId", "feeStructureDueInput");
            // Only the due date and the four fields in ValidatedFields carry a required marker or
            // message. The other inputs have none.
            b.AddComponentParameter(2, "Required", (bool?)true);
            b.AddComponentParameter(3, "Date", Entity.DueDate);
            b.AddComponentParameter(4, "DateChanged",
                EventCallback.Factory.Create<DateTime>(this, value => Entity.DueDate = value));
            b.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.DueDate));
            b.CloseComponent();
        });

        // The caption is null because the check box carries its own "Active" label as child
        // content.
        FormItem(builder, 7, null, 3, b =>
        {
            b.OpenComponent<DxCheckBox<bool>>(0);
            b.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
            b.AddComponentParameter(2, "Checked", Entity.IsActive);
            b.AddComponentParameter(3, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
            b.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            b.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
            b.CloseComponent();
        });
    }

    /// <summary>
    /// A region gives each item its own sequence number space, so the inner numbers can start at 0
    /// in every call. Caption is added only when not null. ChildContent is a
    /// RenderFragment&lt;object&gt; that ignores its context and returns the given content.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption != null)
        {
            builder.AddComponentParameter(1, "Caption", caption);
        }
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses the same region technique as FormItem. The For expression must point at the same
    /// property that the input binds.
    /// </summary>
    private static void ValidationFor<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<TValue>>(0);
        builder.AddComponentParameter(1, "For", field);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// VisibleIndex 0 to 6 sets the column order. ActiveColumn and AuditColumns are added without
    /// parameters.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        DataColumn(builder, 0, 0, "SerialNumber", "Structure No", "125px", null);
        DataColumn(builder, 1, 1, "AcademicYear.Name", "Year", "120px", null);
        DataColumn(builder, 2, 2, "Class.Name", "Class", null, 160);
        DataColumn(builder, 3, 3, "FeeCategory.Name", "Category", null, 160);

        builder.OpenComponent<AmountColumn>(4);
        builder.AddComponentParameter(5, "VisibleIndex", 4);
        builder.AddComponentParameter(6, "FieldName", "Amount");
        builder.AddComponentParameter(7, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<FeeFrequency>>(8);
        builder.AddComponentParameter(9, "VisibleIndex", 5);
        builder.AddComponentParameter(10, "FieldName", "Frequency");
        builder.AddComponentParameter(11, "Caption", "Frequency");
        builder.AddComponentParameter(12, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(13);
        builder.AddComponentParameter(14, "VisibleIndex", 6);
        builder.AddComponentParameter(15, "FieldName", "DueDate");
        builder.AddComponentParameter(16, "Caption", "Due date");
        builder.CloseComponent();

        builder.OpenComponent<ActiveColumn>(17);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(18);
        builder.CloseComponent();
    }

    /// <summary>
    /// Callers pass either a fixed width or a minimum width, and a null argument leaves that
    /// parameter out entirely.
    /// </summary>
    private static void DataColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName,
        string caption, string? width, int? minWidth)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        builder.AddComponentParameter(3, "Caption", caption);
        if (width != null)
        {
            builder.AddComponentParameter(4, "Width", width);
        }
        if (minWidth.HasValue)
        {
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// RenderModeAttribute is abstract with an overridable Mode, so a nested subclass applies
    /// RenderModes.InteractiveNoPrerender to the page through the attribute on the class.
    /// </summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
