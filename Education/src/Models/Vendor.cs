using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>A firm the institution buys from.</summary>
public class Vendor : EduEntity, IActivatable
{
    /// <summary>The firm's name.</summary>
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Whom to ask for.</summary>
    [StringLength(100)]
    public string? ContactPerson { get; set; }

    /// <summary>A phone to reach the firm on.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? Phone { get; set; }

    /// <summary>An email address, where one exists.</summary>
    [OptionalEmail]
    [StringLength(150)]
    public string? Email { get; set; }

    /// <summary>The address, if recorded.</summary>
    [StringLength(300)]
    public string? Address { get; set; }

    /// <summary>The city, if recorded.</summary>
    [StringLength(100)]
    public string? City { get; set; }

    /// <summary>The firm's GSTIN, if it has one.</summary>
    [StringLength(15)]
    [Gstin]
    public string? Gstin { get; set; }

    /// <summary>An inactive vendor is kept on file but offered for nothing new.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The vendor label for lookups.</summary>
    [NotMapped]
    public string Display => SerialNumber + " - " + Name;
}
