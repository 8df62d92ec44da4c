/*
 * A marks-entry page: the user picks an examination, then a class that has papers in it, then one
 * paper, and types each student's marks, absence and remarks on a sheet. Each picker change sets
 * its id and calls the inherited LoadAsync. LoadDataAsync then narrows each list by the choice
 * above it, resets ids that no longer fit, and rebuilds the rows from students and stored marks.
 * Edits change MarkRow objects in place until SaveAsync sends every row to
 * ExamRules.SaveMarksAsync and reloads. Undo reloads without saving, which throws the edits away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Components.Rendering;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// The page needs the "PageAccess" policy, and it renders with the mode supplied by the nested
/// attribute class at the bottom of this class.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/marks")]
[MarksPage.InteractiveNoPrerenderMode]
public class MarksPage : EduViewPage
{
    /// <summary>
    /// Every exam, newest start date first; ExamChoices filters this for the picker.
    /// </summary>
    private List<Exam> exams = [];
    /// <summary>
    /// Ids of classes with at least one paper in the selected exam; this list is empty while examId
    /// is 0.
    /// </summary>
    private List<int> classIdsWithPapers = [];
    private List<PaperChoice> paperChoices = [];
    /// <summary>
    /// The selected paper. It is null until a paper is chosen and found, and while null the sheet
    /// is not drawn and SaveAsync does nothing.
    /// </summary>
    private ExamPaper? paper;
    /// <summary>
    /// In all three ids, 0 means nothing is chosen.
    /// </summary>
    private int examId;
    private int classId;
    private int paperId;
    /// <summary>
    /// Whether the selected exam is published; when true, the sheet shows a warning badge.
    /// </summary>
    private bool published;
    /// <summary>
    /// True while SaveAsync runs; it disables the Save button and makes a repeated call return at
    /// once.
    /// </summary>
    private bool saving;

    /// <summary>The sheet - one student a row, in roll order; the students who sat the paper but have left the rolls stay on it.</summary>
    private List<MarkRow> rows = [];

    [Inject] private IToastNotificationService Toasts { get; set; } = null!;

    /// <summary><c>Still to be keyed</c> right now - what the invigilator sees drop to zero as the sheet is filled.</summary>
    private int Remaining => rows.Count(r => !r.Absent && r.Marks == null);

    /// <summary>
    /// Inactive exams are hidden, but the selected one stays even if inactive, so the combo box can
    /// still show its text.
    /// </summary>
    private IEnumerable<Exam> ExamChoices =>
        exams.Where(e => e.IsActive || e.Id == examId);

    /// <summary>
    /// Only the inherited classes that have papers in the selected exam are offered.
    /// </summary>
    private IEnumerable<SchoolClass> ClassChoices =>
        Classes.Where(c => classIdsWithPapers.Contains(c.Id));

    /// <summary>
    /// The branches are checked in order: a disabled page shows not-found, then loading shows a
    /// skeleton, then a missing paper or an empty roll shows a message, and otherwise the sheet is
    /// drawn.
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
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Marks")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Marks");
        builder.CloseComponent();
        // The head and every row share one grid, whose columns come from the --edu-sheet-columns
        // variable set on the sheet element.
        builder.AddMarkupContent(6, "<style>\r\n    .edu-sheet .edu-sheet-row { display: grid; grid-template-columns: var(--edu-sheet-columns); gap: .5rem; align-items: center; padding: .2rem 0; }\r\n    .edu-sheet .edu-sheet-head { font-weight: 600; font-size: .85rem; border-bottom: 1px solid var(--bs-border-color); padding-bottom: .35rem; margin-bottom: .2rem; }\r\n    .edu-sheet { overflow-x: auto; }\r\n    .edu-sheet .edu-sheet-row > * { min-width: 0; }\r\n</style>\r\n\r\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "p-3");
        builder.AddAttribute(9, "id", "marksPage");
        builder.AddAttribute(10, "data-vk-autofocus", "true");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex align-items-end gap-3 flex-wrap mb-3");
        // Each picker gets its own outer sequence number, and RenderPicker opens a region so its
        // inner numbers can start again at 0.
        RenderPicker(builder, 13, "280px", "marksExamInput", "Examination", ExamChoices, "Display", examId,
            ExamChangedAsync, "#pick the examination");
        RenderPicker(builder, 14, "240px", "marksClassInput", "Class", ClassChoices, "Display", classId,
            ClassChangedAsync, "#a class with papers");
        RenderPicker(builder, 15, "300px", "marksPaperInput", "Paper", paperChoices, "Text", paperId,
            PaperChangedAsync, "#the subject");
        builder.CloseElement();

        if (Loading)
        {
            builder.OpenComponent<Skeleton>(16);
            builder.AddComponentParameter(17, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(18, "Count", 1);
            builder.CloseComponent();
        }
        else if (paper == null)
        {
            builder.OpenComponent<EmptyState>(19);
            // The "no papers" text shows only when both an exam and a class are chosen and the
            // paper list is empty; otherwise the user is asked to pick.
            builder.AddComponentParameter(20, "Text", examId > 0 && classId > 0 && paperChoices.Count == 0
                ? "This class has no papers in the examination - add them under Exam Schedule."
                : "Pick the examination, the class and the paper to type its marks.");
            builder.AddComponentParameter(21, "Id", "marksPick");
            builder.CloseComponent();
        }
        else if (rows.Count == 0)
        {
            builder.OpenComponent<EmptyState>(22);
            builder.AddComponentParameter(23, "Text", "This class has no students on its rolls.");
            builder.AddComponentParameter(24, "Id", "marksNoStudents");
            builder.CloseComponent();
        }
        else
        {
            RenderSheet(builder, 25, paper);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one labelled combo box whose value is the item's Id. ValueChanged is wired to the
    /// given handler, which sets the id and reloads. The clear button is never shown, and typing
    /// filters to items whose text starts with the input.
    /// </summary>
    private void RenderPicker<TItem>(RenderTreeBuilder builder, int sequence, string minWidth, string inputId, string label,
        IEnumerable<TItem> data, string textField, int value, Func<int, Task> changed, string nullText)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", $"min-width: {minWidth};");
        builder.AddMarkupContent(2, $"<label class=\"form-label mb-1 small\" for=\"{inputId}\">{label}</label>");
        builder.OpenComponent<DxComboBox<TItem, int>>(3);
        builder.AddComponentParameter(4, "Data", data);
        builder.AddComponentParameter(5, "TextFieldName", textField);
        builder.AddComponentParameter(6, "ValueFieldName", "Id");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, changed));
        builder.AddComponentParameter(9, "InputId", inputId);
        builder.AddComponentParameter(10, "NullText", nullText);
        builder.AddComponentParameter(11, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(12, "CssClass", "required-field");
        builder.AddComponentParameter(13, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(14, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(15, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(16, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSheet(RenderTreeBuilder builder, int sequence, ExamPaper current)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center gap-3 flex-wrap mb-2");
        builder.AddAttribute(2, "id", "marksSummary");
        builder.OpenElement(3, "strong");
        builder.AddContent(4, current.Subject?.Name);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        // The "0.##" format drops needless decimals, so 100 shows as "100", 33.5 as "33.5" and
        // 33.333 as "33.33".
        builder.AddContent(6, $"out of {current.MaxMarks.ToString("0.##")}, pass {current.PassingMarks.ToString("0.##")}");
        builder.CloseElement();
        // Each row is exactly one of absent, entered, or not absent with no marks, so the three
        // badges add up to the row count; for example, 30 rows with 25 entered and 2 absent leave
        // Remaining 3 in the danger tone.
        RenderBadge(builder, 7, BadgeTone.Info, $"Entered {rows.Count(r => !r.Absent && r.Marks != null)}", "marksEntered");
        RenderBadge(builder, 8, BadgeTone.Muted, $"Absent {rows.Count(r => r.Absent)}", "marksAbsent");
        RenderBadge(builder, 9, Remaining == 0 ? BadgeTone.Ok : BadgeTone.Danger, $"Remaining {Remaining}", "marksRemaining");
        if (published)
            RenderBadge(builder, 10, BadgeTone.Warn, "Results are published - a change here changes them", "marksPublished");
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "edu-sheet");
        builder.AddAttribute(13, "id", "marksSheet");
        builder.AddAttribute(14, "style", "--edu-sheet-columns: 110px 90px minmax(200px, 2fr) 130px 110px minmax(180px, 2fr);");
        builder.AddMarkupContent(15, "<div class=\"edu-sheet-row edu-sheet-head\"><span>Admission no</span><span>Roll</span><span>Name</span><span>Marks</span><span>Absent</span><span>Remarks</span></div>");
        // The index is 1-based and only builds unique input ids such as marksInput1.
        int index = 0;
        foreach (MarkRow row in rows)
        {
            index++;
            // Every row uses the same sequence number; RenderRow's region and its key on StudentId
            // let the diff match rows by student, not by position.
            RenderRow(builder, 16, row, index, current);
        }
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex gap-2 mt-3");
        builder.OpenComponent<DxButton>(19);
        builder.AddComponentParameter(20, "Text", "Save marks");
        builder.AddComponentParameter(21, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(22, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddComponentParameter(23, "Enabled", !saving);
        builder.AddComponentParameter(24, "Id", "marksSave");
        builder.AddComponentParameter(25, "CssClass", "save-btn");
        builder.AddComponentParameter(26, "data-vk-primary", "true");
        builder.AddComponentParameter(27, "title", "Save the marks sheet (Ctrl+S)");
        builder.CloseComponent();
        builder.OpenComponent<DxButton>(28);
        builder.AddComponentParameter(29, "Text", "Undo");
        builder.AddComponentParameter(30, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(31, "RenderStyleMode", ButtonRenderStyleMode.Outline);
        // Undo simply reloads from the database, dropping every unsaved edit on the sheet.
        builder.AddComponentParameter(32, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(33, "Id", "marksUndo");
        builder.AddComponentParameter(34, "title", "Put back what was saved");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseRegion();
    }

    private static void RenderBadge(RenderTreeBuilder builder, int sequence, BadgeTone tone, string text, string id)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<StatusBadge>(0);
        builder.AddComponentParameter(1, "Tone", tone);
        builder.AddComponentParameter(2, "Text", text);
        builder.AddComponentParameter(3, "Id", id);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one student row; the marks, absent and remarks inputs write straight into the row
    /// object, and nothing reaches the database until Save.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, int sequence, MarkRow row, int index, ExamPaper current)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edu-sheet-row");
        builder.SetKey(row.StudentId);

        builder.OpenElement(2, "span");
        builder.AddContent(3, row.AdmissionNo);
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddContent(5, row.Roll);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        // The name turns red only for a present student below the pass mark. A row with null marks
        // is not red, because a comparison with null is false; for example, with pass 35 a mark of
        // 30 is red and a mark of 35 is not.
        builder.AddAttribute(7, "class", !row.Absent && row.Marks < current.PassingMarks ? "text-danger" : null);
        builder.AddContent(8, row.Name);
        builder.CloseElement();

        builder.OpenComponent<DxSpinEdit<decimal?>>(9);
        builder.AddComponentParameter(10, "Value", row.Marks);
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => row.Marks = value));
        // The marks range from 0 to the paper's MaxMarks.
        builder.AddComponentParameter(12, "MinValue", (decimal?)0m);
        builder.AddComponentParameter(13, "MaxValue", (decimal?)current.MaxMarks);
        builder.AddComponentParameter(14, "DisplayFormat", "0.##");
        builder.AddComponentParameter(15, "ShowSpinButtons", false);
        // An absent row's marks input is disabled, and its empty field shows "AB".
        builder.AddComponentParameter(16, "Enabled", !row.Absent);
        builder.AddComponentParameter(17, "InputId", $"marksInput{index}");
        builder.AddComponentParameter(18, "CssClass", "amount-field");
        builder.AddComponentParameter(19, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(20, "NullText", row.Absent ? "AB" : null);
        builder.CloseComponent();

        builder.OpenComponent<DxCheckBox<bool>>(21);
        builder.AddComponentParameter(22, "Checked", row.Absent);
        // Ticking absent also clears the marks, through SetAbsent.
        builder.AddComponentParameter(23, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => SetAbsent(row, on)));
        builder.AddComponentParameter(24, "InputId", $"marksAbsentInput{index}");
        builder.AddComponentParameter(25, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(26, "LabelPosition", LabelPosition.Right);
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Absent")));
        builder.CloseComponent();

        builder.OpenComponent<DxTextBox>(28);
        builder.AddComponentParameter(29, "InputId", $"marksRemarksInput{index}");
        builder.AddComponentParameter(30, "NullText", "#optional");
        builder.AddComponentParameter(31, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(32, "Text", row.Remarks);
        builder.AddComponentParameter(33, "TextChanged", EventCallback.Factory.Create<string>(this, text => row.Remarks = text));
        builder.AddComponentParameter(34, "TextExpression", (Expression<Func<string?>>)(() => row.Remarks));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Picks the default exam among the active ones: unpublished before published (false sorts
    /// first), then the latest start date. If no exam is active, it stays 0.
    /// </summary>
    protected override async Task OnStartAsync(EducationDbContext context)
    {
        examId = (await context.Exams.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.IsPublished).ThenByDescending(e => e.StartDate)
            .FirstOrDefaultAsync())?.Id ?? 0;
    }

    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        exams = await context.Exams.AsNoTracking()
            .OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id).ToListAsync();
        // The "== true" makes this false when examId matches no exam, for example when it is 0.
        published = exams.FirstOrDefault(e => e.Id == examId)?.IsPublished == true;

        classIdsWithPapers = examId == 0 ? [] : await context.ExamPapers.AsNoTracking()
            .Where(p => p.ExamId == examId).Select(p => p.ClassId).Distinct().ToListAsync();
        // This drops a class that has no papers in the newly chosen exam, so a stale class never
        // filters the paper list.
        if (classIdsWithPapers.Contains(classId) == false) classId = 0;

        // Subject is included because both the paper labels and the sheet summary show its name.
        List<ExamPaper> papers = classId == 0 ? [] : await context.ExamPapers.AsNoTracking()
            .Include(p => p.Subject)
            .Where(p => p.ExamId == examId && p.ClassId == classId)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.ExamDate)
            .ToListAsync();
        // Each label is the subject name, the exam date as dd-MMM-yyyy, and the session label from
        // ExamRules.
        paperChoices = papers.Select(p => new PaperChoice(p.Id,
                $"{p.Subject?.Name} - {p.ExamDate:dd-MMM-yyyy}, {ExamRules.Label(p.Session)}"))
            .ToList();

        // If the chosen paper is not among this exam and class's papers, the paper choice and the
        // sheet are both cleared.
        paper = papers.FirstOrDefault(p => p.Id == paperId);
        if (paper == null) { paperId = 0; rows = []; return; }

        // The class's students in their roll order, with the students who sat the paper but have left the rolls kept on the list.
        // Filling the list from the class alone would drop those students - they would never be shown again and a save would
        // delete their marks.
        Dictionary<int, StudentMark> marks = await context.Marks.AsNoTracking()
            .Where(m => m.ExamPaperId == paperId)
            .ToDictionaryAsync(m => m.StudentId);
        // The ids of students who already have a mark record for this paper, used in the database
        // filter below.
        List<int> marked = [.. marks.Keys];
        // A student is loaded if still studying in this class, or if they have a mark for this
        // paper whatever their class or status.
        List<Student> students = await context.Students.AsNoTracking()
            .Where(s => (s.ClassId == classId && s.Status == StudentStatus.Studying) || marked.Contains(s.Id))
            .ToListAsync();
        // Students with a roll number come before those without (false sorts first). Shorter
        // trimmed roll numbers come first, so numeric rolls sort by value, then the roll text,
        // then the name; for example, "10", "2" and a blank roll order as "2", "10", blank.
        rows = [.. students
            .OrderBy(s => string.IsNullOrWhiteSpace(s.RollNumber)).ThenBy(s => s.RollNumber?.Trim().Length ?? 0)
                .ThenBy(s => s.RollNumber?.Trim()).ThenBy(s => s.Name)
            .Select(s =>
            {
                // A student with no mark record gets a blank, present row, because the lookup
                // leaves mark null.
                marks.TryGetValue(s.Id, out StudentMark? mark);
                return new MarkRow
                {
                    StudentId = s.Id,
                    AdmissionNo = s.SerialNumber,
                    Roll = s.RollNumber,
                    Name = s.Name,
                    Marks = mark?.MarksObtained,
                    Absent = mark?.IsAbsent == true,
                    Remarks = mark?.Remarks,
                };
            })];
    }

    /// <summary>
    /// A paper belongs to one exam and class, so changing either clears the paper. A changed exam
    /// keeps classId only if LoadDataAsync still finds that class among the exam's papers.
    /// </summary>
    private Task ExamChangedAsync(int id) { examId = id; paperId = 0; return LoadAsync(); }
    private Task ClassChangedAsync(int id) { classId = id; paperId = 0; return LoadAsync(); }
    private Task PaperChangedAsync(int id) { paperId = id; return LoadAsync(); }

    /// <summary>
    /// Marking a student absent clears the marks, so an absent row never carries a score; unticking
    /// does not bring the old value back.
    /// </summary>
    private static void SetAbsent(MarkRow row, bool on)
    {
        row.Absent = on;
        if (on) row.Marks = null;
    }

    private async Task SaveAsync()
    {
        // This stops a second save while one is running and a save with no paper chosen.
        if (saving || paper == null) return;
        saving = true;
        try
        {
            // A fresh context is made for this save and disposed when the try block ends.
            await using EducationDbContext context = await DbFactory.CreateDbContextAsync();
            // Every row is sent, including rows with no marks. A non-null return is a message to
            // show, and in that case the sheet is not reloaded, so the typed values stay for
            // correction.
            string? problem = await ExamRules.SaveMarksAsync(context, paper.Id,
                rows.Select(r => (r.StudentId, r.Marks, r.Absent, r.Remarks)).ToList());
            if (problem != null) { Toast(problem, ToastRenderStyle.Danger); return; }

            Toast($"Marks saved for {paper.Subject?.Name}: {rows.Count(r => !r.Absent && r.Marks != null)} entered, " +
                $"{rows.Count(r => r.Absent)} absent, {Remaining} remaining.", ToastRenderStyle.Success);
        }
        catch (Exception ex)
        {
            // The innermost exception's message is shown. The return skips the reload so the
            // user's entries are kept, and the finally block still clears saving.
            Toast("The marks could not be saved: " + ex.GetBaseException().Message, ToastRenderStyle.Danger);
            return;
        }
        finally { saving = false; }
        // The reload runs only after a successful save, once saving is already false, so the sheet
        // shows what was stored.
        await LoadAsync();
    }

    /// <summary>
    /// Success toasts stay 4 seconds and every other style stays 9.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) => Toasts.ShowToast(new ToastOptions
    {
        Title = "Marks",
        Text = text,
        RenderStyle = style,
        DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9),
    });

    /// <summary>The choice carries its id because the paper is found by it.</summary>
    private sealed record PaperChoice(int Id, string Text);

    /// <summary>
    /// The identity fields are set once at load. Marks, Absent and Remarks are changed in place by
    /// the sheet's inputs and read back by SaveAsync and the counts.
    /// </summary>
    private sealed class MarkRow
    {
        public int StudentId { get; init; }
        public string AdmissionNo { get; init; } = string.Empty;
        public string? Roll { get; init; }
        public string Name { get; init; } = string.Empty;
        public decimal? Marks { get; set; }
        public bool Absent { get; set; }
        public string? Remarks { get; set; }
    }

    /// <summary>
    /// Supplies the render mode for the attribute on MarksPage: interactive, without prerendering.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
