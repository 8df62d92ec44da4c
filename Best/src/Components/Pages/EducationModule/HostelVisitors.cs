/*
 * Runs the hostel visitors' register page: a form for one visit and a grid of past visits, built
 * by hand with RenderTreeBuilder on top of the EduEntryPage base. The base class calls the
 * overrides here: OnLoadedAsync fills the student lists, CreateNew seeds a new visit, and
 * ValidateBeforeSaveAsync and PrepareForSave run before a record is written. Query, ApplySearch
 * and the grid columns drive the list side. The form binds straight to the shared Entity, and the
 * student combo reads the students and staying fields loaded beforehand.
 */
using System.Linq.Expressions;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Best.Controls;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The hostel visitors' register — who came to see a boarder and when.
/// Numbered by the `VS` sequence; an 8-column grid.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/hostel-visitors")]
[HostelVisitors.NoPrerenderMode]
public class HostelVisitors : EduEntryPage<HostelVisitor>
{
    /// <summary>
    /// Both settings flags must be on. If either one is false, BuildRenderTree shows the
    /// switched-off notice instead of the register.
    /// </summary>
    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.HostelsEnabled && s.HostelVisitorsEnabled;

    protected override string SequenceKey => "EduHostelVisitor";
    protected override string SerialPrefix => "VS";
    protected override string EntityLabel => "visit";

    /// <summary>
    /// Both fields start empty, so StudentChoices yields nothing rather than failing if a render
    /// comes before OnLoadedAsync finishes.
    /// </summary>
    private List<Student> students = new();
    /// <summary>
    /// Ids of students with a room allotment covering today. A set keeps the Contains test in
    /// StudentChoices cheap for each listed student.
    /// </summary>
    private HashSet<int> staying = new();

    // The hostel's students for the choice box — those staying in a room today,
    // in admission-number order; the visit's own student stays listed when editing.
    private IEnumerable<Student> StudentChoices =>
        students.Where(s => staying.Contains(s.Id) || s.Id == Entity.StudentId);

    /// <summary>
    /// Pairs each model field name with the CSS selector of its input and hands them to
    /// EntryScreen. The ids must match the InputId values given to the text box and student combo
    /// below.
    /// </summary>
    private static readonly (string Field, string InputSelector)[] ValidatedFields =
    [
        ("StudentId", "#visitorStudentInput"),
        ("VisitorName", "#visitorNameInput"),
    ];

    /// <summary>
    /// The three branches are checked in order: a disabled page shows not-found before the
    /// switched-off check is reached. Each branch uses its own sequence numbers so the renderer
    /// never confuses one component with another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        if (SwitchedOff)
        {
            builder.OpenComponent<EduSwitchedOff>(1);
            builder.AddComponentParameter(2, "Title", "Hostel Visitors");
            builder.AddComponentParameter(3, "What", "The visitors register");
            builder.CloseComponent();
            return;
        }
        builder.OpenComponent<EntryScreen>(4);
        builder.AddComponentParameter(5, "Title", "Hostel Visitors");
        builder.AddComponentParameter(6, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(7, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(8, "Fields", (RenderFragment)RenderFields);
        builder.AddComponentParameter(9, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers 0 to 9 passed to FormItem must stay fixed per field. Each call opens its
    /// own region, so the inner numbers in FormItem and the editor helpers do not clash.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(items =>
        {
            FormItem(items, 0, "Visit No", 2,
                TextBox(SerialInputId, "#auto on save", Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));
            FormItem(items, 1, "Student visited", 5, StudentBox());
            FormItem(items, 2, "Visitor", 5,
                TextBox("visitorNameInput", "#name", Entity.VisitorName, v => Entity.VisitorName = v, () => Entity.VisitorName,
                    cssClass: "required-field", withMessage: true));
            FormItem(items, 3, "Relation", 3,
                TextBox("visitorRelationInput", "#father, mother, uncle ...", Entity.Relation, v => Entity.Relation = v, () => Entity.Relation));
            FormItem(items, 4, "Phone", 3,
                TextBox("visitorPhoneInput", "#optional", Entity.Phone, v => Entity.Phone = v, () => Entity.Phone, withMessage: true));
            FormItem(items, 5, "ID shown", 3,
                TextBox("visitorIdInput", "#kind and last 4 digits only", Entity.IdShown, v => Entity.IdShown = v, () => Entity.IdShown));
            FormItem(items, 6, "Purpose", 3,
                TextBox("visitorPurposeInput", "#optional", Entity.Purpose, v => Entity.Purpose = v, () => Entity.Purpose));
            // The form edits InDay, InTime and OutTime, while the grid, export and save check read
            // InAt and OutAt.
            FormItem(items, 7, "Came on", 2, DayBox());
            FormItem(items, 8, "In at", 2,
                TimeBox("visitorInInput", DataEditorClearButtonDisplayMode.Never, null, Entity.InTime, v => Entity.InTime = v, () => Entity.InTime));
            // Unlike the In box, this one can be cleared, and an empty value shows the "still
            // here" text.
            FormItem(items, 9, "Left at", 2,
                TimeBox("visitorOutInput", DataEditorClearButtonDisplayMode.Auto, "still here", Entity.OutTime, v => Entity.OutTime = v, () => Entity.OutTime));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the content in a region keyed by the caller's sequence. That lets this shared helper
    /// reuse the numbers 0 to 3 on every call without breaking render diffing.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int span, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", span);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Optional parameters are added conditionally but keep fixed sequence numbers (2 for the CSS
    /// class, 7 and 8 for the message), so the frame layout stays stable between renders.
    /// </summary>
    private RenderFragment TextBox(string inputId, string nullText, string? value, Action<string> changed,
        Expression<Func<string?>> field, string? cssClass = null, bool withMessage = false) => builder =>
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (cssClass != null)
            builder.AddComponentParameter(2, "CssClass", cssClass);
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", value);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, changed));
        builder.AddComponentParameter(6, "TextExpression", field);
        builder.CloseComponent();
        if (withMessage)
        {
            builder.OpenComponent<ValidationMessage<string?>>(7);
            builder.AddComponentParameter(8, "For", field);
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Always renders a validation message for StudentId under the combo. The data comes from
    /// StudentChoices, so it is re-filtered on each render.
    /// </summary>
    private RenderFragment StudentBox() => builder =>
    {
        builder.OpenComponent<LookupComboBox<Student>>(0);
        builder.AddComponentParameter(1, "Data", StudentChoices);
        builder.AddComponentParameter(2, "InputId", "visitorStudentInput");
        builder.AddComponentParameter(3, "NullText", "#a hostel student");
        builder.AddComponentParameter(4, "ItemLabel", "student");
        builder.AddComponentParameter(5, "Value", Entity.StudentId);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.StudentId = v));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.StudentId));
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<int>>(8);
        builder.AddComponentParameter(9, "For", (Expression<Func<int>>)(() => Entity.StudentId));
        builder.CloseComponent();
    };

    private RenderFragment DayBox() => builder =>
    {
        builder.OpenComponent<AppDateEdit<DateTime>>(0);
        builder.AddComponentParameter(1, "InputId", "visitorDayInput");
        builder.AddComponentParameter(2, "Required", (bool?)true);
        builder.AddComponentParameter(3, "Date", Entity.InDay);
        builder.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, v => Entity.InDay = v));
        builder.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.InDay));
        builder.CloseComponent();
    };

    /// <summary>
    /// The clear-button mode and null text are chosen per box. Sequence 3 is only written when
    /// nullText is given.
    /// </summary>
    private RenderFragment TimeBox(string inputId, DataEditorClearButtonDisplayMode clearButton, string? nullText,
        TimeSpan? value, Action<TimeSpan?> changed, Expression<Func<TimeSpan?>> field) => builder =>
    {
        builder.OpenComponent<DxTimeEdit<TimeSpan?>>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        builder.AddComponentParameter(2, "ClearButtonDisplayMode", clearButton);
        if (nullText != null)
            builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Time", value);
        builder.AddComponentParameter(5, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, changed));
        builder.AddComponentParameter(6, "TimeExpression", field);
        builder.CloseComponent();
    };

    /// <summary>
    /// The Student column is inlined with sequences 5 to 10, so the later DataColumn calls start at
    /// 11. Their visible indexes go on from 6 and 7, keeping the display order 0 to 7 apart from
    /// the sequence numbers.
    /// </summary>
    private static void RenderColumns(RenderTreeBuilder builder)
    {
        DataColumn(builder, 0, 0, "SerialNumber", caption: "Visit No", width: "105px");
        DataColumn(builder, 1, 1, "InAt", caption: "In", width: "140px", format: "dd-MMM-yyyy HH:mm");
        DataColumn(builder, 2, 2, "OutAt", caption: "Out", width: "140px", format: "dd-MMM-yyyy HH:mm");
        DataColumn(builder, 3, 3, "VisitorName", caption: "Visitor", minWidth: 150);
        DataColumn(builder, 4, 4, "Relation", width: "110px");

        builder.OpenComponent<DxGridDataColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 5);
        builder.AddComponentParameter(7, "Caption", "Student");
        builder.AddComponentParameter(8, "MinWidth", 180);
        builder.AddComponentParameter(9, "AllowSort", (bool?)false);
        // The cell shows the navigation's Display text rather than a field, which is why sorting
        // is turned off. A visit with no Student loaded shows an empty cell.
        builder.AddComponentParameter(10, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((HostelVisitor)context.DataItem).Student?.Display)));
        builder.CloseComponent();

        DataColumn(builder, 11, 6, "Phone", width: "130px");
        DataColumn(builder, 12, 7, "Purpose", width: "160px");

        builder.OpenComponent<AuditColumns>(13);
        builder.CloseComponent();
    }

    /// <summary>
    /// Like FormItem, each call gets its own region, so the inner sequence numbers 0 to 6 repeat
    /// safely across columns. Optional settings are only set when supplied.
    /// </summary>
    private static void DataColumn(RenderTreeBuilder builder, int sequence, int index, string field,
        string? caption = null, string? width = null, int? minWidth = null, string? format = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        if (caption != null)
            builder.AddComponentParameter(3, "Caption", caption);
        if (width != null)
            builder.AddComponentParameter(4, "Width", width);
        if (minWidth != null)
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        if (format != null)
            builder.AddComponentParameter(6, "DisplayFormat", format);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override string DisplayName(HostelVisitor entity) => entity.VisitorName;

    protected override HostelVisitor CreateNew()
    {
        // Today's date and the present time, on the minute.
        var now = (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().DateTime;
        return new HostelVisitor { InAt = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0) };
    }

    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // All students in admission-number order, and those staying in a room today.
        var today = Today;
        students = await context.Students.AsNoTracking()
            .Include(s => s.Class)
            .OrderBy(s => s.SerialNumber)
            .ToListAsync();
        // An allotment counts when it began on or before today and is not vacated, or is vacated
        // today or later. A student vacating today still appears. Duplicate allotments for one
        // student collapse in the set.
        staying = (await context.HostelAllotments.AsNoTracking()
            .Where(a => a.FromDate <= today && (a.VacatedOn == null || a.VacatedOn >= today))
            .Select(a => a.StudentId)
            .ToListAsync()).ToHashSet();
    }

    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // A null name becomes empty rather than null before the base rules run.
        Entity.VisitorName = Entity.VisitorName?.Trim() ?? string.Empty;
        // A missing OutAt passes, and so does an OutAt equal to InAt. Only a strictly earlier
        // leave time fails, for example in at 10:00 and out at 09:30.
        if (Entity.OutAt is { } left && left < Entity.InAt)
        {
            ShowError("The visitor cannot leave before coming in.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    protected override void PrepareForSave(HostelVisitor entity)
    {
        // The base preparation runs first, then the blank optional text fields are turned into
        // null or trimmed, so "  " is stored as NULL and " uncle " as "uncle".
        base.PrepareForSave(entity);
        // Blanks as NULL for the nullable columns.
        entity.Relation = string.IsNullOrWhiteSpace(entity.Relation) ? null : entity.Relation.Trim();
        entity.IdShown = string.IsNullOrWhiteSpace(entity.IdShown) ? null : entity.IdShown.Trim();
        entity.Purpose = string.IsNullOrWhiteSpace(entity.Purpose) ? null : entity.Purpose.Trim();
        // The navigation is a projection of StudentId, not state.
        entity.Student = null;
    }

    /// <summary>
    /// Matches the one pattern against the visit number, visitor name, student name, phone and
    /// relation. In SQL a NULL phone or relation simply fails its own LIKE test, and the row can
    /// still match on another field.
    /// </summary>
    protected override IQueryable<HostelVisitor> ApplySearch(IQueryable<HostelVisitor> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(v =>
            EF.Functions.Like(v.SerialNumber, pattern)
            || EF.Functions.Like(v.VisitorName, pattern)
            || EF.Functions.Like(v.Student.Name, pattern)
            || EF.Functions.Like(v.Phone!, pattern)
            || EF.Functions.Like(v.Relation!, pattern));
    }

    // Newest first — the register grows at the top.
    protected override IQueryable<HostelVisitor> Query(EducationDbContext context) =>
        context.HostelVisitors.Include(v => v.Student).OrderByDescending(v => v.InAt).ThenByDescending(v => v.Id);

    /// <summary>
    /// Copies the scalar and audit fields. The Student navigation is not copied and stays null on
    /// the copy.
    /// </summary>
    protected override HostelVisitor Clone(HostelVisitor s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        StudentId = s.StudentId, VisitorName = s.VisitorName, Relation = s.Relation,
        Phone = s.Phone, IdShown = s.IdShown, Purpose = s.Purpose,
        InAt = s.InAt, OutAt = s.OutAt,
    };

    /// <summary>
    /// Joins the user-editable fields with '|'. The serial number, Id and audit fields are left
    /// out, so differences in those do not change the result.
    /// </summary>
    protected override string Fingerprint(HostelVisitor e) => string.Join(
        '|',
        e.StudentId,
        e.VisitorName,
        e.Relation,
        e.Phone,
        e.IdShown,
        e.Purpose,
        e.InAt,
        e.OutAt);

    /// <summary>
    /// Student name and admission number come through the navigation. A visit without Student
    /// loaded exports blanks for both.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Visit No", (HostelVisitor e) => e.SerialNumber),
        Col("In", (HostelVisitor e) => e.InAt),
        Col("Out", (HostelVisitor e) => e.OutAt),
        Col("Visitor", (HostelVisitor e) => e.VisitorName),
        Col("Relation", (HostelVisitor e) => e.Relation),
        Col("Phone", (HostelVisitor e) => e.Phone),
        Col("ID shown", (HostelVisitor e) => e.IdShown),
        Col("Student", (HostelVisitor e) => e.Student?.Name),
        Col("Admission No", (HostelVisitor e) => e.Student?.SerialNumber),
        Col("Purpose", (HostelVisitor e) => e.Purpose),
    ];

    /// <summary>
    /// Gives the page the interactive render mode without prerendering, applied through the
    /// attribute on the class.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
