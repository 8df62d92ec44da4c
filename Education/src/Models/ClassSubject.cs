using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>One subject taught in a class, with the teacher set to it and the periods a week it runs.</summary>
public class ClassSubject
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The class the subject is taught in.</summary>
    public int ClassId { get; set; }

    /// <summary>The class the subject is taught in.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The subject taught.</summary>
    public int SubjectId { get; set; }

    /// <summary>The subject taught.</summary>
    public Subject? Subject { get; set; }

    /// <summary>The teacher assigned to it in this class, where one is set.</summary>
    public int? TeacherId { get; set; }

    /// <summary>The teacher assigned to it in this class, where one is set.</summary>
    public Teacher? Teacher { get; set; }

    /// <summary>How many periods it runs each week.</summary>
    [Range(0, 60, ErrorMessage = "Periods a week must be between 0 and 60.")]
    public int PeriodsPerWeek { get; set; }

    /// <summary>The order the subjects are taken in, for the class routine.</summary>
    public int SortOrder { get; set; }
}
