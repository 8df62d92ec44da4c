using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// What a stage save reports back 
/// to the form.
/// </summary>
public sealed record StageSaveResult(string? Error,
    int Added,
    int Updated,
    int Removed,
    int Untagged,
    AllocationCheck Allocation)
{
    /// <summary>
    /// Null Error means success, even when all counts are zero.
    /// </summary>
    public bool Success => Error == null;
}
