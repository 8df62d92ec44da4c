using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Accounting.Models;

/// <summary>A financial year — its own date window, status and database.</summary>
public class FinancialYear
{
    public int Id { get; set; }

    [Required(ErrorMessage = "The Name is required."), StringLength(20)]
    public string Name { get; set; } = string.Empty;

    [Column(TypeName = "date")]
    public DateTime StartDate { get; set; }

    [Column(TypeName = "date")]
    public DateTime EndDate { get; set; }

    /// <summary>
    /// Each year keeps its data in its own database, named here; renaming it breaks the link to
    /// that data.
    /// </summary>
    [Required, StringLength(128)]
    public string DatabaseName { get; set; } = string.Empty;

    public FinancialYearStatus Status { get; set; } = FinancialYearStatus.Open;

    /// <summary>
    /// Nothing in this class makes sure only one year is current; that is left to whoever sets the
    /// flag.
    /// </summary>
    public bool IsCurrent { get; set; }

    public DateTime CreatedUtc { get; set; }

    [StringLength(256)]
    public string? CreatedBy { get; set; }

    /// <summary>Stamped when the year is closed; null while it is still OPEN.</summary>
    public DateTime? ClosedUtc { get; set; }

    /// <summary>
    /// Set once this year's own data is archived.
    /// </summary>
    public bool IsArchived { get; set; }
    /// <summary>
    /// Null until IsArchived is set.
    /// </summary>
    public DateTime? ArchivedUtc { get; set; }

    [NotMapped]
    public bool IsOpen => Status == FinancialYearStatus.Open;

    [NotMapped]
    public string Label => $"{Name} ({StartDate:d} - {EndDate:d})";

    /// <summary>
    /// Compares dates only and includes both ends, so any time on EndDate still falls inside the
    /// year. For a year from 1 Apr to 31 Mar, 31 Mar 23:59 is contained.
    /// </summary>
    public bool Contains(DateTime date) => date.Date >= StartDate.Date && date.Date <= EndDate.Date;
}
