namespace Best.PointOfSaleStaff;

/// <summary>One staff member as the till's drop-down shows them — the serial the
/// crew know them by first, the name beside it for anyone who doesn't.
/// IsActive is carried so an inactive member can still be shown on an earlier
/// sale (it assisted then) while being refused for a new one.</summary>
public sealed record PosStaffMember(int Id, string SerialNumber, string Name, bool IsActive)
{
    /// <summary>
    /// The serial comes first, so a list sorted by this text orders by serial.
    /// </summary>
    public string Display => $"{SerialNumber} - {Name}";
}
