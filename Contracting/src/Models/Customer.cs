/*
 * A customer with a serial number, an active flag and contact details, linked to its projects. Two
 * computed strings label it and are not stored as columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

/// <summary>
/// A customer the firm works for.
/// </summary>
public class Customer : SerialEntity, IActivatable
{
    public bool IsActive { get; set; } = true;

    [Required, StringLength(150)]
    public string Name { get; set; } = string.Empty;

    [StringLength(100)]
    public string? Location { get; set; }

    [StringLength(30), PhoneNumber]
    public string? Phone { get; set; }

    [StringLength(150), OptionalEmail]
    public string? Email { get; set; }

    /// <summary>Optional.</summary>
    [StringLength(15), Gstin]
    public string? Gstin { get; set; }

    [StringLength(300)]
    public string? Address { get; set; }

    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    public List<Project> Projects { get; set; } = new();

    [NotMapped]
    public string Display => $"{SerialNumber} - {Name}";

    /// <summary>
    /// Example: Name "North Yard", Location "Pune" gives "North Yard (Pune)". A blank or whitespace
    /// Location gives just the name.
    /// </summary>
    [NotMapped]
    public string NameWithLocation =>
        string.IsNullOrWhiteSpace(Location) ? Name : $"{Name} ({Location})";
}
