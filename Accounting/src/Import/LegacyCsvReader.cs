using System.Globalization;
using System.Text;

namespace Accounting.Import;

/// <summary>
/// Reads a legacy book from the folder of CSV files its export writes (see
/// <see cref="Win32LegacyExporter"/>): a header row of column names, then one quoted row per record.
/// main2.csv holds the account heads, main3.csv the entries, main4.csv the banks with their opening
/// balances, main5.csv the cash opening balance, and allt.csv (from all.mdb, when it was beside the
/// book) the years. Columns are found by name, case-insensitively, and may come in any order.
/// </summary>
public static class LegacyCsvReader
{
    public static LegacyBook ReadFolder(string folder, string sourceName)
    {
        if (!File.Exists(Path.Combine(folder, "main3.csv")))
            throw new LegacyImportException($"{folder} holds no main3.csv - it is not an exported legacy book.");

        var heads = Table(folder, "main2").Select(r => new LegacyHead(
            r.Text("slno"), r.Text("suno"), r.Text("name"), r.Text("type").ToUpperInvariant())).ToList();

        var rows = Table(folder, "main3").Select(r =>
        {
            var (cash, cashRounded) = r.Money("cash");
            var (bank, bankRounded) = r.Money("bank");
            return new LegacyRow(r.Line, r.Text("slno"), r.Text("suno"), r.Date("date"), r.Raw("desc"), r.Text("vno"), r.Text("fno"),
                cash, bank, r.Text("bno"), r.Text("type").ToUpperInvariant(), r.Text("tno"),
                int.TryParse(r.Text("seq"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq) ? seq : 0,
                cashRounded || bankRounded);
        }).ToList();

        var banks = Table(folder, "main4").Select(r => new LegacyBank(
            r.Text("bno"), r.Text("name"), r.Money("debit").Value, r.Money("credit").Value, r.Date("date"))).ToList();

        var cash = Table(folder, "main5").Select(r => new LegacyCash(r.Date("date"), r.Money("debit").Value, r.Money("credit").Value))
            .FirstOrDefault();

        // The year of this book in the library of all books: the row named like the book, or the only row.
        var years = Table(folder, "allt").Where(r => r.Date("from") is not null && r.Date("to") is not null)
            .Select(r => new LegacyYearRecord(r.Text("name"), r.Date("from")!.Value, r.Date("to")!.Value)).ToList();
        var stem = Path.GetFileNameWithoutExtension(sourceName);
        var year = years.FirstOrDefault(y => string.Equals(y.Name, stem, StringComparison.OrdinalIgnoreCase))
                   ?? (years.Count == 1 ? years[0] : null);

        return new LegacyBook { SourceName = sourceName, Heads = heads, Rows = rows, Banks = banks, Cash = cash, YearRecord = year };
    }

    /// <summary>One record of a table: its cells by column name and the file line it starts on.</summary>
    private sealed class Record(Dictionary<string, string> cells, int line)
    {
        public int Line { get; } = line;

        public string Raw(string column) => cells.GetValueOrDefault(column) ?? string.Empty;

        public string Text(string column) => Raw(column).Trim();

        public DateTime? Date(string column) =>
            DateTime.TryParse(Text(column), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

        /// <summary>An amount in paise, and whether rounding it to paise changed it.</summary>
        public (decimal Value, bool Rounded) Money(string column)
        {
            if (!decimal.TryParse(Text(column), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return (0m, false);
            var rounded = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
            return (rounded, rounded != value);
        }
    }

    /// <summary>The records of a table; none when the table was not exported.</summary>
    private static IEnumerable<Record> Table(string folder, string table)
    {
        var path = Path.Combine(folder, table + ".csv");
        if (!File.Exists(path))
            yield break;

        using var reader = new StreamReader(path, Encoding.UTF8);
        var line = 1;
        var header = ReadRecord(reader, ref line);
        if (header is null)
            yield break;
        var names = header.Select(h => h.Trim().ToLowerInvariant()).ToList();
        while (true)
        {
            var start = line;
            var cells = ReadRecord(reader, ref line);
            if (cells is null)
                yield break;
            if (cells.Count == 1 && cells[0].Length == 0)
                continue;
            var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < names.Count && i < cells.Count; i++)
                byName[names[i]] = cells[i];
            yield return new Record(byName, start);
        }
    }

    /// <summary>One CSV record: cells separated by commas, quoted cells with doubled inner quotes and line breaks.</summary>
    private static List<string>? ReadRecord(TextReader reader, ref int line)
    {
        if (reader.Peek() < 0)
            return null;
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        while (true)
        {
            var c = reader.Read();
            if (c < 0)
            {
                cells.Add(cell.ToString());
                return cells;
            }
            if (quoted)
            {
                if (c == '"')
                {
                    if (reader.Peek() == '"') { reader.Read(); cell.Append('"'); }
                    else quoted = false;
                }
                else
                {
                    if (c == '\n') line++;
                    cell.Append((char)c);
                }
                continue;
            }
            switch (c)
            {
                case '"': quoted = true; break;
                case ',': cells.Add(cell.ToString()); cell.Clear(); break;
                case '\r': break;
                case '\n':
                    line++;
                    cells.Add(cell.ToString());
                    return cells;
                default: cell.Append((char)c); break;
            }
        }
    }
}
