using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>One extra amount carried into a payroll run for an employee,
/// keyed by where it came from.</summary>
public sealed record PayrollExtra(
    int EmployeeId, PayrollAdjustmentKind Kind, string Description,
    decimal Amount, string SourceKey);

/// <summary>Applies a set of extras to a PayrollLine as the run is
/// recalculated. The extras keep their SourceKey, so a re-run replaces them
/// rather than stacking the same extras again.</summary>
public static class PayrollExtras
{
    /// <summary>Replaces the extras a recalculation put on a line with the
    /// set it is handed - an employee with no extra in the set is left with
    /// none. <paramref name="remove"/> is told about an extra that was
    /// already stored, so the caller can delete it where a tracked save
    /// will not.</summary>
    public static void Apply(
        PayrollLine line, IReadOnlyList<PayrollExtra> extras,
        Action<PayrollAdjustment> remove)
    {
        // Only extras with a SourceKey belong to a recalculation; adjustments entered without one
        // are kept. The list is copied first because the loop removes from the collection it
        // reads.
        foreach (var stale in line.Adjustments.Where(a => a.SourceKey != null).ToList())
        {
            line.Adjustments.Remove(stale);
            // An Id of zero has never been stored, so dropping it from the line is enough; a
            // stored one is handed to the caller to delete.
            if (stale.Id != 0)
            {
                remove(stale);
            }
        }

        // Extras for other employees and those of zero or less are skipped, so the whole run's set
        // can be passed for each line.
        foreach (var extra in extras.Where(e => e.EmployeeId == line.EmployeeId && e.Amount > 0))
        {
            line.Adjustments.Add(new PayrollAdjustment
            {
                Kind = extra.Kind,
                Description = extra.Description.Length > 100
                    ? extra.Description[..100] : extra.Description,
                Amount = PayrollCalculator.Round(extra.Amount),
                SourceKey = extra.SourceKey.Length > 40
                    ? extra.SourceKey[..40] : extra.SourceKey
            });
        }
    }
}
