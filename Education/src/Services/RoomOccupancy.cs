using Education.Models;

namespace Education.Services;

/// <summary>Per-room occupancy. Free = Room.Beds − Taken, floored at 0.</summary>
public sealed record RoomOccupancy(HostelRoom Room, int Taken)
{
    /// <summary>
    /// Floored so overbooking (Taken above Beds) reports 0 free, e.g. 4 beds, 5 taken.
    /// </summary>
    public int Free { get { return Math.Max(0, Room.Beds - Taken); } }
    /// <summary>
    /// Also true when overbooked; zero-bed rooms are always full.
    /// </summary>
    public bool Full { get { return Taken >= Room.Beds; } }
}
