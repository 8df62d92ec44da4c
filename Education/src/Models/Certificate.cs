using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>
/// An official certificate issued against a student record. Hall tickets and
/// mark sheets carry the exam they belong to; transfer, conduct and provisional
/// certificates do not.
/// </summary>
public class Certificate : EduEntity
{
    /// <summary>The certificate type.</summary>
    public CertificateKind Kind { get; set; }

    /// <summary>The student record.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student record.</summary>
    public Student? Student { get; set; }

    /// <summary>The exam, required only for a hall ticket or mark sheet.</summary>
    public int? ExamId { get; set; }

    /// <summary>The exam, required only for a hall ticket or mark sheet.</summary>
    public Exam? Exam { get; set; }

    /// <summary>The exam, or <c>0</c> where there is none — the value the lookup
    /// fields bind on for an optional reference.</summary>
    [NotMapped]
    public int ExamIdOrZero
    {
        // A certificate with no exam, such as a transfer, conduct or provisional one, reads as 0,
        // which the lookup treats as an empty selection.
        get => ExamId ?? 0;
        // Zero becomes null so that no exam is stored as a missing reference rather than as exam
        // 0; nothing here checks that a hall ticket or mark sheet gets an exam. The Exam
        // navigation is left as it was and can still show the old exam until it is reloaded.
        set => ExamId = value == 0 ? null : value;
    }

    /// <summary>The date the certificate was issued.</summary>
    public DateTime IssueDate { get; set; }

    /// <summary>The class name as printed on the certificate, for a transfer certificate.</summary>
    [StringLength(120)]
    public string? ClassName { get; set; }

    /// <summary>The leaving date, for a transfer certificate.</summary>
    public DateTime? LeavingDate { get; set; }

    /// <summary>The reason, for a transfer certificate.</summary>
    [StringLength(200)]
    public string? Reason { get; set; }

    /// <summary>The conduct rating, for a conduct certificate.</summary>
    [StringLength(100)]
    public string? Conduct { get; set; }

    /// <summary>Optional remarks.</summary>
    [StringLength(300)]
    public string? Remarks { get; set; }

    /// <summary>Who issued the certificate.</summary>
    [StringLength(256)]
    public string? IssuedBy { get; set; }
}
