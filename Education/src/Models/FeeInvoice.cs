using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>
/// What a student is charged: fee lines with their concessions, the late fee, and what has been
/// received against it. The totals and the status are worked out by FeeRules.Recalculate.
/// </summary>
public class FeeInvoice : EduEntity
{
    /// <summary>The student charged.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student charged.</summary>
    public Student? Student { get; set; }

    /// <summary>The academic year the fees belong to.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Academic Year is required.")]
    public int AcademicYearId { get; set; }

    /// <summary>The academic year the fees belong to.</summary>
    public AcademicYear? AcademicYear { get; set; }

    /// <summary>The examination, for an examination-fee invoice; otherwise <see langword="null"/>.</summary>
    public int? ExamId { get; set; }

    /// <summary>The examination, for an examination-fee invoice.</summary>
    public Exam? Exam { get; set; }

    /// <summary>What the invoice is for, such as April 2026 or Quarter 1 - the fee run's instalment.</summary>
    [StringLength(60)]
    public string? Period { get; set; }

    /// <summary>The date of the invoice.</summary>
    public DateTime InvoiceDate { get; set; }

    /// <summary>The date it is to be paid by; a late fee runs from the day after.</summary>
    public DateTime DueDate { get; set; }

    /// <summary>The fee lines.</summary>
    public List<FeeInvoiceLine> Lines { get; set; } = [];

    /// <summary>The lines' amounts added up.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>The lines' concessions added up.</summary>
    public decimal ConcessionAmount { get; set; }

    /// <summary>The late fee charged.</summary>
    public decimal FineAmount { get; set; }

    /// <summary>The part of the late fee waived.</summary>
    public decimal FineWaived { get; set; }

    /// <summary>Why the late fee was waived.</summary>
    [StringLength(200)]
    public string? FineWaiverReason { get; set; }

    /// <summary>What the student owes on it: total less concession, plus the late fee not waived.</summary>
    public decimal NetAmount { get; set; }

    /// <summary>What has been received against it, from the receipts not cancelled.</summary>
    public decimal PaidAmount { get; set; }

    /// <summary>Pending, partly paid, paid or cancelled.</summary>
    public InvoiceStatus Status { get; set; } = InvoiceStatus.Pending;

    /// <summary>Optional notes.</summary>
    [StringLength(300)]
    public string? Notes { get; set; }

    /// <summary>What is still owed.</summary>
    [NotMapped]
    public decimal Balance => NetAmount - PaidAmount;

    /// <summary>Whether money is still owed on it after its due date.</summary>
    public bool IsOverdue(DateTime today) => Status != InvoiceStatus.Cancelled && Balance > 0 && DueDate.Date < today.Date;
}

/// <summary>One fee of an invoice, with the concession given on it.</summary>
public class FeeInvoiceLine
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The invoice the line belongs to.</summary>
    public int FeeInvoiceId { get; set; }

    /// <summary>The invoice the line belongs to.</summary>
    public FeeInvoice? FeeInvoice { get; set; }

    /// <summary>The kind of fee.</summary>
    public int FeeCategoryId { get; set; }

    /// <summary>The kind of fee.</summary>
    public FeeCategory? FeeCategory { get; set; }

    /// <summary>The words printed for the fee.</summary>
    [StringLength(200)]
    public string? Description { get; set; }

    /// <summary>The fee.</summary>
    public decimal Amount { get; set; }

    /// <summary>The concession given on it, never more than the fee.</summary>
    public decimal Concession { get; set; }

    /// <summary>The order of the lines, from 1.</summary>
    public int SortOrder { get; set; }

    /// <summary>The fee less its concession.</summary>
    [NotMapped]
    public decimal Net => Amount - Concession;
}
