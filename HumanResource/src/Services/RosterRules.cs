using System.Globalization;
using System.Text.RegularExpressions;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services
{
	/// <summary>
	/// The rules a weekly shift roster is judged by - kept apart from the
	/// screen so the rule can be read, and changed, in a file of its own.
	/// </summary>
	public static partial class RosterRules
	{
		/// <summary>The seven days of the week, for building choices and errors.</summary>
		public static readonly string[] DayNames = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

		/// <summary>The word kept in a roster line that means the day off.</summary>
		public const string Off = "OFF";

		/// <summary>
		/// Any day of the roster, reduced to the Monday of that week - the one
		/// value the roster is keyed on, so two rosters can never sit on the
		/// same week.
		/// </summary>
		public static DateTime WeekStartOf(DateTime date)
		{
			var day = date.Date;
			// Sunday is 0 in DayOfWeek, so it steps back 6 days to the Monday before; Monday steps
			// back 0. A Wednesday goes back 2.
			int back = ((int)day.DayOfWeek + 6) % 7; //..+6 makes Sunday the last day of the week, not the first
			return day.AddDays(-back);
		}

		/// <summary>Whether a written day is the day off.</summary>
		public static bool IsOff(string? text)
		{
			return string.IsNullOrWhiteSpace(text)
				|| string.Equals(text.Trim(), Off, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads a written day - <c>9:00 - 17:00</c>, <c>9-17</c>, <c>9 to 5pm</c>,
		/// <c>22:00 - 06:00</c>, or <c>OFF</c>. Returns false when the text is
		/// none of those.
		/// </summary>
		public static bool TryParse(string? text, out TimeSpan? start, out TimeSpan? end, out decimal hours)
		{
			start = end = null;
			hours = 0m;
			if (IsOff(text))
				return true; //OFF is a day with no shift

			var match = ShiftPattern().Match(text!.Trim());
			if (!match.Success
				|| ReadTime(match.Groups["h1"].Value, match.Groups["m1"].Value, match.Groups["p1"].Value) is not { } begins
				|| ReadTime(match.Groups["h2"].Value, match.Groups["m2"].Value, match.Groups["p2"].Value) is not { } finishes)
			{
				return false;
			}

			//..a bare "9-5" is meant as 5 in the afternoon, the way it is
			//..read out, not as a twenty hour stretch - only where both hours fit a 12 hour clock
			if (match.Groups["p1"].Length == 0 && match.Groups["p2"].Length == 0 && begins < TimeSpan.FromHours(13) &&
			    finishes >= TimeSpan.FromHours(1) && finishes <= begins && finishes < TimeSpan.FromHours(12) && finishes + TimeSpan.FromHours(12) > begins)
			{
				finishes += TimeSpan.FromHours(12);
			}

			var span = finishes - begins;
			if (span <= TimeSpan.Zero)
				span += TimeSpan.FromHours(24); //a night shift finishes the next morning

			start = begins;
			end = finishes;
			// The hours are rounded to two places. 9:00 - 17:20 gives 8.33.
			hours = Math.Round((decimal)span.TotalHours, 2);
			return true;
		}

		/// <summary>The hours one written day works - nothing for OFF or for a day not yet written.</summary>
		public static decimal Hours(string? text)
		{
			return TryParse(text, out _, out _, out var hours) ? hours : 0m;
		}

		/// <summary>
		/// The day as it is kept - <c>OFF</c>, or the two times joined by
		/// <c>" - "</c> in their 24 hour form.
		/// </summary>
		public static string? Normalise(string? text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null; //..nothing written is left blank, not kept as a space
			if (IsOff(text))
				return Off;
			return TryParse(text, out var begins, out var finishes, out _)
				? $"{Show(begins!.Value)} - {Show(finishes!.Value)}"
				: text.Trim(); //..a day that does not parse is kept as written, for the person to judge
		}

		/// <summary>The hours a whole line works - every day added up.</summary>
		public static decimal TotalHours(RosterLine line) => Enumerable.Range(0, 7).Sum(day => Hours(line[day]));

		/// <summary>
		/// Gets the roster ready to be kept - every day written one way, the
		/// totals worked out, the lines kept in screen order.
		/// </summary>
		public static void Prepare(WeeklyRoster roster)
		{
			// The week is snapped to its Monday before saving, so the stored key matches what
			// SameWeekAsync and LeaveDaysAsync look up.
			roster.WeekStart = WeekStartOf(roster.WeekStart);
			int order = 0;
			foreach (var line in roster.Lines)
			{
				for (int day = 0; day < 7; day++)
					line[day] = Normalise(line[day]);
				line.Role = string.IsNullOrWhiteSpace(line.Role) ? null : line.Role.Trim();
				line.TotalHours = TotalHours(line);
				// Numbering starts at 1 and follows the current list order, so gaps left by
				// removed lines are closed.
				line.SortOrder = ++order;
			}
		}

		/// <summary>
		/// Whatever stops the roster being kept - no name in a line, two lines
		/// for the same person, or a day that is neither a shift nor OFF.
		/// </summary>
		public static List<string> Problems(WeeklyRoster roster, Func<int, string?> nameOf)
		{
			var problems = new List<string>();
			// This catches a date never set (the DateTime default is year 1) as well as one typed
			// far in the past.
			if (roster.WeekStart.Year < 1901)
				problems.Add("Give the week's starting date.");
			if (roster.Lines.Count == 0)
				problems.Add("Add at least one employee to the roster.");
			if (roster.Lines.Any(l => l.EmployeeId <= 0))
				problems.Add("Pick the employee on every line (or remove the empty line).");

			// Lines with no employee are left out here, since the check above already reports
			// them.
			foreach (var repeated in roster.Lines.Where(l => l.EmployeeId > 0).GroupBy(l => l.EmployeeId).Where(g => g.Count() > 1))
				problems.Add($"{nameOf(repeated.Key) ?? "An employee"} is on the roster twice.");

			foreach (var line in roster.Lines)
				for (int day = 0; day < 7; day++)
				{
					if (!TryParse(line[day], out _, out _, out _))
						problems.Add($"{nameOf(line.EmployeeId) ?? "A line"}, {DayNames[day]}: \"{line[day]!.Trim()}\" is not a shift - type it like 9:00 - 17:00, or OFF.");
				}
			return problems;
		}

		/// <summary>
		/// Another saved roster for the same week, if there is one - asked
		/// after looking, not left to clash at save time.
		/// </summary>
		public static async Task<WeeklyRoster?> SameWeekAsync(HumanResourceDbContext context, WeeklyRoster roster)
		{
			// The roster's own Id is excluded, so re-saving a roster never finds itself.
			var week = WeekStartOf(roster.WeekStart);
			return await context.WeeklyRosters.AsNoTracking()
				.FirstOrDefaultAsync(r => r.Id != roster.Id && r.WeekStart == week);
		}

		/// <summary>
		/// The days a person cannot be worked each day of the week, held on
		/// approved leave that falls inside it - so a roster can flag the day
		/// instead of working someone through it.
		/// </summary>
		public static async Task<Dictionary<int, HashSet<int>>> LeaveDaysAsync(HumanResourceDbContext context, DateTime weekStart)
		{
			var from = WeekStartOf(weekStart);
			var to = from.AddDays(6);

			var leave = await context.LeaveRequests.AsNoTracking()
				.Where(l => l.Status == LeaveStatus.Approved && l.FromDate <= to && l.ToDate >= from)
				.Select(l => new { l.EmployeeId, l.FromDate, l.ToDate })
				.ToListAsync();

			var days = new Dictionary<int, HashSet<int>>();
			foreach (var spell in leave)
				for (int day = 0; day < 7; day++)
				{
					var date = from.AddDays(day);
					// Only the date parts are compared, so a spell ending on a day at any hour
					// still covers that whole day.
					if (date < spell.FromDate.Date || date > spell.ToDate.Date)
						continue;
					// The days are 0 for Monday through 6 for Sunday, matching DayNames and the
					// line indexer. Overlapping spells add the same day only once.
					if (!days.TryGetValue(spell.EmployeeId, out var taken))
						days[spell.EmployeeId] = taken = new();
					taken.Add(day);
				}
			return days;
		}

		/// <summary>
		/// Fresh lines from a week already kept - names and days, never the
		/// ids, so the copy saves as a new roster of its own.
		/// </summary>
		public static List<RosterLine> CopyLines(IEnumerable<RosterLine> lines)
		{
			// Lines with the same SortOrder fall back to Id, so the copy keeps a stable order.
			return lines.OrderBy(l => l.SortOrder).ThenBy(l => l.Id).Select(l => new RosterLine
			{
				EmployeeId = l.EmployeeId,
				Role = l.Role,
				Monday = l.Monday,
				Tuesday = l.Tuesday,
				Wednesday = l.Wednesday,
				Thursday = l.Thursday,
				Friday = l.Friday,
				Saturday = l.Saturday,
				Sunday = l.Sunday,
				TotalHours = l.TotalHours,
				SortOrder = l.SortOrder
			}).ToList();
		}

		/// <summary>Reads the clock as the roster keeps it - 24 hour, the minutes in two figures.</summary>
		static string Show(TimeSpan time)
		{
			// The hour is written without a leading zero, so 9:00 and not 09:00.
			var day = TimeSpan.FromMinutes(time.TotalMinutes % (24 * 60)); //..a 24:00 finish reads 00:00
			return string.Create(CultureInfo.InvariantCulture, $"{day.Hours}:{day.Minutes:00}");
		}

		static TimeSpan? ReadTime(string hourText, string minuteText, string period)
		{
			//..a three- or four-figure time with nothing between, like
			//..0900 - the last two figures are the minutes
			if (minuteText.Length == 0 && hourText.Length is 3 or 4)
			{
				minuteText = hourText[^2..];
				hourText = hourText[..^2];
			}
			if (!int.TryParse(hourText, NumberStyles.None, CultureInfo.InvariantCulture, out int hour))
				return null;
			int minute = 0;
			if (minuteText.Length > 0 && !int.TryParse(minuteText, NumberStyles.None, CultureInfo.InvariantCulture, out minute))
				return null;

			if (period.Length > 0) //..12 hour clock, the morning or the evening
			{
				if (hour is < 1 or > 12)
					return null; //..a 12 hour clock runs from 1 to 12
				bool evening = period.StartsWith("p", StringComparison.OrdinalIgnoreCase);
				// 12am is midnight (0) and 12pm is noon (12). Any other pm hour gains 12, so 5pm
				// is 17.
				hour = hour == 12 ? (evening ? 12 : 0) : (evening ? hour + 12 : hour);
			}

			// 24:00 is the one value past 23:59 that is let through, so a shift may finish at
			// midnight. Show then writes it as 0:00.
			if (hour == 24 && minute == 0)
				return TimeSpan.FromHours(24);
			return hour <= 23 && minute <= 59 ? new TimeSpan(hour, minute, 0) : null;
		}

		[GeneratedRegex(@"^(?<h1>\d{1,4})(?:[:.](?<m1>\d{2}))?\s*(?<p1>am|pm|a\.m\.|p\.m\.)?\s*(?:-|–|—|to)\s*(?<h2>\d{1,4})(?:[:.](?<m2>\d{2}))?\s*(?<p2>am|pm|a\.m\.|p\.m\.)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
		private static partial Regex ShiftPattern();
	}
}
