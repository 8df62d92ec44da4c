using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;

namespace Best.Core.Entry;

/// <summary>
/// A CSV file read for import: a header row, then the rows by their line in the sheet. Columns
/// are found by name, ignoring case, spaces and punctuation, so "Serial No" answers to "serialno".
/// </summary>
public sealed class CsvTable
{
    private readonly Dictionary<string, int> columns = new();

    /// <summary>The data rows, each with its row number in the sheet (the header is row 1).</summary>
    public List<(int Row, List<string> Cells)> Rows { get; } = new();

    /// <summary>Reads CSV text: comma separated, fields in double quotes may hold commas, quotes ("") and line breaks.</summary>
    public static CsvTable Parse(string text)
    {
        var table = new CsvTable();
        var records = Records(text).Where(r => r.Any(c => c.Trim().Length > 0)).ToList();
        if (records.Count == 0) return table;
        for (var i = 0; i < records[0].Count; i++) table.columns.TryAdd(Key(records[0][i]), i);
        for (var r = 1; r < records.Count; r++) table.Rows.Add((r + 1, records[r]));
        return table;
    }

    /// <summary>True when the file has a column under any of the names.</summary>
    public bool Has(params string[] names) => names.Any(n => columns.ContainsKey(Key(n)));

    /// <summary>
    /// The trimmed cell of the first named column the file has; null when it has none of them, so
    /// a missing column can be told from a blank cell.
    /// </summary>
    public string? Get(List<string> cells, params string[] names)
    {
        foreach (var name in names)
        {
            if (columns.TryGetValue(Key(name), out var index))
                return index < cells.Count ? cells[index].Trim() : string.Empty;
        }
        return null;
    }

    private static string Key(string name) =>
        new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private static IEnumerable<List<string>> Records(string text)
    {
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString());
                field.Clear();
                yield return record;
                record = new List<string>();
            }
            else if (c != '\uFEFF' || i > 0) field.Append(c);
        }
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());
            yield return record;
        }
    }
}

/// <summary>Reading the values an import sheet holds.</summary>
public static class CsvValues
{
    private static readonly string[] DateFormats =
        ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yyyy"];

    /// <summary>Yes/no words and 1/0 as a flag; null when blank or not one of them.</summary>
    public static bool? ParseBool(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "y" or "1" or "active" => true,
        "false" or "no" or "n" or "0" or "inactive" => false,
        _ => null
    };

    /// <summary>A date the way it is typed here, day first (31/12/2025), or in ISO form.</summary>
    public static bool TryParseDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text?.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>A number, with any rupee sign, spaces and digit grouping left out ("₹ 1,25,000.50").</summary>
    public static bool TryParseDecimal(string? text, out decimal value) =>
        decimal.TryParse((text ?? string.Empty).Replace("₹", string.Empty).Replace(",", string.Empty).Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>The first message the record's own validation rules give, or null when it is valid.</summary>
    public static string? FirstValidationError(object entity)
    {
        var results = new List<ValidationResult>();
        return Validator.TryValidateObject(entity, new ValidationContext(entity), results, validateAllProperties: true)
            ? null
            : results[0].ErrorMessage;
    }
}

/// <summary>What an import made of the sheet: the rows it passed over, and why.</summary>
public sealed class ImportOutcome
{
    public List<(int Row, string Reason)> Skipped { get; } = new();

    /// <summary>Passes over a row, noting the reason.</summary>
    public void Skip(int row, string reason) => Skipped.Add((row, reason));
}
