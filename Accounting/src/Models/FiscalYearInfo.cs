using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>
/// Dates and lifecycle for the workspace's financial year — one row per workspace.
/// </summary>
public class FiscalYearInfo : IAuditable
    {
        /// <summary>
        /// Always 1 — there is at most one row per workspace.
        /// </summary>
        public int Id { get; set; } = 1;

        /// <summary>
        /// Used as the audit key, so the label in the audit panel is at most 20 characters.
        /// </summary>
        [Required, StringLength(20)]
        public string Name { get; set; } = string.Empty;

        [Column(TypeName = "date")]
        public DateTime StartDate { get; set; }

        [Column(TypeName = "date")]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// The status and the lock date are separate: an open year can still have a locked period
        /// through PostingLockedThrough.
        /// </summary>
        public FinancialYearStatus Status { get; set; } = FinancialYearStatus.Open;

        /// <summary>
        /// Vouchers dated on or before this date are locked. Null until the user locks a period.
        /// </summary>
        [Column(TypeName = "date")]
        public DateTime? PostingLockedThrough { get; set; }

        /// <summary>Stamped when the year is closed; null while it is still OPEN.</summary>
        public DateTime? ClosedUtc { get; set; }

        /// <summary>Who closed it (login name); null while still OPEN.</summary>
        [StringLength(256)]
        public string? ClosedBy { get; set; }

        /// <summary>
        /// Computed from Status and not stored, so it always matches the status.
        /// </summary>
        [NotMapped]
        public bool IsOpen => Status == FinancialYearStatus.Open;

        // ---- Audit (IAuditable) ----
        public DateTime CreatedUtc { get; set; }

        [StringLength(256)]
        public string? CreatedBy { get; set; }

        public DateTime? UpdatedUtc { get; set; }

        [StringLength(256)]
        public string? UpdatedBy { get; set; }

        /// <summary>
        /// Audit entries for this row are labelled by the year name rather than by Id, which is
        /// always 1.
        /// </summary>
        string IAuditable.AuditKey => Name;

        /// <summary>
        /// With the "d" format the dates follow the current culture, so the label text differs
        /// between locales.
        /// </summary>
        [NotMapped]
        public string Label => $"{Name} ({StartDate:d} - {EndDate:d})";
}

/// <summary>One row of the workspace's own Year Audit Trail.</summary>
public class YearAuditEntry
{
    public long Id { get; set; }

    public DateTime WhenUtc { get; set; }

    /// <summary>
    /// Free text of up to 30 characters with no fixed list, so callers must agree on the action
    /// words.
    /// </summary>
    [StringLength(30)]
    public string Action { get; set; } = string.Empty;

    /// <summary>The name of the year the entry is about.</summary>
    [StringLength(20)]
    public string YearName { get; set; } = string.Empty;

    /// <summary>
    /// Kept with each entry so that a row still names the database its year lived in.
    /// </summary>
    [StringLength(128)]
    public string DatabaseName { get; set; } = string.Empty;

    [StringLength(256)]
    public string? UserName { get; set; }

    [StringLength(500)]
    public string? Detail { get; set; }
}
