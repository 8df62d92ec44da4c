using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>
/// A kind of fee the school charges - tuition, the examination fee, transport, the hostel rent. Every
/// fee line and every line of the fee structure names one.
/// </summary>
public class FeeCategory : EduEntity, IActivatable
{
    /// <summary>The short code, such as TUI.</summary>
    [Required(ErrorMessage = "The Code is required.")]
    [StringLength(20)]
    public string Code { get; set; } = string.Empty;

    /// <summary>The category's name, such as Tuition fee.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>What the fee is for; the fee run picks the examination, hostel and mess categories by it.</summary>
    public FeeKind Kind { get; set; } = FeeKind.Tuition;

    /// <summary>An inactive category is kept on file but left off the lists for new fees.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The category label for lookups, code and name.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;
}
