using System.ComponentModel.DataAnnotations;

namespace Best.Core.Models;

/// <summary>What a user chose for the site: the theme, which also colours printed documents.</summary>
public class UserPreference
{
    [Key, StringLength(450)]
    public string UserId { get; set; } = string.Empty;

    [StringLength(50)]
    public string? Theme { get; set; }
}
