namespace Education.Services;

/// <summary>Period attendance summary. Percent is the attendance ratio.</summary>
public sealed record AttendanceSummary(int StudentId, int WorkingDays, decimal DaysPresent,
    int Absent, int Late, int HalfDays, int Leave)
{
    /// <summary>
    /// Zero working days gives 0 instead of dividing by zero; 17.5 of 20 gives 87.50.
    /// </summary>
    public decimal Percent => WorkingDays == 0 ? 0m : Math.Round(DaysPresent * 100m / WorkingDays, 2, MidpointRounding.AwayFromZero);
}
