using Best.Core.Components;
using Best.Core.Components.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>Results of an examination: every student of a class with the marks per paper, the total,
/// the grade and pass/fail. Publishing the results of an examination needs every class of it fully
/// marked, or it does not happen at all.</summary>
public partial class ResultsPage : EduViewPage
{
    List<Exam> exams = [];
    List<int> classIdsWithPapers = [];
    List<StudentResult> results = [];
    List<string> PaperNames = [];
    int examId;
    int classId;
    bool busy;

    [Inject] private IToastNotificationService Toasts { get; set; } = default!;

    /// <summary>The active examinations - and the picked one even when it is no longer active -
    /// with the latest examination on top.</summary>
    IEnumerable<Exam> ExamChoices => exams.Where(e => e.IsActive || e.Id == examId);

    /// <summary>Only the classes whose papers the examination has been scheduled on: there is
    /// nothing to grade for the rest.</summary>
    IEnumerable<SchoolClass> ClassChoices => Classes.Where(c => classIdsWithPapers.Contains(c.Id));

    int Passed => results.Count(r => r.Complete && r.Passed);
    int Failed => results.Count(r => r.Complete && !r.Passed);
    int Awaited => results.Count(r => !r.Complete);

    /// <summary>
    /// Pass % counts only complete results; e.g. 18 passed and 6 failed give 75, with awaited
    /// results left out. No complete result gives 0 rather than a division by zero.
    /// </summary>
    decimal PassPercent => Passed + Failed == 0
        ? 0
        : Math.Round((decimal)Passed * 100 / (Passed + Failed), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The average covers complete results only; with none it is 0.
    /// </summary>
    decimal AveragePercent => Math.Round(
        results.Where(r => r.Complete).Select(r => r.Percent).DefaultIfEmpty(0).Average(),
        2, MidpointRounding.AwayFromZero);

    /// <summary>The mark of a student in the paper in that column; null when the student did not
    /// sit it - blank in the grid instead of a default zero.</summary>
    static PaperMark? MarkOf(StudentResult result, int index) =>
        index < result.Papers.Count ? result.Papers[index] : null;

    /// <summary>The report card page of the student for the picked examination.</summary>
    string ReportCardUrl(StudentResult result) =>
        $"/education/results/print/{examId}/{result.Student.Id}";

    /// <summary>The picked examination, or null.</summary>
    Exam? PickedExam => exams.FirstOrDefault(e => e.Id == examId);

    protected override async Task OnStartAsync(EducationDbContext context)
    {
        // Opens on an active examination, unpublished ones before published, and among them the
        // latest start date; 0 when none is active.
        examId = (await context.Exams.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.IsPublished)
            .ThenByDescending(e => e.StartDate)
            .FirstOrDefaultAsync())?.Id ?? 0;
    }

    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        exams = await context.Exams.AsNoTracking()
            .OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id).ToListAsync();
        // No examination picked means no classes to offer.
        classIdsWithPapers = examId == 0
            ? []
            : await context.ExamPapers.AsNoTracking()
                .Where(p => p.ExamId == examId)
                .Select(p => p.ClassId).Distinct().ToListAsync();
        // A class left from another examination drops out of the pick.
        if (!classIdsWithPapers.Contains(classId))
        {
            classId = 0;
        }
        // Results are fetched only with both an examination and a class picked; otherwise the grid
        // stays empty.
        results = examId == 0 || classId == 0
            ? []
            : await ExamRules.ResultsAsync(context, examId, classId);
        // Every student carries the papers of the schedule, same order, same subjects.
        PaperNames = results.Count == 0
            ? []
            : results[0].Papers.Select(p => p.Subject).ToList();
    }

    private Task ExamChangedAsync(int id)
    {
        examId = id;
        return LoadAsync();
    }

    private Task ClassChangedAsync(int id)
    {
        classId = id;
        return LoadAsync();
    }

    /// <summary>Between the two readings: published results are the release gate for the report
    /// cards and the mark sheets. Taking them back is always possible; publishing needs every
    /// class of the examination fully marked.</summary>
    private async Task TogglePublishAsync()
    {
        // The busy flag drops a second click while a flip is still saving, so one press flips the
        // flag once.
        if (busy || examId == 0)
        {
            return;
        }
        busy = true;
        try
        {
            // A fresh context per flip, so the change is saved apart from the page's loading
            // context.
            await using var context = await DbFactory.CreateDbContextAsync();
            var exam = await context.Exams.FirstOrDefaultAsync(e => e.Id == examId);
            if (exam is null)
            {
                Toast("That examination does not exist any more.", ToastRenderStyle.Danger);
                return;
            }

            // Withdrawing needs no check: a published examination can always be taken back.
            if (exam.IsPublished)
            {
                exam.IsPublished = false;
                await Stamp(exam, context);
                Toast($"The results of {exam.Name} are no longer published.", ToastRenderStyle.Success);
            }
            else
            {
                // Publishing takes the list as a whole: an examination is published only when every
                // class of it is fully marked.
                var schedule = await context.ExamPapers.AsNoTracking()
                    .Where(p => p.ExamId == examId).Select(p => p.ClassId).Distinct().ToListAsync();
                // An examination without any scheduled paper is refused: publishing with an empty
                // schedule would release results for no class at all.
                if (schedule.Count == 0)
                {
                    Toast($"{exam.Name} has no papers yet - there is nothing to publish.", ToastRenderStyle.Danger);
                    return;
                }
                // One class with any awaited result stops the whole publish before the flag is
                // set, so nothing is saved; e.g. 2 awaited in one class of five keeps all five
                // unpublished.
                foreach (var id in schedule)
                {
                    var grid = await ExamRules.ResultsAsync(context, examId, id);
                    var awaited = grid.Count(r => !r.Complete);
                    if (awaited > 0)
                    {
                        // The class name comes from the loaded class list; a class not in it reads
                        // as "a class".
                        var schoolClass = Classes.FirstOrDefault(c => c.Id == id)?.Name ?? "a class";
                        Toast($"Not published: {awaited} result(s) of {schoolClass} are still awaited - " +
                              "type the remaining marks (or mark them absent) under Marks first.", ToastRenderStyle.Danger);
                        return;
                    }
                }

                exam.IsPublished = true;
                await Stamp(exam, context);
                Toast($"The results of {exam.Name} are published - mark sheets can now be issued under Certificates.", ToastRenderStyle.Success);
            }
        }
        catch (Exception ex)
        {
            // The innermost exception's message is the one shown.
            Toast($"The examination could not be changed: {ex.GetBaseException().Message}", ToastRenderStyle.Danger);
            return;
        }
        finally
        {
            busy = false;
        }

        // Reload only after busy is cleared and only on success, so the badge and button text
        // follow the saved flag.
        await LoadAsync();
    }

    /// <summary>One place for every publish flip: the stamp, the author and the save.</summary>
    private async Task Stamp(Exam exam, EducationDbContext context)
    {
        exam.UpdatedUtc = DateTime.UtcNow;
        exam.UpdatedBy = await SignedInUserAsync();
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Success toasts stay 4 seconds, every other style 9, so failures stay up longer to be read.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) => Toasts.ShowToast(new ToastOptions
    {
        Title = "Results",
        Text = text,
        RenderStyle = style,
        DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9)
    });
}
