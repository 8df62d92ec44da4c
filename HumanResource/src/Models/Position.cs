using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// A named job/role within a department with a grade. Trainees hold one.
/// </summary>
public class Position : HrEntity
{
    /// <summary>
    /// The directorate the position sits under — optional.
    /// </summary>
    public int? DirectorateId { get; set; }

    /// <summary>Pay grade and position type — optional.</summary>
    public int? JobGradeId { get; set; }
    /// <summary>
    /// Null when the position has no grade.
    /// </summary>
    public DevelopmentLookup? JobGrade { get; set; }
    public int? PositionTypeId { get; set; }

    /// <summary>Optional finer analysis beneath the directorate — nil is an unclassified role.</summary>
    public int? DivisionId { get; set; }
    public DevelopmentLookup? Division { get; set; }

    /// <summary>Optional location — may be nil.</summary>
    public int? LocationId { get; set; }

    /// <summary>The one department an ordinary role belongs to.</summary>
    public int? DepartmentId { get; set; }
    public Department? Department { get; set; }

    /// <summary>
    /// Required and at most 30 characters.
    /// </summary>
    [Required(ErrorMessage = "The Position No is required."), StringLength(30)]
    public string PositionNo { get; set; } = string.Empty;
    [Required(ErrorMessage = "The Title is required."), StringLength(150)]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Committee group manager, department focal point and the position this one reports to —
    /// the organogram's tree edges, all optional.
    /// </summary>
    public int? GroupManagerId { get; set; }
    public int? FocalPointId { get; set; }
    public int? ReportsToId { get; set; }
    /// <summary>
    /// Self-reference; following it climbs the reporting tree, which ends where ReportsToId is
    /// null.
    /// </summary>
    public Position? ReportsTo { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>Position No - Title, for lists and pickers.</summary>
    [NotMapped]
    public string Display => PositionNo + " - " + Title;
}
