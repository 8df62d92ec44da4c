/*
 * Plain data holders for one document report: a list of table rows, label and value lists for
 * totals, particulars and schedule, and optional text sections, with defaults set by initializers.
 */
using System.Collections.Generic;

namespace Contracting.Reports;

/// <summary>
/// Every cell is text, so values such as Rate and Amount must be formatted before they are stored;
/// each starts as an empty string, not null.
/// </summary>
public class DocumentLineRow
{
    public string SlNo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Measurement { get; set; } = string.Empty;
    public string Rate { get; set; } = string.Empty;
    public string Amount { get; set; } = string.Empty;
    public bool IsSectionHeader { get; set; }
}

/// <summary>
/// Bold defaults to false, so a two-argument construction gives a plain line.
/// </summary>
public record DocumentReportLine(string Label, string Value, bool Bold = false);

public class DocumentReportData
{
    /// <summary>
    /// Being const, this value is copied into BrandColor whenever an instance is created without
    /// setting it.
    /// </summary>
    public const string DefaultBrandColor = "#5F368D";

    public string Title { get; set; } = string.Empty;
    public string BrandColor { get; set; } = DefaultBrandColor;
    public string CompanyName { get; set; } = string.Empty;
    public string Tagline { get; set; } = string.Empty;
    public string AddressLines { get; set; } = string.Empty;
    public string ContactLines { get; set; } = string.Empty;
    public string ToText { get; set; } = string.Empty;
    public string MetaText { get; set; } = string.Empty;
    /// <summary>
    /// Lists start empty rather than null.
    /// </summary>
    public List<DocumentLineRow> Lines { get; set; } = new();
    public List<DocumentReportLine> Totals { get; set; } = new();
    /// <summary>
    /// Optional sections stay null until set.
    /// </summary>
    public string? AmountInWords { get; set; }
    public List<DocumentReportLine> Particulars { get; set; } = new();
    public string? ScheduleTitle { get; set; }
    public List<DocumentReportLine> Schedule { get; set; } = new();
    public string? GstDetails { get; set; }
    public string? BankDetails { get; set; }
    public string? NotesTitle { get; set; }
    public string? Notes { get; set; }
    public string? Disclaimer { get; set; }
    public string LeftSignature { get; set; } = "Customer";
    public string RightSignature { get; set; } = "Authorised Signatory";
}
