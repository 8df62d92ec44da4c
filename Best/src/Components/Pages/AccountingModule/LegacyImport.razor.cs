/*
 * A Blazor page that reads a legacy book on the server computer, shows a preview against a
 * financial year, and imports it. ListFiles fills the file choices from the typed folder.
 * ReadAsync loads the chosen book and calls RefreshPreviewAsync, which builds the preview and the
 * target-year choices. Changing the target or an account type refreshes the preview or records an
 * override. ImportAsync confirms with the user, builds the options from the preview's target and
 * the overrides, and runs the importer on a background thread that reports progress into status.
 * The busy flag keeps a read and an import from overlapping, and the lifecycle methods do nothing
 * while the accounting feature is off.
 */
using Accounting;
using Accounting.Import;
using Accounting.Models;
using Accounting.Services;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.IO;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Imports a yearly book of the legacy program: one .mdb file is one financial year. Reading it shows a preview first,
/// and running the import twice never writes anything twice.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/accounting/import-legacy")]
public partial class LegacyImport : ComponentBase
{
    /// <summary>
    /// Element id handed to the formKeyboard script functions for keyboard handling and first-field
    /// focus.
    /// </summary>
    private const string RootId = "legacyImport";
    /// <summary>
    /// Target key that means a new year is created; year keys come from integer ids, so they never
    /// equal it.
    /// </summary>
    private const string CreateKey = "create";
    private const string NoCaption = "\u00A0";

    [Inject] private AuthenticationStateProvider Authentication { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IToastNotificationService ToastService { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private List<LogLine> logLines = [];
    private LegacyImportResult? logSource;
    /// <summary>
    /// Starts true so the first render after initialisation focuses the first field, once.
    /// </summary>
    private bool focusPending = true;
    private bool formCollapsed, gridCollapsed, busy, closeAfter;
    private int tab;
    private string? problem;
    private string status = string.Empty;
    private string folder = DefaultFolder();
    private List<FileChoice> files = [];
    private string? selectedFile;
    private LegacyBook? book;
    private LegacyPreview? preview;
    private LegacyImportResult? result;
    private List<TargetChoice> targetChoices = [];
    private string? targetKey;
    /// <summary>
    /// Account-type choices keyed by the head's SlNo; ReadAsync clears them so choices made for one
    /// book never reach another.
    /// </summary>
    private readonly Dictionary<string, AccountType> overrides = new();
    private string? userName;

    // The numbered log lines of the last result, built again only when the result changes.
    private List<LogLine> LogLines
    {
        get
        {
            // Compared by reference, so assigning a new result rebuilds the list and a null result
            // yields an empty one; a log of ["a", "b"] becomes (1, "a"), (2, "b").
            if (!ReferenceEquals(logSource, result))
            {
                logSource = result;
                logLines = result?.Log.Select((text, i) => new LogLine(i + 1, text)).ToList() ?? [];
            }

            return logLines;
        }
    }

    /// <summary>
    /// GetService returns null when the feature is not registered, and the pattern then fails, so
    /// the page counts as disabled.
    /// </summary>
    private bool Enabled => Services.GetService<AccountingFeature>() is { Enabled: true };

    /// <summary>
    /// Resolved from the provider on each access.
    /// </summary>
    private LegacyImportService Importer => Services.GetRequiredService<LegacyImportService>();

    /// <summary>
    /// The first of the usual legacy folders that holds .mdb files, or the first of them when none does.
    /// </summary>
    internal static string DefaultFolder()
    {
        // Candidates are tried in order; a folder that cannot be read is skipped rather than
        // failing the page.
        foreach (string candidate in new[] { @"C:\acc\Acc garvevik\Acc", @"C:\acc\garvevik_8Dec2012" })
        {
            try
            {
                if (Directory.Exists(candidate) && Directory.EnumerateFiles(candidate, "*.mdb").Any())
                {
                    return candidate;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreachable candidate is simply not the one to preselect.
            }
        }

        // With no match the first candidate is returned even if it does not exist, and ListFiles
        // then reports it as missing.
        return @"C:\acc\Acc garvevik\Acc";
    }

    protected override async Task OnInitializedAsync()
    {
        if (!Enabled)
        {
            return;
        }

        AuthenticationState state = await Authentication.GetAuthenticationStateAsync();
        userName = state.User.Identity?.Name;
        ListFiles();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!Enabled)
        {
            return;
        }

        if (firstRender)
        {
            await JS.InvokeVoidAsync("formKeyboard.init", RootId, ".save-btn", ".reset-btn");
        }

        if (focusPending)
        {
            focusPending = false;
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId, null);
        }
    }

    // Lists the .mdb files of a folder the server computer can reach.
    private void ListFiles()
    {
        problem = null;
        files = [];
        // Surrounding quotes are stripped so a path pasted in quotes still resolves.
        string folderPath = folder.Trim().Trim('"');

        try
        {
            // A single file is accepted too, so a copy saved somewhere else can be read without being moved.
            if (File.Exists(folderPath) && string.Equals(Path.GetExtension(folderPath), ".mdb", StringComparison.OrdinalIgnoreCase))
            {
                // The text box is rewritten to the file's folder, so listing again finds the same
                // file among its neighbours.
                folder = Path.GetDirectoryName(folderPath)!;
                files.Add(new FileChoice(folderPath, Path.GetFileName(folderPath)));
                selectedFile = folderPath;
                return;
            }

            if (!Directory.Exists(folderPath))
            {
                problem = $"The folder {folderPath} does not exist on the server computer.";
                return;
            }

            // A folder the book's tables were exported to (README, legacy import without Windows) is the book itself.
            if (File.Exists(Path.Combine(folderPath, "main3.csv")))
            {
                // Trimming the trailing separator makes a path ending in a backslash give the
                // folder's name instead of an empty name.
                files.Add(new FileChoice(folderPath, Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath))));
                selectedFile = folderPath;
                return;
            }

            // Files named "Copy of..." and all.mdb are left out; the rest sort by leading number,
            // then by name, so 2.mdb, 10.mdb, abc.mdb come out in that order.
            files = Directory.EnumerateFiles(folderPath, "*.mdb")
                .Where(file => !Path.GetFileName(file).StartsWith("Copy of", StringComparison.OrdinalIgnoreCase))
                .Where(file => !string.Equals(Path.GetFileName(file), "all.mdb", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => LeadingNumber(Path.GetFileName(file)))
                .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
                .Select(file => new FileChoice(file, Path.GetFileName(file)))
                .ToList();
            if (files.Count == 0)
            {
                problem = $"There is no .mdb file in {folderPath}.";
            }

            // A selection survives relisting only while it is still among the listed files.
            if (selectedFile is not null && files.All(file => file.Path != selectedFile))
            {
                selectedFile = null;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            problem = $"The folder could not be read: {exception.Message}";
        }
    }

    private static int LeadingNumber(string name)
    {
        // No leading digits gives an empty string, and a digit run too long for int fails
        // TryParse; both sort last as int.MaxValue. "2012a.mdb" gives 2012.
        string digits = new(name.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out int value) ? value : int.MaxValue;
    }

    private void OnFileChanged(string path)
    {
        // Dropping the book, preview and result means nothing read from the previous file can be
        // imported under the new choice.
        selectedFile = path;
        preview = null;
        result = null;
        book = null;
        problem = null;
    }

    private async Task ReadAsync()
    {
        if (selectedFile is null || busy)
        {
            return;
        }
        busy = true;
        problem = null;
        result = null;
        preview = null;
        overrides.Clear();
        status = "Reading the file...";
        // Rendering here lets the status text show before the read is awaited.
        StateHasChanged();
        try
        {
            book = await Importer.ReadAsync(selectedFile);
            await RefreshPreviewAsync();
            // Only reached when reading and previewing both succeed, so a failure leaves the
            // current tab as it was.
            tab = 0;
        }
        catch (LegacyImportException exception)
        {
            problem = exception.Message;
        }
        catch (Exception exception)
        {
            // The innermost exception's message is shown, as that usually names the real cause.
            problem = "That did not work: " + exception.GetBaseException().Message;
        }
        finally
        {
            busy = false;
            status = string.Empty;
        }
    }

    private async Task RefreshPreviewAsync(int? yearId = null)
    {
        // Requires a read book; a null yearId leaves the choice of target year to the importer.
        preview = await Importer.PreviewAsync(book!, yearId, overrides);
        // Recomputed on every refresh: closing after import is proposed only when the preview does
        // not look incomplete.
        closeAfter = !preview.LooksIncomplete;
        List<FinancialYear> years = await Services.GetRequiredService<FinancialYearService>().ListAsync();
        targetChoices = [];

        // A year that would be created is offered first, only when the file's own dates make one.
        if (preview.Target.WillCreate && preview.Target.Problem is null)
        {
            targetChoices.Add(new TargetChoice(CreateKey,
                $"Create {preview.Target.Name} ({preview.Target.Start:d} - {preview.Target.End:d}) from the file's dates"));
        }

        targetChoices.AddRange(years.Select(y =>
        {
            string key = y.Id.ToString();
            return new TargetChoice(key, $"{y.Name} ({y.StartDate:d} - {y.EndDate:d})" + (y.IsOpen ? string.Empty : " - closed"));
        }));
        // Preselects the preview's year, otherwise the create choice when it is offered, otherwise
        // nothing.
        targetKey = preview.Target.YearId?.ToString()
            ?? (targetChoices.Any(c => c.Key == CreateKey) ? CreateKey : null);
    }

    private async Task OnTargetChanged(string? key)
    {
        targetKey = key;
        if (book is null || key is null)
        {
            return;
        }
        try
        {
            // Keys other than CreateKey come from year ids, so int.Parse accepts them; any failure
            // lands in problem.
            await RefreshPreviewAsync(key == CreateKey ? null : int.Parse(key));
            // RefreshPreviewAsync overwrites targetKey with its own preselection, so the user's
            // choice is put back afterwards.
            targetKey = key;
        }
        catch (Exception exception)
        {
            problem = "That did not work: " + exception.GetBaseException().Message;
        }
    }

    // The choice shows at once on the preview and goes with the import as an override.
    private async Task OnTypeChanged(HeadMapping head, AccountType type)
    {
        // Changing the head object shows the type at once; the dictionary entry replaces any
        // earlier choice for the same SlNo.
        head.Type = type;
        overrides[head.SlNo] = type;
        await Task.CompletedTask;
    }

    private async Task ImportAsync()
    {
        // Ignored while busy or until a preview exists that allows importing.
        if (busy || book is null || preview is null || !preview.CanImport)
        {
            return;
        }
        // Captured before the dialog is awaited, so the confirmed target is the one imported even
        // if the preview is replaced meanwhile.
        LegacyTarget target = preview.Target;
        bool confirmed = await DialogService.ConfirmAsync(new MessageBoxOptions
        {
            Title = "Import legacy data",
            Text = $"Import {preview.VouchersToImport:N0} voucher(s) from {preview.SourceName} into {target.Name}"
                + (target.WillCreate ? " (a new financial year is created)" : string.Empty)
                + $"? Nothing is deleted or changed in what is already there, and the import can be run again safely. {preview.Rejects.Count} row(s) will not be imported (see Rejected rows)."
                + (preview.LooksIncomplete ? " The file looks incomplete - see the warning." : string.Empty),
            OkButtonText = "Import",
            CancelButtonText = "Cancel"
        });
        if (!confirmed)
        {
            return;
        }
        busy = true;
        problem = null;
        status = "Importing...";
        StateHasChanged();
        try
        {
            LegacyImportOptions options = new()
            {
                TargetYearId = target.YearId,
                NewName = target.Name,
                NewStart = target.Start,
                NewEnd = target.End,
                TypeOverrides = new Dictionary<string, AccountType>(overrides),

                // Closing an incomplete year would lock away a history that is not there.
                CloseYearAfter = closeAfter && !preview.LooksIncomplete,
                UserName = userName ?? "legacy-import",
                SourceName = preview.SourceName
            };
            // The import runs off the render thread; the progress callback runs on that thread, so
            // the rerender goes through InvokeAsync.
            result = await Task.Run(() => Importer.ImportAsync(book, options,
                text =>
                {
                    status = text;
                    InvokeAsync(StateHasChanged);
                }));
            ToastService.ShowToast(new ToastOptions
            {
                Text = $"{result.Imported:N0} voucher(s) imported into {result.YearName}."
                    + (result.ChecksPassed ? string.Empty : " A check shows a difference - see the log."),
                RenderStyle = result.ChecksPassed ? ToastRenderStyle.Success : ToastRenderStyle.Warning,
                ShowCloseButton = true
            });
            // Switches to the third tab to show the outcome.
            tab = 2;
            // The preview is first refreshed with the importer's default target, then pointed at
            // the year the import wrote to, found by name; if several years share that name, the
            // first listed is used.
            await RefreshPreviewAsync();
            if (result.YearName is { } name)
            {
                FinancialYear? year = (await Services.GetRequiredService<FinancialYearService>().ListAsync())
                    .FirstOrDefault(y => y.Name == name);
                if (year is not null)
                {
                    await RefreshPreviewAsync(year.Id);
                }
            }
        }
        catch (LegacyImportException exception)
        {
            problem = exception.Message;
        }
        catch (Exception exception)
        {
            problem = "The import did not work: " + exception.GetBaseException().Message
                + ". Nothing was written (it is all one transaction); fix the cause and run it again.";
        }
        finally
        {
            busy = false;
            status = string.Empty;
        }
    }

    /// <summary>
    /// No is the 1-based position of the line in the result's log.
    /// </summary>
    private sealed record LogLine(int No, string Text);
    private sealed record FileChoice(string Path, string Name);
    private sealed record TargetChoice(string Key, string Text);
}
