using System.ComponentModel.DataAnnotations;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// One fee a class pays in an academic year: the category, the amount, how often it is billed and
/// when it first falls due. The fee run turns these into invoices.
/// </summary>
public class FeeStructure : EduEntity, IActivatable
{
    /// <summary>The academic year the fee is charged in.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Academic Year is required.")]
    public int AcademicYearId { get; set; }

    /// <summary>The academic year the fee is charged in.</summary>
    public AcademicYear? AcademicYear { get; set; }

    /// <summary>The class that pays it.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Class is required.")]
    public int ClassId { get; set; }

    /// <summary>The class that pays it.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The kind of fee.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Fee Category is required.")]
    public int FeeCategoryId { get; set; }

    /// <summary>The kind of fee.</summary>
    public FeeCategory? FeeCategory { get; set; }

    /// <summary>The amount billed each time the fee falls due.</summary>
    [Range(typeof(decimal), "0.01", "9999999999999", ErrorMessage = "The Amount must be above zero.")]
    public decimal Amount { get; set; }

    /// <summary>How often the fee is billed.</summary>
    public FeeFrequency Frequency { get; set; } = FeeFrequency.Annual;

    /// <summary>The date it first falls due; a monthly fee falls due on the same day of each month after.</summary>
    public DateTime DueDate { get; set; }

    /// <summary>An inactive fee is no longer billed.</summary>
    public bool IsActive { get; set; } = true;
}
