using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>
/// A parent or guardian, a record in its own right and related to each student
/// through <see cref="StudentParent"/>.
/// </summary>
public class Parent : EduEntity, IActivatable
{
    /// <summary>The name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The relation to the student.</summary>
    public GuardianRelation Relation { get; set; } = GuardianRelation.Father;

    /// <summary>The phone number.</summary>
    [Required(ErrorMessage = "The Phone is required.")]
    [StringLength(30)]
    [PhoneNumber]
    public string Phone { get; set; } = string.Empty;

    /// <summary>The email address, if recorded.</summary>
    [OptionalEmail]
    [StringLength(150)]
    public string? Email { get; set; }

    /// <summary>The occupation, if recorded.</summary>
    [StringLength(100)]
    public string? Occupation { get; set; }

    /// <summary>The address, if recorded.</summary>
    [StringLength(300)]
    public string? Address { get; set; }

    /// <summary>The city, if recorded.</summary>
    [StringLength(100)]
    public string? City { get; set; }

    /// <summary>Whether the record is active.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The name, qualified with the serial number.</summary>
    [NotMapped]
    public string Display => $"{SerialNumber} - {Name}";

    /// <summary>The edges from this parent to the students they are linked to.</summary>
    public List<StudentParent> Children { get; set; } = [];
}
