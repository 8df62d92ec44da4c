using System.ComponentModel.DataAnnotations;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>A student on transport: the route, the vehicle, where the student gets on, from when.</summary>
public class StudentTransport : EduEntity, IActivatable
{
    /// <summary>The student.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Student is required.")]
    public int StudentId { get; set; }

    /// <summary>The student.</summary>
    public Student? Student { get; set; }

    /// <summary>The route.</summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Route is required.")]
    public int RouteId { get; set; }

    /// <summary>The route.</summary>
    public TransportRoute? Route { get; set; }

    /// <summary>The vehicle, where one is set.</summary>
    public int? VehicleId { get; set; }

    /// <summary>The vehicle, where one is set.</summary>
    public Vehicle? Vehicle { get; set; }

    /// <summary>Where the student gets on.</summary>
    [StringLength(150)]
    public string? PickupPoint { get; set; }

    /// <summary>The first day on transport.</summary>
    public DateTime FromDate { get; set; }

    /// <summary>Whether the student still uses it.</summary>
    public bool IsActive { get; set; } = true;
}
