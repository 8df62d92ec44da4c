/*
 * Holds one entry on a configurable list, where Kind picks the list so that a single table serves
 * them all, and Display gives the text that pickers show.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>One value on the record's configurable lists — education level, job grade, track, training level.</summary>
public class DevelopmentLookup : HrEntity
{
    /// <summary>
    /// No list kind is zero, so an unset Kind fails this range check.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The List field is required.")]
    public DevelopmentLookupKind Kind { get; set; }

    [NotMapped]
    public string Display => string.IsNullOrWhiteSpace(Code) ? Name : Name + " (" + Code + ")";

    [Required(ErrorMessage = "The Code is required."), StringLength(20)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required."), StringLength(120)]
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
}
