using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// The school or college year everything is attached to - admissions, attendance and fees are all
/// recorded for one. One year is marked as the current year.
/// </summary>
public class AcademicYear : EduEntity, IActivatable
{
    /// <summary>The year in plain words, such as 2026-27.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(30)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The first day of the year, the start of the school term.</summary>
    public DateTime StartDate { get; set; }

    /// <summary>The last day of the year.</summary>
    public DateTime EndDate { get; set; }

    /// <summary>Whether the year is still on the board. Closed years stay for the records.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The current year is the one new admissions and fees are written against.</summary>
    public bool IsCurrent { get; set; }

    /// <summary>The year as shown in a list.</summary>
    [NotMapped]
    public string Display => Name;

    /// <summary>Does the date fall within this year?</summary>
    public bool Contains(DateTime date) => date.Date >= StartDate.Date && date.Date <= EndDate.Date;
}
