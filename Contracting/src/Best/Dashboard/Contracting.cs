/*
 * Defines two enums: a tone for dashboard snapshots and a budget allocation state.
 */
#pragma warning disable CS1591
namespace Best.Dashboard
{
    public enum SnapshotTone
    {
        Plain,
        Good,
        Warn,
        Bad
    }
}

namespace Contracting.Data
{
    public enum AllocationState
    {
        NoBudget,
        Under,
        Exact,
        Over
    }
}
