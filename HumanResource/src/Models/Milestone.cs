using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// A template row from the Plan of Achievement step tables — one action stage with its measures.
/// A development plan picks milestones from these templates rather than typing its own steps.
/// </summary>
public class Milestone : HrEntity
{
    [Required(ErrorMessage = "The Code is required."), StringLength(20)]
    public string Code { get; set; } = string.Empty;   // VIII.A.2, IX.B.1, …

    [Required(ErrorMessage = "The Name is required."), StringLength(150)]
    public string Name { get; set; } = string.Empty;

    [StringLength(300)]
    public string? Message { get; set; }

    /// <summary>Years the stage runs — one by default.</summary>
    [Range(0, 20)]
    public decimal Years { get; set; } = 1m;

    [StringLength(1000)]
    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>Code - Name, for lists and pickers.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
