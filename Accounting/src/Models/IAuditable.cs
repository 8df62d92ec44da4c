using System;

namespace Accounting.Models;

/// <summary>Marks an accounting entity that carries the standard audit fields.</summary>
public interface IAuditable
{
    /// <summary>
    /// Creation time is in UTC; the update fields stay null until the row is first changed.
    /// </summary>
    DateTime CreatedUtc { get; set; }
    string? CreatedBy { get; set; }
    DateTime? UpdatedUtc { get; set; }
    string? UpdatedBy { get; set; }
    /// <summary>A stable string key for this row (e.g. a FY-scoped voucher number) used to match the
    /// same record across financial-year snapshots.</summary>
    string AuditKey { get; }
}
