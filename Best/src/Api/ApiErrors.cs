namespace Best.Api;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Per-request accumulator for field-scoped errors raised during a single
/// call. Duplicate messages for the same field are kept only once.
/// </summary>
public sealed class ApiErrors
{
    /// <summary>
    /// Keys compare case-insensitively, so "Name" and "name" land in the same list even before
    /// camelCasing.
    /// </summary>
    private readonly Dictionary<string, List<string>> errors = new(StringComparer.OrdinalIgnoreCase);

    public bool Any => errors.Count > 0;

    public void Add(string @field, string message)
    {
        // Field names are stored camelCased so callers can pass C# property names.
        string key = @field.Length == 0 ? @field : char.ToLowerInvariant(@field[0]) + @field.Substring(1);
        if (!errors.TryGetValue(key, out var list))
            errors[key] = list = new List<string>();
        // Linear scan per add; fine for the handful of messages a single request raises.
        if (!list.Contains(message))
            list.Add(message);
    }

    /// <summary>
    /// Copies each list to a fresh array, so later Add calls do not change a dictionary already
    /// handed out.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> ToDictionary() =>
        errors.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
}
