using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>
/// A copy of a book lent to a student: when it is due back, when it came back, and the fine it ran
/// up - paid, waived or still owed.
/// </summary>
public class BookIssue : EduEntity
{
    /// <summary>The book lent.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Book is required.")]
    public int BookId { get; set; }

    /// <summary>The book lent.</summary>
    public Book? Book { get; set; }

    /// <summary>The student it was lent to.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student it was lent to.</summary>
    public Student? Student { get; set; }

    /// <summary>The date it was lent.</summary>
    public DateTime IssueDate { get; set; }

    /// <summary>The date it is due back.</summary>
    public DateTime DueDate { get; set; }

    /// <summary>The date it came back; <see langword="null"/> while it is out.</summary>
    public DateTime? ReturnDate { get; set; }

    /// <summary>Issued, returned or lost.</summary>
    public BookIssueStatus Status { get; set; } = BookIssueStatus.Issued;

    /// <summary>The fine run up - days late, or the price of a lost copy.</summary>
    public decimal FineAmount { get; set; }

    /// <summary>Whether the fine has been paid.</summary>
    public bool FinePaid { get; set; }

    /// <summary>The date the fine was paid.</summary>
    public DateTime? FinePaidOn { get; set; }

    /// <summary>How the fine was paid.</summary>
    public PayMode? FinePayMode { get; set; }

    /// <summary>Whether the fine was waived.</summary>
    public bool FineWaived { get; set; }

    /// <summary>Optional remarks - why a fine was waived.</summary>
    [StringLength(300)]
    public string? Remarks { get; set; }

    /// <summary>The fine still owed: nothing once it is paid or waived.</summary>
    [NotMapped]
    public decimal FineDue => FinePaid || FineWaived ? 0 : FineAmount;
}
