/*
 * Runs an employee's exit against the database. A relieving request is validated before save,
 * moved from Requested to Accepted, stamped with a No Due Certificate once no issued asset
 * remains, and then closed as Relieved, which writes the last working day onto the employee. The
 * step methods return null on success or a message to show, and they save through the context they
 * are given. The two salary checks read the same open requests that have no certificate, so the
 * final month's pay waits until the certificate is issued.
 */
using Microsoft.EntityFrameworkCore;
using HumanResource.Data;
using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>The exit formalities, kept off the page so the rules can be looked at without one.</summary>
public static class ExitRules
{
    /// <summary>The last working day from the notice period, when none was given.</summary>
    public static DateTime LastWorkingDay(DateTime requestedOn, int noticeDays) => requestedOn.Date.AddDays(Math.Max(0, noticeDays));

    public static async Task<List<string>> ProblemsAsync(HumanResourceDbContext context, RelievingRequest request, CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();
        // Returns early because the duplicate check below would otherwise search for requests of
        // employee id 0.
        if (request.EmployeeId <= 0) { problems.Add("Pick the employee."); return problems; }
        if (request.LastWorkingDay.Date < request.RequestedOn.Date)
            problems.Add("The last working day cannot be before the request date.");
        // Only Withdrawn requests may coexist. Any other status, Relieved included, blocks a new
        // request for the same employee. The Id comparison keeps an edited request from clashing
        // with itself.
        if (request.Status != RelievingStatus.Withdrawn
            && await context.RelievingRequests.AsNoTracking().AnyAsync(r => r.Id != request.Id
                && r.EmployeeId == request.EmployeeId && r.Status != RelievingStatus.Withdrawn, cancellationToken))
            problems.Add("This employee already has a relieving request - open that one.");
        return problems;
    }

    /// <summary>What the employee is still holding - a certificate is refused while this is not empty.</summary>
    public static Task<List<EmployeeAsset>> AssetsHeldAsync(HumanResourceDbContext context, int employeeId, CancellationToken cancellationToken = default)
        => context.EmployeeAssets.AsNoTracking()
            .Where(a => a.EmployeeId == employeeId && a.Status == AssetStatus.Issued)
            .OrderBy(a => a.IssuedOn).ToListAsync(cancellationToken);

    /// <summary>The No Due Certificate - stamped only when nothing is still on the employee's books.</summary>
    public static async Task<string?> IssueNoDueAsync(HumanResourceDbContext context, int requestId, string? user, DateTime today, CancellationToken cancellationToken = default)
    {
        // A tracked query, because the stamp below is saved through this same entity.
        var request = await context.RelievingRequests.FirstOrDefaultAsync(r => r.Id == requestId, cancellationToken);
        if (request is null || request.Status == RelievingStatus.Withdrawn) return "That relieving request is not open.";
        // Issuing happens once: a second call reports the existing date instead of stamping again.
        if (request.HasNoDue) return $"The No Due Certificate was already issued on {request.NoDueIssuedOn:dd-MMM-yyyy}.";
        var held = await AssetsHeldAsync(context, request.EmployeeId, cancellationToken);
        // Only assets with Issued status count as held, and they are listed oldest issue first.
        if (held.Count > 0) return $"{held.Count} asset(s) are still with the employee: {string.Join(", ", held.Select(a => a.Display))}. Record their return under Employee Assets first.";
        request.NoDueIssuedOn = today;
        request.NoDueIssuedBy = user;
        request.UpdatedUtc = DateTime.UtcNow;
        request.UpdatedBy = user;
        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    public static async Task<string?> AcceptAsync(HumanResourceDbContext context, int requestId, string? user, CancellationToken cancellationToken = default)
    {
        var request = await context.RelievingRequests.FirstOrDefaultAsync(r => r.Id == requestId, cancellationToken);
        if (request is null || request.Status != RelievingStatus.Requested) return "Only a request that is still Requested can be accepted.";
        request.Status = RelievingStatus.Accepted;
        request.UpdatedUtc = DateTime.UtcNow;
        request.UpdatedBy = user;
        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    public static async Task<string?> RelieveAsync(HumanResourceDbContext context, int requestId, string? user, CancellationToken cancellationToken = default)
    {
        var request = await context.RelievingRequests.Include(r => r.Employee).FirstOrDefaultAsync(r => r.Id == requestId, cancellationToken);
        // Withdrawn and already Relieved requests are refused, so an employee's relieved date is
        // written at most once per request.
        if (request is null || request.Status is not (RelievingStatus.Requested or RelievingStatus.Accepted)) return "Only an open request can be closed as relieved.";
        if (!request.HasNoDue) return "Issue the No Due Certificate first - every asset must be returned.";
        request.Status = RelievingStatus.Relieved;
        request.UpdatedUtc = DateTime.UtcNow;
        request.UpdatedBy = user;
        // Include loaded the employee, so this change is saved with the request in the same
        // SaveChangesAsync call. The relieved date is the last working day with the time dropped.
        if (request.Employee is { } employee)
        {
            employee.RelievedDate = request.LastWorkingDay.Date;
            employee.UpdatedUtc = request.UpdatedUtc;
            employee.UpdatedBy = user;
        }
        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    /// <summary>The warning for the month-end screen: an employee whose last working
    /// day falls in the period being paid, or who relieved without closing the exit -
    /// either way the final salary has to wait for the formalities.</summary>
    public static async Task<string?> SalaryHoldAsync(HumanResourceDbContext context, int employeeId, DateTime periodEnd, CancellationToken cancellationToken = default)
    {
        // Of several open requests without a certificate, the one with the highest Id is used.
        var request = await context.RelievingRequests.AsNoTracking()
            .Where(r => r.EmployeeId == employeeId && r.Status != RelievingStatus.Withdrawn
                && r.NoDueIssuedOn == null)
            .OrderByDescending(r => r.Id).FirstOrDefaultAsync(cancellationToken);
        if (request is null) return null;
        // For example, a last working day of 15-Mar gives an exitMonth of 1-Mar. A period ending
        // 29-Feb gets no warning, while any period ending on or after 1-Mar warns, later months
        // included, until the certificate is issued.
        var exitMonth = new DateTime(request.LastWorkingDay.Year, request.LastWorkingDay.Month, 1);
        if (periodEnd.Date < exitMonth) return null;
        // The asset count only adds detail to the message; the hold itself depends on the missing
        // certificate alone.
        var held = await context.EmployeeAssets.AsNoTracking().CountAsync(a => a.EmployeeId == employeeId && a.Status == AssetStatus.Issued, cancellationToken);
        return $"This employee is leaving on {request.LastWorkingDay:dd-MMM-yyyy} ({request.SerialNumber}) and has no No Due Certificate yet"
            + (held > 0 ? $" - {held} asset(s) are still to be returned" : string.Empty)
            + ". The final month's salary is paid once it is issued.";
    }

    /// <summary>Every employee with an outstanding exit whose final month ends in
    /// <paramref name="periodEnd"/> - the list the month-end run has to be scoped
    /// against, so an unsigned certificate cannot slip through it.</summary>
    public static async Task<HashSet<int>> OnHoldAsync(HumanResourceDbContext context, DateTime periodEnd, CancellationToken cancellationToken = default)
    {
        // Only the employee id and last working day are loaded, and the month filter runs in
        // memory with the same first-of-month rule as SalaryHoldAsync. An employee with several
        // open requests appears once in the set.
        var candidates = await context.RelievingRequests.AsNoTracking()
            .Where(r => r.Status != RelievingStatus.Withdrawn && r.NoDueIssuedOn == null)
            .Select(r => new { r.EmployeeId, r.LastWorkingDay }).ToListAsync(cancellationToken);
        return candidates
            .Where(r => periodEnd.Date >= new DateTime(r.LastWorkingDay.Year, r.LastWorkingDay.Month, 1))
            .Select(r => r.EmployeeId).ToHashSet();
    }
}
