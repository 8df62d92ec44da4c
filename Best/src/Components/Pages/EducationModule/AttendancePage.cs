/*
 * Runs a two-tab attendance page: the Mark tab fills a sheet of one status per student of a class,
 * or of one section, for a day, and for a single period when the school settings turn on
 * period-wise attendance; the Percentage tab shows attendance percentages over a From-To range.
 * All state lives in the page's fields. Every picker sets its field and then calls the inherited
 * LoadAsync. LoadDataAsync then rebuilds both tabs, running LoadSheetAsync and then
 * LoadPercentAsync on one context. Saving hands the sheet to AcademicRules, once per period or
 * once per section, and reloads afterwards. The whole markup is built by hand with fixed sequence
 * numbers.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The render mode attribute is the private nested class below, which supplies
/// RenderModes.InteractiveNoPrerender.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/attendance")]
[InteractiveNoPrerenderMode]
public class AttendancePage : EduViewPage
{
    /// <summary>
    /// Used only by Toast below.
    /// </summary>
    [Inject]
    private IToastNotificationService Toasts { get; set; } = null!;

    // One student taking the class: a row of the mark sheet.
    private sealed class SheetRow
    {
        /// <summary>
        /// Used as the render key of the sheet row and as the student sent to the save calls.
        /// </summary>
        public int StudentId { get; init; }
        /// <summary>
        /// The whole-day save groups rows by this value, so a class shown without a section picked
        /// is saved in one call per section, and null forms a group of its own.
        /// </summary>
        public int? SectionId { get; init; }
        public string AdmissionNo { get; init; } = string.Empty;
        public string? Roll { get; init; }
        public string Name { get; init; } = string.Empty;
        public string? Section { get; init; }
        /// <summary>
        /// Status and Remarks can be set because the sheet's editors write into them directly.
        /// Nothing reaches the database until SaveAsync.
        /// </summary>
        public AttendanceStatus Status { get; set; } = AttendanceStatus.Present;
        /// <summary>
        /// Editable only when the whole day is marked; for a period it is shown read-only and comes
        /// from the day's record.
        /// </summary>
        public string? Remarks { get; set; }
    }

    /// <summary>
    /// Exists so that the page can carry [InteractiveNoPrerenderMode] as an attribute.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }

    /// <summary>
    /// Replaced as a whole on every load, so unsaved edits are dropped whenever any picker changes
    /// or Undo is pressed.
    /// </summary>
    private List<SheetRow> rows = [];

    // What the page shows. By day folds the periods of a day into one mark per student; By subject
    // breaks the attendance out by the subject it was taken in.
    private const string ByDay = "By day";
    /// <summary>
    /// Only offered, and only acted on, while periodWise is on.
    /// </summary>
    private const string BySubject = "By subject";

    /// <summary>
    /// Rebuilt by LoadSheetAsync from the timetable; with no class picked, or period-wise
    /// attendance off, it holds only WholeDay.
    /// </summary>
    private List<PeriodChoice> periodChoices = [WholeDay];
    /// <summary>
    /// Bound both ways to DxTabs, so the open tab survives re-renders.
    /// </summary>
    private int tab;
    /// <summary>
    /// Holds one of the strings in Views; a cleared combo falls back to ByDay.
    /// </summary>
    private string percentView = ByDay;
    private List<SubjectRow> subjectRows = [];
    /// <summary>
    /// Read once in OnStartAsync from the settings. It decides whether the period picker, the view
    /// switch and the subject breakdown exist at all.
    /// </summary>
    private bool periodWise;
    /// <summary>
    /// Zero means the whole day, matching WholeDay.Number; any other value is a timetable period
    /// number.
    /// </summary>
    private int periodNumber;
    /// <summary>
    /// Zero means no class picked. The sheet is then empty and the page asks for a class.
    /// </summary>
    private int classId;
    /// <summary>
    /// Null means the whole class, every section of it.
    /// </summary>
    private int? sectionId;
    /// <summary>
    /// The day being marked. LoadDataAsync pulls it back to Today if it is later.
    /// </summary>
    private DateTime date;
    /// <summary>
    /// Whether anything is saved yet for the day, or for the picked period. It decides the wording
    /// and tone of the badge above the sheet.
    /// </summary>
    private bool alreadyMarked;
    /// <summary>
    /// Set while a save runs. It disables the Save button and makes a second SaveAsync return at
    /// once.
    /// </summary>
    private bool saving;

    // The percentage register's own switches, for when the dates it is read over run past the day
    // in hand.
    private int percentClassId;
    /// <summary>
    /// Null means the whole class, as for sectionId.
    /// </summary>
    private int? percentSectionId;
    /// <summary>
    /// Set to the first day of the current month by OnStartAsync.
    /// </summary>
    private DateTime from;
    /// <summary>
    /// Set to Today by OnStartAsync. When it falls before from, both percentage lists are emptied
    /// and a message is shown instead.
    /// </summary>
    private DateTime to;
    /// <summary>
    /// Built in roll order by LoadPercentAsync, one row per student the summary returns.
    /// </summary>
    private List<PercentRow> percentRows = [];

    // One student's percentage over the dates asked for: what he attended, what that works out to.
    public sealed record PercentRow(
        string AdmissionNo,
        string? Roll,
        string Name,
        int WorkingDays,
        decimal DaysPresent,
        int Absent,
        int Late,
        int HalfDays,
        int Leave,
        decimal Percent)
    {
        /// <summary>
        /// The WorkingDays guard keeps a student with no working days from being flagged. For
        /// example, 20 working days at 70 percent is Low, while 0 working days is never Low and the
        /// grid shows a dash.
        /// </summary>
        public bool Low => WorkingDays > 0 && Percent < LowPercent;
    }

    // The percentage worked out for a subject over the dates asked for.
    public sealed record SubjectRow(
        string AdmissionNo,
        string? Roll,
        string Name,
        string Subject,
        int Held,
        decimal Attended,
        decimal Percent)
    {
        /// <summary>
        /// Same rule per subject: a subject with no periods held is never flagged, whatever Percent
        /// holds.
        /// </summary>
        public bool Low => Held > 0 && Percent < LowPercent;
    }

    /// <summary>
    /// The summary line's text says "Under 75%" literally, so changing this value means changing
    /// that text too.
    /// </summary>
    private const decimal LowPercent = 75;

    // A period is only a number the timetable has for that class and day, so a school that never filled
    // its timetable in still gets the whole day rather than a list with nothing on it.
    public sealed record PeriodChoice(int Number, string Text, int? SubjectId);

    /// <summary>
    /// Number 0 is the whole-day value used everywhere. The null subject is never sent, because
    /// SaveAsync only looks up a subject when periodNumber is above zero.
    /// </summary>
    private static readonly PeriodChoice WholeDay = new(0, "Whole day", null);

    /// <summary>
    /// The order here is the order of the View combo.
    /// </summary>
    private static readonly string[] Views = [ByDay, BySubject];

    /// <summary>
    /// Each sheet row is a CSS grid whose columns come from the --edu-sheet-columns variable set on
    /// the sheet element. Those six widths must match the six header spans and the six cells of
    /// each row. min-width: 0 lets a cell shrink inside its track, and overflow-x scrolls the sheet
    /// when it is too wide.
    /// </summary>
    private const string SheetStyle =
        "<style>\r\n"
        + "    .edu-sheet .edu-sheet-row { display: grid; grid-template-columns: var(--edu-sheet-columns); gap: .5rem; align-items: center; padding: .2rem 0; }\r\n"
        + "    .edu-sheet .edu-sheet-head { font-weight: 600; font-size: .85rem; border-bottom: 1px solid var(--bs-border-color); padding-bottom: .35rem; margin-bottom: .2rem; }\r\n"
        + "    .edu-sheet { overflow-x: auto; }\r\n"
        + "    .edu-sheet .edu-sheet-row > * { min-width: 0; }\r\n"
        + "</style>";

    /// <summary>
    /// Shown in the % column instead of a number when a student has no working days.
    /// </summary>
    private static readonly RenderFragment NoPercent = builder =>
        builder.AddMarkupContent(0, "<span class=\"text-muted\">-</span>");

    // What is being marked, in the words of the page and of the message shown after saving.
    private string MarkedFor => periodNumber > 0
        ? $"period {periodNumber} of {date:dd-MMM-yyyy}"
        : $"{date:dd-MMM-yyyy}";

    // A class that has been switched off keeps its own records, so it is offered only while it is
    // still in hand - unless it is the one being shown, which must stay pickable.
    private IEnumerable<SchoolClass> ClassChoices(int picked) =>
        Classes.Where(c => c.IsActive || c.Id == picked);

    /// <summary>
    /// Returns an empty list when the class is not found, which includes classId 0, so the section
    /// combo has no choices then.
    /// </summary>
    private List<Section> SectionsOf(int ofClassId) =>
        Classes.FirstOrDefault(c => c.Id == ofClassId)?.Sections ?? [];

    /// <summary>
    /// Counts the rows as they stand in memory, unsaved edits included. The badges and the toast
    /// after a save both read it.
    /// </summary>
    private int Count(AttendanceStatus status) => rows.Count(r => r.Status == status);

    /// <summary>
    /// Renders nothing but NotFoundContent when Enabled is false. Otherwise it renders the title,
    /// the header, the sheet style and the tabs. The sequence numbers are fixed literals and must
    /// stay unique and unchanged within each builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Attendance")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Attendance");
        builder.CloseComponent();

        builder.AddMarkupContent(5, SheetStyle);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "p-3");
        builder.AddAttribute(8, "id", "attendancePage");
        builder.AddAttribute(9, "data-vk-autofocus", "true");

        // Each tab's body comes from its own method, so each has its own sequence space starting
        // at zero.
        builder.OpenComponent<DxTabs>(10);
        builder.AddComponentParameter(11, "CssClass", "edu-attendance-tabs");
        builder.AddComponentParameter(12, "ActiveTabIndex", tab);
        builder.AddComponentParameter(13, "ActiveTabIndexChanged", EventCallback.Factory.Create<int>(this, value => tab = value));
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<DxTabPage>(0);
            tabs.AddComponentParameter(1, "Text", "Mark");
            tabs.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildMarkTab);
            tabs.CloseComponent();

            tabs.OpenComponent<DxTabPage>(3);
            tabs.AddComponentParameter(4, "Text", "Percentage");
            tabs.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildPercentTab);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the pickers and the count badges first, then tries each case in turn: loading, no
    /// class, no students, and only then the sheet itself with its buttons.
    /// </summary>
    private void BuildMarkTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-end gap-3 flex-wrap mt-3 mb-3");

        Field(builder, 2, "min-width: 260px;", "attendanceClassInput", "Class",
            editor => ClassCombo(editor, "attendanceClassInput", classId, ClassChangedAsync));
        Field(builder, 3, "min-width: 180px;", "attendanceSectionInput", "Section",
            editor => SectionCombo(editor, "attendanceSectionInput", classId, sectionId, SectionChangedAsync));
        // The date is capped at Today and has no lower bound.
        Field(builder, 4, "width: 170px;", "attendanceDateInput", "Date",
            editor => DateEdit(editor, "attendanceDateInput", null, Today, date, value => date = value, () => date));

        // The period picker exists only for schools that mark period-wise.
        if (periodWise)
        {
            Field(builder, 5, "min-width: 260px;", "attendancePeriodInput", "Period", editor =>
            {
                editor.OpenComponent<DxComboBox<PeriodChoice, int>>(0);
                editor.AddComponentParameter(1, "Data", periodChoices);
                editor.AddComponentParameter(2, "TextFieldName", "Text");
                editor.AddComponentParameter(3, "ValueFieldName", "Number");
                editor.AddComponentParameter(4, "Value", periodNumber);
                // A new period reloads the sheet, so statuses switch to that period's saved marks.
                editor.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, PeriodChangedAsync));
                editor.AddComponentParameter(6, "InputId", "attendancePeriodInput");
                editor.AddComponentParameter(7, "ValidationEnabled", (bool?)false);
                editor.AddComponentParameter(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                Searchable(editor, 9);
                editor.CloseComponent();
            });
        }

        // The badges follow in-memory edits as they are made, because Count reads rows. Each tone
        // other than Present turns muted when its count is zero.
        if (rows.Count > 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex gap-2 flex-wrap pb-1 ms-auto");
            builder.AddAttribute(8, "id", "attendanceCounts");
            Badge(builder, 9, BadgeTone.Ok,
                $"Present {Count(AttendanceStatus.Present)}", "attendancePresent");
            Badge(builder, 10, Count(AttendanceStatus.Absent) > 0 ? BadgeTone.Danger : BadgeTone.Muted,
                $"Absent {Count(AttendanceStatus.Absent)}", "attendanceAbsent");
            Badge(builder, 11, Count(AttendanceStatus.Late) > 0 ? BadgeTone.Warn : BadgeTone.Muted,
                $"Late {Count(AttendanceStatus.Late)}", "attendanceLate");
            Badge(builder, 12, Count(AttendanceStatus.HalfDay) > 0 ? BadgeTone.Warn : BadgeTone.Muted,
                $"Half day {Count(AttendanceStatus.HalfDay)}", "attendanceHalfDay");
            Badge(builder, 13, Count(AttendanceStatus.Leave) > 0 ? BadgeTone.Info : BadgeTone.Muted,
                $"Leave {Count(AttendanceStatus.Leave)}", "attendanceLeave");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Loading is checked before the other cases, so the placeholder shows instead of the sheet
        // until loading is done.
        if (Loading)
        {
            Placeholder(builder, 14);
            return;
        }

        if (classId == 0)
        {
            Empty(builder, 15, "Pick the class to mark its attendance.", "attendancePick");
            return;
        }

        if (rows.Count == 0)
        {
            Empty(builder, 16, "No student is on the rolls of this class or section.", "attendanceNoStudents");
            return;
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex align-items-center gap-2 mb-2");
        // The text reads, for example, "Marked for period 3 of" the day in dd-MMM-yyyy form, "-
        // saving replaces it", or "Not marked yet for" the same.
        Badge(builder, 19, alreadyMarked ? BadgeTone.Info : BadgeTone.Warn,
            alreadyMarked ? "Marked for " + MarkedFor + " - saving replaces it" : "Not marked yet for " + MarkedFor,
            "attendanceMarkedBadge");

        // With a period picked, the note says how the day follows from the periods. With only
        // WholeDay on offer, it says the timetable has nothing for that weekday.
        if (periodWise && periodNumber > 0)
        {
            builder.AddMarkupContent(20, "<span class=\"small text-muted\" id=\"attendancePeriodHint\">The day is worked out from the periods marked: present in all, absent in all, otherwise a half day.</span>");
        }
        else if (periodWise && periodChoices.Count <= 1)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "small text-muted");
            builder.AddAttribute(23, "id", "attendanceNoPeriods");
            builder.AddContent(24, $"The timetable has no periods for this class on a {date.DayOfWeek} - only the whole day can be marked.");
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "edu-sheet");
        builder.AddAttribute(27, "id", "attendanceSheet");
        // Six widths: admission number, roll, name, section, status and remarks, in the header's
        // order.
        builder.AddAttribute(28, "style", "--edu-sheet-columns: 110px 90px minmax(200px, 2fr) 110px 190px minmax(180px, 2fr);");
        builder.AddMarkupContent(29, "<div class=\"edu-sheet-row edu-sheet-head\"><span>Admission no</span><span>Roll</span><span>Name</span><span>Section</span><span>Status</span><span>Remarks</span></div>");

        var number = 0;
        foreach (var row in rows)
        {
            // A running number from 1, used only to build distinct input ids such as
            // attendanceStatusInput1. The key is the student id.
            var i = ++number;

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "edu-sheet-row");
            // Keying by student lets Blazor match each row and its editors across re-renders, and
            // not by position.
            builder.SetKey(row.StudentId);

            builder.OpenElement(32, "span");
            builder.AddContent(33, row.AdmissionNo);
            builder.CloseElement();

            builder.OpenElement(34, "span");
            builder.AddContent(35, row.Roll);
            builder.CloseElement();

            builder.OpenElement(36, "span");
            // A null class leaves the attribute off, so only absent students' names turn red.
            builder.AddAttribute(37, "class", row.Status == AttendanceStatus.Absent ? "text-danger" : null);
            builder.AddContent(38, row.Name);
            builder.CloseElement();

            builder.OpenElement(39, "span");
            builder.AddContent(40, row.Section);
            builder.CloseElement();

            builder.OpenComponent<EnumComboBox<AttendanceStatus>>(41);
            builder.AddComponentParameter(42, "InputId", $"attendanceStatusInput{i}");
            builder.AddComponentParameter(43, "ValidationEnabled", false);
            builder.AddComponentParameter(44, "Value", row.Status);
            // Writes straight into the row object. The badges update on the next render, and
            // saving sends whatever the rows hold.
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<AttendanceStatus>(this, value => row.Status = value));
            builder.AddComponentParameter(46, "ValueExpression", (Expression<Func<AttendanceStatus>>)(() => row.Status));
            builder.CloseComponent();

            // A period save sends only statuses, so the day's remarks are shown here but cannot be
            // edited.
            if (periodNumber > 0)
            {
                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "small text-muted");
                builder.AddContent(49, row.Remarks);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<DxTextBox>(50);
                builder.AddComponentParameter(51, "InputId", $"attendanceRemarksInput{i}");
                builder.AddComponentParameter(52, "NullText", "#optional");
                builder.AddComponentParameter(53, "ValidationEnabled", (bool?)false);
                builder.AddComponentParameter(54, "Text", row.Remarks);
                builder.AddComponentParameter(55, "TextChanged", EventCallback.Factory.Create<string>(this, value => row.Remarks = value));
                builder.AddComponentParameter(56, "TextExpression", (Expression<Func<string?>>)(() => row.Remarks));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "d-flex gap-2 mt-3");

        builder.OpenComponent<DxButton>(59);
        builder.AddComponentParameter(60, "Text", "Save attendance");
        builder.AddComponentParameter(61, "RenderStyle", ButtonRenderStyle.Primary);
        // Enabled is tied to saving, and SaveAsync checks it again.
        builder.AddComponentParameter(62, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddComponentParameter(63, "Enabled", !saving);
        builder.AddComponentParameter(64, "Id", "attendanceSave");
        builder.AddComponentParameter(65, "CssClass", "save-btn");
        builder.AddComponentParameter(66, "data-vk-primary", "true");
        builder.AddComponentParameter(67, "title", "Save the sheet (Ctrl+S)");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(68);
        builder.AddComponentParameter(69, "Text", "All present");
        builder.AddComponentParameter(70, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(71, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        // Changes only the rows in memory; the user still has to save.
        builder.AddComponentParameter(72, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AllPresent));
        builder.AddComponentParameter(73, "Id", "attendanceAllPresent");
        builder.AddComponentParameter(74, "title", "Mark every student present");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(75);
        builder.AddComponentParameter(76, "Text", "Undo");
        builder.AddComponentParameter(77, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(78, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        // Rereads everything through LoadAsync, which replaces rows and so throws away unsaved
        // edits.
        builder.AddComponentParameter(79, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(80, "Id", "attendanceUndo");
        builder.AddComponentParameter(81, "title", "Put back what was saved");
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the percentage pickers and summary, then tries each case in turn: loading, no class,
    /// a reversed range, no students, and then either the by-subject grid or the by-day grid.
    /// </summary>
    private void BuildPercentTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-end gap-3 flex-wrap mt-3 mb-3");

        Field(builder, 2, "min-width: 260px;", "attendancePercentClassInput", "Class",
            editor => ClassCombo(editor, "attendancePercentClassInput", percentClassId, PercentClassChangedAsync));
        Field(builder, 3, "min-width: 180px;", "attendancePercentSectionInput", "Section",
            editor => SectionCombo(editor, "attendancePercentSectionInput", percentClassId, percentSectionId, PercentSectionChangedAsync));
        Field(builder, 4, "width: 170px;", "attendanceFromInput", "From",
            editor => DateEdit(editor, "attendanceFromInput", null, null, from, value => from = value, () => from));
        // The To date cannot be picked before From, but a From moved later can still leave To
        // behind it, which the check below catches.
        Field(builder, 5, "width: 170px;", "attendanceToInput", "To",
            editor => DateEdit(editor, "attendanceToInput", from, null, to, value => to = value, () => to));

        if (periodWise)
        {
            // Shown only for period-wise schools, so percentView stays ByDay otherwise.
            Field(builder, 6, "width: 170px;", "attendanceViewInput", "View", editor =>
            {
                editor.OpenComponent<DxComboBox<string, string>>(0);
                editor.AddComponentParameter(1, "Data", Views);
                editor.AddComponentParameter(2, "Value", percentView);
                editor.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, (string? view) => percentView = view ?? ByDay));
                editor.AddComponentParameter(4, "InputId", "attendanceViewInput");
                editor.AddComponentParameter(5, "ValidationEnabled", (bool?)false);
                editor.AddComponentParameter(6, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                Searchable(editor, 7);
                editor.CloseComponent();
            });
        }

        // The working-day count is read from the first row. The number under 75 percent counts
        // rows whose Low is true.
        if (percentRows.Count > 0)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "small pb-2 ms-auto");
            builder.AddAttribute(9, "id", "attendancePercentSummary");
            builder.AddContent(10, "Working days: ");
            builder.OpenElement(11, "strong");
            builder.AddContent(12, percentRows[0].WorkingDays);
            builder.CloseElement();
            builder.AddContent(13, " \u00A0 Under 75%: ");
            builder.OpenElement(14, "strong");
            builder.AddAttribute(15, "class", percentRows.Any(r => r.Low) ? "text-danger" : null);
            builder.AddContent(16, percentRows.Count(r => r.Low));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        if (Loading)
        {
            Placeholder(builder, 17);
            return;
        }

        if (percentClassId == 0)
        {
            Empty(builder, 18, "Pick the class to see its attendance.", "attendancePercentPick");
            return;
        }

        // Checked before the empty-rows case, because LoadPercentAsync also empties the rows for a
        // reversed range. Without this order the user would wrongly be told that no student is on
        // the rolls.
        if (to < from)
        {
            Empty(builder, 19, "The To date is before the From date.", "attendancePercentDates");
            return;
        }

        if (percentRows.Count == 0)
        {
            Empty(builder, 20, "No student is on the rolls of this class or section.", "attendancePercentEmpty");
            return;
        }

        // The subject grid needs both period-wise attendance and the By subject view; otherwise
        // the by-day grid below is shown.
        if (periodWise && percentView == BySubject)
        {
            // Students can exist while no period was marked in the range, so this list can be
            // empty even when percentRows is not.
            if (subjectRows.Count == 0)
            {
                Empty(builder, 21, "No period was marked for this class between these dates.", "attendanceSubjectEmpty");
                return;
            }

            builder.OpenComponent<StandardGrid<SubjectRow>>(22);
            builder.AddComponentParameter(23, "Items", (IReadOnlyList<SubjectRow>)subjectRows);
            // Refreshing the grid reloads both tabs, like any other change.
            builder.AddComponentParameter(24, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(25, "FocusedRowEnabled", false);
            // The grid's search matches against admission number, roll, name and subject joined
            // with spaces.
            builder.AddComponentParameter(26, "SearchText", (Func<SubjectRow, string>)(r => $"{r.AdmissionNo} {r.Roll} {r.Name} {r.Subject}"));
            builder.AddComponentParameter(27, "Columns", (RenderFragment)(columns =>
            {
                Column(columns, 0, 0, "AdmissionNo", caption: "Admission no", width: "130px");
                Column(columns, 1, 1, "Roll", width: "90px");
                Column(columns, 2, 2, "Name", minWidth: 200);
                Column(columns, 3, 3, "Subject", minWidth: 160);
                Column(columns, 4, 4, "Held", caption: "Periods held", width: "130px", right: true);
                // Attended is a decimal, so "0.#" shows 12.5 as 12.5 and 12 as 12.
                Column(columns, 5, 5, "Attended", caption: "Attended", width: "120px", format: "0.#", right: true);
                Column(columns, 6, 6, "Percent", caption: "%", width: "110px", right: true, template: cell =>
                {
                    var row = (SubjectRow)cell.DataItem;
                    return PercentCell(row.Percent, row.Low);
                });
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<StandardGrid<PercentRow>>(28);
        builder.AddComponentParameter(29, "Items", (IReadOnlyList<PercentRow>)percentRows);
        builder.AddComponentParameter(30, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(31, "FocusedRowEnabled", false);
        builder.AddComponentParameter(32, "SearchText", (Func<PercentRow, string>)(r => $"{r.AdmissionNo} {r.Roll} {r.Name}"));
        builder.AddComponentParameter(33, "Columns", (RenderFragment)(columns =>
        {
            Column(columns, 0, 0, "AdmissionNo", caption: "Admission no", width: "130px");
            Column(columns, 1, 1, "Roll", width: "90px");
            Column(columns, 2, 2, "Name", minWidth: 200);
            Column(columns, 3, 3, "WorkingDays", caption: "Working days", width: "130px", right: true);
            Column(columns, 4, 4, "DaysPresent", caption: "Days present", width: "130px", format: "0.#", right: true);
            Column(columns, 5, 5, "Absent", width: "100px", right: true);
            Column(columns, 6, 6, "Late", width: "90px", right: true);
            Column(columns, 7, 7, "HalfDays", caption: "Half days", width: "110px", right: true);
            Column(columns, 8, 8, "Leave", width: "90px", right: true);
            Column(columns, 9, 9, "Percent", caption: "%", width: "110px", right: true, template: cell =>
            {
                var row = (PercentRow)cell.DataItem;
                // A student with no working days gets the dash rather than a percentage.
                return row.WorkingDays == 0 ? NoPercent : PercentCell(row.Percent, row.Low);
            });
        }));
        builder.CloseComponent();
    }

    // A labelled editor in the row of switches above a tab.
    private static void Field(RenderTreeBuilder builder, int sequence, string style, string inputId, string label, RenderFragment editor)
    {
        // The region gives each field its own sequence space, so the inner numbers 0 to 3 cannot
        // collide with the caller's.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", style);
        // The label's for attribute points at the editor's InputId, so a click on the label
        // focuses the editor.
        builder.AddMarkupContent(2, $"<label class=\"form-label mb-1 small\" for=\"{inputId}\">{label}</label>");
        builder.AddContent(3, editor);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by both tabs. The picked id and the callback decide which tab's fields are read and
    /// set.
    /// </summary>
    private void ClassCombo(RenderTreeBuilder builder, string inputId, int picked, Func<int, Task> changed)
    {
        builder.OpenComponent<DxComboBox<SchoolClass, int>>(0);
        // Passes picked so that a switched-off class that is currently shown stays in the list.
        builder.AddComponentParameter(1, "Data", ClassChoices(picked));
        builder.AddComponentParameter(2, "TextFieldName", "Display");
        builder.AddComponentParameter(3, "ValueFieldName", "Id");
        builder.AddComponentParameter(4, "Value", picked);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, changed));
        builder.AddComponentParameter(6, "InputId", inputId);
        builder.AddComponentParameter(7, "NullText", "#pick the class");
        builder.AddComponentParameter(8, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(9, "CssClass", "required-field");
        builder.AddComponentParameter(10, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        Searchable(builder, 11);
        builder.CloseComponent();
    }

    private void SectionCombo(RenderTreeBuilder builder, string inputId, int ofClassId, int? picked, Func<int?, Task> changed)
    {
        // A null value shows the "#whole class" prompt. The Auto clear button lets the user go
        // back to the whole class.
        builder.OpenComponent<DxComboBox<Section, int?>>(0);
        builder.AddComponentParameter(1, "Data", SectionsOf(ofClassId));
        builder.AddComponentParameter(2, "TextFieldName", "Name");
        builder.AddComponentParameter(3, "ValueFieldName", "Id");
        builder.AddComponentParameter(4, "Value", picked);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int?>(this, changed));
        builder.AddComponentParameter(6, "InputId", inputId);
        builder.AddComponentParameter(7, "NullText", "#whole class");
        builder.AddComponentParameter(8, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(9, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        Searchable(builder, 10);
        builder.CloseComponent();
    }

    // A date that reloads the page once it is changed.
    private void DateEdit(RenderTreeBuilder builder, string inputId, DateTime? min, DateTime? max, DateTime value,
        Action<DateTime> set, Expression<Func<DateTime>> expression)
    {
        builder.OpenComponent<AppDateEdit<DateTime>>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        builder.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
        // MinDate and MaxDate are passed only when given; otherwise the parameter is left out
        // altogether.
        if (min.HasValue)
        {
            builder.AddComponentParameter(3, "MinDate", min);
        }

        if (max.HasValue)
        {
            builder.AddComponentParameter(4, "MaxDate", max);
        }

        builder.AddComponentParameter(5, "Date", value);
        // Sets the field through the setter first and then reloads, so LoadAsync sees the new
        // date.
        builder.AddComponentParameter(6, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async (DateTime changed) =>
        {
            set(changed);
            await LoadAsync();
        }));
        builder.AddComponentParameter(7, "DateExpression", expression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes three sequence numbers in a row, so a caller passing n must leave n+1 and n+2 free.
    /// ClassCombo, for example, passes 11 and so gets 11, 12 and 13.
    /// </summary>
    private static void Searchable(RenderTreeBuilder builder, int sequence)
    {
        builder.AddComponentParameter(sequence, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(sequence + 1, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(sequence + 2, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
    }

    /// <summary>
    /// Wrapped in a region so several badges can share one parent builder. The Id parameter is
    /// passed only when given.
    /// </summary>
    private static void Badge(RenderTreeBuilder builder, int sequence, BadgeTone tone, string text, string? id = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<StatusBadge>(0);
        builder.AddComponentParameter(1, "Tone", tone);
        builder.AddComponentParameter(2, "Text", text);
        if (id != null)
        {
            builder.AddComponentParameter(3, "Id", id);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// An EmptyState message with an id, in a region of its own.
    /// </summary>
    private static void Empty(RenderTreeBuilder builder, int sequence, string text, string id)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EmptyState>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Id", id);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// One table-shaped skeleton, shown while loading.
    /// </summary>
    private static void Placeholder(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Skeleton>(0);
        builder.AddComponentParameter(1, "Kind", Skeleton.SkeletonKind.Table);
        builder.AddComponentParameter(2, "Count", 1);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each optional setting has its own fixed sequence number and is added only when given, so the
    /// column keeps the grid's own value for anything left unset.
    /// </summary>
    private static void Column(RenderTreeBuilder builder, int sequence, int index, string field,
        string? caption = null, string? width = null, int? minWidth = null, string? format = null, bool right = false,
        RenderFragment<GridDataColumnCellDisplayTemplateContext>? template = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", index);
        builder.AddComponentParameter(2, "FieldName", field);
        if (caption != null)
        {
            builder.AddComponentParameter(3, "Caption", caption);
        }

        if (width != null)
        {
            builder.AddComponentParameter(4, "Width", width);
        }

        if (minWidth.HasValue)
        {
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        }

        if (format != null)
        {
            builder.AddComponentParameter(6, "DisplayFormat", format);
        }

        if (right)
        {
            builder.AddComponentParameter(7, "TextAlignment", GridTextAlignment.Right);
        }

        if (template != null)
        {
            builder.AddComponentParameter(8, "CellDisplayTemplate", template);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    // A percentage under the mark stands out as a badge.
    private static RenderFragment PercentCell(decimal percent, bool low) => builder =>
    {
        if (low)
        {
            Badge(builder, 0, BadgeTone.Danger, percent.ToString("0.##"));
            return;
        }

        builder.OpenElement(1, "span");
        builder.AddContent(2, percent.ToString("0.##"));
        builder.CloseElement();
    };

    protected override async Task OnStartAsync(EducationDbContext context)
    {
        // Both the sheet's day and the end of the range start at Today. The range starts on the
        // first of the current month, so on the 17th it covers the 1st to the 17th.
        date = to = Today;
        from = new DateTime(Today.Year, Today.Month, 1);

        // The period-wise switch is read once, when the page starts, not on each load.
        var settings = await FeeRules.SettingsAsync(context);
        periodWise = settings.PeriodWiseAttendance;
    }

    /// <summary>
    /// Runs on every reload. Both tabs are rebuilt each time, whichever tab's picker changed.
    /// </summary>
    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        // Pulls a future date back to Today before it is used in any query.
        if (date > Today)
        {
            date = Today;
        }

        await LoadSheetAsync(context);
        await LoadPercentAsync(context);
    }

    private async Task LoadSheetAsync(EducationDbContext context)
    {
        // With no class, the sheet and its period list go back to their start state.
        if (classId == 0)
        {
            rows = [];
            alreadyMarked = false;
            periodChoices = [WholeDay];
            periodNumber = 0;
            return;
        }

        // The timetable the day carries for this class, so that the periods offered are the ones taken
        // rather than a guessed list. The whole day is always among them.
        if (periodWise)
        {
            // Fetches the timetable for the class, the section and the weekday of the sheet's
            // date. The entry text is built from the period number, start time and subject name,
            // joined with " - ".
            var slots = await AcademicRules.PeriodsOfAsync(context, classId, sectionId, date.DayOfWeek);
            periodChoices = [WholeDay, .. slots.Select(p => new PeriodChoice(
                p.PeriodNumber, $"{p.PeriodNumber} - {p.StartTime} - {p.Subject?.Name}", p.SubjectId))];

            // A period the new class, section or weekday does not have falls back to the whole
            // day. Without this, the sheet would load and save a period the timetable does not
            // offer.
            if (periodChoices.All(p => p.Number != periodNumber))
            {
                periodNumber = 0;
            }
        }

        // Only students with Studying status are listed, narrowed to the section when one is
        // picked.
        var students = await context.Students
            .AsNoTracking()
            .Include(s => s.Section)
            .Where(s => s.ClassId == classId
                && (sectionId == null || s.SectionId == sectionId)
                && s.Status == StudentStatus.Studying)
            .ToListAsync();

        var ids = students.Select(s => s.Id).ToList();
        // Only the date part is compared, so a time of day in date cannot make the query miss.
        var day = date.Date;

        // What is already saved for the day, and for the period when one is picked, so the sheet opens
        // on it.
        var marked = await context.Attendances.AsNoTracking()
            .Where(a => a.Date == day && ids.Contains(a.StudentId))
            .ToDictionaryAsync(a => a.StudentId);

        // Must equal WholeDay.Number, because periodNumber holds that value for the whole day.
        const int wholeDay = 0;
        var period = periodNumber;
        // The whole day skips the period query and uses an empty map.
        var inPeriod = period == wholeDay
            ? new Dictionary<int, AttendanceStatus>()
            : await context.PeriodAttendances.AsNoTracking()
                .Where(a => a.Date == day && a.PeriodNumber == period && ids.Contains(a.StudentId))
                .ToDictionaryAsync(a => a.StudentId, a => a.Status);

        // Whether the day, or the period being taken, has anything saved yet; a student with nothing
        // saved starts as present.
        alreadyMarked = period == wholeDay ? marked.Count > 0 : inPeriod.Count > 0;

        // Rows come out in roll order. Status is taken from the day record or from the period
        // mark, depending on what is being marked, and is Present when none exists. Remarks always
        // come from the day record.
        rows = [.. InRollOrder(students).Select(s =>
        {
            marked.TryGetValue(s.Id, out var record);
            return new SheetRow
            {
                StudentId = s.Id,
                SectionId = s.SectionId,
                AdmissionNo = s.SerialNumber,
                Roll = s.RollNumber,
                Name = s.Name,
                Section = s.Section?.Name,
                Status = period == wholeDay
                    ? record?.Status ?? AttendanceStatus.Present
                    : inPeriod.TryGetValue(s.Id, out var status)
                        ? status
                        : AttendanceStatus.Present,
                Remarks = record?.Remarks
            };
        })];
    }

    // Worked out over the dates asked for, not only the month on screen, and digested where the work
    // is: a register read a class or a year at a time would otherwise mean reading every leave day
    // over and over in this page.
    private async Task LoadPercentAsync(EducationDbContext context)
    {
        // Without a class, or with To before From, both lists are emptied and nothing is queried.
        if (percentClassId == 0 || to < from)
        {
            percentRows = [];
            subjectRows = [];
            return;
        }

        // The students listed are those the summary returns, fetched again by id for their names
        // and roll numbers; no Studying filter is applied here.
        var summaries = await AcademicRules.AttendanceAsync(context, percentClassId, percentSectionId, from, to);
        var byStudent = summaries.ToDictionary(s => s.StudentId);
        var ids = byStudent.Keys.ToList();

        var students = await context.Students.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToListAsync();

        percentRows = [.. InRollOrder(students).Select(s =>
        {
            // Every student fetched here came from byStudent's keys, so the indexer finds an
            // entry.
            var a = byStudent[s.Id];
            return new PercentRow(
                s.SerialNumber, s.RollNumber, s.Name, a.WorkingDays, a.DaysPresent,
                a.Absent, a.Late, a.HalfDays, a.Leave, a.Percent);
        })];

        // The subject breakdown is fetched only for period-wise schools; otherwise the list stays
        // empty.
        var bySubject = periodWise
            ? await AcademicRules.SubjectAttendanceAsync(context, percentClassId, percentSectionId, from, to)
            : [];

        // Maps each student to its student record and its position in roll order. Subject rows are
        // then sorted by that position and then by subject name, and rows for students not in the
        // map are dropped.
        var order = InRollOrder(students).Select((s, i) => (Student: s, Rank: i)).ToDictionary(x => x.Student.Id, x => x);
        subjectRows = [.. bySubject.Where(r => order.ContainsKey(r.StudentId))
            .OrderBy(r => order[r.StudentId].Rank)
            .ThenBy(r => r.Subject)
            .Select(r => new SubjectRow(
                order[r.StudentId].Student.SerialNumber, order[r.StudentId].Student.RollNumber,
                order[r.StudentId].Student.Name, r.Subject, r.Held, r.Attended, r.Percent))];
    }

    // The numbered ones first in number order, the unnumbered ones after them by name.
    private static IEnumerable<Student> InRollOrder(IEnumerable<Student> students) =>
        students.OrderBy(s => string.IsNullOrWhiteSpace(s.RollNumber)).ThenBy(s => s.RollNumber?.Trim().Length ?? 0).ThenBy(s => s.RollNumber?.Trim()).ThenBy(s => s.Name);

    /// <summary>
    /// The section is reset because a section id of one class means nothing for another. The period
    /// is checked against the new timetable during the reload.
    /// </summary>
    private Task ClassChangedAsync(int id)
    {
        classId = id;
        sectionId = null;
        return LoadAsync();
    }

    private Task SectionChangedAsync(int? id)
    {
        sectionId = id;
        return LoadAsync();
    }

    /// <summary>
    /// Saved marks for the new period are loaded at once, and unsaved changes to the sheet are
    /// dropped.
    /// </summary>
    private Task PeriodChangedAsync(int number)
    {
        periodNumber = number;
        return LoadAsync();
    }

    /// <summary>
    /// Works like ClassChangedAsync, but only for the percentage tab's fields.
    /// </summary>
    private Task PercentClassChangedAsync(int id)
    {
        percentClassId = id;
        percentSectionId = null;
        return LoadAsync();
    }

    private Task PercentSectionChangedAsync(int? id)
    {
        percentSectionId = id;
        return LoadAsync();
    }

    /// <summary>
    /// Sets every row to Present in memory; nothing is saved until Save is pressed.
    /// </summary>
    private void AllPresent() => rows.ForEach(r => r.Status = AttendanceStatus.Present);

    // The whole day is saved a section at a time.
    private async Task SaveAsync()
    {
        // Ignores a save while one is running, with no class picked, or with an empty sheet.
        if (saving || classId == 0 || rows.Count == 0)
        {
            return;
        }

        // Rechecked here even though the picker caps the date at Today, since the day can still be
        // in the future when the save runs.
        if (date.Date > Today)
        {
            Toast("Attendance cannot be marked for a day that has not come yet.", ToastRenderStyle.Danger);
            return;
        }

        saving = true;
        try
        {
            // A new context is made for the save, separate from the one the loads use, and
            // disposed when the try block ends.
            var user = await SignedInUserAsync();
            int saved;

            await using var context = await DbFactory.CreateDbContextAsync();

            // A period saves one mark per student against that period's number; the whole day against
            // the day as before.
            if (periodNumber > 0)
            {
                // The subject comes from the timetable entry of the picked period. It is null if
                // that entry is gone or has no subject.
                var subject = periodChoices.FirstOrDefault(p => p.Number == periodNumber)?.SubjectId;

                saved = await AcademicRules.SavePeriodSheetAsync(
                    context, classId, sectionId, date, periodNumber, subject,
                    rows.Select(r => (r.StudentId, r.Status)), user);
            }
            else
            {
                saved = 0;
                // One SaveSheetAsync call per SectionId value, with the counts added up. Rows with
                // section ids 4, 4 and 7 give two calls, and saved is the sum of what both return.
                foreach (var section in rows.GroupBy(r => r.SectionId))
                {
                    saved += await AcademicRules.SaveSheetAsync(
                        context, classId, section.Key, date,
                        section.Select(r => (r.StudentId, r.Status, r.Remarks)), user);
                }
            }

            // The counts come from the rows just sent, so they describe what was saved.
            Toast($"Attendance of {saved} student(s) saved for {MarkedFor}: {Count(AttendanceStatus.Present)} present, "
                + $"{Count(AttendanceStatus.Absent)} absent, {Count(AttendanceStatus.Late)} late, "
                + $"{Count(AttendanceStatus.HalfDay)} half day, {Count(AttendanceStatus.Leave)} on leave.", ToastRenderStyle.Success);
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost exception, whose message is usually the one
            // that names the cause. The return skips the reload, so the user's edits stay on
            // screen to try again.
            Toast("The attendance could not be saved: " + ex.GetBaseException().Message, ToastRenderStyle.Danger);
            return;
        }
        finally
        {
            // Cleared on success and on failure alike, so the Save button is always enabled again.
            saving = false;
        }

        // Reached only after a successful save. It rereads the sheet, so the badge now shows the
        // day as marked.
        await LoadAsync();
    }

    private void Toast(string text, ToastRenderStyle style)
    {
        // Success toasts stay 4 seconds and all others 9, which gives error messages longer to be
        // read.
        Toasts.ShowToast(new ToastOptions
        {
            Title = "Attendance",
            Text = text,
            RenderStyle = style,
            DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9)
        });
    }
}
