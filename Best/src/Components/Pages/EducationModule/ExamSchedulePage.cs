/*
 * Edits one examination's timetable for one class and shows the whole examination's timetable
 * under it, with the markup built by hand on a RenderTreeBuilder. OnStartAsync picks a default
 * examination. The two pickers set examId and classId, and each change calls LoadAsync.
 * LoadDataAsync fills the exam and subject lists, the class's subject order, the class's papers
 * and every class's papers. Row editors and the add buttons change the in-memory papers list
 * directly. Nothing is written until SaveAsync passes the whole list to
 * ExamRules.SaveScheduleAsync. Undo calls LoadAsync, the same call the pickers make.
 */
using Best;
using Best.Controls;
using Best.Core;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
#nullable disable
namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The class's exam timetable - its papers laid out like a spreadsheet: one per row,
/// with the class's subjects as the subject choices, dates inside the examination, a
/// session, a start time, the length, and the max/pass marks. Changes are queued inside
/// the page and saved together. Also shows the whole examination's timetable - every
/// class's papers - below.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/exam-schedule")]
[NoPrerenderMode]
public class ExamSchedulePage : EduViewPage
{
    /// <summary>
    /// Pairs each session with its display label. AddCombo binds by the property names "Text" and
    /// "Value" as strings, so renaming these members breaks the session combo without a compile
    /// error.
    /// </summary>
    private sealed record SessionChoice(Education.Models.ExamSession Value, string Text);
    /// <summary>
    /// Built once for the type from every ExamSession value, so the session combo always offers all
    /// of them in enum order.
    /// </summary>
    private static readonly SessionChoice[] SessionChoices =
        Enum.GetValues<Education.Models.ExamSession>()
            .Select(s => new SessionChoice(s, ExamRules.Label(s))).ToArray();
    /// <summary>
    /// Emitted as raw markup on every render. The rows take their columns from the
    /// --edu-sheet-columns property set in RenderSheet, so the head and every row share one grid
    /// template.
    /// </summary>
    private const string SheetStyle =
        "<style>\r\n    .edu-sheet .edu-sheet-row { display: grid; grid-template-columns: var(--edu-sheet-columns); gap: .5rem; align-items: center; padding: .2rem 0; }\r\n    .edu-sheet .edu-sheet-head { font-weight: 600; font-size: .85rem; border-bottom: 1px solid var(--bs-border-color); padding-bottom: .35rem; margin-bottom: .2rem; }\r\n    .edu-sheet { overflow-x: auto; }\r\n    .edu-sheet .edu-sheet-row > * { min-width: 0; }\r\n</style>\r\n\r\n";
    /// <summary>
    /// Nine header cells, matching the nine widths in RenderSheet and the nine children
    /// RenderPaperRow emits per row; a new column has to be added in all three places.
    /// </summary>
    private const string SheetHead =
        "<div class=\"edu-sheet-row edu-sheet-head\"><span>#</span><span>Subject</span><span>Date</span><span>Session</span><span>Start time</span><span>Minutes</span><span>Max marks</span><span>Pass marks</span><span></span></div>";
    [Inject]
    private IToastNotificationService Toasts { get; set; }
    private List<Exam> exams = [];
    private List<Subject> subjects = [];
    /// <summary>
    /// Subject ids of the picked class in SortOrder then Id order. A subject's position here sets
    /// its place in the subject combo, and this list drives "Add the class's subjects".
    /// </summary>
    private List<int> classSubjectIds = [];
    /// <summary>
    /// Working copy of the picked class's papers, loaded without change tracking. Row callbacks
    /// edit these objects in place and the add and remove buttons change the list, all in memory
    /// until SaveAsync.
    /// </summary>
    private List<ExamPaper> papers = [];
    /// <summary>
    /// Every class's papers for the picked examination, as last loaded; unsaved edits in the sheet
    /// do not show here.
    /// </summary>
    private List<ExamPaper> allPapers = [];
    /// <summary>
    /// Zero means no examination is picked; the same holds for classId.
    /// </summary>
    private int examId;
    private int classId;
    /// <summary>
    /// Starts at 35 and is replaced by the settings value on each data load; PassOf uses it for the
    /// default pass marks of new papers.
    /// </summary>
    private decimal passPercent = 35;
    /// <summary>
    /// Set while a save runs. It stops a second save from starting and disables the Save button.
    /// </summary>
    private bool saving;
    //===============================================
    // The pickers list the active entries plus the one the screen is showing.
    private Exam PickedExam => exams.FirstOrDefault(e => e.Id == examId);
    private IEnumerable<Exam> ExamChoices =>
        exams.Where(e => e.IsActive || e.Id == examId);
    private IEnumerable<SchoolClass> ClassChoices =>
        Classes.Where(c => c.IsActive || c.Id == classId);
    /// <summary>
    /// Keeps the paper's current subject even if it is inactive. The class's own subjects come
    /// first in class order, then the rest by code. Example: classSubjectIds [7, 3] with subject 9
    /// not in the class gives 7, 3, 9.
    /// </summary>
    private IEnumerable<Subject> SubjectChoicesFor(ExamPaper paper) => subjects
        .Where(s => s.IsActive || s.Id == paper.SubjectId)
        .OrderBy(s => ClassOrder(s.Id)).ThenBy(s => s.Code);
    private int ClassOrder(int subjectId)
    {
        // A subject missing from the class gets int.MaxValue, so it sorts after every class
        // subject; a duplicate id takes its first position.
        int x = classSubjectIds.IndexOf(subjectId);
        return x >= 0 ? x : int.MaxValue;
    }
    //===============================================
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Enabled comes from the base page; when it is false, nothing but the not-found content is
        // rendered.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        // Sequence numbers are fixed literals per source position, as Blazor's diffing expects;
        // each helper below opens a region so it can number from 0 without colliding with these.
        builder.OpenComponent<PageTitle>(1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Exam Schedule")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Exam Schedule");
        builder.CloseComponent();
        builder.AddMarkupContent(5, SheetStyle);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "p-3");
        builder.AddAttribute(8, "id", "examSchedule");
        builder.AddAttribute(9, "data-vk-autofocus", "true");
        builder.OpenRegion(10);
        RenderPickers(builder);
        builder.CloseRegion();
        // The pickers stay rendered while loading; only the content under them is replaced by a
        // skeleton.
        if (Loading)
        {
            builder.OpenComponent<Skeleton>(11);
            builder.AddComponentParameter(12, "Kind", Skeleton.SkeletonKind.Form);
            builder.AddComponentParameter(13, "Count", 1);
            builder.CloseComponent();
        }
        else if (exams.Count == 0)
        {
            AddEmptyState(builder, 14,
                "There is no examination yet - add one under Examinations first.", "examScheduleNoExam");
        }
        else
        {
            // The sheet needs both an examination and a class, but the whole-exam grid needs only
            // the examination, so it shows even before a class is picked.
            if (PickedExam == null || classId == 0)
            {
                AddEmptyState(builder, 15,
                    "Pick the examination and the class to type its papers.", "examSchedulePick");
            }
            else
            {
                builder.OpenRegion(16);
                RenderSheet(builder);
                builder.CloseRegion();
            }
            if (PickedExam != null)
            {
                builder.OpenRegion(17);
                RenderWholeExam(builder);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();
    }
    private void RenderPickers(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-end gap-3 flex-wrap mb-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "min-width: 300px;");
        builder.AddMarkupContent(4, "<label class=\"form-label mb-1 small\" for=\"examScheduleExamInput\">Examination</label>\r\n            ");
        // The change goes to ExamChangedAsync, which stores the id and calls LoadAsync. No value
        // expression is passed, so the combo is not tied to a field.
        AddCombo(builder, 5, ExamChoices, "Display", "Id", "examScheduleExamInput",
            "#pick the examination", "required-field",
            examId, EventCallback.Factory.Create<int>(this, ExamChangedAsync), null);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "min-width: 260px;");
        builder.AddMarkupContent(8, "<label class=\"form-label mb-1 small\" for=\"examScheduleClassInput\">Class</label>\r\n            ");
        AddCombo(builder, 9, ClassChoices, "Display", "Id", "examScheduleClassInput",
            "#pick the class", "required-field",
            classId, EventCallback.Factory.Create<int>(this, ClassChangedAsync), null);
        builder.CloseElement();

        // Shows the picked examination's date span. A missing EndDate is shown as "onwards".
        var exam = PickedExam;
        if (exam != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "small text-muted pb-2");
            builder.AddAttribute(12, "id", "examScheduleDates");
            builder.AddContent(13, exam.Name);
            builder.AddContent(14, ": ");
            builder.AddContent(15, exam.StartDate.ToString("dd-MMM-yyyy"));
            builder.AddContent(16, exam.EndDate.HasValue ? $" to {exam.EndDate.Value:dd-MMM-yyyy}" : " onwards");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
    private void RenderSheet(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edu-sheet");
        builder.AddAttribute(2, "id", "examScheduleSheet");
        // Nine column widths, in the same order as SheetHead's cells and each row's editors.
        builder.AddAttribute(3, "style",
            "--edu-sheet-columns: 34px minmax(220px, 2fr) 150px 170px 100px 100px 100px 100px 40px;");
        builder.AddMarkupContent(4, SheetHead);
        // Row numbers start at 1 and go into each editor's input id, so the ids follow list
        // position rather than the paper.
        int row = 0;
        foreach (var paper in papers)
        {
            row++;
            builder.OpenRegion(5);
            RenderPaperRow(builder, paper, row);
            builder.CloseRegion();
        }
        // Shown inside the sheet under the header when the list is empty, including after every
        // row is removed.
        if (papers.Count == 0)
            AddEmptyState(builder, 6,
                "This class has no papers in the examination yet - add them one by one, or add all the class's subjects at once.",
                "examScheduleNoPapers");
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex gap-2 mt-2 flex-wrap align-items-center");

        builder.OpenComponent<AddRowButton>(9);
        builder.AddComponentParameter(10, "Text", "Add paper");
        builder.AddComponentParameter(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddPaper));
        builder.AddComponentParameter(12, "Title", "Add a paper");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(13);
        builder.AddComponentParameter(14, "Text", "Add the class's subjects");
        builder.AddComponentParameter(15, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(16, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        builder.AddComponentParameter(17, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddClassSubjects));
        builder.AddComponentParameter(18, "Id", "examScheduleAddSubjects");
        // Computed on each render from the in-memory list, so it counts unsaved rows. It is
        // disabled when every class subject already has a row, and also when the class has no
        // subjects.
        builder.AddComponentParameter(19, "Enabled",
            classSubjectIds.Any(id => papers.All(p => p.SubjectId != id)));
        builder.AddComponentParameter(20, "title",
            "Adds a paper for each subject of the class that is not listed yet, a day apart");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(21);
        builder.AddComponentParameter(22, "Text", "Save schedule");
        builder.AddComponentParameter(23, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(24, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Greys the button while SaveAsync runs; SaveAsync also checks the flag itself.
        builder.AddComponentParameter(25, "Enabled", !saving);
        builder.AddComponentParameter(26, "Id", "examScheduleSave");
        builder.AddComponentParameter(27, "CssClass", "save-btn ms-auto");
        builder.AddComponentParameter(28, "data-vk-primary", "true");
        builder.AddComponentParameter(29, "title", "Save the class's papers (Ctrl+S)");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(30);
        builder.AddComponentParameter(31, "Text", "Undo");
        builder.AddComponentParameter(32, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(33, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        // Undo calls LoadAsync, the same call made after a picker change and after a successful
        // save.
        builder.AddComponentParameter(34, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(35, "Id", "examScheduleUndo");
        builder.AddComponentParameter(36, "title", "Put back what was saved");
        builder.CloseComponent();

        builder.CloseElement();
    }
    private void RenderPaperRow(RenderTreeBuilder builder, ExamPaper paper, int row)
    {
        // Non-null here, because RenderSheet, the only caller, runs only when PickedExam is set.
        var exam = PickedExam;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edu-sheet-row");
        // Keys each row by its paper object. When a middle row is removed, the remaining editors
        // stay with their own papers instead of shifting onto the next one.
        builder.SetKey(paper);
        builder.OpenElement(2, "span");
        builder.AddContent(3, row);
        builder.CloseElement();

        // The callback writes the chosen id straight into the paper object, so the change lives
        // only in the in-memory list until saved.
        AddCombo(builder, 4, SubjectChoicesFor(paper), "Display", "Id", $"examPaperSubjectInput{row}",
            "#subject", "required-field",
            paper.SubjectId, EventCallback.Factory.Create<int>(this, v => paper.SubjectId = v),
            () => paper.SubjectId);

        builder.OpenRegion(5);
        builder.OpenComponent<AppDateEdit<DateTime>>(0);
        builder.AddComponentParameter(1, "InputId", $"examPaperDateInput{row}");
        builder.AddComponentParameter(2, "ValidationEnabled", (bool?)true);
        // The picker is limited to the examination's dates. A null EndDate leaves it open at the
        // top, and an empty date starts on the first exam day.
        builder.AddComponentParameter(3, "MinDate", (DateTime?)exam.StartDate);
        builder.AddComponentParameter(4, "MaxDate", exam.EndDate);
        builder.AddComponentParameter(5, "DefaultDate", (DateTime?)exam.StartDate);
        builder.AddComponentParameter(6, "Date", paper.ExamDate);
        builder.AddComponentParameter(7, "DateChanged",
            EventCallback.Factory.Create<DateTime>(this, v => paper.ExamDate = v));
        builder.AddComponentParameter(8, "DateExpression", (Expression<Func<DateTime>>)(() => paper.ExamDate));
        builder.CloseComponent();
        builder.CloseRegion();

        // No placeholder or required style is passed, so the session combo keeps the component's
        // defaults for both.
        AddCombo(builder, 6, SessionChoices, "Text", "Value", $"examPaperSessionInput{row}",
            null, null,
            paper.Session, EventCallback.Factory.Create<ExamSession>(this, v => paper.Session = v),
            () => paper.Session);

        builder.OpenRegion(7);
        // Start time is plain text; the "#HH:mm" hint is only placeholder text, and the typed
        // string is stored as-is on the paper.
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", $"examPaperTimeInput{row}");
        builder.AddComponentParameter(2, "NullText", "#HH:mm");
        builder.AddComponentParameter(3, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(4, "Text", paper.StartTime);
        builder.AddComponentParameter(5, "TextChanged",
            EventCallback.Factory.Create<string>(this, v => paper.StartTime = v));
        builder.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => paper.StartTime));
        builder.CloseComponent();
        builder.CloseRegion();

        // Minutes are whole numbers from 0 to 600. The two marks editors below take decimals from
        // 0 to 9999, shown with up to two decimal places.
        AddSpin(builder, 8, 0, 600, null, $"examPaperMinutesInput{row}",
            paper.DurationMinutes, EventCallback.Factory.Create<int>(this, v => paper.DurationMinutes = v),
            () => paper.DurationMinutes);
        AddSpin(builder, 9, 0m, 9999m, "0.##", $"examPaperMaxInput{row}",
            paper.MaxMarks, EventCallback.Factory.Create<decimal>(this, v => paper.MaxMarks = v),
            () => paper.MaxMarks);
        AddSpin(builder, 10, 0m, 9999m, "0.##", $"examPaperPassInput{row}",
            paper.PassingMarks, EventCallback.Factory.Create<decimal>(this, v => paper.PassingMarks = v),
            () => paper.PassingMarks);

        builder.OpenComponent<RowRemoveButton>(11);
        // Only drops the object from the in-memory list; the database is touched only when the
        // shortened list is saved.
        builder.AddComponentParameter(12, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => papers.Remove(paper)));
        builder.AddComponentParameter(13, "Title", "Remove the paper");
        builder.CloseComponent();

        builder.CloseElement();
    }
    /// <summary>
    /// Reads allPapers as last loaded, so rows added or changed in the sheet appear here only after
    /// a save and reload.
    /// </summary>
    private void RenderWholeExam(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"mt-4 mb-2\"><strong>Whole examination</strong> <span class=\"small text-muted\">- every class's papers</span></div>");
        if (allPapers.Count == 0)
        {
            AddEmptyState(builder, 1, "No class has a paper in this examination yet.", "examScheduleAllEmpty");
            return;
        }
        builder.OpenComponent<StandardGrid<ExamPaper>>(2);
        builder.AddComponentParameter(3, "Items", (IReadOnlyList<ExamPaper>)allPapers);
        // The grid's refresh button calls LoadAsync, the same call as Undo.
        builder.AddComponentParameter(4, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(5, "FocusedRowEnabled", false);
        // Null-conditional access lets a paper without a loaded class or subject still produce a
        // search string, with those parts empty.
        builder.AddComponentParameter(6, "SearchText", new Func<ExamPaper, string>(p =>
            $"{p.Class?.Name} {p.Class?.Code} {p.Subject?.Name} {p.ExamDate:dd-MMM-yyyy} {ExamRules.Label(p.Session)}"));
        builder.AddComponentParameter(7, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(0);
            columns.AddComponentParameter(1, "VisibleIndex", 0);
            // The "Class.Name" and "Subject.Name" paths depend on LoadDataAsync including both
            // navigations for allPapers.
            columns.AddComponentParameter(2, "FieldName", "Class.Name");
            columns.AddComponentParameter(3, "Caption", "Class");
            columns.AddComponentParameter(4, "MinWidth", 160);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(5);
            columns.AddComponentParameter(6, "VisibleIndex", 1);
            columns.AddComponentParameter(7, "FieldName", "Subject.Name");
            columns.AddComponentParameter(8, "Caption", "Subject");
            columns.AddComponentParameter(9, "MinWidth", 180);
            columns.CloseComponent();

            columns.OpenComponent<DateColumn>(10);
            columns.AddComponentParameter(11, "VisibleIndex", 2);
            columns.AddComponentParameter(12, "FieldName", "ExamDate");
            columns.AddComponentParameter(13, "Caption", "Date");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(14);
            columns.AddComponentParameter(15, "VisibleIndex", 3);
            columns.AddComponentParameter(16, "FieldName", "Session");
            columns.AddComponentParameter(17, "Caption", "Session");
            columns.AddComponentParameter(18, "Width", "150px");
            // Shows the session's label from ExamRules instead of the raw enum name, matching the
            // search text and the sheet's combo.
            columns.AddComponentParameter(19, "CellDisplayTemplate",
                (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => text =>
                    text.AddContent(0, ExamRules.Label(((ExamPaper)cell.DataItem).Session))));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(20);
            columns.AddComponentParameter(21, "VisibleIndex", 4);
            columns.AddComponentParameter(22, "FieldName", "StartTime");
            columns.AddComponentParameter(23, "Caption", "Time");
            columns.AddComponentParameter(24, "Width", "90px");
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(25);
            columns.AddComponentParameter(26, "VisibleIndex", 5);
            columns.AddComponentParameter(27, "FieldName", "DurationMinutes");
            columns.AddComponentParameter(28, "Caption", "Minutes");
            columns.AddComponentParameter(29, "Width", "100px");
            columns.AddComponentParameter(30, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(31);
            columns.AddComponentParameter(32, "VisibleIndex", 6);
            columns.AddComponentParameter(33, "FieldName", "MaxMarks");
            columns.AddComponentParameter(34, "Caption", "Max marks");
            columns.AddComponentParameter(35, "Width", "110px");
            columns.AddComponentParameter(36, "DisplayFormat", "0.##");
            columns.AddComponentParameter(37, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(38);
            columns.AddComponentParameter(39, "VisibleIndex", 7);
            columns.AddComponentParameter(40, "FieldName", "PassingMarks");
            columns.AddComponentParameter(41, "Caption", "Pass marks");
            columns.AddComponentParameter(42, "Width", "110px");
            columns.AddComponentParameter(43, "DisplayFormat", "0.##");
            columns.AddComponentParameter(44, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }
    /// <summary>
    /// The region lets callers pass a single sequence number while the fixed numbers inside stay
    /// unique.
    /// </summary>
    private static void AddEmptyState(RenderTreeBuilder builder, int sequence, string text, string id)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EmptyState>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Id", id);
        builder.CloseComponent();
        builder.CloseRegion();
    }
    /// <summary>
    /// Wraps a DevExpress combo in its own region, so each call costs the caller one sequence
    /// number. NullText, CssClass and ValueExpression are only set when given, so a null leaves the
    /// component's default in place. Search matches entries that begin with the typed text.
    /// </summary>
    private static void AddCombo<TData, TValue>(RenderTreeBuilder builder, int sequence, IEnumerable<TData> data,
        string textField, string valueField, string inputId, string nullText, string cssClass,
        TValue value, EventCallback<TValue> valueChanged, Expression<Func<TValue>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxComboBox<TData, TValue>>(0);
        builder.AddComponentParameter(1, "Data", data);
        builder.AddComponentParameter(2, "TextFieldName", textField);
        builder.AddComponentParameter(3, "ValueFieldName", valueField);
        builder.AddComponentParameter(4, "InputId", inputId);
        if (nullText != null)
            builder.AddComponentParameter(5, "NullText", nullText);
        builder.AddComponentParameter(6, "ValidationEnabled", (bool?)false);
        if (cssClass != null)
            builder.AddComponentParameter(7, "CssClass", cssClass);
        builder.AddComponentParameter(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(9, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(10, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(11, "SearchFilterCondition", ListSearchFilterCondition.BeginsWith);
        builder.AddComponentParameter(12, "Value", value);
        builder.AddComponentParameter(13, "ValueChanged", valueChanged);
        if (valueExpression != null)
            builder.AddComponentParameter(14, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }
    /// <summary>
    /// Wraps a DevExpress spin editor in its own region, with the spin buttons hidden. Unlike
    /// AddCombo, the value expression is always passed and DisplayFormat is the only optional
    /// parameter.
    /// </summary>
    private static void AddSpin<T>(RenderTreeBuilder builder, int sequence, T min, T max, string displayFormat,
        string inputId, T value, EventCallback<T> valueChanged, Expression<Func<T>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxSpinEdit<T>>(0);
        builder.AddComponentParameter(1, "MinValue", min);
        builder.AddComponentParameter(2, "MaxValue", max);
        if (displayFormat != null)
            builder.AddComponentParameter(3, "DisplayFormat", displayFormat);
        builder.AddComponentParameter(4, "ShowSpinButtons", false);
        builder.AddComponentParameter(5, "InputId", inputId);
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", valueChanged);
        builder.AddComponentParameter(10, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }
    //===============================================
    protected override async Task OnStartAsync(EducationDbContext context)
    {
        // Takes an active examination. Unpublished ones sort first because false orders before
        // true; ties go to the latest start date. Example: active A published and B unpublished
        // gives B, whatever their dates. With no active examination, examId stays 0.
        examId = (await context.Exams.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.IsPublished).ThenByDescending(e => e.StartDate).FirstOrDefaultAsync())?.Id ?? 0;
    }
    //===============================================
    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        // Loads inactive exams too, because the picker must still show an inactive examination
        // that is already picked.
        exams = await context.Exams.AsNoTracking()
            .OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id).ToListAsync();
        subjects = await context.Subjects.AsNoTracking().OrderBy(s => s.Code).ToListAsync();
        // The pass percent comes from the settings FeeRules loads, so new papers follow the
        // current setting.
        var settings = await FeeRules.SettingsAsync(context);
        passPercent = settings.PassPercent;
        // Ordered by date, then session, then class level and code, so a day's papers group by
        // session with classes in level order.
        allPapers = examId == 0 ? []
            : await context.ExamPapers.AsNoTracking()
                .Include(p => p.Class).Include(p => p.Subject)
                .Where(p => p.ExamId == examId)
                .OrderBy(p => p.ExamDate).ThenBy(p => p.Session).ThenBy(p => p.Class.Level)
                .ThenBy(p => p.Class.Code).ToListAsync();
        // With no examination or no class, both class lists are cleared, so the sheet and the
        // add-subjects check do not keep another class's rows.
        if (examId == 0 || classId == 0)
        {
            papers = [];
            classSubjectIds = [];
            return;
        }
        classSubjectIds = await context.ClassSubjects.AsNoTracking()
            .Where(s => s.ClassId == classId)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Id).Select(s => s.SubjectId)
            .ToListAsync();
        // Saved papers come back in SortOrder then date order; papers added before saving stay at
        // the end of the list until a reload.
        papers = await context.ExamPapers.AsNoTracking()
            .Where(p => p.ExamId == examId && p.ClassId == classId)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.ExamDate).ToListAsync();
    }
    //===============================================
    private Task ExamChangedAsync(int id)
    {
        // classId is kept, so switching examinations loads the same class's papers for the new
        // one.
        examId = id;
        return LoadAsync();
    }
    private Task ClassChangedAsync(int id)
    {
        classId = id;
        return LoadAsync();
    }
    /// <summary>Pass marks default to the settings' pass percent of the max, rounded.</summary>
    private decimal PassOf(decimal max) => FeeRules.Round(max * passPercent / 100m);
    /// <summary>Queues one more paper - the class's next exam day, no subject picked yet.</summary>
    private void AddPaper()
    {
        var exam = PickedExam;
        if (exam == null)
            return;
        // SubjectId and Session stay at their defaults, so the user picks the subject; the date
        // skips days that already hold a morning paper.
        papers.Add(new ExamPaper
        {
            ExamId = examId,
            ClassId = classId,
            ExamDate = NextFreeDay(exam),
            StartTime = "10:00",
            MaxMarks = 100,
            PassingMarks = PassOf(100)
        });
    }
    /// <summary>
    /// Queues a morning paper for every subject of the class not listed yet, each on
    /// the next day none of its morning papers holds.
    /// </summary>
    private void AddClassSubjects()
    {
        var exam = PickedExam;
        if (exam == null)
            return;
        // ToList fixes the set of missing subjects before any paper is added. Each new paper is a
        // morning paper, so the next NextFreeDay call sees it and moves on. Example: starting on a
        // Friday with no morning papers gives Friday, Saturday, then Monday.
        foreach (int subjectId in classSubjectIds
                     .Where(id => papers.All(p => p.SubjectId != id)).ToList())
        {
            papers.Add(new ExamPaper
            {
                ExamId = examId,
                ClassId = classId,
                SubjectId = subjectId,
                ExamDate = NextFreeDay(exam),
                Session = ExamSession.Forenoon,
                StartTime = "10:00",
                MaxMarks = 100,
                PassingMarks = PassOf(100)
            });
        }
    }
    /// <summary>The first exam day, Sundays skipped, not already holding one of the class's morning papers.</summary>
    private DateTime NextFreeDay(Exam exam)
    {
        // Compares dates without time and counts only Forenoon papers; afternoon papers on a day
        // do not make it taken. EndDate is not read here.
        var day = exam.StartDate.Date;
        while (day.DayOfWeek == DayOfWeek.Sunday
               || papers.Any(p => p.ExamDate.Date == day && p.Session == ExamSession.Forenoon))
            day = day.AddDays(1);
        return day;
    }
    private async Task SaveAsync()
    {
        // Nothing is saved without both ids, and a save already running blocks a second one.
        if (saving || examId == 0 || classId == 0)
            return;
        saving = true;
        try
        {
            // Each save gets its own context from the factory, which is disposed when the method
            // leaves.
            await using var context = await DbFactory.CreateDbContextAsync();
            // A non-null result is a message to show. The list is then left untouched and not
            // reloaded, so the user can correct it and save again.
            string problem = await ExamRules.SaveScheduleAsync(
                context, examId, classId, papers);
            if (problem != null)
            {
                Toast(problem, ToastRenderStyle.Danger);
                return;
            }
            // The count is the in-memory list as sent, including rows added since the last load.
            Toast($"Schedule saved: {papers.Count} paper(s) for "
                  + $"{Classes.FirstOrDefault(c => c.Id == classId)?.Name}.",
                ToastRenderStyle.Success);
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost exception's message, which is usually the
            // more specific one for database errors.
            Toast("The schedule could not be saved: " + ex.GetBaseException().Message,
                ToastRenderStyle.Danger);
            // Skips the reload, so the user's unsaved rows stay on screen after a failed save.
            return;
        }
        finally
        {
            // Cleared on every path before the reload below, so the Save button is enabled again
            // when the sheet re-renders.
            saving = false;
        }
        // Runs only after a successful save; it calls LoadAsync as Undo does.
        await LoadAsync();
    }
    /// <summary>
    /// Success toasts stay 4 seconds; danger and any other style stay 9 seconds, giving longer to
    /// read an error.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) => Toasts.ShowToast(new ToastOptions
    {
        Title = "Exam Schedule",
        Text = text,
        RenderStyle = style,
        DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9)
    });
    //===============================================
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Makes the page interactive without prerendering; the class is applied to the page
        /// through the [NoPrerenderMode] attribute.
        /// </summary>
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
