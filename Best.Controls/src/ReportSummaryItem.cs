/*
 * Holds one label/value pair for a summary strip, with optional id, note and styling values.
 */
namespace Best.Controls;

/// <summary>
/// Strongly typed item rendered by <see cref="ReportSummaryStrip"/>.
/// </summary>
public sealed record ReportSummaryItem(
    string Label,
    string Value)
{
    public string? Note { get; init; }

    public string? Id { get; init; }

    public string? CssClass { get; init; }

    public string? ValueId { get; init; }

    public decimal? SignedAmount { get; init; }

    public bool PositiveIsBad { get; init; }

    public string? ValueCssClass { get; init; }

    /// <summary>
    /// A set SignedAmount overrides ValueCssClass. For example, 5 with PositiveIsBad gives
    /// text-danger, -5 gives text-success, and zero always gives text-success.
    /// </summary>
    internal string ValueClass =>
        SignedAmount is { } amount
            ? ((PositiveIsBad ? amount > 0 : amount < 0) ? "text-danger" : "text-success")
            : ValueCssClass!;
}
