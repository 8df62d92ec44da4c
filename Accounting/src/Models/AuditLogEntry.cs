using System.ComponentModel.DataAnnotations;

namespace Accounting.Models;

/// <summary>
/// One audited action — created, changed or marked-deleted — recorded
/// for the accounting module's own tables.
/// </summary>
public class AuditLogEntry
{
    public long Id { get; set; }
    public DateTime WhenUtc { get; set; }

    [StringLength(256)]
    public string? UserName { get; set; }

    /// <summary>
    /// Plain text instead of an enum, so a misspelt action is stored as it is.
    /// </summary>
    [StringLength(30)]
    public string Action { get; set; } = string.Empty;      // Created / Modified / Deleted

    [StringLength(60)]
    public string EntityType { get; set; } = string.Empty;   // e.g. AccountHead

    /// <summary>
    /// Holds the audit key, which for this module's tables is the serial number; longer keys will
    /// not fit in 100 characters.
    /// </summary>
    [StringLength(100)]
    public string EntityKey { get; set; } = string.Empty;    // e.g. its code or number

    /// <summary>
    /// Limited to 2000 characters, so a large change set must be shortened before it is saved.
    /// </summary>
    [StringLength(2000)]
    public string? Detail { get; set; }                      // field: old → new
}
