namespace Education.Services;

/// <summary>Attendance of one subject for a period.</summary>
public sealed record SubjectAttendance(int StudentId, int? SubjectId, string Subject, int Held, decimal Attended)
{
    /// <summary>
    /// Zero held classes gives 0, not an error; 2 of 3 attended gives 66.67.
    /// </summary>
    public decimal Percent => Held == 0 ? 0m : Math.Round(Attended * 100m / Held, 2, MidpointRounding.AwayFromZero);
}
