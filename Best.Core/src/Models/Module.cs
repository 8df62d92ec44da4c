using System.ComponentModel.DataAnnotations;

namespace Best.Core.Models;

/// <summary>One installed module as the Modules table keeps it: shown on the menu while enabled.</summary>
public class Module
{
    public int Id { get; set; }

    [Required, StringLength(50)]
    public string Key { get; set; } = string.Empty;

    [Required, StringLength(100)]
    public string Caption { get; set; } = string.Empty;

    [StringLength(300)]
    public string? Description { get; set; }

    [StringLength(100)]
    public string? Route { get; set; }

    public int SortOrder { get; set; }

    public bool IsEnabled { get; set; } = true;
}
