/*
 * Immutable records with value equality that hold column, label-value and heading-text data.
 */
namespace HumanResource.Reports.Development;

/// <summary>
/// Right defaults to false and Format to null when omitted.
/// </summary>
public sealed record ReportColumn(string Field, string Caption, float Weight, bool Right = false, string? Format = null);

public sealed record ReportField(string Label, string Value);

public sealed record ReportSection(string Heading, string Text);
