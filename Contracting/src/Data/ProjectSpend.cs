using System.Collections.Generic;
using System.Linq;
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// The whole project's money position.
/// </summary>
public sealed record ProjectSpend(
    IReadOnlyList<StageSpend> Stages,
    decimal UnassignedExpenses,
    decimal UnassignedBills)
{
    /// <summary>
    /// Unassigned expenses and unassigned bills together.
    /// </summary>
    public decimal UnassignedTotal => UnassignedExpenses + UnassignedBills;

    /// <summary>
    /// What is allocated across all stages.
    /// </summary>
    public decimal Allocated => Stages.Sum(s => s.Allocated);

    /// <summary>
    /// What is spent across all stages.
    /// </summary>
    public decimal Spent => Stages.Sum(s => s.Spent);
}
