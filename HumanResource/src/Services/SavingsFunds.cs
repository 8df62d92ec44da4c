using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

/// <summary>
/// The festival fund and kitty savings: what each employee has saved through finalised payroll
/// runs, less what has been paid back (with a run, or by a payout batch). A withdrawal request is
/// paid by the next payroll run, up to the balance held then.
/// </summary>
public static class SavingsFunds
{
    /// <summary>The fund's name, as lists and reports show it.</summary>
    public static string Name(SavingsFundKind fund) => fund switch
    {
        SavingsFundKind.FestivalFund => "Festival Fund",
        SavingsFundKind.KittySavings => "Kitty Savings",
        _ => fund.ToString(),
    };

    /// <summary>What the fund holds for the employee now.</summary>
    public static Task<decimal> HeldAsync(HumanResourceDbContext context, int employeeId, SavingsFundKind fund,
        CancellationToken cancellationToken = default)
        => HeldAsync(context, employeeId, fund, exceptPaymentId: 0, cancellationToken);

    /// <summary>Every employee's balance in each fund they save into or still hold money in.</summary>
    public static async Task<List<SavingsBalance>> BalancesAsync(HumanResourceDbContext context,
        CancellationToken cancellationToken = default)
    {
        var lines = await FinalisedLines(context)
            .Select(l => new { l.EmployeeId, l.FestivalFund, l.KittySavings, l.FestivalFundPayout, l.KittySavingsPayout, l.PayrollRun!.PeriodEnd })
            .ToListAsync(cancellationToken);
        var payouts = await context.SalaryPayments.AsNoTracking()
            .Where(p => p.Kind == SalaryPaymentKind.FestivalFundPayout || p.Kind == SalaryPaymentKind.KittySavingsPayout)
            .Select(p => new { p.EmployeeId, p.Kind, p.Amount })
            .ToListAsync(cancellationToken);
        var requests = await context.SavingsWithdrawals.AsNoTracking()
            .Where(w => w.Status == SavingsWithdrawalStatus.Requested)
            .Select(w => new { w.EmployeeId, w.Fund, w.Amount, w.FullBalance })
            .ToListAsync(cancellationToken);
        var employees = await context.Employees.AsNoTracking().Include(e => e.Department).ToListAsync(cancellationToken);

        var balances = new List<SavingsBalance>();
        foreach (var employee in employees.OrderBy(e => e.SerialNumber, StringComparer.Ordinal))
        {
            foreach (var fund in new[] { SavingsFundKind.FestivalFund, SavingsFundKind.KittySavings })
            {
                var festival = fund == SavingsFundKind.FestivalFund;
                var mine = lines.Where(l => l.EmployeeId == employee.Id).ToList();
                var saved = mine.Where(l => (festival ? l.FestivalFund : l.KittySavings) > 0).ToList();
                var collected = saved.Sum(l => festival ? l.FestivalFund : l.KittySavings);
                var paidOut = mine.Sum(l => festival ? l.FestivalFundPayout : l.KittySavingsPayout)
                    + payouts.Where(p => p.EmployeeId == employee.Id && p.Kind == PayoutKind(fund)).Sum(p => p.Amount);
                var asked = requests.Where(w => w.EmployeeId == employee.Id && w.Fund == fund).ToList();
                var monthly = festival ? employee.FestivalFundAmount : employee.KittySavingsAmount;
                // An employee who neither saves into the fund nor has anything in it is left off.
                if (monthly == 0 && collected == 0 && paidOut == 0 && asked.Count == 0) continue;
                balances.Add(new SavingsBalance(employee.Id, employee.SerialNumber, employee.Name, employee.Department?.Name,
                    fund, monthly, collected, paidOut, asked.Sum(w => w.Amount), asked.Any(w => w.FullBalance),
                    saved.Count == 0 ? null : saved.Max(l => l.PeriodEnd)));
            }
        }
        return balances;
    }

    /// <summary>What is wrong with a withdrawal request: the amount against what the fund holds, less what other open requests already ask.</summary>
    public static async Task<List<string>> RequestProblemsAsync(HumanResourceDbContext context, SavingsWithdrawal request,
        CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();
        if (request.EmployeeId <= 0)
        {
            problems.Add("Pick the employee.");
            return problems;
        }
        if (!request.FullBalance && request.Amount <= 0)
            problems.Add("Give the amount to pay back, or ask for the full balance.");
        if (request.Status != SavingsWithdrawalStatus.Requested) return problems;

        var held = await HeldAsync(context, request.EmployeeId, request.Fund, cancellationToken);
        var others = await context.SavingsWithdrawals.AsNoTracking()
            .Where(w => w.Id != request.Id && w.EmployeeId == request.EmployeeId && w.Fund == request.Fund
                && w.Status == SavingsWithdrawalStatus.Requested)
            .Select(w => new { w.Amount, w.FullBalance })
            .ToListAsync(cancellationToken);
        if (others.Any(w => w.FullBalance))
            problems.Add($"A request for the whole {Name(request.Fund)} balance is already open for this employee.");
        else if (held <= 0)
            problems.Add($"Nothing is held in the {Name(request.Fund)} for this employee.");
        else if (!request.FullBalance && request.Amount > held - others.Sum(w => w.Amount))
            problems.Add($"The {Name(request.Fund)} holds {Math.Max(0m, held - others.Sum(w => w.Amount)):N2} for this employee that is not already asked for.");
        return problems;
    }

    /// <summary>A fund payout recorded as a salary payment may not be more than the fund holds; null for any other payment.</summary>
    public static async Task<string?> PayoutProblemAsync(HumanResourceDbContext context, SalaryPayment payment,
        CancellationToken cancellationToken = default)
    {
        SavingsFundKind fund;
        if (payment.Kind == SalaryPaymentKind.FestivalFundPayout) fund = SavingsFundKind.FestivalFund;
        else if (payment.Kind == SalaryPaymentKind.KittySavingsPayout) fund = SavingsFundKind.KittySavings;
        else return null;
        if (payment.EmployeeId <= 0) return null;

        // The payment being edited is left out, so saving it again does not count it twice.
        var held = await HeldAsync(context, payment.EmployeeId, fund, payment.Id, cancellationToken);
        return payment.Amount > held
            ? $"The {Name(fund)} holds only {held:N2} for this employee - the payout cannot be more."
            : null;
    }

    /// <summary>
    /// Puts the open withdrawal requests onto the run's lines as fund payouts, each up to what the
    /// fund holds then. A request whose employee has no line in the run, or whose fund holds
    /// nothing, is released from the run for a later one.
    /// </summary>
    public static async Task ApplyRequestsAsync(HumanResourceDbContext context, PayrollRun run,
        CancellationToken cancellationToken = default)
    {
        var requests = await context.SavingsWithdrawals
            .Where(w => w.Status == SavingsWithdrawalStatus.Requested && w.RequestedOn <= run.PeriodEnd
                && (w.PayrollRunId == null || w.PayrollRunId == run.Id))
            .OrderBy(w => w.RequestedOn).ThenBy(w => w.Id)
            .ToListAsync(cancellationToken);

        // Zeroed first and rebuilt, so generating the run again never pays a request twice.
        foreach (var line in run.Lines)
        {
            line.FestivalFundPayout = 0m;
            line.KittySavingsPayout = 0m;
        }

        var remaining = new Dictionary<(int, SavingsFundKind), decimal>();
        foreach (var request in requests)
        {
            var line = run.Lines.FirstOrDefault(l => l.EmployeeId == request.EmployeeId);
            var key = (request.EmployeeId, request.Fund);
            if (line is not null && !remaining.ContainsKey(key))
                remaining[key] = await HeldAsync(context, request.EmployeeId, request.Fund, cancellationToken);
            var pay = line is null ? 0m
                : request.FullBalance ? remaining[key]
                : Math.Min(request.Amount, remaining[key]);
            if (pay <= 0m)
            {
                request.PayrollRunId = null;
                request.PayrollRunNumber = null;
                request.PaidAmount = 0m;
                continue;
            }

            remaining[key] -= pay;
            if (request.Fund == SavingsFundKind.FestivalFund) line!.FestivalFundPayout += pay;
            else line!.KittySavingsPayout += pay;
            request.PayrollRunId = run.Id;
            request.PayrollRunNumber = run.SerialNumber;
            request.PaidAmount = pay;
        }
    }

    /// <summary>Finalising the run pays the requests put through it.</summary>
    public static async Task MarkPaidAsync(HumanResourceDbContext context, PayrollRun run, string? userName, DateTime nowUtc,
        CancellationToken cancellationToken = default)
    {
        var requests = await context.SavingsWithdrawals
            .Where(w => w.PayrollRunId == run.Id && w.Status == SavingsWithdrawalStatus.Requested)
            .ToListAsync(cancellationToken);
        foreach (var request in requests)
        {
            request.Status = SavingsWithdrawalStatus.Paid;
            request.PaidOn = run.PayDate;
            request.UpdatedUtc = nowUtc;
            request.UpdatedBy = userName;
        }
    }

    private static IQueryable<PayrollLine> FinalisedLines(HumanResourceDbContext context) =>
        context.PayrollLines.AsNoTracking().Where(l => l.PayrollRun!.Status == PayrollStatus.Finalised);

    private static SalaryPaymentKind PayoutKind(SavingsFundKind fund) =>
        fund == SavingsFundKind.FestivalFund ? SalaryPaymentKind.FestivalFundPayout : SalaryPaymentKind.KittySavingsPayout;

    private static async Task<decimal> HeldAsync(HumanResourceDbContext context, int employeeId, SavingsFundKind fund,
        int exceptPaymentId, CancellationToken cancellationToken)
    {
        var lines = FinalisedLines(context).Where(l => l.EmployeeId == employeeId);
        var kind = PayoutKind(fund);
        var payouts = await context.SalaryPayments.AsNoTracking()
            .Where(p => p.EmployeeId == employeeId && p.Kind == kind && p.Id != exceptPaymentId)
            .Select(p => p.Amount).ToListAsync(cancellationToken);
        var collected = fund == SavingsFundKind.FestivalFund
            ? await lines.Select(l => l.FestivalFund - l.FestivalFundPayout).ToListAsync(cancellationToken)
            : await lines.Select(l => l.KittySavings - l.KittySavingsPayout).ToListAsync(cancellationToken);
        return collected.Sum() - payouts.Sum();
    }
}
