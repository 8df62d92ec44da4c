/*
 * Checks a JSON record against a named rule set read from the core database, each call on its own
 * context from the factory. EvaluateAsync loads the enabled set, reads its rules from JSON, and
 * for every rule resolves the dotted field path with Find and tests it with Matches. The hits are
 * collected, and the result passes only when none of them blocks. Compare supplies numeric or date
 * order for equality and ordering.
 */
using System.Globalization;
using System.Text.Json;
using Best.Core.Data;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.BusinessRules;

/// <summary>
/// Raised for a missing or disabled set, unreadable rules, an unknown comparison, and a blocked
/// record when the caller asks.
/// </summary>
public sealed class BusinessRuleException(string message) : Exception(message);

/// <summary>A rule that matched: its message, and whether it stops the record.</summary>
public sealed record BusinessRuleHit(string Field, string Message, bool Blocks);

/// <summary>
/// Passed is true when no hit blocks; non-blocking hits are still listed.
/// </summary>
public sealed record BusinessRuleResult(string RuleSet, bool Passed, IReadOnlyList<BusinessRuleHit> Hits);

/// <summary>
/// Checks records against the rule sets kept in the core database. Each rule compares one field of
/// the record (a dotted path) with a value (=, !=, &gt;, &gt;=, &lt;, &lt;=, contains, empty,
/// notempty); a rule that matches gives its message, and a blocking one fails the record.
/// </summary>
public sealed class BusinessRuleService(IDbContextFactory<CoreDbContext> factory)
{
    public async Task<IReadOnlyList<BusinessRuleSet>> ListAsync()
    {
        await using var context = await factory.CreateDbContextAsync();
        return await context.Set<BusinessRuleSet>().AsNoTracking().OrderBy(r => r.Name).ToListAsync();
    }

    /// <summary>
    /// Checks the record against the named, enabled rule set; with <paramref name="throwWhenBlocked"/>
    /// a failed record raises <see cref="BusinessRuleException"/> instead of being returned.
    /// </summary>
    public async Task<BusinessRuleResult> EvaluateAsync(string name, JsonElement input, bool throwWhenBlocked)
    {
        await using var context = await factory.CreateDbContextAsync();
        var set = await context.Set<BusinessRuleSet>().AsNoTracking().FirstOrDefaultAsync(r => r.Name == name && r.Enabled)
            ?? throw new BusinessRuleException($"There is no rule set named \"{name}\".");
        List<Rule> rules;
        // A stored "null" gives no rules, so every record passes with no hits.
        try { rules = JsonSerializer.Deserialize<List<Rule>>(set.Rules, Json) ?? []; }
        catch (JsonException ex) { throw new BusinessRuleException($"The rule set \"{name}\" cannot be read: {ex.Message}"); }

        // Every rule is tested, with no early stop; an unknown comparison throws from Matches
        // partway through.
        var hits = rules.Where(r => Matches(r, Find(input, r.Field))).Select(r => new BusinessRuleHit(r.Field, r.Message, r.Block)).ToList();
        var result = new BusinessRuleResult(set.Name, !hits.Any(h => h.Blocks), hits);
        if (throwWhenBlocked && !result.Passed)
            throw new BusinessRuleException(string.Join(" ", hits.Where(h => h.Blocks).Select(h => h.Message)));
        return result;
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed record Rule(string Field, string Op, JsonElement Value, string Message, bool Block);

    private static JsonElement? Find(JsonElement input, string path)
    {
        var current = input;
        foreach (var part in path.Split('.'))
        {
            // A path that runs into an array or scalar finds nothing, e.g. "a.b" on {"a":5}.
            if (current.ValueKind != JsonValueKind.Object) return null;
            var found = current.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault returns a default JsonProperty when no name matches, and its value's
            // kind is Undefined. Names match case-insensitively, and the first duplicate wins.
            if (found.Value.ValueKind == JsonValueKind.Undefined) return null;
            current = found.Value;
        }
        return current;
    }

    private static bool Matches(Rule rule, JsonElement? field)
    {
        // Strings give their content and other values their raw JSON, e.g. true gives "true"; a
        // missing field and a JSON null both become null.
        var text = field is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } f
            ? (f.ValueKind == JsonValueKind.String ? f.GetString() : f.GetRawText()) : null;
        var wanted = rule.Value.ValueKind == JsonValueKind.String ? rule.Value.GetString() : rule.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : rule.Value.GetRawText();
        switch (rule.Op.Trim().ToLowerInvariant())
        {
            case "empty": return string.IsNullOrWhiteSpace(text);
            case "notempty": return !string.IsNullOrWhiteSpace(text);
            case "contains": return text is not null && wanted is not null && text.Contains(wanted, StringComparison.OrdinalIgnoreCase);
            // Equal either as case-insensitive text or in order, so "10" equals "10.0", and two
            // nulls are equal.
            case "=": return string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase) || Compare(text, wanted) == 0;
            case "!=": return !(string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase) || Compare(text, wanted) == 0);
        }
        // An unorderable pair returns false before the operator is looked at, so an unknown
        // operator only throws when the values have an order.
        var order = Compare(text, wanted);
        return order is not null && rule.Op.Trim() switch
        {
            ">" => order > 0, ">=" => order >= 0, "<" => order < 0, "<=" => order <= 0,
            _ => throw new BusinessRuleException($"The rule on {rule.Field} has an unknown comparison \"{rule.Op}\".")
        };
    }

    /// <summary>Numbers compare as numbers, dates as dates; otherwise no order.</summary>
    private static int? Compare(string? a, string? b)
    {
        if (a is null || b is null) return null;
        // Numbers are tried before dates; invariant NumberStyles.Number accepts a sign and group
        // separators, so "1,000" is 1000.
        if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
            return x.CompareTo(y);
        // RoundtripKind keeps a trailing Z or offset in the parsed kind.
        if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var e))
            return d.CompareTo(e);
        return null;
    }
}
