/*
 * Checks a student's transport record before it is saved and returns every problem found, or an
 * empty list when it may be saved. Inactive records are never checked. Active ones must be the
 * student's only active record, and a chosen vehicle must serve the same route and have a seat
 * left.
 */
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

public static class TransportRules
{
    /// What stops a use being saved: a student on two buses at once, a vehicle that runs another route,
    /// or more riders than the vehicle has seats.
    public static async Task<List<string>> ProblemsAsync(EducationDbContext context, StudentTransport use,
                                                         CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();
        if (!use.IsActive)
            return problems;

        // Other active records are counted in seat checking too, so a student can hold only one at
        // a time.
        if (await context.StudentTransports.AnyAsync(t => t.StudentId == use.StudentId && t.IsActive && t.Id != use.Id, cancellationToken))
            problems.Add("This student is already on transport - open that record, or untick Active on it.");

        if (use.VehicleId is { } vehicleId)
        {
            var vehicle = await context.Vehicles.AsNoTracking().FirstOrDefaultAsync(v => v.Id == vehicleId, cancellationToken);
            if (vehicle is not null)
            {
                // A vehicle with no route set may be used on any route.
                if (vehicle.RouteId is { } run && run != use.RouteId)
                    problems.Add($"Vehicle {vehicle.RegistrationNumber} runs another route.");
                var riding = await context.StudentTransports.CountAsync(
                    t => t.VehicleId == vehicleId && t.IsActive && t.Id != use.Id, cancellationToken);
                // Riders exclude this record, so with 40 seats and 40 others riding, no seat is
                // left for it.
                if (riding >= vehicle.Capacity)
                    problems.Add($"Vehicle {vehicle.RegistrationNumber} is full ({riding} of {vehicle.Capacity} seats).");
            }
        }
        return problems;
    }
}
