using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// An academic department - Computer Science, Commerce, Mathematics, Plus Two Humanities - which
/// classes are set up under.
/// </summary>
public class EduDepartment : EduEntity, IActivatable
{
    /// <summary>The short code, such as BTCOM.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The department's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>An inactive department is kept on file but left off the lists used to set new classes up.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The department label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
