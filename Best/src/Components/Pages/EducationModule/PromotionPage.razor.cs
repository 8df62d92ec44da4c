/*
 * Promotes the students of one class who are still Studying in a chosen academic year into another
 * year, and lets the user mark who is kept back before anything is written. Picking a year or
 * class reloads the rows through LoadAsync, and each row carries the student's result from a
 * suggested exam. Ask checks the target year and, when there are rows, opens the confirm dialog,
 * whose text ConfirmMessage builds from the current rows. PromoteAsync passes the detained student
 * ids to AcademicRules.PromoteAsync, reports the outcome in a toast and reloads, while the busy
 * flag stops a second promotion from starting during a first.
 */
namespace Best.Components.Pages.EducationModule;

using Best.Core.Components.Layout;
using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Education.Services;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

public partial class PromotionPage
{
    [Inject]
    private IToastNotificationService Toasts { get; set; } = null!;

    /// <summary>
    /// One student on the page; Detain is the only settable member, so it is the one value that can
    /// change after load.
    /// </summary>
    private sealed class PromotionRow
    {
        public int StudentId { get; init; }
        public string AdmissionNo { get; init; } = string.Empty;
        public string? Roll { get; init; }
        public string Name { get; init; } = string.Empty;
        public string? Section { get; init; }
        public StudentResult? Result { get; init; }
        public bool Detain { get; set; }
    }

    private List<PromotionRow> rows = [];
    private Exam? suggestionExam;
    private bool suggestionIsFallback;
    private int fromYearId;
    private int toYearId;
    private int classId;
    private bool confirm;
    private bool busy;

    /// <summary>
    /// The from-year is never offered, and an inactive year is listed only while it is the selected
    /// target, so the current choice stays among the options.
    /// </summary>
    private IEnumerable<AcademicYear> ToYearChoices => Years
        .Where(y => y.Id != fromYearId && (y.IsActive || y.Id == toYearId));

    private IEnumerable<SchoolClass> ClassChoices => Classes
        .Where(c => c.IsActive || c.Id == classId);

    private SchoolClass? PickedClass => Classes.FirstOrDefault(c => c.Id == classId);

    /// <summary>
    /// Null when the picked class has no NextClassId or that class is not in Classes;
    /// ConfirmMessage then describes the promoted students as passing out.
    /// </summary>
    private SchoolClass? NextClass => PickedClass is { NextClassId: { } nextId }
        ? Classes.FirstOrDefault(c => c.Id == nextId)
        : null;

    /// <summary>What the confirm dialog says happens - with counts, before anything is written.</summary>
    private string ConfirmMessage
    {
        get
        {
            // For example, 30 rows with 2 marked gives "28 student(s) ... move to ..." followed by
            // "2 are kept back".
            var promoted = rows.Count(r => !r.Detain);
            var detained = rows.Count(r => r.Detain);
            var fromName = Years.FirstOrDefault(y => y.Id == fromYearId)?.Name;
            var toName = Years.FirstOrDefault(y => y.Id == toYearId)?.Name;
            var destination = NextClass is { } next
                ? $"{promoted} student(s) of {PickedClass?.Name} move to {next.Name} in {toName}"
                : $"{promoted} student(s) of {PickedClass?.Name} pass out at the end of {fromName}";
            return detained > 0
                ? $"{destination}; {detained} are kept back in {PickedClass?.Name} for {toName}. Go ahead?"
                : $"{destination}; nobody is kept back. Go ahead?";
        }
    }

    protected override Task OnStartAsync(EducationDbContext context)
    {
        fromYearId = CurrentYearId;
        // The target year defaults to the one after the from-year; if there is none it is 0, which
        // Ask rejects.
        toYearId = YearAfter(fromYearId);
        return Task.CompletedTask;
    }

    private int YearAfter(int yearId)
    {
        var from = Years.FirstOrDefault(y => y.Id == yearId);
        // Picks the earliest year starting after the given one: with years A, B, C starting in
        // that order, A gives B and C gives 0.
        return from is null ? 0 : Years
            .Where(y => y.StartDate > from.StartDate)
            .OrderBy(y => y.StartDate)
            .FirstOrDefault()?.Id ?? 0;
    }

    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        // Cleared first so an early return does not leave an exam from an earlier load on display.
        suggestionExam = null;
        if (classId == 0 || fromYearId == 0)
        {
            rows = [];
            return;
        }
        // The class as it currently stands in the year being promoted from. Students already
        // moved on are not on the rolls any more, so a second run finds nobody - by design.
        var students = await context.Students.AsNoTracking()
            .Include(s => s.Section)
            .Where(s => s.ClassId == classId && s.AcademicYearId == fromYearId
                && s.Status == StudentStatus.Studying)
            .ToListAsync();
        // The result behind the decision: the annual examination, or the final one when the
        // session has an exam after the annual. When the session has nothing of the kind yet -
        // a promotion run at the closing of a year that was never set up as a session - the
        // examination to suggest from is the most recent one published, and every row says
        // which one it is taken from.
        (suggestionExam, suggestionIsFallback) = await ExamRules.PromotionExamAsync(
            context, fromYearId, classId);
        // Keyed by student id, so each student may appear at most once in the results or
        // ToDictionary throws.
        var results = suggestionExam is null ? new Dictionary<int, StudentResult>() : (await ExamRules.ResultsAsync(
                context, suggestionExam.Id, classId))
            .ToDictionary(r => r.Student.Id);
        // Students with a roll number come first, shorter trimmed rolls before longer ones, so "9"
        // sorts before "10". Blank rolls go last, ordered by name.
        rows = [.. students
            .OrderBy(s => string.IsNullOrWhiteSpace(s.RollNumber)).ThenBy(s => s.RollNumber?.Trim().Length ?? 0)
            .ThenBy(s => s.RollNumber?.Trim()).ThenBy(s => s.Name)
            .Select(s =>
            {
                // With no result the row stays null and is not detained; an incomplete result is
                // not detained either.
                results.TryGetValue(s.Id, out var result);
                return new PromotionRow
                {
                    StudentId = s.Id,
                    AdmissionNo = s.SerialNumber,
                    Roll = s.RollNumber,
                    Name = s.Name,
                    Section = s.Section?.Name,
                    Result = result,
                    Detain = result is { Complete: true, Passed: false },
                };
            })];
    }

    private Task FromYearChangedAsync(int id)
    {
        fromYearId = id;
        toYearId = YearAfter(id);
        return LoadAsync();
    }

    private Task ClassChangedAsync(int id)
    {
        classId = id;
        return LoadAsync();
    }

    private void Ask()
    {
        // With no rows the dialog is simply not opened and no message is shown.
        if (toYearId == 0 || toYearId == fromYearId)
        {
            Toast("Pick the academic year to promote into - it must be another year.",
                ToastRenderStyle.Danger);
            return;
        }
        if (rows.Count > 0)
        {
            confirm = true;
        }
    }

    private async Task PromoteAsync()
    {
        // Guards against a second click while a promotion is running.
        if (busy)
        {
            return;
        }
        busy = true;
        try
        {
            PromotionResult? result;
            string? error;
            // The context is disposed before the toast and the reload, so it is not held open
            // longer than the write.
            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                var detained = rows.Where(r => r.Detain).Select(r => r.StudentId).ToList();
                (result, error) = await AcademicRules.PromoteAsync(context, fromYearId, toYearId,
                    classId, detained, await SignedInUserAsync(), Today);
            }
            // The dialog closes whether the promotion succeeded or failed.
            confirm = false;
            if (error is not null || result is null)
            {
                Toast(error ?? "The class could not be promoted.", ToastRenderStyle.Danger);
                return;
            }
            Toast($"{result.Promoted} promoted, {result.Detained} kept back, {result.PassedOut} passed out.",
                ToastRenderStyle.Success);
        }
        catch (Exception ex)
        {
            confirm = false;
            Toast("The class could not be promoted: " + ex.GetBaseException().Message, ToastRenderStyle.Danger);
            // Returning here skips the reload; finally still clears busy.
            return;
        }
        finally
        {
            busy = false;
        }
        // Reached only after a successful promotion, once busy is already cleared.
        await LoadAsync();
    }

    /// <summary>
    /// Danger toasts stay up for 9 seconds and success toasts for 5.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style)
        => Toasts.ShowToast(new ToastOptions
        {
            Title = "Promotion",
            Text = text,
            RenderStyle = style,
            DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 5 : 9),
        });
}
