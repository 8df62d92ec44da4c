using System.Globalization;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

#if OTHER_VERSIONS // another version of these records; the callers use Services/StatutoryFile.cs
/// <summary>
/// A statutory file output for a Finalised month (the EPFO ECR or the ESIC contribution CSV), delivered as a download.
/// </summary>
/// <param name="FileName">Name to offer in the browser's download prompt</param>
/// <param name="Content">The file's UTF-8 text</param>
/// <param name="LineCount">Detail lines written (excluding any header)</param>
/// <param name="Skipped">Employees left out for want of the identifier (UAN / IP number) the file needs</param>
public sealed record StatutoryFile(string FileName, string Content, int LineCount, IReadOnlyList<string> Skipped);

/// <summary>
/// The EPF ECR (Electronic Challan cum Return) detail line - the '#~#'-separated record: member UAN and name, the wage
/// analysis (gross, EPF wages, EPS wages within the Rs 15,000 ceiling, EDLI wages), the contributions (employee share,
/// EPS 8.33% and the employer's EPF balance), and the absent days.
/// </summary>
/// <param name="EdliWages">Wages on which EDLI (insurance) contribution is ascertained - here the EPS wages</param>
public sealed record PfEcrRow(string Uan, string Name, decimal GrossWages, decimal EpfWages, decimal EpsWages,
    decimal EdliWages, decimal EpfContribution, decimal EpsContribution, decimal EpfEpsDifference, int NcpDays,
    decimal RefundOfAdvances);

/// <summary>
/// The ESIC monthly contribution detail line: the IP (insured person) number and name, the days worked, the wages,
/// the reason code for zero days, and the leaving date for a leaver.
/// </summary>
public sealed record EsiRow(string IpNumber, string Name, int Days, decimal Wages, string ReasonCode, string LastWorkingDay);
#endif

public static class StatutoryFiles
{
    /// <summary>The separator the EPFO ECR file's detail lines are joined with.</summary>
    public const string EcrSeparator = "#~#";

    /// <summary>The ESIC portal's bulk-upload header row - its columns must be exactly these, in this order.</summary>
    public const string EsiHeader =
        "IP Number,IP Name,No of Days for which wages paid/payable during the month,Total Monthly Wages," +
        "Reason Code for Zero workings days,Last Working Day";

    /// <summary>
    /// Rounds to whole rupees with half away from zero, so 0.5 becomes 1 rather than banker's
    /// rounding to 0.
    /// </summary>
    private static decimal Rupees(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>A whole-rupee figure as text ("0") - the ECR's wage and contribution fields are whole rupees.</summary>
    private static string Whole(decimal value) =>
        Rupees(value).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The ECR row for one payroll line - the contribution split EPFO expects: EPS wages (== EDLI wages) are the
    /// PF wages capped at Rs 15,000; EPS contribution is 8.33% of that; the employer's EPF balance is the employer
    /// share less the EPS element. Zero re-derivation - the line's persisted contributions are the ones the finalised
    /// run paid.
    /// </summary>
    public static PfEcrRow EcrRow(PayrollLine line, string uan, string name, decimal absentDays)
    {
        decimal epfWages = Rupees(line.PfWages);
        // The cap applies after rounding the PF wages, so 15000.40 rounds to 15000 and is not
        // capped again; 18000 becomes EPS and EDLI wages of 15000.
        decimal epsWages = Math.Min(epfWages, EpsWageCeiling);
        // EPS is 8.33% of the capped wages, rounded half away from zero: 15000 gives 1249.5, which
        // becomes 1250, and 12000 gives 999.6, which becomes 1000.
        decimal eps = Rupees(epsWages * EpsPercent / 100m);
        // The UAN and name are trimmed because stray spaces would end up inside the separated
        // fields.
        return new PfEcrRow(
            Uan: uan.Trim(),
            Name: name.Trim(),
            GrossWages: Rupees(line.Gross),
            EpfWages: epfWages,
            EpsWages: epsWages,
            EdliWages: epsWages,
            EpfContribution: Rupees(line.PfEmployee),
            EpsContribution: eps,
            EpfEpsDifference: Math.Max(0m, Rupees(line.PfEmployer) - eps),
            NcpDays: (int)Math.Ceiling(Math.Max(0m, absentDays)),
            RefundOfAdvances: 0m);
    }

    /// <summary>The EPFO's Rs 15,000 cap on the EPS (pension) wages.</summary>
    public const decimal EpsWageCeiling = 15000m;

    /// <summary>The EPFO's 8.33% EPS rate.</summary>
    public const decimal EpsPercent = 8.33m;

    /// <summary>The full ECR text file for a batch of rows - detail lines only.</summary>
    public static string EcrText(IEnumerable<PfEcrRow> rows) =>
        string.Join("\r\n", rows.Select(r => string.Join(EcrSeparator, r.Uan, r.Name,
            Whole(r.GrossWages), Whole(r.EpfWages), Whole(r.EpsWages), Whole(r.EdliWages),
            Whole(r.EpfContribution), Whole(r.EpsContribution), Whole(r.EpfEpsDifference),
            r.NcpDays.ToString(CultureInfo.InvariantCulture), Whole(r.RefundOfAdvances))));

    /// <summary>The ESIC contribution row for one payroll line: days present, the month's ESI wages, an empty reason
    /// code, and the leaving date when the employee was relieved in the month being filed.</summary>
    public static EsiRow EsiRowOf(PayrollLine line, string ipNumber, string name, decimal daysPresent,
        DateTime? relievedInMonth)
    {
        string ip = ipNumber.Trim();
        string who = name.Trim();
        // Fractional days present round up in the same way, so 21.5 gives 22.
        int days = (int)Math.Ceiling(Math.Max(0m, daysPresent));
        // Math.Ceiling rounds any paise upwards, unlike Rupees (half away from zero), so 10250.10
        // goes out as 10251 rather than 10250.
        decimal wages = Math.Ceiling(line.EsiWages);                     // ESIC takes rupees, no paise
        string reason = string.Empty;
        // The date is written as day/month/year in invariant culture, so the output does not
        // depend on the server's locale. An employee not relieved this month gets an empty field.
        string last = relievedInMonth?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
        return new EsiRow(ip, who, days, wages, reason, last);
    }

    /// <summary>The ESIC contribution CSV - header plus detail lines, fields with commas, quotes or line breaks quoted.</summary>
    public static string EsiText(IEnumerable<EsiRow> rows) =>
        string.Join("\r\n", new[] { EsiHeader }.Concat(rows.Select(r => string.Join(",",
            Csv(r.IpNumber), Csv(r.Name), r.Days.ToString(CultureInfo.InvariantCulture),
            r.Wages.ToString("0", CultureInfo.InvariantCulture), Csv(r.ReasonCode), Csv(r.LastWorkingDay)))));

    /// <summary>
    /// A field is quoted only when it contains a comma, a quote or a line break, and any quotes
    /// inside it are doubled. The name is the field most likely to need this.
    /// </summary>
    private static string Csv(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The EPF ECR for a Finalised run - every PF-applicable line, members without a UAN left out and
    /// reported rather than failing the whole file.
    /// </summary>
    public static async Task<StatutoryFile> PfEcrAsync(HumanResourceDbContext context, int runId,
        CancellationToken cancellationToken = default)
    {
        var (run, lines, days) = await LoadAsync(context, runId, cancellationToken);

        var rows = new List<PfEcrRow>();
        var skipped = new List<string>();
        foreach (PayrollLine line in lines.Where(l => l.PfApplicable))
        {
            // A null employee is treated like a missing UAN. Its name is recorded as an empty
            // string, so the skipped list can contain blank entries.
            if (string.IsNullOrWhiteSpace(line.Employee?.Uan))
            {
                // The skipped list gives the caller a report while the rest of the file is still
                // produced.
                skipped.Add(line.Employee?.Name ?? string.Empty);
                continue;
            }
            rows.Add(EcrRow(line, line.Employee.Uan, line.Employee.Name,
                days.GetValueOrDefault(line.EmployeeId).AbsentDays));
        }

        // The file name takes the period's start month, so a period starting in April 2024 gives
        // PF_ECR_202404.txt.
        return new StatutoryFile($"PF_ECR_{run.PeriodStart:yyyyMM}.txt", EcrText(rows), rows.Count, skipped);
    }

    /// <summary>
    /// The ESIC contribution CSV for a Finalised run - every ESI-applicable line with ESI wages, members without an IP
    /// number left out and reported. Relieved-in-month employees carry their leaving date through.
    /// </summary>
    public static async Task<StatutoryFile> EsiAsync(HumanResourceDbContext context, int runId,
        CancellationToken cancellationToken = default)
    {
        var (run, lines, days) = await LoadAsync(context, runId, cancellationToken);

        var rows = new List<EsiRow>();
        var skipped = new List<string>();
        // ESI lines with zero or negative ESI wages are left out entirely and are not reported as
        // skipped.
        foreach (PayrollLine line in lines.Where(l => l.EsiApplicable && l.EsiWages > 0m))
        {
            if (string.IsNullOrWhiteSpace(line.Employee?.EsiNumber))
            {
                skipped.Add(line.Employee?.Name ?? string.Empty);
                continue;
            }
            // A relieving date counts only if it falls within the run's period, inclusive at both
            // ends. The time of day is ignored for the comparison, but the full value is passed on
            // and only its date is formatted.
            DateTime? relieved = line.Employee.RelievedDate is { } d
                && d.Date >= run.PeriodStart && d.Date <= run.PeriodEnd ? d : (DateTime?)null;
            rows.Add(EsiRowOf(line, line.Employee.EsiNumber, line.Employee.Name,
                days.GetValueOrDefault(line.EmployeeId).DaysPresent, relieved));
        }

        return new StatutoryFile($"ESI_{run.PeriodStart:yyyyMM}.csv", EsiText(rows), rows.Count, skipped);
    }

    /// <summary>The shared loader: rejects unknown ids and non-Finalised runs (a draft's contributions aren't the truth
    /// until finalise, so a file from one would be wrong), then the run's lines and the per-employee day counts.</summary>
    private static async Task<(PayrollRun Run, List<PayrollLine> Lines, Dictionary<int, (decimal DaysPresent, decimal AbsentDays)> Days)> LoadAsync(
        HumanResourceDbContext context, int runId, CancellationToken cancellationToken)
    {
        // AsNoTracking is used because this path only reads. An unknown id throws rather than
        // producing an empty file.
        PayrollRun run = await context.PayrollRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId, cancellationToken)
            ?? throw new PayrollException("The payroll run does not exist.");
        // Any status other than Finalised is rejected, not just a draft.
        if (run.Status != PayrollStatus.Finalised)
            throw new PayrollException(
                $"Payroll run {run.SerialNumber} ({run.PeriodLabel}) is still a draft - finalise it, then download the file.");

        List<PayrollLine> lines = await context.PayrollLines.AsNoTracking().Include(l => l.Employee)
            .Where(l => l.PayrollRunId == runId).ToListAsync(cancellationToken);
        // serial-sorted, so downloaded files list the employees in their serial-number order
        lines = lines.OrderBy(l => l.Employee?.SerialNumber, StringComparer.Ordinal).ToList();

        // days present / absent per employee - the statutory files' day columns
        Dictionary<int, (decimal DaysPresent, decimal AbsentDays)> days = (await context.Attendances.AsNoTracking()
            .Where(a => a.Date >= run.PeriodStart && a.Date <= run.PeriodEnd)
            .Select(a => new { a.EmployeeId, a.Status }).ToListAsync(cancellationToken))
            .GroupBy(a => a.EmployeeId).ToDictionary(g => g.Key, g => (
                g.Sum(a => a.Status == AttendanceStatus.Present ? 1m : a.Status == AttendanceStatus.HalfDay ? 0.5m : 0m),
                g.Sum(a => a.Status == AttendanceStatus.Absent ? 1m : a.Status == AttendanceStatus.HalfDay ? 0.5m : 0m)));
        return (run, lines, days);
    }
}
