/*
 * Works out a document's expiry state and reminder text from its valid-until date, masks document
 * numbers for viewers without full rights, and lists validation problems for a new document.
 * ExpiryText builds on ExpiryOf and DaysLeft, and DisplayNumber on Mask; every date comparison
 * uses only the date part, so time of day never matters.
 */
using HumanResource.Models;

namespace HumanResource.Services;

public static class DocumentRules
{
    public const int WarningDays = 30;

    public static DocumentExpiryState ExpiryOf(DateTime? validUntil, DateTime today, int warningDays = WarningDays)
    {
        if (validUntil is null) return DocumentExpiryState.None;
        if (validUntil.Value.Date < today.Date) return DocumentExpiryState.Expired;
        // The boundary is inclusive: exactly 30 days left, or today itself (0 days), counts as
        // ExpiringSoon rather than Valid.
        return (validUntil.Value.Date - today.Date).TotalDays <= warningDays
            ? DocumentExpiryState.ExpiringSoon
            : DocumentExpiryState.Valid;
    }

    public static int? DaysLeft(DateTime? validUntil, DateTime today)
        => validUntil is null ? null : (int)(validUntil.Value.Date - today.Date).TotalDays;

    public static string ExpiryText(DateTime? validUntil, DateTime today)
    {
        var state = ExpiryOf(validUntil, today);
        // Only Expired or ExpiringSoon get here, so validUntil is non-null and days is at most
        // warningDays.
        if (state is DocumentExpiryState.None or DocumentExpiryState.Valid) return string.Empty;
        var days = DaysLeft(validUntil, today)!.Value;
        // For example, a date three days past gives days = -3 and "Expired 3 days ago".
        return days switch
        {
            < -1 => $"Expired {-days} days ago",
            -1   => "Expired yesterday",
            0    => "Expires today",
            1    => "Expires tomorrow",
            _    => $"Expires in {days} days",
        };
    }

    public static string Mask(string? number)
    {
        if (string.IsNullOrWhiteSpace(number)) return number;

        string trimmed = number.Trim();
        int significant = trimmed.Count(c => !char.IsWhiteSpace(c) && c != '-');
        // With four or fewer significant characters nothing is kept, so a short number is fully
        // masked. For example, "AB-1234-56" has 8 significant characters, hide = 4, giving
        // "XX-XX34-56".
        int keep = significant <= 4 ? 0 : 4;
        int hide = significant - keep;

        // Walk the string, masking the first `hide` significant characters and
        // leaving every space or hyphen exactly where it is.
        char[] chars = trimmed.ToCharArray();
        int masked = 0;
        for (int i = 0; i < chars.Length; i++)
        {
            if (char.IsWhiteSpace(chars[i]) || chars[i] == '-') continue;
            if (masked < hide) chars[i] = 'X';
            masked++;
        }
        return new string(chars);
    }

    public static string? DisplayNumber(EmployeeDocumentType type, string? number, bool canSeeFull)
        => EmployeeDocumentTypes.IsMasked(type) && !canSeeFull ? Mask(number) : number;

    public static List<string> Problems(
        EmployeeDocumentType type,
        string? number,
        DateTime? issueDate,
        DateTime? validUntil,
        bool hasFile)
    {
        var problems = new List<string>();

        // Returns early because the later checks look up file rules and a label for the type.
        if (!Enum.IsDefined(type))
        {
            problems.Add("Pick the kind of document.");
            return problems;
        }

        // Problems are collected rather than stopping at the first one; an empty list means the
        // document passes.
        if (issueDate is not null && validUntil is not null
            && validUntil.Value.Date < issueDate.Value.Date)
        {
            problems.Add("Valid until cannot be before the issue date.");
        }

        if (EmployeeDocumentTypes.FileRequired(type) && !hasFile)
            problems.Add($"The {EmployeeDocumentTypes.Label(type).ToLowerInvariant()} needs its picture - choose a file.");

        if (number?.Length > 60)
            problems.Add("The document number can be at most 60 characters.");

        return problems;
    }
}
