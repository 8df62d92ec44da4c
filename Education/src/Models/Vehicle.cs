using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace Education.Models;

/// <summary>A bus or van: its seats, its driver and the route it runs.</summary>
public class Vehicle : EduEntity, IActivatable
{
    /// <summary>The registration number.</summary>
    [Required(ErrorMessage = "The Registration number is required.")]
    [StringLength(20)]
    public string RegistrationNumber { get; set; } = string.Empty;

    /// <summary>The make and model.</summary>
    [StringLength(100)]
    public string? Model { get; set; }

    /// <summary>The seats for students.</summary>
    [Range(1, 999, ErrorMessage = "The Seats must be between 1 and 999.")]
    public int Capacity { get; set; }

    /// <summary>The driver's name.</summary>
    [StringLength(100)]
    public string? DriverName { get; set; }

    /// <summary>The driver's phone.</summary>
    [StringLength(30)]
    [PhoneNumber]
    public string? DriverPhone { get; set; }

    /// <summary>The route it runs; <see langword="null"/> for a vehicle of any route.</summary>
    public int? RouteId { get; set; }

    /// <summary>The route it runs.</summary>
    public TransportRoute? Route { get; set; }

    /// <summary>The route as a number, zero for none.</summary>
    [NotMapped]
    public int RouteIdOrZero
    {
        get => RouteId ?? 0;
        set => RouteId = value == 0 ? null : value;
    }

    /// <summary>An inactive vehicle takes no students.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The vehicle label for lookups.</summary>
    [NotMapped]
    public string Display => RegistrationNumber + (string.IsNullOrWhiteSpace(Model) ? string.Empty : " - " + Model);
}
