/*
 * One named stage of a StageTemplate, linked back by StageTemplateId, with a Sequence and a
 * percentage share.
 */
using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

public class StageTemplateLine
{
    public int Id { get; set; }
    public int StageTemplateId { get; set; }
    public StageTemplate Template { get; set; } = null!;

    [Required(ErrorMessage = "Every stage needs a name.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(300)]
    public string? Description { get; set; }

    /// <summary>
    /// Each share is checked on its own; the lines of a template need not add up to 100.
    /// </summary>
    [Range(0, 100, ErrorMessage = "The share must be between 0 and 100%.")]
    public decimal Percent { get; set; }

    public int Sequence { get; set; }
}
