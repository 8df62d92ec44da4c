/*
 * Record of one day's close: its receipt and payment totals, entry count and posting details. It
 * also keeps reopen details and the individual postings it made.
 */
using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

public class DayEnd
{
    public int Id { get; set; }
    public DateTime Date { get; set; }  // The Day End Date
    [StringLength(20)]
    public string YearName { get; set; } = string.Empty; // e.g., 2025-2026
    public decimal ReceiptsTotal { get; set; }
    public decimal PaymentsTotal { get; set; }
    public int EntryCount { get; set; }
    public DayEndStatus Status { get; set; } = DayEndStatus.Posted;
    public DateTime PostedUtc { get; set; }
    [StringLength(256)]
    public string? PostedBy { get; set; }
    /// <summary>
    /// The three reopen fields are null by default.
    /// </summary>
    public DateTime? ReopenedUtc { get; set; }
    [StringLength(256)]
    public string? ReopenedBy { get; set; }
    [StringLength(300)]
    public string? ReopenReason { get; set; }
    public List<DayEndPosting> Postings { get; set; } = new();
}
