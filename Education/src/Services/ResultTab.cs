using Education.Models;

namespace Education.Services;

/// <summary>
/// A paper counts as passed only when it has a mark, the student was not absent and the mark is at
/// least PassingMarks; an unentered mark never passes.
/// </summary>
public sealed record PaperMark(int PaperId, string Subject, decimal MaxMarks, decimal PassingMarks,
    decimal? Marks, bool Absent)
{
    /// <summary>True when the student attended and met the paper passing marks.</summary>
    public bool Passed => !Absent && Marks is { } m && m >= PassingMarks;

    /// <summary>How the result-tab paper row shows the student's mark: the entered mark, AB for
    /// absent, "-" where no mark has been entered.</summary>
    public string Shown => Absent ? "AB" : Marks is { } m ? m.ToString("0.##") : "-";
}

public sealed record StudentResult(Student Student, IReadOnlyList<PaperMark> Papers, string Grade,
    string? GradeRemark = null)
{
    /// <summary>
    /// Absent and unentered papers add 0, so Total can be below the real score while the result is
    /// still Awaited.
    /// </summary>
    public decimal Total => Papers.Sum(p => p.Marks ?? 0);
    /// <summary>
    /// Every paper adds its maximum, including absent ones, so 45 of 100 with one absent paper out
    /// of 100 gives 22.5 percent.
    /// </summary>
    public decimal MaxTotal => Papers.Sum(p => p.MaxMarks);

    /// <summary>Percentage of the maximum marks, rounded to two decimals (0 when nothing is set).</summary>
    public decimal Percent => MaxTotal == 0 ? 0 : Math.Round(Total * 100 / MaxTotal, 2, MidpointRounding.AwayFromZero);

    /// <summary>True when every paper is passed (absent counts as failed).</summary>
    public bool Passed => Papers.Count > 0 && Papers.All(p => p.Passed);

    /// <summary>True when every paper of the exam is settled. A student with no papers at all is
    /// not complete.</summary>
    public bool Complete => Papers.Count > 0 && Papers.All(p => p.Absent || p.Marks != null);

    /// <summary>Rank of the student; null until set.</summary>
    public int? Rank { get; init; }

    /// <summary>"Pass", "Fail" or "Awaited".</summary>
    public string ResultText => Complete ? (Passed ? "Pass" : "Fail") : "Awaited";
}
