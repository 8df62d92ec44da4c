namespace HumanResource.Services;

/// <summary>One statutory government file: the exact contents of the text file that is uploaded
/// to the EPFO / ESIC portal, and a count of the records it carries.</summary>
/// <remarks><c>LeftOut</c> lists the employees who could not go into the file because a number
/// is missing, so a build of a <see cref="StatutoryFile"/> can say so through
/// <see cref="Warning"/> instead of dropping them silently.</remarks>
/// <param name="FileName">The name the portal expects.</param>
/// <param name="Text">The body of the file.</param>
/// <param name="Rows">How many employee rows went in.</param>
/// <param name="LeftOut">The employees left out because a number is missing. Never silently.</param>
public sealed record StatutoryFile(string FileName, string Text, int Rows, IReadOnlyList<string> LeftOut)
{
    /// <summary>The warning to show against the file, if any employees were left out of it -
    /// and <see langword="null"/> if none were.
    /// Passed the word the government uses for the missing number - <c>UAN</c> for the EPFO ECR,
    /// <c>IP number</c> for the ESIC Contribution Return - so the caller decides the wording.</summary>
    public string? Warning(string numberName) => LeftOut.Count == 0
        ? null
        : "Left out of the file - no " + numberName + ": " + string.Join(", ", LeftOut);
}

/// <summary>One ECR line for the EPFO portal.</summary>
/// <param name="Uan">The employee's UAN.</param>
/// <param name="Name">The employee's name.</param>
/// <param name="EpsWages">Wages on which EPS is liable.</param>
/// <param name="EpfEpsDifference">The difference between the EPF and EPS contributions.</param>
/// <param name="RefundOfAdvances">Refund of advances; zero unless given.</param>
/// <param name="EpfContribution">The EPF contribution the file declares.</param>
public sealed record PfEcrRow(
    string Uan,
    string Name,
    decimal GrossWages,
    decimal EpfWages,
    decimal EpsWages,
    decimal EdliWages,
    decimal EpfContribution,
    decimal EpsContribution,
    decimal EpfEpsDifference,
    int NcpDays,
    decimal RefundOfAdvances = 0m);

/// <summary>One ESIC Contribution Return line - one per employee.</summary>
/// <param name="Days">Contribution days.</param>
/// <param name="ReasonCode">The reason code for the month, as the portal expects it.</param>
/// <param name="LastWorkingDay">The last working day, where the reason code needs one.</param>
public sealed record EsiRow(
    string IpNumber,
    string Name,
    int Days,
    decimal Wages,
    string ReasonCode,
    string LastWorkingDay);
