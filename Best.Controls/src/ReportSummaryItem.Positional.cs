/*
 * Holds one summary entry's label, value, optional note, ids and classes.
 */
namespace Best.Controls;
public sealed record ReportSummaryItem(string Label, string Value, string? Note = null, string? Id = null, string? ValueId = null, string? ValueClass = null, string? CssClass = null);
