using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

/// <summary>Keyed by Key + Resource.</summary>
[Microsoft.EntityFrameworkCore.PrimaryKey(nameof(Key), nameof(Resource))]
public class ApiCreation
{
    /// <summary>
    /// Key and Resource together form the primary key, so the same Key can appear once per
    /// Resource.
    /// </summary>
    [StringLength(64)]
    public string Key { get; set; } = string.Empty;

    [StringLength(30)]
    public string Resource { get; set; } = string.Empty;

    [StringLength(20)]
    public string SerialNumber { get; set; } = string.Empty;

    /// <summary>When the record was created, UTC.</summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>The address of the client that made the request.</summary>
    [StringLength(45)]
    public string? ClientAddress { get; set; }
}
