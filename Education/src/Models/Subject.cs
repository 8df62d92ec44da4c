using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// A subject or paper taught in the school or college - Mathematics, English, Financial Accounting.
/// Its periods and its teacher are recorded per class.
/// </summary>
public class Subject : EduEntity, IActivatable
{
    /// <summary>The short code, such as MATH.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The subject's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The kind of subject, theory by default.</summary>
    public SubjectType SubjectType { get; set; } = SubjectType.Theory;

    /// <summary>An elective is taught only to the students who choose it.</summary>
    public bool IsElective { get; set; }

    /// <summary>An inactive subject is kept on file but left off the lists of subjects for new classes.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The subject label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
