/*
 * One posting made by a Day End. It ties a source receipt or expense, by kind, id and serial, to
 * the voucher it produced. It carries a status and an optional reversal voucher number.
 */
using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

public class DayEndPosting
{
    /// <summary>
    /// SourceKind holds one of these two values, and each fits its 20-character limit.
    /// </summary>
    public const string ReceiptKind = "receipt";
    public const string ExpenseKind = "expense";

    public int Id { get; set; }
    public int DayEndId { get; set; }
    public DayEnd? DayEnd { get; set; }
    [StringLength(20)]
    public string SourceKind { get; set; } = string.Empty;
    public int SourceId { get; set; }
    [StringLength(20)]
    public string SourceSerial { get; set; } = string.Empty;
    public int VoucherId { get; set; }
    [StringLength(20)]
    public string VoucherNumber { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DayEndPostingStatus Status { get; set; } = DayEndPostingStatus.Posted;
    [StringLength(20)]
    public string? ReversalVoucherNumber { get; set; }
}
