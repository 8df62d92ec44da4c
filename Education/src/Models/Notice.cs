using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Education.Models;

/// <summary>
/// A notice on the campus notice board - the college-wide ones and, with a class set, the ones that
/// concern a single class. A notice shows from its show-from date until its show-until date, or
/// until it is pulled.
/// </summary>
public class Notice : EduEntity
{
    /// <summary>The class the notice concerns, or blank for the whole campus.</summary>
    public int? ClassId { get; set; }

    /// <summary>The class the notice concerns, or blank for the whole campus.</summary>
    public SchoolClass? Class { get; set; }

    /// <summary>The kind of notice.</summary>
    public NoticeKind Kind { get; set; } = NoticeKind.General;

    /// <summary>The notice's title.</summary>
    [Required(ErrorMessage = "The Title is required.")]
    [StringLength(150)]
    public string Title { get; set; } = string.Empty;

    /// <summary>The notice itself.</summary>
    [Required(ErrorMessage = "The Message is required.")]
    [StringLength(2000)]
    public string Message { get; set; } = string.Empty;

    /// <summary>The first day the notice shows.</summary>
    public DateTime ShowFrom { get; set; }

    /// <summary>The day the notice stops showing, or blank to keep it until it is pulled.</summary>
    public DateTime? ShowUntil { get; set; }

    /// <summary>An unpublished notice is a draft - it does not show on the board.</summary>
    public bool IsPublished { get; set; } = true;

    /// <summary>For entering the class as a number rather than nothing.</summary>
    [NotMapped]
    public int ClassIdOrZero
    {
        // Zero stands for a campus-wide notice, one with no class.
        get => ClassId ?? 0;
        // Zero is saved as null, which makes the notice campus-wide; any other number ties it to
        // that class.
        set => ClassId = value == 0 ? null : value;
    }

    /// <summary>Whether the notice shows on a given day.</summary>
    public bool IsShownOn(DateTime day) => IsPublished
        && ShowFrom.Date <= day.Date
        && (ShowUntil == null || ShowUntil.Value.Date >= day.Date);
}
