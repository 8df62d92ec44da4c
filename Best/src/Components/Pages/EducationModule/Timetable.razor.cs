/*
 * A Blazor entry page for timetable slots, built in code with the render-tree builder rather than
 * markup, on top of EduEntryPage, which supplies the current Entity, the grid and the save flow.
 * OnLoadedAsync fills in-memory lookup lists that the choice properties filter against the slot
 * being edited. The pick handlers cascade: a class change drops a foreign section and refills the
 * teacher, a section can supply a room, and a subject can supply a teacher. Before saving, times
 * are normalised, the section is checked against the class, AcademicRules reports any problems,
 * and navigation objects are cleared so only the keys remain.
 */
using System.Linq.Expressions;

using DevExpress.Blazor;

using Education.Data;
using Education.Models;
using Education.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The render-mode attribute is the private nested one declared below, so this page alone renders
/// interactively without prerendering.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/timetable")]
[Timetable.NoPrerenderRenderMode]
public class Timetable : EduEntryPage<TimetableSlot>
{
    /// <summary>
    /// Pairs an entity property with the CSS selector of the input that edits it, and hands both to
    /// EntryScreen. Section, day, teacher, room and serial are not listed, so only these five are
    /// tied to inputs this way.
    /// </summary>
    private static readonly (string Property, string Selector)[] ValidatedFields =
    [
        (nameof(TimetableSlot.ClassId), "#timetableClassInput"),
        (nameof(TimetableSlot.PeriodNumber), "#timetablePeriodInput"),
        (nameof(TimetableSlot.StartTime), "#timetableStartInput"),
        (nameof(TimetableSlot.EndTime), "#timetableEndInput"),
        (nameof(TimetableSlot.SubjectId), "#timetableSubjectInput")
    ];

    /// A weekday and its label, in week order, for the picker.
    private sealed record DayChoice(DayOfWeek Value, string Text);

    /// <summary>
    /// The order is Monday first, which differs from the DayOfWeek enum, where Sunday is 0. The
    /// labels come from ToString, so they are the enum names such as "Monday".
    /// </summary>
    private static readonly IReadOnlyList<DayChoice> Days =
    [
        .. new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
            .Select(day => new DayChoice(day, day.ToString()))
    ];

    /// <summary>
    /// These six lists stay empty until OnLoadedAsync runs. Every choice property and pick handler
    /// filters them in memory, so until then the pickers offer nothing and the cascades find no
    /// matches.
    /// </summary>
    private List<SchoolClass> classes = [];
    private List<Section> sections = [];
    private List<Subject> subjects = [];
    private List<ClassSubject> classSubjects = [];
    private List<Teacher> teachers = [];
    private List<Room> rooms = [];

    /// Renders the page as no-prerender interactive.
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }

    /// <summary>
    /// When Disabled, only NotFoundContent is rendered, and the form, grid and lookups are never
    /// built.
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
        builder.AddComponentParameter(2, "Title", "Timetable");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // Fields and Columns are passed as delegates rather than built here, so EntryScreen
        // decides when and where each fragment renders.
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// The entry form: one layout item per field.
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        // Each FormItem call gets its own sequence number from 0 to 9. Inside it, a region
        // restarts numbering at 0, so the editors' fixed sequence numbers cannot collide across
        // items.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(items =>
        {
            FormItem(items, 0, "Timetable No", 2, SerialEditor);
            FormItem(items, 1, "Class", 4, ClassEditor);
            FormItem(items, 2, "Section", 2, SectionEditor);
            FormItem(items, 3, "Day", 2, DayEditor);
            FormItem(items, 4, "Period", 2, PeriodEditor);
            FormItem(items, 5, "Start time", 2, StartEditor);
            FormItem(items, 6, "End time", 2, EndEditor);
            FormItem(items, 7, "Subject", 4, SubjectEditor);
            FormItem(items, 8, "Teacher", 4, TeacherEditor);
            FormItem(items, 9, "Room", 4, RoomEditor);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region keeps the sequence numbers of this item and its editor separate from its
    /// siblings. colSpan is the medium-screen column span: 2 for short fields and 4 for the
    /// lookups.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment editor)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => editor));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses two sequence numbers, sequence and sequence + 1. Callers pass a start past their own
    /// last number; ClassEditor, for example, ends at 7 and passes 8, taking 8 and 9.
    /// </summary>
    private static void Validation<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenComponent<ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// SerialInputId comes from the base page. The placeholder signals that an empty number is
    /// filled in when the record is saved.
    /// </summary>
    private void SerialEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", SerialInputId);
        builder.AddComponentParameter(2, "NullText", "#auto on save");
        builder.AddComponentParameter(3, "Text", Entity.SerialNumber);
        builder.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
        builder.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
        builder.CloseComponent();
    }

    private void ClassEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LookupComboBox<SchoolClass>>(0);
        builder.AddComponentParameter(1, "Data", ClassChoices);
        builder.AddComponentParameter(2, "InputId", "timetableClassInput");
        builder.AddComponentParameter(3, "NullText", "#pick the class");
        builder.AddComponentParameter(4, "ItemLabel", "class");
        builder.AddComponentParameter(5, "Value", Entity.ClassId);
        // ClassId is assigned before ClassPicked runs, because that handler tests sections and
        // curriculum rows against the new class.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
        {
            Entity.ClassId = value;
            ClassPicked();
        }));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.ClassId));
        builder.CloseComponent();
        Validation(builder, 8, () => Entity.ClassId);
    }

    private void SectionEditor(RenderTreeBuilder builder)
    {
        // The value type is int?, so clearing the box sets SectionId to null, which stands for the
        // whole class in both the grid and the save check.
        builder.OpenComponent<DxComboBox<Section, int?>>(0);
        builder.AddComponentParameter(1, "Data", SectionChoices);
        builder.AddComponentParameter(2, "TextFieldName", "Name");
        builder.AddComponentParameter(3, "ValueFieldName", "Id");
        builder.AddComponentParameter(4, "InputId", "timetableSectionInput");
        builder.AddComponentParameter(5, "NullText", "#empty = the whole class");
        builder.AddComponentParameter(6, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(7, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(8, "SearchFilterCondition", ListSearchFilterCondition.Contains);
        builder.AddComponentParameter(9, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(10, "Value", Entity.SectionId);
        // SectionId is set first so SectionPicked can look up the chosen section's room.
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<int?>(this, value =>
        {
            Entity.SectionId = value;
            SectionPicked();
        }));
        builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<int?>>)(() => Entity.SectionId));
        builder.CloseComponent();
    }

    private void DayEditor(RenderTreeBuilder builder)
    {
        // The combo stores the DayOfWeek itself through the Value field of DayChoice and shows the
        // Text label.
        builder.OpenComponent<DxComboBox<DayChoice, DayOfWeek>>(0);
        builder.AddComponentParameter(1, "Data", (IEnumerable<DayChoice>)Days);
        builder.AddComponentParameter(2, "TextFieldName", "Text");
        builder.AddComponentParameter(3, "ValueFieldName", "Value");
        builder.AddComponentParameter(4, "InputId", "timetableDayInput");
        builder.AddComponentParameter(5, "CssClass", "required-field");
        builder.AddComponentParameter(6, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(7, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(8, "SearchFilterCondition", ListSearchFilterCondition.Contains);
        builder.AddComponentParameter(9, "Value", Entity.Day);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<DayOfWeek>(this, value => Entity.Day = value));
        builder.AddComponentParameter(11, "ValueExpression", (Expression<Func<DayOfWeek>>)(() => Entity.Day));
        builder.CloseComponent();
    }

    private void PeriodEditor(RenderTreeBuilder builder)
    {
        // Limits the period to 1 through 20. The mouse wheel is disabled so scrolling over the
        // field cannot change the value.
        builder.OpenComponent<DxSpinEdit<int>>(0);
        builder.AddComponentParameter(1, "MinValue", 1);
        builder.AddComponentParameter(2, "MaxValue", 20);
        builder.AddComponentParameter(3, "AllowMouseWheel", false);
        builder.AddComponentParameter(4, "InputId", "timetablePeriodInput");
        builder.AddComponentParameter(5, "CssClass", "amount-field required-field");
        builder.AddComponentParameter(6, "Value", Entity.PeriodNumber);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.PeriodNumber = value));
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.PeriodNumber));
        builder.CloseComponent();
        Validation(builder, 9, () => Entity.PeriodNumber);
    }

    private void StartEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", "timetableStartInput");
        builder.AddComponentParameter(2, "CssClass", "required-field");
        builder.AddComponentParameter(3, "NullText", "#HH:mm, e.g. 09:00");
        // Times are free text here. They are rewritten to HH:mm only at save time by Tidy, so the
        // grid shows whatever was saved.
        builder.AddComponentParameter(4, "Text", Entity.StartTime);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.StartTime = value));
        builder.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.StartTime));
        builder.CloseComponent();
        Validation(builder, 7, () => Entity.StartTime);
    }

    private void EndEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", "timetableEndInput");
        builder.AddComponentParameter(2, "CssClass", "required-field");
        builder.AddComponentParameter(3, "NullText", "#HH:mm, e.g. 09:45");
        builder.AddComponentParameter(4, "Text", Entity.EndTime);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.EndTime = value));
        builder.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.EndTime));
        builder.CloseComponent();
        Validation(builder, 7, () => Entity.EndTime);
    }

    private void SubjectEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LookupComboBox<Subject>>(0);
        builder.AddComponentParameter(1, "Data", SubjectChoices);
        builder.AddComponentParameter(2, "InputId", "timetableSubjectInput");
        builder.AddComponentParameter(3, "NullText", "#the class's subjects first");
        builder.AddComponentParameter(4, "ItemLabel", "subject");
        builder.AddComponentParameter(5, "Value", Entity.SubjectId);
        // SubjectId is set before SubjectPicked so the curriculum lookup uses the new subject.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
        {
            Entity.SubjectId = value;
            SubjectPicked();
        }));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => Entity.SubjectId));
        builder.CloseComponent();
        Validation(builder, 8, () => Entity.SubjectId);
    }

    private void TeacherEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LookupComboBox<Teacher>>(0);
        builder.AddComponentParameter(1, "Data", TeacherChoices);
        builder.AddComponentParameter(2, "InputId", "timetableTeacherInput");
        builder.AddComponentParameter(3, "CssClass", "");
        builder.AddComponentParameter(4, "NullText", "#who takes the period - optional");
        builder.AddComponentParameter(5, "ItemLabel", "staff member");
        builder.AddComponentParameter(6, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        // The combo binds through TeacherIdOrZero, while TeacherChoices and SubjectPicked use
        // TeacherId.
        builder.AddComponentParameter(7, "Value", Entity.TeacherIdOrZero);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.TeacherIdOrZero = value));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<int>>)(() => Entity.TeacherIdOrZero));
        builder.CloseComponent();
    }

    private void RoomEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LookupComboBox<Room>>(0);
        builder.AddComponentParameter(1, "Data", RoomChoices);
        builder.AddComponentParameter(2, "InputId", "timetableRoomInput");
        builder.AddComponentParameter(3, "CssClass", "");
        builder.AddComponentParameter(4, "NullText", "#where - optional");
        builder.AddComponentParameter(5, "ItemLabel", "room");
        builder.AddComponentParameter(6, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        // Binds through RoomIdOrZero, while SectionPicked and RoomChoices read and write RoomId.
        builder.AddComponentParameter(7, "Value", Entity.RoomIdOrZero);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.RoomIdOrZero = value));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<int>>)(() => Entity.RoomIdOrZero));
        builder.CloseComponent();
    }

    /// The grid's columns.
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Timetable No");
        builder.AddComponentParameter(4, "Width", "125px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 1);
        builder.AddComponentParameter(7, "FieldName", "Class.Name");
        builder.AddComponentParameter(8, "Caption", "Class");
        builder.AddComponentParameter(9, "MinWidth", 150);
        builder.CloseComponent();

        // Has no FieldName; the cell template reads the section's name, and a null section is
        // shown as "Whole class". Sorting is turned off because there is no bound field to sort
        // on.
        builder.OpenComponent<DxGridDataColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 2);
        builder.AddComponentParameter(12, "Caption", "Section");
        builder.AddComponentParameter(13, "Width", "110px");
        builder.AddComponentParameter(14, "AllowSort", (bool?)false);
        builder.AddAttribute(15, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((TimetableSlot)context.DataItem).Section?.Name ?? "Whole class")));
        builder.CloseComponent();

        // Day uses the project's EnumColumn instead of a plain data column.
        builder.OpenComponent<EnumColumn<DayOfWeek>>(16);
        builder.AddComponentParameter(17, "VisibleIndex", 3);
        builder.AddComponentParameter(18, "FieldName", "Day");
        builder.AddComponentParameter(19, "Caption", "Day");
        builder.AddComponentParameter(20, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(21);
        builder.AddComponentParameter(22, "VisibleIndex", 4);
        builder.AddComponentParameter(23, "FieldName", "PeriodNumber");
        builder.AddComponentParameter(24, "Caption", "Period");
        builder.AddComponentParameter(25, "Width", "85px");
        builder.CloseComponent();

        // Has no FieldName and is unsortable. TimeText joins start and end into one cell.
        builder.OpenComponent<DxGridDataColumn>(26);
        builder.AddComponentParameter(27, "VisibleIndex", 5);
        builder.AddComponentParameter(28, "Caption", "Time");
        builder.AddComponentParameter(29, "Width", "120px");
        builder.AddComponentParameter(30, "AllowSort", (bool?)false);
        builder.AddAttribute(31, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, TimeText((TimetableSlot)context.DataItem))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(32);
        builder.AddComponentParameter(33, "VisibleIndex", 6);
        builder.AddComponentParameter(34, "FieldName", "Subject.Name");
        builder.AddComponentParameter(35, "Caption", "Subject");
        builder.AddComponentParameter(36, "MinWidth", 150);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(37);
        builder.AddComponentParameter(38, "VisibleIndex", 7);
        builder.AddComponentParameter(39, "FieldName", "Teacher.Name");
        builder.AddComponentParameter(40, "Caption", "Teacher");
        builder.AddComponentParameter(41, "MinWidth", 150);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(42);
        builder.AddComponentParameter(43, "VisibleIndex", 8);
        builder.AddComponentParameter(44, "FieldName", "Room.Name");
        builder.AddComponentParameter(45, "Caption", "Room");
        builder.AddComponentParameter(46, "MinWidth", 120);
        builder.CloseComponent();

        // The audit columns come from a shared component.
        builder.OpenComponent<AuditColumns>(47);
        builder.CloseComponent();
    }

    /// The school's live classes, plus the row's class when it has since been deactivated, so it stays selectable.
    private IEnumerable<SchoolClass> ClassChoices => classes.Where(c => c.IsActive || c.Id == Entity.ClassId);

    /// The sections of the chosen class - a slot can be for the whole class or for one section of it.
    private IEnumerable<Section> SectionChoices => sections.Where(s => s.ClassId == Entity.ClassId);

    /// The class's own subjects in curriculum order, plus the row's subject; every live subject when the class has none set.
    private IEnumerable<Subject> SubjectChoices
    {
        // Example: curriculum rows for the class in SortOrder give ofClass = [12, 5], and the slot
        // already holds subject 3. The result is 12, then 5, then 3 last, because 3 is not in
        // ofClass and sorts at int.MaxValue. The class branch does not filter on IsActive.
        get
        {
            var ofClass = classSubjects.Where(s => s.ClassId == Entity.ClassId).OrderBy(s => s.SortOrder).Select(s => s.SubjectId).ToList();
            if (ofClass.Count > 0)
            {
                return subjects.Where(s => ofClass.Contains(s.Id) || s.Id == Entity.SubjectId)
                               .OrderBy(s =>
                               {
                                   var index = ofClass.IndexOf(s.Id);
                                   return index < 0 ? int.MaxValue : index;
                               });
            }
            // Only used when the class has no curriculum rows, including when no class is chosen
            // yet, unless rows exist for ClassId 0.
            return subjects.Where(s => s.IsActive || s.Id == Entity.SubjectId);
        }
    }

    /// The live staff list, plus the row's own teacher when they have since been deactivated, so it stays selectable.
    private IEnumerable<Teacher> TeacherChoices =>
        teachers.Where(t => t.IsActive || t.Id == Entity.TeacherId);

    /// The live rooms, plus the row's own room when it has since been deactivated, so it stays selectable.
    private IEnumerable<Room> RoomChoices =>
        rooms.Where(r => r.IsActive || r.Id == Entity.RoomId);

    /// <summary>
    /// SequenceKey and SerialPrefix are the base page's hooks for serial numbering, which the
    /// serial field's placeholder says happens on save.
    /// </summary>
    protected override string SequenceKey => "EduTimetable";

    protected override string SerialPrefix => "TT";

    protected override string EntityLabel => "timetable period";

    /// <summary>
    /// The class name comes from the loaded list. If the class is not found, the text starts with
    /// an empty name, for example ", Monday, period 3".
    /// </summary>
    protected override string DisplayName(TimetableSlot entity) =>
        $"{classes.FirstOrDefault(c => c.Id == entity.ClassId)?.Name}, {entity.Day}, period {entity.PeriodNumber}";

    /// The lookups the pickers offer.
    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        // Reads are untracked, and the ORDER BY clauses set the order each picker shows. Class
        // subjects are not sorted here because SubjectChoices sorts them by SortOrder itself.
        classes = await context.Classes.AsNoTracking().OrderBy(c => c.Level).ThenBy(c => c.Code).ToListAsync();
        sections = await context.Sections.AsNoTracking().OrderBy(s => s.SortOrder).ThenBy(s => s.Name).ToListAsync();
        subjects = await context.Subjects.AsNoTracking().OrderBy(s => s.Code).ToListAsync();
        classSubjects = await context.ClassSubjects.AsNoTracking().ToListAsync();
        teachers = await context.Teachers.AsNoTracking().OrderBy(t => t.Name).ToListAsync();
        rooms = await context.Rooms.AsNoTracking().OrderBy(r => r.Code).ToListAsync();
    }

    /// "09:00 - 09:45", one cell instead of two.
    private static string TimeText(TimetableSlot slot) => $"{slot.StartTime} - {slot.EndTime}";

    /// Drops a section that belongs to another class, then refills the teacher from the class's curriculum.
    private void ClassPicked()
    {
        // A section of the old class means nothing against the new one.
        if (Entity.SectionId is { } sectionId
            && !sections.Any(s => s.Id == sectionId && s.ClassId == Entity.ClassId))
        {
            // Example: the slot had section 7 of class 2 and class 5 is picked; section 7 has
            // ClassId 2, so it is cleared.
            Entity.SectionId = null;
        }

        // Changing the class can change which curriculum row matches the current subject, so the
        // teacher is refilled too.
        SubjectPicked();
    }

    /// A section's room fills the slot's, unless a room was already given.
    private void SectionPicked()
    {
        // The room is filled only when it is still empty, and only when the chosen section has a
        // room of its own, so a room picked earlier survives a section change.
        if (Entity.RoomId is null
            && Entity.SectionId is { } sectionId
            && sections.FirstOrDefault(s => s.Id == sectionId)?.RoomId is { } roomId)
        {
            Entity.RoomId = roomId;
        }
    }

    /// The chart may name either teacher - the curriculum default saves a pick.
    private void SubjectPicked()
    {
        // When a curriculum row for this class and subject names a teacher, that teacher replaces
        // any teacher already on the slot. When there is no such row, or it has no teacher,
        // TeacherId is left as it was.
        if (classSubjects.FirstOrDefault(s => s.ClassId == Entity.ClassId && s.SubjectId == Entity.SubjectId)
                ?.TeacherId is { } teacherId)
        {
            Entity.TeacherId = teacherId;
        }
    }

    /// Rewrites "9:00" as "09:00" - times are typed free and stored as typed otherwise, so two spellings of
    /// the same start slipped past the clash check. Unreadable times are left for the conflict check to name.
    private static string Tidy(string time) =>
        AcademicRules.Minutes(time) is int minutes ? $"{minutes / 60:00}:{minutes % 60:00}" : time?.Trim() ?? string.Empty;

    /// A section has to belong to the chosen class, and the academic rules must find no problem with the slot.
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Times are tidied before any check, so the section test and AcademicRules see the stored
        // form. Example: "9:00" gives 540 minutes, 540 / 60 = 9 and 540 % 60 = 0, so it becomes
        // "09:00". Text that cannot be read is trimmed, and null becomes an empty string.
        Entity.StartTime = Tidy(Entity.StartTime);
        Entity.EndTime = Tidy(Entity.EndTime);

        // This in-memory check runs first and returns early, so a mismatched section never opens a
        // database context.
        if (Entity.SectionId is { } sectionId && !sections.Any(s => s.Id == sectionId && s.ClassId == Entity.ClassId))
        {
            ShowError("That section does not belong to the class - pick one of the class's sections, or leave it empty for the whole class.");
            return false;
        }

        // A fresh context is created for the rules check and disposed when the method returns. The
        // pattern match treats a null result the same as an empty one and lets the save go ahead.
        await using var context = await DbFactory.CreateDbContextAsync();
        var problems = await AcademicRules.TimetableProblemsAsync(context, Entity);
        if (problems is { Count: > 0 })
        {
            // All problems are joined with spaces into a single error message, and false stops the
            // save.
            ShowError(string.Join(" ", problems));
            return false;
        }
        return true;
    }

    /// The navigation rows the pickers filled in are not saved blindly - the keys are.
    protected override void PrepareForSave(TimetableSlot entity)
    {
        // The base preparation runs first, on the complete object, and only then are the
        // navigation objects dropped. The null! marks the required navigations Class, Section and
        // Subject, while Teacher and Room are assigned plain null.
        base.PrepareForSave(entity);
        entity.Class = null!;
        entity.Section = null!;
        entity.Subject = null!;
        entity.Teacher = null;
        entity.Room = null;
    }

    /// <summary>
    /// Matches the pattern against serial number, class, teacher and subject names. Section and
    /// room are not searched. A slot without a teacher can still match through its other fields.
    /// </summary>
    protected override IQueryable<TimetableSlot> ApplySearch(IQueryable<TimetableSlot> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(t =>
            EF.Functions.Like(t.SerialNumber, pattern)
            || EF.Functions.Like(t.Class.Name, pattern)
            || EF.Functions.Like(t.Teacher.Name, pattern)
            || EF.Functions.Like(t.Subject.Name, pattern));
    }

    /// The chart by class and weekday, the way the week is read - Sunday last rather than first.
    protected override IQueryable<TimetableSlot> Query(EducationDbContext context) =>
        context.TimetableSlots.Include(t => t.Class).Include(t => t.Section).Include(t => t.Subject).Include(t => t.Teacher).Include(t => t.Room)
            .OrderBy(t => t.Class.Level).ThenBy(t => t.Class.Name)
            .ThenBy(t => t.Day == DayOfWeek.Sunday ? 7 : (int)t.Day).ThenBy(t => t.PeriodNumber).ThenBy(t => t.Id);

    /// <summary>
    /// Copies the scalar, key and audit fields but no navigation objects, so the copy carries IDs
    /// only.
    /// </summary>
    protected override TimetableSlot Clone(TimetableSlot s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        ClassId = s.ClassId,
        SectionId = s.SectionId,
        Day = s.Day,
        PeriodNumber = s.PeriodNumber,
        StartTime = s.StartTime,
        EndTime = s.EndTime,
        SubjectId = s.SubjectId,
        TeacherId = s.TeacherId,
        RoomId = s.RoomId
    };

    /// <summary>
    /// Covers only the editable fields; the serial number and audit stamps are left out. Null keys
    /// join as empty text, for example "4||Monday|2|09:00|09:45|7||" for a whole-class slot with no
    /// teacher or room.
    /// </summary>
    protected override string Fingerprint(TimetableSlot e) =>
        string.Join("|", e.ClassId, e.SectionId, e.Day, e.PeriodNumber, e.StartTime, e.EndTime, e.SubjectId, e.TeacherId, e.RoomId);

    /// <summary>
    /// The null-conditional accessors mean a missing or unloaded class, section, subject, teacher
    /// or room gives a null cell instead of throwing.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Timetable No", (TimetableSlot e) => e.SerialNumber),
        Col("Class", (TimetableSlot e) => e.Class?.Name),
        Col("Section", (TimetableSlot e) => e.Section?.Name),
        Col("Day", (TimetableSlot e) => e.Day.ToString()),
        Col("Period", (TimetableSlot e) => e.PeriodNumber),
        Col("Start", (TimetableSlot e) => e.StartTime),
        Col("End", (TimetableSlot e) => e.EndTime),
        Col("Subject", (TimetableSlot e) => e.Subject?.Name),
        Col("Teacher", (TimetableSlot e) => e.Teacher?.Name),
        Col("Room", (TimetableSlot e) => e.Room?.Name),
        Col("Created", (TimetableSlot e) => e.CreatedLocal),
        Col("Updated", (TimetableSlot e) => e.UpdatedLocal)
    ];
}
