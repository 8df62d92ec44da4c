using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// The posting ledger: one row per Accounting voucher an Education document was posted as, with the
/// fingerprint of what was posted, so a changed document shows as out of date.
/// </summary>
public class EduPosting
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The document kind, as EduBooks names it: fee-invoice, fee-receipt, deposit and so on.</summary>
    [StringLength(20)]
    public string SourceKind { get; set; } = string.Empty;

    /// <summary>With <see cref="SourceKind"/>, the document posted.</summary>
    public int SourceId { get; set; }

    /// <summary>The document's serial number.</summary>
    [StringLength(30)]
    public string SourceSerial { get; set; } = string.Empty;

    /// <summary>The financial year the voucher is in.</summary>
    [StringLength(30)]
    public string YearName { get; set; } = string.Empty;

    /// <summary>The voucher's id in that year's books.</summary>
    public int VoucherId { get; set; }

    /// <summary>The voucher's number.</summary>
    [StringLength(30)]
    public string VoucherNumber { get; set; } = string.Empty;

    /// <summary>The voucher's date.</summary>
    public DateTime VoucherDate { get; set; }

    /// <summary>The voucher's total.</summary>
    public decimal Amount { get; set; }

    /// <summary>The fingerprint of the entry posted.</summary>
    [StringLength(64)]
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>Posted, or reversed.</summary>
    public EduPostingStatus Status { get; set; } = EduPostingStatus.Posted;

    /// <summary>The voucher that reversed the posting.</summary>
    [StringLength(30)]
    public string? ReversalVoucherNumber { get; set; }

    /// <summary>When it was posted.</summary>
    public DateTime PostedUtc { get; set; }

    /// <summary>Who posted it.</summary>
    [StringLength(256)]
    public string? PostedBy { get; set; }
}
