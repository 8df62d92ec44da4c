using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Core.Entry;

// The list to a CSV file (all of it, or what the search narrowed it to), and a CSV file into the list
// where the page supports it: the page reads the rows (ImportRowsAsync) and hands each to the helpers
// here, which number the new ones, count them and note the rows passed over.
public abstract partial class EntryPage<TEntity, TContext>
{
    private int importAdded, importUpdated, importHeld;

    public bool CanExport => ExportColumns.Count > 0;

    public bool ExportChoiceOpen { get; private set; }

    public int ExportAllCount { get; private set; }

    /// <summary>Exports the list; with a search in force, asks first whether all of it or only what it found.</summary>
    public async Task ExportAsync()
    {
        if (!CanExport) return;
        if (SearchText.Length > 0)
        {
            ExportChoiceOpen = true;
            StateHasChanged();
            return;
        }
        await StartExportAsync(false);
    }

    public void CancelExportChoice()
    {
        ExportChoiceOpen = false;
        StateHasChanged();
    }

    public async Task StartExportAsync(bool filteredOnly)
    {
        ExportChoiceOpen = false;
        await using var context = await DbFactory.CreateDbContextAsync();
        var all = Query(context).AsNoTracking();
        var rows = await (filteredOnly && SearchText.Length > 0 ? ApplySearch(all, SearchText) : all).ToListAsync();
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(",", ExportColumns.Select(c => Quote(c.Caption))));
        foreach (var row in rows)
            csv.AppendLine(string.Join(",", ExportColumns.Select(c => Quote(Cell(c.Value(row))))));
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        using var stream = new MemoryStream(bytes);
        using var reference = new DotNetStreamReference(stream);
        await JS.InvokeVoidAsync("vkDownload.save", $"{SequenceKey}-{DateTime.Now:yyyyMMdd-HHmm}.csv", reference, "text/csv");
        ShowSuccess($"{rows.Count} {EntityLabel} row{(rows.Count == 1 ? "" : "s")} exported.");
        StateHasChanged();
    }

    private static string Cell(object? value) => value switch
    {
        null => string.Empty,
        DateTime date => date.TimeOfDay == TimeSpan.Zero
            ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
        DateOnly day => day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
        bool flag => flag ? "Yes" : "No",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    private static string Quote(string text) =>
        text.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

    // --- Import -------------------------------------------------------------------------------

    /// <summary>Whether the page takes a CSV file into its list (the toolbar then offers Import).</summary>
    public virtual bool SupportsImport => false;

    /// <summary>Reads the file's rows into the context and saves them; the page's own rules.</summary>
    protected virtual Task<ImportOutcome> ImportRowsAsync(TContext context, CsvTable table) =>
        throw new NotSupportedException($"The {EntityLabel} list takes no import.");

    /// <summary>Puts an imported row on hold (for someone to correct); true when the page holds it.</summary>
    protected virtual bool HoldImportedRow(TEntity entity) => false;

    /// <summary>Whether a record stands on hold as an import left it.</summary>
    protected virtual bool IsImportHeld(TEntity entity) => false;

    /// <summary>What the import's message tells about the rows it put on hold.</summary>
    protected virtual string ImportHeldAdvice => string.Empty;

    public async Task ImportCsvAsync(string fileName, string content)
    {
        if (!SupportsImport) return;
        importAdded = importUpdated = importHeld = 0;
        try
        {
            var table = CsvTable.Parse(content);
            if (table.Rows.Count == 0)
            {
                ShowWarning($"{fileName} holds no rows under its heading line.");
                return;
            }
            ImportOutcome outcome;
            await using (var context = await DbFactory.CreateDbContextAsync())
                outcome = await ImportRowsAsync(context, table);
            var text = new StringBuilder($"{fileName}: {importAdded} added, {importUpdated} updated");
            if (importHeld > 0) text.Append($", {importHeld} on hold. {ImportHeldAdvice}");
            else text.Append('.');
            if (outcome.Skipped.Count > 0)
            {
                text.Append($" {outcome.Skipped.Count} row{(outcome.Skipped.Count == 1 ? "" : "s")} left out: ");
                text.Append(string.Join("; ", outcome.Skipped.Take(5).Select(s => $"row {s.Row}: {s.Reason}")));
                if (outcome.Skipped.Count > 5) text.Append("; ...");
            }
            if (outcome.Skipped.Count > 0) ShowWarning(text.ToString());
            else ShowSuccess(text.ToString());
            await ReloadAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or DbUpdateException or NotSupportedException)
        {
            ShowError($"{fileName} was not imported: {exception.GetBaseException().Message}");
            StateHasChanged();
        }
    }

    /// <summary>
    /// Adds an imported row as a new record: under the serial the sheet gives when no record has it,
    /// otherwise under the next number. False (and the row passed over) when the sheet's serial is taken
    /// or not one of this list's numbers.
    /// </summary>
    protected async Task<bool> AddImportedRowAsync(TContext context, ImportOutcome outcome, int row, TEntity entity, string? serial)
    {
        string number;
        if (!string.IsNullOrWhiteSpace(serial))
        {
            if (SerialNumbers.Normalize(serial, SerialPrefix) is not { } wanted)
            {
                outcome.Skip(row, $"\"{serial}\" is not a {EntityLabel} number.");
                return false;
            }
            if (await SerialTakenAsync(context, wanted)
                || context.ChangeTracker.Entries<TEntity>().Any(e => e.Entity.SerialNumber == wanted))
            {
                outcome.Skip(row, $"{wanted} is another {EntityLabel}'s number.");
                return false;
            }
            number = wanted;
        }
        else
        {
            do number = await context.NextAsync(SequenceKey, SerialPrefix);
            while (await SerialTakenAsync(context, number));
        }
        entity.SerialNumber = number;
        if (entity is SerialEntity stamped) stamped.CreatedUtc = DateTime.UtcNow;
        PrepareForSave(entity);
        if (HoldImportedRow(entity) && IsImportHeld(entity)) importHeld++;
        context.Add(entity);
        importAdded++;
        return true;
    }

    /// <summary>Counts a stored record the sheet changed (the context saves it with the rest).</summary>
    protected void ImportRowUpdated(ImportOutcome outcome, TEntity entity)
    {
        PrepareForSave(entity);
        if (HoldImportedRow(entity) && IsImportHeld(entity)) importHeld++;
        importUpdated++;
    }

    /// <summary>
    /// A row the page found fault with. Where the page holds imported rows, the row still comes in, on
    /// hold; elsewhere it is passed over with the reason, and a stored record it changed goes back to its
    /// stored values (<paramref name="toOriginal"/>) so the final save leaves it as it was.
    /// </summary>
    protected async Task RejectImportRowAsync(TContext context, ImportOutcome outcome, int row, string reason,
        TEntity entity, string? serial, bool toOriginal = false)
    {
        var entry = context.Entry(entity);
        if (HoldImportedRow(entity))
        {
            if (entry.State == EntityState.Detached) await AddImportedRowAsync(context, outcome, row, entity, serial);
            else ImportRowUpdated(outcome, entity);
            return;
        }
        outcome.Skip(row, reason);
        if (toOriginal && entry.State is EntityState.Modified or EntityState.Unchanged)
        {
            entry.CurrentValues.SetValues(entry.OriginalValues);
            entry.State = EntityState.Unchanged;
        }
        else if (entry.State == EntityState.Added)
        {
            entry.State = EntityState.Detached;
        }
    }

    /// <summary>Stores every row the import took, at once.</summary>
    protected async Task SaveImportAsync(TContext context) => await context.SaveChangesAsync();
}
