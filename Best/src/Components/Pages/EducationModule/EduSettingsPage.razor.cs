/*
 * Loads the education settings and the grade scale and, when an accounting service is registered,
 * the items waiting to be posted and recent postings. It then lets the user check and save the
 * settings and grade bands together, or post the pending items to the books. Saving and posting
 * each set a flag so a repeated click is ignored while a run is under way, report the outcome in a
 * toast, and then call LoadAsync to refresh the page.
 */
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.EducationAccounting;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.EducationModule;

public partial class EduSettingsPage : EduViewPage
{
    [Inject] private IToastNotificationService Toasts { get; set; } = null!;

    /// <summary>
    /// Resolved from the service provider on each access, so it is null when no accounting service
    /// is registered; HasAccounting and the accounting steps below depend on that.
    /// </summary>
    private EduAccountingService? Books => Services.GetService<EduAccountingService>();
    private bool HasAccounting => Books is not null;

    private EduSettings settings = new();
    private List<GradeBand> bands = new();
    private List<EduPendingItem> pending = new();
    private List<EduPosting> postings = new();
    /// <summary>
    /// Problems reported by the last posting run; the list built in SettingsProblems is a separate
    /// local that shadows this field.
    /// </summary>
    private List<string> problems = new();
    private bool posting;
    private bool saving;

    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        settings = await FeeRules.SettingsAsync(context);
        bands = await ExamRules.GradeBandsAsync(context);

        // Without accounting, pending and postings keep whatever they held before, which is empty
        // lists on first load.
        if (Books is { } books)
        {
            pending = await books.PendingAsync();
            postings = await books.PostingsAsync(500);
        }
    }

    /// <summary>
    /// The new step has no grade, so SettingsProblems rejects it until a grade is typed or the step
    /// is removed.
    /// </summary>
    private void AddBand() => bands.Add(new GradeBand());

    /// <summary>
    /// Gathers every rule that is broken instead of stopping at the first one; an empty result
    /// means SaveAsync may go ahead.
    /// </summary>
    private List<string> SettingsProblems()
    {
        var problems = new List<string>();
        if (settings.LateFinePerDay < 0 || settings.LateFineMax < 0 || settings.LibraryFinePerDay < 0)
            problems.Add("A fee or fine cannot be negative.");
        if (settings.LibraryLoanDays is < 1 or > 365)
            problems.Add("The library loan days must be between 1 and 365.");
        if (settings.PassPercent is < 0 or > 100)
            problems.Add("The pass mark % must be between 0 and 100.");
        if (bands.Count == 0)
            problems.Add("The grade scale needs at least one step.");
        if (bands.Any(b => string.IsNullOrWhiteSpace(b.Grade)))
            problems.Add("Type the grade on every step of the grade scale (or remove the empty step).");
        // Length is counted after trimming, so " A+ " counts as 2 letters.
        if (bands.Any(b => (b.Grade?.Trim().Length ?? 0) > 10))
            problems.Add("A grade is at most 10 letters.");
        if (bands.Any(b => b.MinPercent is < 0 or > 100))
            problems.Add("The grade scale's percentages must be between 0 and 100.");
        // Rejects, for example, two steps that both start at 60, since the same percentage would
        // then match two grades.
        if (bands.GroupBy(b => b.MinPercent).Any(g => g.Count() > 1))
            problems.Add("Two steps of the grade scale start at the same percentage.");

        (string Name, string Code)[] required =
        {
            ("Cash account", settings.CashHeadCode),
            ("Students (receivable)", settings.ReceivableHeadCode),
            ("Caution deposits (liability)", settings.DepositHeadCode),
            ("Fee income", settings.FeeIncomeHeadCode),
            ("Fines and late fees", settings.FineIncomeHeadCode),
        };
        // Each blank code is reported by name in one message, so a blank cash code and fee income
        // code give "Type the account code of: Cash account, Fee income."
        var missing = required.Where(c => string.IsNullOrWhiteSpace(c.Code)).Select(c => c.Name).ToList();
        if (missing.Count > 0)
            problems.Add("Type the account code of: " + string.Join(", ", missing) + ".");

        // The bank code is length-checked here but is not among the required codes.
        if (new[] { settings.CashHeadCode, settings.ReceivableHeadCode, settings.DepositHeadCode,
                settings.FeeIncomeHeadCode, settings.FineIncomeHeadCode, settings.BankHeadCode }
            .Any(code => (code?.Trim().Length ?? 0) > 20))
            problems.Add("An account code is at most 20 characters.");

        if (settings.CanteenEnabled && string.IsNullOrWhiteSpace(settings.CanteenLocationCode))
            problems.Add("Type the Point Of Sale location code of the canteen.");
        // The length limit applies even while the canteen is disabled.
        if ((settings.CanteenLocationCode?.Trim().Length ?? 0) > 20)
            problems.Add("The canteen's location code is at most 20 characters.");

        return problems;
    }

    private async Task SaveAsync()
    {
        if (saving) return;

        var errors = SettingsProblems();
        if (errors.Count > 0)
        {
            // Only the first three problems are joined into the toast.
            Toast(string.Join(" ", errors.Take(3)), ToastRenderStyle.Danger);
            return;
        }

        saving = true;
        try
        {
            settings.CashHeadCode = settings.CashHeadCode.Trim();
            settings.ReceivableHeadCode = settings.ReceivableHeadCode.Trim();
            settings.DepositHeadCode = settings.DepositHeadCode.Trim();
            settings.FeeIncomeHeadCode = settings.FeeIncomeHeadCode.Trim();
            settings.FineIncomeHeadCode = settings.FineIncomeHeadCode.Trim();
            // A blank location code is stored as null; any other value is trimmed and upper-cased,
            // so " cafe1 " becomes "CAFE1".
            settings.CanteenLocationCode = string.IsNullOrWhiteSpace(settings.CanteenLocationCode)
                ? null : settings.CanteenLocationCode.Trim().ToUpperInvariant();
            // The order matters: turning hostels off also turns the mess off, and the next check
            // then clears meal counts and the weekly menu in the same save.
            if (!settings.HostelsEnabled)
                settings.MessEnabled = settings.HostelFeesEnabled = settings.HostelVisitorsEnabled
                    = settings.HostelOutPassEnabled = false;
            if (!settings.MessEnabled)
                settings.MealCountEnabled = settings.WeeklyMenuEnabled = false;

            await using var context = await DbFactory.CreateDbContextAsync();
            // All stored bands are replaced by the edited list, ordered from the highest starting
            // percentage down, on the same context passed to SaveSettingsAsync.
            context.GradeBands.RemoveRange(await context.GradeBands.ToListAsync());
            context.GradeBands.AddRange(bands.OrderByDescending(b => b.MinPercent)
                .Select(b => new GradeBand
                {
                    MinPercent = b.MinPercent,
                    Grade = b.Grade.Trim(),
                    Remark = string.IsNullOrWhiteSpace(b.Remark) ? null : b.Remark.Trim(),
                }));
            await FeeRules.SaveSettingsAsync(context, settings);

            Toast("Education Settings saved.", ToastRenderStyle.Success);
        }
        catch (Exception ex)
        {
            // Returns before reloading, so the user's unsaved edits stay on screen;
            // GetBaseException shows the innermost error message.
            Toast("The settings could not be saved: " + ex.GetBaseException().Message, ToastRenderStyle.Danger);
            return;
        }
        finally
        {
            saving = false;
        }

        await LoadAsync();
    }

    private async Task PostAllAsync()
    {
        // Does nothing without accounting or while a posting run is already in progress.
        if (Books is not { } books || posting) return;
        posting = true;
        try
        {
            var result = await books.PostPendingAsync(await SignedInUserAsync());
            problems = result.Problems;
            var created = result.CreatedAccounts.Count > 0
                ? " Accounts made: " + string.Join(", ", result.CreatedAccounts) + "." : string.Empty;
            // Gives, for example, "3 voucher(s) posted, 1 reversed; 2 could not be posted - see
            // below." with the warning style whenever result.Ok is false.
            Toast($"{result.Posted.Count} voucher(s) posted, {result.Reversed.Count} reversed"
                + (result.Ok ? "." : $"; {result.Problems.Count} could not be posted - see below.") + created,
                result.Ok ? ToastRenderStyle.Success : ToastRenderStyle.Warning);
        }
        catch (Exception ex)
        {
            Toast("Posting stopped: " + ex.GetBaseException().Message, ToastRenderStyle.Danger);
        }
        finally
        {
            posting = false;
        }
        // Unlike SaveAsync, the page is reloaded even after an exception.
        await LoadAsync();
    }

    /// <summary>
    /// Success toasts stay for 4 seconds; warnings and errors stay for 9 seconds.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) =>
        Toasts.ShowToast(new ToastOptions
        {
            Title = "Education Settings",
            Text = text,
            RenderStyle = style,
            DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9),
        });
}
