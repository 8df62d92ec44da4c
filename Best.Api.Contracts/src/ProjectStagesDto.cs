using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// Server-computed per-project stage allocation summary for the Project Detail
/// Stages card. Every figure is calculated for the requested effective date;
/// the client renders, it does not aggregate.
/// </summary>
/// <param name="Budget">The allocation basis: the set budget when one is
/// locked, otherwise the computed budget.</param>
/// <param name="BudgetBasis"><c>set</c> or <c>computed</c>, the basis that Budget used.</param>
/// <param name="Allocated">Sum of stage allocations as of the effective date.</param>
/// <param name="AllocationState">The over/balanced/under resolution:
/// <c>over</c> when allocated exceeds budget, <c>balanced</c> within 0.01 of it,
/// otherwise <c>under</c>. This is the verdict the card is styled by. The raw
/// <see cref="Difference"/> is never used to pick over/under/match.</param>
/// <param name="Difference">Allocated minus Budget, rounded. Carried for display.</param>
/// <param name="OverallPercent">Allocated as a percentage of Budget, 2dp; null when
/// the basis is zero so the client cannot guess a denominator.</param>
/// <param name="Stages">Stages with per-stage cost, as of the date.</param>
/// <param name="UntaggedExpenses">Expenses with no usable stage tag as of the date.
/// They are shown as a visible warning, not silently dropped.</param>
/// <param name="UntaggedBills">Bills with no usable stage tag as of the date.</param>
public sealed record ProjectStagesDto(
    decimal Budget,
    string BudgetBasis,
    decimal Allocated,
    string AllocationState,
    decimal Difference,
    decimal? OverallPercent,
    IReadOnlyList<StageDto> Stages,
    decimal UntaggedExpenses,
    decimal UntaggedBills);
