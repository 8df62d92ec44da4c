using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Contracting.Models;

public class StageTemplate
{
    public int Id { get; set; }

    [Required(ErrorMessage = "The template needs a name.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(300)]
    public string? Description { get; set; }

    // the kind of work this template is laid out for - a project only ever
    // suggests the template, the operator can still pick any other, or none
    public ProjectCategory Category { get; set; }

    [NotMapped]
    public string CategoryText => Category == ProjectCategory.None ? "Any work" : Category.ToString();

    [NotMapped]
    public string Display => Name + " (" + CategoryText + ")";

    // a template for any work fits every project, and a project of no category
    // fits every template
    public bool Fits(ProjectCategory category) => Category == ProjectCategory.None
        || category == ProjectCategory.None
        || Category == category;

    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
    [StringLength(256)]
    public string? CreatedBy { get; set; }
    [StringLength(256)]
    public string? UpdatedBy { get; set; }

    public List<StageTemplateLine> Lines { get; set; } = [];

    /// <summary>
    /// The shares added up. They need not total 100%; this is only for the form
    /// to warn about while a template is being laid out.
    /// </summary>
    [NotMapped]
    public decimal TotalPercent => Lines.Sum(l => l.Percent);
}
