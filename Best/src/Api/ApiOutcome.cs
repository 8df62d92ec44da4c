namespace Best.Api;

using System.Collections.Generic;

/// <summary>
/// Transport-neutral result of calling the API application layer.
///
/// - `Status` is always populated.
/// - `Errors` carries field-scoped error messages, if any.
/// - `Value` carries the successful payload (null for errors).
/// </summary>
public readonly record struct ApiOutcome<T>(
    T? Value,
    ApiStatus Status,
    IReadOnlyDictionary<string, string[]>? Errors = null)
{
    /// <summary>
    /// Created counts as success too, so callers checking IsOk need not special-case 201 responses.
    /// </summary>
    public bool IsOk => Status is ApiStatus.Ok or ApiStatus.Created;
}
