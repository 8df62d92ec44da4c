using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Accounting.Models;

/// <summary>
/// Common base for the accounting module's own tables — each carries the
/// serial number and an audit trail.
/// </summary>
public abstract class AccountingEntity : SerialEntity, IAuditable
{
    /// <summary>
    /// The audit interface exposes these two names directly, so they stay public here while the
    /// timestamps come from the base class.
    /// </summary>
    [StringLength(256)]
    public string? CreatedBy { get; set; }

    [StringLength(256)]
    public string? UpdatedBy { get; set; }

    string IAuditable.AuditKey => SerialNumber;   // readable label in the audit panel

    /// <summary>
    /// Explicit implementations forward to the base timestamps, so the audit layer and the base
    /// class always read and write the same values.
    /// </summary>
    DateTime IAuditable.CreatedUtc { get => base.CreatedUtc; set => base.CreatedUtc = value; }

    DateTime? IAuditable.UpdatedUtc { get => base.UpdatedUtc; set => base.UpdatedUtc = value; }
}
