/*
 * Runs the notice board page: it edits Notice records through EduEntryPage and also shows which
 * published notices are on the board today. Loading fetches all classes, ordered by level then
 * code, and builds the board with urgent notices first and then the newest. Saving first trims the
 * text, cuts both dates to whole days and rejects an end before the start; PrepareForSave then
 * clears the loaded class. BoardTone and BoardText sort a notice into the same cases, so its
 * colour and its label agree.
 */
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule
{
    [Authorize(Policy = "PageAccess")]
    public partial class Notices : EduEntryPage<Notice>
    {
        /// <summary>
        /// Holds every class, including inactive ones, so ClassChoices can still offer the class an
        /// existing notice already points to.
        /// </summary>
        private List<SchoolClass> classes = [];
        /// <summary>
        /// Published notices that show today, in display order, rebuilt on each load.
        /// </summary>
        private List<Notice> board = [];

        // A class that has been retired is no longer offered for new notices; the class a notice is
        // already for is kept so its history stays correct.
        private IEnumerable<SchoolClass> ClassChoices =>
            classes.Where(c => c.IsActive || c.Id == Entity.ClassId);

        protected override string SequenceKey => "EduNotice";
        protected override string SerialPrefix => "NT";
        protected override string EntityLabel => "notice";

        protected override string DisplayName(Notice entity) => entity.Title;

        // New notices are published straight away.
        protected override Notice CreateNew() => new()
        {
            ShowFrom = Today,
            Kind = NoticeKind.General,
            IsPublished = true
        };

        protected override async Task OnLoadedAsync(EducationDbContext context)
        {
            classes = await context.Classes.AsNoTracking()
                .OrderBy(c => c.Level).ThenBy(c => c.Code)
                .ToListAsync();

            // Today is read once so the database filter and the in-memory check use the same day.
            var today = Today;
            var tomorrow = today.AddDays(1);

            // ShowFrom < tomorrow keeps anything starting today at any time of day or earlier; for
            // example, a ShowFrom of today at 14:00 is still before tomorrow at midnight. The
            // exact check against the end date then runs in memory through IsShownOn.
            var recent = await context.Notices.AsNoTracking()
                .Include(n => n.Class)
                .Where(n => n.IsPublished && n.ShowFrom < tomorrow)
                .ToListAsync();

            // Ordering by a bool descending puts true first, so urgent notices lead; within each
            // group the later ShowFrom comes first, and the higher Id breaks ties.
            board = recent.Where(n => n.IsShownOn(today))
                .OrderByDescending(n => n.Kind == NoticeKind.Urgent).ThenByDescending(n => n.ShowFrom).ThenByDescending(n => n.Id)
                .ToList();
        }

        // Colour a notice by what it means.
        private static BadgeTone KindTone(NoticeKind kind) => kind switch
        {
            NoticeKind.Urgent => BadgeTone.Warn,
            NoticeKind.Holiday => BadgeTone.Info,
            NoticeKind.Event => BadgeTone.Ok,
            NoticeKind.Examination => BadgeTone.Info,
            _ => BadgeTone.Muted
        };

        // How a notice stands on the board today.
        private BadgeTone BoardTone(Notice notice)
        {
            // Unpublished is tested first, so such a notice is muted whatever its dates.
            if (!notice.IsPublished)
                return BadgeTone.Muted;
            if (notice.IsShownOn(Today))
                return BadgeTone.Ok;
            // A published notice that is not showing today either starts later (Info) or has
            // already ended (Muted).
            return notice.ShowFrom.Date > Today ? BadgeTone.Info : BadgeTone.Muted;
        }

        /// <summary>
        /// Follows the same checks, in the same order, as BoardTone.
        /// </summary>
        private string BoardText(Notice notice)
        {
            if (!notice.IsPublished)
                return "Not published";
            if (notice.IsShownOn(Today))
                return "Showing";
            return notice.ShowFrom.Date > Today ? "Coming up" : "Over";
        }

        protected override Task<bool> ValidateBeforeSaveAsync()
        {
            // A null title or message is stored as an empty string.
            Entity.Title = Entity.Title?.Trim() ?? string.Empty;
            Entity.Message = Entity.Message?.Trim() ?? string.Empty;

            // Whole days, so the time component never decides whether a notice has ended.
            Entity.ShowFrom = Entity.ShowFrom.Date;
            // A missing end date stays null.
            Entity.ShowUntil = Entity.ShowUntil?.Date;

            // Equal dates pass, so a notice may run for a single day.
            if (Entity.ShowUntil is { } until && until < Entity.ShowFrom)
            {
                ShowError("'Show until' cannot be before 'Show from'.");
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        // The loaded class is only for display; it is not saved with the notice.
        protected override void PrepareForSave(Notice entity)
        {
            base.PrepareForSave(entity);
            // Leaves ClassId as the only link to the class when the notice is saved.
            entity.Class = null;
        }

        protected override IQueryable<Notice> ApplySearch(IQueryable<Notice> query, string text)
        {
            var pattern = LikePattern(text);
            // A notice without a class matches only through its other fields.
            return query.Where(n =>
                EF.Functions.Like(n.SerialNumber!, pattern) ||
                EF.Functions.Like(n.Title, pattern) ||
                EF.Functions.Like(n.Message, pattern) ||
                EF.Functions.Like(n.Class!.Name, pattern));
        }

        /// <summary>
        /// Class is included so the list and the export can show the class name.
        /// </summary>
        protected override IQueryable<Notice> Query(EducationDbContext context) =>
            context.Notices.Include(n => n.Class)
                .OrderByDescending(n => n.ShowFrom)
                .ThenByDescending(n => n.Id);

        /// <summary>
        /// Copies the scalar fields only; the Class navigation is left unset.
        /// </summary>
        protected override Notice Clone(Notice s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
            Title = s.Title,
            Message = s.Message,
            Kind = s.Kind,
            ShowFrom = s.ShowFrom,
            ShowUntil = s.ShowUntil,
            ClassId = s.ClassId,
            IsPublished = s.IsPublished
        };

        /// <summary>
        /// Dates enter through .Date, so a change of time of day alone gives the same string; the
        /// serial number and audit fields are left out.
        /// </summary>
        protected override string Fingerprint(Notice e) => string.Join('|',
            e.Title,
            e.Message,
            e.Kind,
            e.ShowFrom.Date,
            e.ShowUntil?.Date,
            e.ClassId,
            e.IsPublished);

        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Notice No", e => e.SerialNumber),
            Col("Title", e => e.Title),
            Col("Message", e => e.Message),
            Col("Kind", e => EnumOption<NoticeKind>.Label(e.Kind)),
            Col("Show from", e => e.ShowFrom),
            Col("Show until", e => e.ShowUntil),
            Col("For class", e => e.Class?.Name),
            Col("Published", e => e.IsPublished),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal)
        ];

        /// <summary>
        /// Each pair links a field name to the CSS selector of its input element.
        /// </summary>
        private static readonly (string, string)[] ValidatedFields =
        [
            ("Title", "#noticeTitleInput"),
            ("Message", "#noticeMessageInput")
        ];
    }
}
