using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// A No Due Certificate: the student owes nothing - no fees, no library book, no fine. What was owed
/// when it was issued and set off against the caution deposit is recorded on it.
/// </summary>
public class NoDueCertificate : EduEntity
{
    /// <summary>The student.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student.</summary>
    public Student? Student { get; set; }

    /// <summary>The date it was issued.</summary>
    public DateTime IssueDate { get; set; }

    /// <summary>What was owed when it was issued, in words; <see langword="null"/> when nothing was.</summary>
    [StringLength(300)]
    public string? DuesNote { get; set; }

    /// <summary>What was owed and set off against the caution deposit.</summary>
    public decimal DuesAdjusted { get; set; }

    /// <summary>Optional remarks.</summary>
    [StringLength(300)]
    public string? Remarks { get; set; }

    /// <summary>Who issued it.</summary>
    [StringLength(256)]
    public string? IssuedBy { get; set; }
}
