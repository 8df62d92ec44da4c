using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>
/// A band of the grading scale - the lowest percentage a grade is awarded at, and what it means.
/// An exam's results are graded against the bands, not against a fixed A, B, C.
/// </summary>
public class GradeBand
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The grade awarded - A+, A, B and so on.</summary>
    [Required]
    [StringLength(10)]
    public string Grade { get; set; } = string.Empty;

    /// <summary>The lowest percentage at which the grade is awarded.</summary>
    [Column(TypeName = "decimal(5,2)")]
    public decimal MinPercent { get; set; }

    /// <summary>The grade's remark, such as Outstanding or Needs Improvement.</summary>
    [StringLength(50)]
    public string? Remark { get; set; }
}
