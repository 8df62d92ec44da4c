using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>A section within a class - Grade 6 A and B are two sections of the same class.</summary>
public class Section
{
    /// <summary>Internal serial number.</summary>
    public int Id { get; set; }

    /// <summary>The class the section belongs to.</summary>
    public int ClassId { get; set; }

    /// <summary>The class the section belongs to.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The room the section sits in, where there is one.</summary>
    public int? RoomId { get; set; }

    /// <summary>
    /// The most students the section takes. Zero means no cap is kept for it.
    /// </summary>
    [Range(0, 9999, ErrorMessage = "The Capacity cannot be negative.")]
    public int Capacity { get; set; }

    /// <summary>The section's letter or name, such as A or B.</summary>
    [Required(ErrorMessage = "The Section name is required.")]
    [StringLength(20)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The order the sections are listed in.</summary>
    public int SortOrder { get; set; }
}
