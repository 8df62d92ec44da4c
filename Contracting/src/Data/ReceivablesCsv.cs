using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Contracting.Data;

/// <summary>
/// The receivables aging as CSV - the same rows the PDF prints, for anyone who would
/// rather work them in a spreadsheet. Sibling of 'OutstandingCsv'.
/// </summary>
public static class ReceivablesCsv
{
    /// <summary>
    /// Builds one header row, one line per receivable row and a closing total row from
    /// ReceivablesReport.Total; an empty list still yields the header and a total.
    /// </summary>
    public static string Build(IReadOnlyList<ReceivableRow> rows)
    {
        var lines = new List<string>
        {
            string.Join(",",
            new[]
            {
                "Project No", "Project", "Customer", "Status",
                "Invoiced", "Received", "Outstanding", "Advance held",
                "0-30", "31-60", "61-90", "91-180", "180+",
                "Oldest unpaid invoice", "Oldest age (days)"
            }.Select(Cell))
        };

        lines.AddRange(rows.Select(Line));
        lines.Add(Line(ReceivablesReport.Total(rows)));

        // Excel prefers CRLF line endings for CSV
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// Column order must match the header above; the age is left blank when there is no oldest
    /// invoice, so a zero age is not shown for rows without one.
    /// </summary>
    private static string Line(ReceivableRow r) => string.Join(",",
        new[]
        {
            r.ProjectNo, r.Project, r.Customer, r.Status,
            Money(r.Invoiced), Money(r.Received), Money(r.Outstanding), Money(r.Credit),
            Money(r.Days0To30), Money(r.Days31To60), Money(r.Days61To90), Money(r.Days91To180), Money(r.Days180Plus),
            r.OldestInvoice?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            r.OldestInvoice is null ? string.Empty : r.OldestAgeDays.ToString(CultureInfo.InvariantCulture)
        }.Select(Cell));

    /// <summary>
    /// Invariant culture keeps a dot decimal and no grouping, e.g. 1234.5 becomes "1234.50", so
    /// commas never split a money cell.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    private static string Cell(string text)
    {
        // Formula injection guard, same as OutstandingCsv; a leading minus counts unless the cell
        // is a number, so a negative amount stays a number.
        if (text.Length > 0 && (text[0] is '=' or '+' or '@' || text[0] == '-'
            && !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _)))
        {
            // The quote prefix goes in before the quoting check below, so a guarded cell that also
            // holds a comma still ends up as one quoted field.
            text = "'" + text;
        }

        return text.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? text
            : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
