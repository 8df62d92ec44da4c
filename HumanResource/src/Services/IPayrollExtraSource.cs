namespace HumanResource.Services;

/// <summary>
/// Map-patch seam for Workforce Hub (Activities
/// <c>PE</c> entries) to be credited on <c>HrPayrollExtra</c> by the Corporate
/// Activities module. Every Payroll rule that asks "does this person have a
/// pending manual extra for the pay period?" does so through this seam instead
/// of reading the table itself, so the future CA-side implementation can swap
/// the Payroll-side <c>HrPayrollExtra</c> lookup for an Activities-side one
/// without touching a single Payroll rule. IMPORTANT: HR Payroll does NOT yet
/// write a single row to <c>HrPayrollExtra</c>
/// (ZERO writes anywhere under <c>hr/</c>, the CA advance pay-out drop-down does
/// not even collect the kind the rules filter on) — so every granter predicate
/// is vacuously false until the CA granter work lands.
/// </summary>
public interface IPayrollExtraSource
{
    /// <summary>
    /// Every credit in effect over <paramref name="periodStart"/>..
    /// <paramref name="periodEnd"/> — CLAIM credits (<c>Forward</c> in the
    /// period's month, not yet finalised) and AMOUNT credits (always in effect
    /// while pending), each resolved against the credited acknowledgement.
    /// Vacuous on the HR side: <c>HrPayrollExtra</c> has ZERO writer classes
    /// in the system, so no pending credit can
    /// ever exist until the CA granter work lands. Keep the predicates and
    /// this seam — do NOT delete them in a dead-code sweep.
    /// </summary>
    Task<IReadOnlyList<PayrollExtra>> ForPeriodAsync(DateTime periodStart, DateTime periodEnd,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark <paramref name="applied"/> credits paid by <paramref name="runNumber"/>
    /// at the amounts credited. Vacuous on the HR side — no pending credits can
    /// exist — but the seam stays so the CA-side implementation can flip rows
    /// to <c>Status = "Finalised"</c> when <c>GenerateAsync</c> persists a run
    /// that applied them.
    /// </summary>
    Task FinalisedAsync(string runNumber,
        IReadOnlyList<(string Key, decimal Amount)> applied, CancellationToken cancellationToken = default);
}
