/*
 * Maintains the list of holidays on a page that requires the "PageAccess" policy. It fills in the
 * holiday-specific pieces of the generic entry page: defaults for a new record, the sequence key
 * and prefix for serial numbers, search, ordering, cloning, a change fingerprint and export
 * columns. Before a save, the name and date are normalised and a date already held by another
 * holiday is refused. Copying to next year reads this year's holidays and next year's dates, adds
 * the missing copies on one context, saves once, then reloads and reports the count.
 */
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

namespace Best.Components.Pages.HumanResourceModule
{
    [Authorize(Policy = "PageAccess")]
    public partial class Holidays : HrEntryPage<Holiday>
    {
        /// <summary>
        /// Pairs each checked Holiday property with the CSS selector of its input element.
        /// </summary>
        private static readonly (string Name, string ElementSelector)[] ValidatedFields =
        [
            (nameof(Holiday.Name), "#holidayNameInput"),
        ];

        protected override string SequenceKey => "Holiday";
        protected override string SerialPrefix => "HD";
        protected override string EntityLabel => "holiday";
        protected override string DisplayName(Holiday entity) => entity.Name;

        protected override Holiday CreateNew() => new() { Date = Today };

        /// <summary>
        /// Two holidays can never share a date, so a second entry on a date that is taken is refused.
        /// </summary>
        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            // A null name becomes an empty string, and stored names carry no surrounding spaces.
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;
            // Dropping the time of day makes the duplicate check compare calendar days, so 25-Dec
            // 14:30 becomes 25-Dec 00:00 and matches a stored 25-Dec.
            Entity.Date = Entity.Date.Date;

            await using var context = await DbFactory.CreateDbContextAsync();
            // Leaving out the record's own Id lets an edited holiday be saved again on its
            // unchanged date.
            var existing = await context.Holidays.AsNoTracking()
                .FirstOrDefaultAsync(h => h.Date == Entity.Date && h.Id != Entity.Id);
            if (existing is not null)
            {
                ShowError($"{Entity.Date:dd-MMM-yyyy} is already a holiday: {existing.Name} ({existing.SerialNumber}).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Seeds next year's list from this year's on the same day and month. A 29 February is
        /// skipped, and a date already on next year's list is left as it is.
        /// </summary>
        private async Task CopyToNextYearAsync()
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            int year = Today.Year;
            var thisYear = await context.Holidays.AsNoTracking()
                .Where(h => h.Date.Year == year)
                .OrderBy(h => h.Date)
                .ToListAsync();
            // Next year's dates already in use, so nothing is copied onto a date that is taken.
            var taken = (await context.Holidays.AsNoTracking()
                    .Where(h => h.Date.Year == year + 1)
                    .Select(h => h.Date)
                    .ToListAsync())
                .ToHashSet();

            int added = 0;
            foreach (var holiday in thisYear)
            {
                // After a leap year the next year has no 29 February, and building that date would
                // throw.
                if (holiday.Date is { Month: 2, Day: 29 })
                {
                    continue;
                }

                var date = new DateTime(year + 1, holiday.Date.Month, holiday.Date.Day);
                // Add returns false for a date that is already present, which also stops two
                // copies landing on the same day in one run.
                if (!taken.Add(date))
                {
                    continue;
                }

                context.Holidays.Add(new Holiday
                {
                    Date = date,
                    Name = holiday.Name,
                    Notes = holiday.Notes,
                    CreatedUtc = DateTime.UtcNow,
                    CreatedBy = SignedInUser,
                    SerialNumber = await SerialNumbers.NextAsync(context, SequenceKey, SerialPrefix),
                });
                added++;
            }

            // All copies are written in one save, and the grid is reloaded afterwards.
            await context.SaveChangesAsync();
            await ReloadAsync();
            ShowInfo(added == 0
                ? $"{year + 1} already has these holidays."
                : $"{added} holiday(s) copied to {year + 1} on the same day and month - correct the ones whose date moves.");
        }

        protected override IQueryable<Holiday> ApplySearch(IQueryable<Holiday> query, string text) =>
            query.Where(h => EF.Functions.Like(h.SerialNumber, LikePattern(text)) ||
                             EF.Functions.Like(h.Name, LikePattern(text)) ||
                             EF.Functions.Like(h.Notes, LikePattern(text)));

        /// <summary>
        /// Lists the latest dates first.
        /// </summary>
        protected override IQueryable<Holiday> Query(HumanResourceDbContext context) =>
            context.Holidays.OrderByDescending(h => h.Date);

        protected override Holiday Clone(Holiday s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
            Date = s.Date,
            Name = s.Name,
            Notes = s.Notes,
        };

        /// <summary>
        /// Only the date's day, name and notes go into the fingerprint, so serial and audit fields
        /// never count as edits.
        /// </summary>
        protected override string Fingerprint(Holiday e) => string.Join("|", e.Date.Date, e.Name, e.Notes);

        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Holiday No", e => e.SerialNumber),
            Col("Date", e => e.Date),
            Col("Day", e => e.Date.ToString("dddd")),
            Col("Holiday", e => e.Name),
            Col("Notes", e => e.Notes),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal),
        ];
    }
}
