using Best.Core.Entry;

using HumanResource.Data;
using HumanResource.Models;

using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// Reimbursement claims - the bill an employee paid and brings back. A claim is submitted, then
/// approved or rejected; an approved claim needs its bill and stays within the allowance's monthly
/// limit (0 means the allowance is open-ended). An approved claim goes with the payroll run of its
/// salary month, and is marked paid when that run is paid.
/// </summary>
public static class AllowanceClaims
{
    /// <summary>The usual reimbursable allowances, each open-ended until a limit is set.</summary>
    public static readonly (string Name, decimal MonthlyLimit)[] Defaults =
    [
        ("Mobile bill", 0M),
        ("Internet", 0M),
        ("Fuel", 0M),
        ("Travel", 0M),
        ("Medical", 0M),
    ];

    /// <summary>First-time setup: an empty list of pay heads gets the usual allowances, each with
    /// its serial number.</summary>
    public static async Task EnsureDefaultsAsync(
        HumanResourceDbContext context, string? userName, CancellationToken cancellationToken = default)
    {
        // Any pay head at all, of any kind, stops the defaults, so they are added only to an empty
        // table.
        if (await context.PayHeads.AnyAsync(cancellationToken))
        {
            return;
        }

        foreach (var (name, limit) in Defaults)
        {
            context.PayHeads.Add(new PayHead
            {
                Name = name,
                Kind = PayHeadKind.AllowanceClaim,
                Amount = limit,
                CreatedUtc = DateTime.UtcNow,
                CreatedBy = userName,
                SerialNumber = await SerialNumbers.NextAsync(context, "PayHead", "PH"),
            });
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>The salary month a claim belongs to. Day 0 turns the policy off: the claim goes
    /// with the month it was submitted in. Day 25 means a claim submitted up to the 25th joins
    /// that month's salary, and one submitted after it goes with the next.</summary>
    public static DateTime SalaryMonthOf(DateTime submittedOn, int cutOffDay)
    {
        var month = new DateTime(submittedOn.Year, submittedOn.Month, 1);
        // Example: cut-off 25, submitted on 26 March gives April; submitted on 25 March stays in
        // March. A cut-off of 31 keeps every claim in its own month.
        return cutOffDay <= 0 || submittedOn.Day <= cutOffDay ? month : month.AddMonths(1);
    }

    /// <summary>What this employee already has approved or paid for the same allowance in that
    /// salary month, in claims other than this one.</summary>
    public static async Task<decimal> UsedAsync(
        HumanResourceDbContext context, AllowanceClaim claim, DateTime salaryMonth,
        CancellationToken cancellationToken = default)
    {
        // The claim itself is left out, so re-checking an approved claim does not count its own
        // amount against the limit.
        return await context.AllowanceClaims.AsNoTracking()
            .Where(c => c.Id != claim.Id && c.EmployeeId == claim.EmployeeId
                && c.PayHeadId == claim.PayHeadId && c.SalaryMonth == salaryMonth
                && (c.Status == ClaimStatus.Approved || c.Status == ClaimStatus.Paid))
            .SumAsync(c => c.ApprovedAmount, cancellationToken);
    }

    /// <summary>What may be approved for a claim - the bill, up to what the limit has left.
    /// A limit of 0 leaves the bill as it is.</summary>
    public static decimal Approvable(decimal billAmount, decimal monthlyLimit, decimal usedThisMonth)
    {
        // Example: limit 1,000, 700 already used, bill 500 gives 300; with 1,200 used it gives 0,
        // never a negative amount.
        return monthlyLimit <= 0M
            ? billAmount
            : Math.Min(billAmount, Math.Max(0M, monthlyLimit - usedThisMonth));
    }

    /// <summary>
    /// What is wrong with a claim as it stands. An approved or paid claim needs its bill and an
    /// approved amount within the bill and the month's limit. A rejected claim needs its reason
    /// written into Remarks.
    /// </summary>
    public static List<string> Problems(
        AllowanceClaim claim, string allowanceName, decimal monthlyLimit, decimal usedThisMonth, bool hasBill)
    {
        var problems = new List<string>();
        if (claim.EmployeeId <= 0)
        {
            problems.Add("Pick the employee.");
        }

        if (claim.PayHeadId <= 0)
        {
            problems.Add("Pick the allowance (they are set up under Pay Heads).");
        }

        if (claim.Status is ClaimStatus.Approved or ClaimStatus.Paid)
        {
            if (!hasBill)
            {
                problems.Add("Upload the bill before approving.");
            }

            // Only the first failing amount check is reported, in this order: missing, above the
            // bill, above the limit.
            if (claim.ApprovedAmount <= 0M)
            {
                problems.Add("An approved claim needs its approved amount.");
            }
            else if (claim.ApprovedAmount > claim.Amount)
            {
                problems.Add($"The approved amount cannot be more than the bill.");
            }
            else if (claim.ApprovedAmount > Approvable(claim.Amount, monthlyLimit, usedThisMonth))
            {
                // The limit check fails only with a positive limit, so the message always has a
                // real monthly figure.
                problems.Add(usedThisMonth > 0M
                    ? $"The {allowanceName} allowance is {monthlyLimit:N2} a month and {usedThisMonth:N2} is already approved for this employee - only {Math.Max(0M, monthlyLimit - usedThisMonth):N2} more can be."
                    : $"The {allowanceName} allowance is {monthlyLimit:N2} a month - no more can be approved.");
            }
        }

        if (claim.Status == ClaimStatus.Rejected && string.IsNullOrWhiteSpace(claim.Remarks))
        {
            problems.Add("Say in Remarks why the claim is rejected.");
        }

        return problems;
    }

    /// <summary>
    /// The sentence the claim carries as it moves through its life.
    /// </summary>
    public static string StatusNoteOf(AllowanceClaim claim, int cutOffDay)
    {
        var month = claim.SalaryMonth.ToString("MMMM yyyy");
        var policy = cutOffDay <= 0
            ? $"goes with the {month} salary"
            : claim.SubmittedOn.Day > cutOffDay
                ? $"submitted after the {Ordinal(cutOffDay)} - goes with the {month} salary"
                : $"submitted by the {Ordinal(cutOffDay)} - goes with the {month} salary";

        var state = claim.Status switch
        {
            ClaimStatus.Submitted => claim.HasBill
                ? $"Bill uploaded, waiting to be checked; {policy}."
                : $"Waiting for the bill to be uploaded; {policy}.",
            ClaimStatus.Approved when claim.ApprovedAmount < claim.Amount =>
                $"Approved {claim.ApprovedAmount:N2} of {claim.Amount:N2}; {policy}.",
            ClaimStatus.Approved => $"Approved in full; {policy}.",
            ClaimStatus.Rejected => "Rejected - not paid.",
            _ => $"Paid {claim.ApprovedAmount:N2} with payroll run {claim.PayrollRunNumber} on {claim.PaidOn:dd-MMM-yyyy}.",
        };
        // Remarks follow the state sentence, so a rejected claim's reason is shown with it.
        return string.IsNullOrWhiteSpace(claim.Remarks) ? state : $"{state} {claim.Remarks.Trim()}";
    }

    private static string Ordinal(int day)
        => day + (day % 10 == 1 && day != 11 ? "st" : day % 10 == 2 && day != 12 ? "nd" : day % 10 == 3 && day != 13 ? "rd" : "th");

    /// <summary>
    /// The run's standing monthly allowances and deductions: the line's adjustments drawn from pay
    /// heads are removed and drawn again from the given heads, each with its amount for the
    /// employee. Adjustments not drawn from a pay head are left alone.
    /// </summary>
    public static void ApplyMonthlyHeads(PayrollLine line, IReadOnlyList<PayHead> monthlyHeads, Action<PayrollAdjustment> remove)
    {
        // The list is copied first because the loop removes from the collection it walks.
        foreach (var standing in line.Adjustments.Where(a => a.PayHeadId != null).ToList())
        {
            line.Adjustments.Remove(standing);
            // Only saved adjustments, with a non-zero key, are handed to the remove callback;
            // unsaved ones just leave the line.
            if (standing.Id != 0)
            {
                remove(standing);
            }
        }

        foreach (var head in monthlyHeads)
        {
            // A head that does not apply to all gives 0 to employees not listed under it, and 0
            // adds no line.
            var amount = head.AppliesToAll
                ? head.Amount
                : head.Employees.FirstOrDefault(e => e.EmployeeId == line.EmployeeId)?.Amount ?? 0M;
            if (amount <= 0M)
            {
                continue;
            }

            line.Adjustments.Add(new PayrollAdjustment
            {
                Kind = head.Kind == PayHeadKind.MonthlyAllowance ? PayrollAdjustmentKind.Earning : PayrollAdjustmentKind.Deduction,
                Description = head.Name.Length > 100 ? head.Name[..100] : head.Name,
                Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                PayHeadId = head.Id,
            });
        }
    }

    /// <summary>
    /// Puts the approved claims due by the run's month onto its employees' lines. A claim whose
    /// employee has no line in the run is released from it.
    /// </summary>
    public static async Task ApplyAsync(
        HumanResourceDbContext context, PayrollRun run, CancellationToken cancellationToken = default)
    {
        var month = new DateTime(run.PeriodStart.Year, run.PeriodStart.Month, 1);
        // Claims from earlier months that are still unpaid are taken too, and so are claims
        // already tied to this run, so running it again gives the same totals.
        var claims = await context.AllowanceClaims
            .Where(c => c.Status == ClaimStatus.Approved && c.SalaryMonth <= month
                && (c.PayrollRunId == null || c.PayrollRunId == run.Id))
            .ToListAsync(cancellationToken);

        foreach (var line in run.Lines)
        {
            // Totals are zeroed first and then rebuilt from the claims, so applying twice never
            // adds a claim twice.
            line.Reimbursements = 0M;
        }

        foreach (var claim in claims)
        {
            var line = run.Lines.FirstOrDefault(l => l.EmployeeId == claim.EmployeeId);
            if (line == null)
            {
                // The release lets a later run pick the claim up.
                claim.PayrollRunId = null;
                claim.PayrollRunNumber = null;
                continue;
            }

            line.Reimbursements += claim.ApprovedAmount;
            claim.PayrollRunId = run.Id;
            claim.PayrollRunNumber = run.SerialNumber;
        }
    }

    /// <summary>Marking the run paid pays the claims put through it.</summary>
    public static async Task MarkPaidAsync(
        HumanResourceDbContext context, PayrollRun run, string? userName, DateTime nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The note is written after the status changes to Paid, so it takes the paid wording.
        var cutOffDay = (await StatutoryRules.GetAsync(context, cancellationToken)).ClaimCutOffDay;
        var claims = await context.AllowanceClaims
            .Where(c => c.PayrollRunId == run.Id && c.Status == ClaimStatus.Approved)
            .ToListAsync(cancellationToken);
        foreach (var claim in claims)
        {
            claim.Status = ClaimStatus.Paid;
            // The paid date is the run's pay date, not the time it was marked.
            claim.PaidOn = run.PayDate;
            claim.StatusNote = StatusNoteOf(claim, cutOffDay);
            claim.UpdatedUtc = nowUtc;
            claim.UpdatedBy = userName;
        }
    }
}
