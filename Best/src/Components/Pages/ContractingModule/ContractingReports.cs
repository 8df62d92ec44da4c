/*
 * Turns receivable and project profit rows into flat report rows with text-formatted dates and
 * margins, then builds DevExpress ad-hoc reports from them. Each report method builds a letterhead
 * and header, declares its columns, and passes in the rows from its matching Lines method, which
 * appends a TOTAL line flagged with Emphasis 1. Each column's first argument names a property of
 * the row type passed with it, so renaming a property means renaming it in the column list too.
 * Dates use the invariant culture, so month abbreviations do not depend on the server culture.
 */
using System.Globalization;
using Best.AcctReports;
using Contracting.Data;
using Contracting.Models;
using DevExpress.XtraReports.UI;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Row for the Receivables and Project P/L ad-hoc reports - dates and margins are
/// pre-formatted as text. The total row is appended as its own line.
/// </summary>
public sealed class ReceivableReportRow
{
    public string Project { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    /// <summary>
    /// Reads as "dd-MMM-yyyy (N days)" for the oldest unpaid invoice, or stays empty when there is
    /// none.
    /// </summary>
    public string OldestText { get; set; } = string.Empty;
    public decimal Invoiced { get; set; }
    public decimal Received { get; set; }
    public decimal Outstanding { get; set; }
    public decimal Days0To30 { get; set; }
    public decimal Days31To60 { get; set; }
    public decimal Days61To90 { get; set; }
    public decimal Days91To180 { get; set; }
    public decimal Days180Plus { get; set; }
    /// <summary>
    /// 0 on ordinary project lines; ReceivableLines sets 1 only on the appended TOTAL line.
    /// </summary>
    public int Emphasis { get; set; }
}

/// <summary>
/// One line of the project profit/loss report. MarginText is empty when nothing was invoiced, and
/// the final TOTAL line carries Emphasis 1.
/// </summary>
public sealed class ProfitReportRow
{
    public string Project { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Quoted { get; set; }
    public decimal Invoiced { get; set; }
    public decimal Received { get; set; }
    public decimal Outstanding { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
    /// <summary>
    /// Margin with one decimal and a percent sign, for example "12.5%", or empty when Invoiced is
    /// zero.
    /// </summary>
    public string MarginText { get; set; } = string.Empty;
    public decimal CashPosition { get; set; }
    public int Emphasis { get; set; }
}

public static class ContractingReports
{
    /// <summary>Formats a date as dd-MMM-yyyy.</summary>
    static string Date(DateTime date) => date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    // ---------- Receivables ----------

    public static List<ReceivableReportRow> ReceivableLines(IReadOnlyList<ReceivableRow> rows, DateTime asOn)
    {
        // Project shows number and name together, for example "17 Office fit-out", and Customer is
        // copied as is.
        var lines = rows.Select(r => new ReceivableReportRow
        {
            Project = $"{r.ProjectNo} {r.Project}",
            Customer = r.Customer,
            OldestText = r.OldestInvoice is { } date ? $"{Date(date)} ({r.OldestAgeDays} days)" : string.Empty,
            Invoiced = r.Invoiced,
            Received = r.Received,
            Outstanding = r.Outstanding,
            Days0To30 = r.Days0To30,
            Days31To60 = r.Days31To60,
            Days61To90 = r.Days61To90,
            Days91To180 = r.Days91To180,
            Days180Plus = r.Days180Plus
        }).ToList();
        // The total comes from ReceivablesReport.Total instead of being summed here. It is added
        // last so it prints after every project line, and its Customer and OldestText stay empty.
        var total = ReceivablesReport.Total(rows);
        lines.Add(new ReceivableReportRow
        {
            Project = "TOTAL", Invoiced = total.Invoiced, Received = total.Received, Outstanding = total.Outstanding,
            Days0To30 = total.Days0To30, Days31To60 = total.Days31To60, Days61To90 = total.Days61To90,
            Days91To180 = total.Days91To180, Days180Plus = total.Days180Plus, Emphasis = 1
        });
        return lines;
    }

    public static XtraReport Receivables(
        IReadOnlyList<ReceivableRow> rows, DateTime asOn, bool finishedOnly, string? customerFilter,
        CompanyProfile company, string? brandColor)
    {
        var (name, line) = AccountingReportFactory.Letterhead(company);
        // With finishedOnly true and filter "X" the scope reads "Finished projects - X". A null or
        // whitespace filter adds nothing.
        string scope = (finishedOnly ? "Finished projects" : "All projects")
            + (string.IsNullOrWhiteSpace(customerFilter) ? string.Empty : " - " + customerFilter);
        var header = new AcctReportHeader(company.Name, name, line, "ACCOUNTS RECEIVABLE - OUTSTANDING AND AGING",
            "As on " + Date(asOn), scope, null, brandColor,
            "Age = days from the invoice date to the as-on date. Receipts naming an invoice reduce it first; other receipts clear the oldest invoice first. Credit (advance held) is not netted off the buckets.");
        return AccountingReportLayouts.CreateAdHoc("ACCOUNTS RECEIVABLE - OUTSTANDING AND AGING", typeof(ReceivableReportRow),
            true,
            [
                new("Project", "Project", 2.6f, false, null, true),
                new("Customer", "Customer", 1.9f, false, null, true),
                new("OldestText", "Oldest unpaid", 1.8f, false, null, true),
                new("Invoiced", "Invoiced", 1.45f, true),
                new("Received", "Received", 1.45f, true),
                new("Outstanding", "Outstanding", 1.5f, true),
                new("Days0To30", "0-30", 1.3f, true),
                new("Days31To60", "31-60", 1.3f, true),
                new("Days61To90", "61-90", 1.3f, true),
                new("Days91To180", "91-180", 1.3f, true),
                new("Days180Plus", "180+", 1.3f, true)
            ], header, ReceivableLines(rows, asOn));
    }

    // ---------- Project profit / loss ----------

    public static List<ProfitReportRow> ProfitLines(IReadOnlyList<ProjectProfitRow> rows)
    {
        // Margin text comes from the row's own MarginPercent, and is blanked when Invoiced is 0 so
        // no meaningless margin shows.
        var lines = rows.Select(r => new ProfitReportRow
        {
            Project = $"{r.ProjectNo} {r.Project}",
            Customer = r.Customer,
            Status = r.Status,
            Quoted = r.Quoted,
            Invoiced = r.Invoiced,
            Received = r.Received,
            Outstanding = r.Outstanding,
            Cost = r.TotalCost,
            Profit = r.Profit,
            MarginText = r.Invoiced == 0 ? string.Empty : r.MarginPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%",
            CashPosition = r.CashPosition
        }).ToList();
        // Invoiced and profit are kept in locals because the total margin is computed from the
        // sums, not averaged from per-row margins.
        decimal invoiced = rows.Sum(r => r.Invoiced);
        decimal profit = rows.Sum(r => r.Profit);
        // Total margin example: profit 150 over invoiced 1000 gives 15, shown as "15.0%". The zero
        // check avoids a decimal divide-by-zero exception when nothing was invoiced.
        lines.Add(new ProfitReportRow
        {
            Project = "TOTAL", Quoted = rows.Sum(r => r.Quoted), Invoiced = invoiced,
            Received = rows.Sum(r => r.Received), Outstanding = rows.Sum(r => r.Outstanding),
            Cost = rows.Sum(r => r.TotalCost), Profit = profit,
            MarginText = invoiced == 0 ? string.Empty : (Math.Round(profit / invoiced * 100, 1))
                .ToString("0.0", CultureInfo.InvariantCulture) + "%",
            CashPosition = rows.Sum(r => r.CashPosition), Emphasis = 1
        });
        return lines;
    }

    public static XtraReport ProjectProfit(
        IReadOnlyList<ProjectProfitRow> rows, DateTime? from, DateTime? to,
        CompanyProfile company, string? brandColor)
    {
        var (name, line) = AccountingReportFactory.Letterhead(company);
        // Both dates null gives "All dates". With only from set, the text ends "to today". With
        // only to set, it starts "For the period start to".
        string period = !from.HasValue && !to.HasValue
            ? "All dates"
            : $"For the period {(from.HasValue ? Date(from.Value) : "start")} to {(to.HasValue ? Date(to.Value) : "today")}";
        // The subtitle counts the input rows, so the appended TOTAL line is not included.
        var header = new AcctReportHeader(company.Name, name, line, "PROJECT PROFIT / LOSS",
            period, $"{rows.Count} project(s)", null, brandColor,
            "Profit = invoiced - (expenses + purchase bills). Cash position = received - cost. Contract value = the project's latest confirmed proposal, else its latest proposal.");
        // Profit and Cash position get a format string that prints negatives with a leading minus
        // and zero as 0.00.
        return AccountingReportLayouts.CreateAdHoc("PROJECT PROFIT / LOSS", typeof(ProfitReportRow), true,
            [
                new("Project", "Project", 3f, false, null, true),
                new("Customer", "Customer", 2f, false, null, true),
                new("Status", "Status", 1f, false, null, false),
                new("Quoted", "Contract value", 1.4f, true),
                new("Invoiced", "Invoiced", 1.3f, true),
                new("Received", "Received", 1.3f, true),
                new("Outstanding", "Outstanding", 1.3f, true),
                new("Cost", "Cost", 1.3f, true),
                new("Profit", "Profit", 1.3f, true, "{0:#,##0.00;-#,##0.00;0.00}"),
                new("MarginText", "Margin", 0.9f, true, null, false),
                new("CashPosition", "Cash position", 1.3f, true, "{0:#,##0.00;-#,##0.00;0.00}")
            ], header, ProfitLines(rows));
    }
}
