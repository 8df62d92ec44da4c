using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

/// <summary>
/// Hostels - who may stay where, what a room holds, and the late-night out-pass.
///
/// Rooms hold beds.  A stay is one student's bed in a room, from a date.
/// </summary>
public static class HostelRules
{
    /// <summary>A boys' hostel takes boys, a girls' one takes girls; <i>Both</i> takes anybody.</summary>
    public static bool Suits(HostelFor hostel, Gender gender) => gender switch
    {
        Gender.Male => hostel == HostelFor.Boys,
        Gender.Female => hostel == HostelFor.Girls,
        _ => true
    };

    /// <summary>The rent a room costs a month - its own, or the hostel's when the room has none.</summary>
    public static decimal RentOf(HostelRoom room, Hostel? hostel)
        => room.MonthlyRent > 0 ? room.MonthlyRent : hostel?.MonthlyRent ?? room.Hostel?.MonthlyRent ?? 0;

    // ------------------------------------------------------------ rooms

    /// <summary>Beds taken in the room on a day.  Pass the stay being edited so it does not count itself.</summary>
    public static Task<int> BedsTakenAsync(EducationDbContext context, int roomId, DateTime day, int exceptAllotmentId = 0, CancellationToken cancellationToken = default)
    {
        var date = day.Date;

        return context.HostelAllotments.CountAsync(
            a => a.RoomId == roomId && a.Id != exceptAllotmentId && a.FromDate <= date
                 && (a.VacatedOn == null || a.VacatedOn >= date),
            cancellationToken);
    }

    /// <summary>The rooms of a hostel with occupancy - every hostel's if <c>hostelId</c> is 0.</summary>
    public static async Task<List<RoomOccupancy>> OccupancyAsync(
        EducationDbContext context, int hostelId, DateTime day, CancellationToken cancellationToken = default)
    {
        var date = day.Date;

        var rooms = await context.HostelRooms.AsNoTracking()
            .Include(r => r.Hostel)
            .Where(r => r.IsActive && (hostelId == 0 || r.HostelId == hostelId))
            .OrderBy(r => r.Hostel.Code).ThenBy(r => r.RoomNumber)
            .ToListAsync(cancellationToken);

        // Counts stays across every hostel, but only rooms loaded above are looked up.
        var taken = await context.HostelAllotments.AsNoTracking()
            .Where(a => a.FromDate <= date && (a.VacatedOn == null || a.VacatedOn >= date))
            .GroupBy(a => a.RoomId)
            .Select(g => new { RoomId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.RoomId, g => g.Count, cancellationToken);

        // Rooms with no stays on the day are missing from the dictionary and get 0 occupied.
        return rooms
            .Select(r => new RoomOccupancy(r, taken.GetValueOrDefault(r.Id)))
            .ToList();
    }

    /// <summary>Why this stay could not be saved - empty when it can.</summary>
    public static async Task<List<string>> AllotmentProblemsAsync(
        EducationDbContext context, HostelAllotment stay, CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();

        if (stay.VacatedOn is { } vacated && vacated.Date < stay.FromDate.Date)
            problems.Add("The vacated date cannot be before the from date.");

        var student = await context.Students.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == stay.StudentId, cancellationToken);
        var room = await context.HostelRooms.AsNoTracking()
            .Include(r => r.Hostel).FirstOrDefaultAsync(r => r.Id == stay.RoomId, cancellationToken);

        // Without both the student and the room's hostel the remaining checks cannot run, so only
        // the first missing pick is reported.
        if (student == null || room?.Hostel == null)
        {
            problems.Add(student == null ? "Pick the student." : "Pick the room.");
            return problems;
        }

        // Status and room-in-use checks apply only to new stays (Id 0), so an existing stay can
        // still be edited after the student leaves or the room is closed.
        if (stay.Id == 0 && student.Status != StudentStatus.Studying)
            problems.Add($"{student.Name} is not studying here now.");
        if (!Suits(room.Hostel.For, student.Gender))
            problems.Add($"{room.Hostel.Name} is a '{room.Hostel.For.ToString().ToLowerInvariant()}' hostel - {student.Name} cannot stay there.");
        if (stay.Id == 0 && (!room.IsActive || !room.Hostel.IsActive))
            problems.Add($"Room {room.RoomNumber} of {room.Hostel.Name} is not in use.");

        var from = stay.FromDate.Date;
        // An open stay runs to the last date, so the overlap test below treats it as never ending;
        // both stays' ends count as occupied days.
        var to = stay.VacatedOn?.Date ?? DateTime.MaxValue.Date;

        // One bed a stay - vacate the other room first when it shifts.
        var elsewhere = await context.HostelAllotments.CountAsync(
            a => a.StudentId == stay.StudentId && a.Id != stay.Id
                 && a.FromDate <= to && (a.VacatedOn == null || a.VacatedOn >= from),
            cancellationToken);
        if (elsewhere > 0)
            problems.Add($"{student.Name} already has a room for these dates - vacate that one first (shifting rooms: vacate, then allot the new room).");

        if (stay.VacatedOn == null)
        {
            // Skipped when the stay has a vacated date, so a closed stay can be saved into a room
            // that is full today.
            var beds = await context.HostelAllotments.CountAsync(
                a => a.RoomId == stay.RoomId && a.Id != stay.Id && a.VacatedOn == null,
                cancellationToken);
            // Only open stays are counted here, unlike BedsTakenAsync, so a stay vacating later
            // still holds its bed for this check; a room of 2 beds with 2 open stays refuses a
            // third.
            if (beds >= room.Beds)
                problems.Add($"Room {room.RoomNumber} of {room.Hostel.Name} is full ({beds} of {room.Beds} beds).");
        }

        // Bed 0 means no particular bed: it passes this test and skips the taken-bed lookup below.
        if (stay.BedNumber > room.Beds)
            problems.Add($"Room {room.RoomNumber} has {room.Beds} bed(s) - bed {stay.BedNumber} does not exist.");
        else if (stay.BedNumber > 0 && stay.VacatedOn == null)
        {
            var taken = await context.HostelAllotments.AnyAsync(
                a => a.RoomId == stay.RoomId && a.BedNumber == stay.BedNumber && a.Id != stay.Id && a.VacatedOn == null,
                cancellationToken);
            if (taken)
                problems.Add($"Bed {stay.BedNumber} of room {room.RoomNumber} is taken.");
        }

        return problems;
    }

    /// <summary>The stay a student has on a day - the latest one that covers it.</summary>
    public static Task<HostelAllotment?> StayOfAsync(
        EducationDbContext context, int studentId, DateTime day, CancellationToken cancellationToken = default)
    {
        var date = day.Date;

        return context.HostelAllotments.AsNoTracking()
            .Include(a => a.Room).ThenInclude(r => r.Hostel)
            .Where(a => a.StudentId == studentId && a.FromDate <= date
                        && (a.VacatedOn == null || a.VacatedOn >= date))
            .OrderByDescending(a => a.FromDate)
            .FirstOrDefaultAsync(cancellationToken);
    }

    // ------------------------------------------------------------ out-passes

    /// <summary>Why an out-pass cannot be saved - empty when it can.</summary>
    public static async Task<List<string>> OutPassProblemsAsync(
        EducationDbContext context, OutPass pass, CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();

        if (pass.ExpectedBackAt <= pass.OutAt)
            problems.Add("The expected back time must be after the going out time.");

        if (pass.Status == OutPassStatus.Returned && pass.ReturnedAt == null)
            problems.Add("Type when the student came back.");
        if (pass.ReturnedAt is { } returned && returned < pass.OutAt)
            problems.Add("The student cannot come back before going out.");

        // A new pass needs a hostel room on the day the student goes out.
        if (pass.Id == 0 && await StayOfAsync(context, pass.StudentId, pass.OutAt, cancellationToken) == null)
            problems.Add("The student has no hostel room on that day - an out-pass is for hostel students.");

        // A student is out on one pass at a time.
        var already = pass.Status is OutPassStatus.Approved or OutPassStatus.Returned
            && await context.OutPasses.AnyAsync(
                p => p.StudentId == pass.StudentId && p.Id != pass.Id && p.Status == OutPassStatus.Approved,
                cancellationToken);
        if (already)
            problems.Add("The student is already out on another pass - mark that one returned first.");

        return problems;
    }

    // ------------------------------------------------------------ expected students

    /// <summary>The students to cook for on a day - the kitchen's eaters less those out on a pass for the whole day.</summary>
    public static async Task<int> ExpectedAsync(
        EducationDbContext context, int kitchenId, DateTime day, CancellationToken cancellationToken = default)
    {
        var date = day.Date;
        var next = date.AddDays(1);

        // Everyone taking the mess in a hostel this kitchen feeds, staying on that day.
        var eating = await context.HostelAllotments.AsNoTracking()
            .Where(a => a.TakesMess && a.Room.Hostel.KitchenId == kitchenId
                        && a.FromDate <= date && (a.VacatedOn == null || a.VacatedOn >= date))
            .Select(a => a.StudentId).Distinct().ToListAsync(cancellationToken);

        // Out on a pass that covers the day - going out before this day, back after it.
        var out_ = await context.OutPasses.AsNoTracking()
            .Where(p => (p.Status == OutPassStatus.Approved || p.Status == OutPassStatus.Returned)
                        && p.OutAt < date && (p.ReturnedAt ?? p.ExpectedBackAt) >= next
                        && eating.Contains(p.StudentId))
            .Select(p => p.StudentId).Distinct()
            .CountAsync(cancellationToken);

        // The out count only holds students already in the eating list, so the result never goes
        // below zero.
        return eating.Count - out_;
    }

    // ------------------------------------------------------------ monthly fees

    /// <summary>The period tag for a month's hostel invoices.</summary>
    public static string PeriodOf(string month) => $"Hostel {month.Trim()}";

    /// <summary>
    /// Raise a month's hostel-fee invoices - rent of the room they stay in, plus the mess fee of the
    /// hostel's kitchen for those who take it.
    /// </summary>
    public static async Task<(int Made, string? Problem)> GenerateFeesAsync(
        EducationDbContext context, string month, DateTime invoiceDate, DateTime dueDate,
        string user, CancellationToken cancellationToken = default)
    {
        var settings = await FeeRules.SettingsAsync(context, cancellationToken);
        if (!settings.HostelsEnabled || !settings.HostelFeesEnabled)
            return (0, "Hostel fees are off - switch them on under Education Settings.");
        if (string.IsNullOrWhiteSpace(month))
            return (0, "Type the month the fees are for, e.g. November 2026.");

        var year = await AcademicRules.CurrentYearAsync(context, cancellationToken);
        if (year == null)
            return (0, "Set the current academic year first (Academic Years).");

        // The lowest-Id active Hostel category is used when several exist.
        var rentCategory = await context.FeeCategories.AsNoTracking()
            .Where(c => c.Kind == FeeKind.Hostel && c.IsActive).OrderBy(c => c.Id).FirstOrDefaultAsync(cancellationToken);
        if (rentCategory == null)
            return (0, "Add a fee category of kind Hostel first (Fee Categories).");
        // With the mess off or no active Mess category, only rent lines are raised.
        var messCategory = settings.MessEnabled
            ? await context.FeeCategories.AsNoTracking()
                .Where(c => c.Kind == FeeKind.Mess && c.IsActive).OrderBy(c => c.Id).FirstOrDefaultAsync(cancellationToken)
            : null;

        var date = invoiceDate.Date;
        // Stays are chosen as of the invoice date, not the billed month.
        var stays = await context.HostelAllotments.AsNoTracking()
            .Include(a => a.Room).ThenInclude(r => r.Hostel).ThenInclude(h => h.Kitchen)
            .Where(a => a.FromDate <= date && (a.VacatedOn == null || a.VacatedOn >= date))
            .OrderBy(a => a.StudentId)
            .ToListAsync(cancellationToken);

        var period = PeriodOf(month);
        // Matching is by the period tag, so "November 2026" and " November 2026 " give the same
        // tag, but a different spelling of the month gives a second invoice.
        var done = await context.FeeInvoices.AsNoTracking()
            .Where(i => i.Period == period && i.Status != InvoiceStatus.Cancelled)
            .Select(i => i.StudentId).ToListAsync(cancellationToken);

        var made = 0;
        // One invoice per student: students already billed for this period by any non-cancelled
        // invoice are skipped, and DistinctBy keeps the first stay after ordering by student.
        foreach (var stay in stays.Where(s => !done.Contains(s.StudentId)).DistinctBy(s => s.StudentId))
        {
            var room = stay.Room;
            var lines = new List<FeeInvoiceLine>();

            var rent = RentOf(room, room.Hostel);
            if (rent > 0)
                lines.Add(new FeeInvoiceLine
                {
                    FeeCategoryId = rentCategory.Id,
                    Description = $"Room rent {room.Hostel?.Code} {room.RoomNumber} - {month.Trim()}",
                    Amount = rent,
                    SortOrder = 1
                });

            if (messCategory != null && stay.TakesMess && room.Hostel?.Kitchen is { MonthlyMessFee: > 0 } kitchen)
                lines.Add(new FeeInvoiceLine
                {
                    FeeCategoryId = messCategory.Id,
                    Description = $"Mess fee {kitchen.Name} - {month.Trim()}",
                    Amount = kitchen.MonthlyMessFee,
                    SortOrder = 2
                });

            // A student with no rent and no mess fee gets no invoice and is not counted.
            if (lines.Count == 0) continue;

            var invoice = new FeeInvoice
            {
                StudentId = stay.StudentId,
                AcademicYearId = year.Id,
                InvoiceDate = date,
                DueDate = dueDate.Date < date ? date : dueDate.Date,
                Period = period.Length > 60 ? period[..60] : period,
                CreatedUtc = DateTime.UtcNow,
                CreatedBy = user,
                Lines = lines
            };
            // Each invoice is numbered and saved on its own, so a failure part way leaves the
            // earlier invoices saved; running again skips them.
            invoice.SerialNumber = await SerialNumbers.NextAsync(context, "EduFeeInvoice", "FI");
            FeeRules.Recalculate(invoice);

            context.FeeInvoices.Add(invoice);
            await context.SaveChangesAsync(cancellationToken);
            made++;
        }

        return (made, made == 0 ? "Every hostel student already has this month's hostel invoice (or nothing is charged)." : null);
    }
}

#if OTHER_ROOM_OCCUPANCY // Another version of RoomOccupancy: the callers read Taken, from the record in RoomOccupancy.cs.
/// <summary>A room of a hostel with how many beds are taken.</summary>
public class RoomOccupancy
{
    public RoomOccupancy(HostelRoom room, int occupied)
    {
        Room = room;
        Occupied = occupied;
    }

    public HostelRoom Room { get; }
    public int Occupied { get; }
    public int Free => Room.Beds - Occupied;
    /// <summary>
    /// Free goes negative if a room holds more stays than beds, and still reads as full.
    /// </summary>
    public bool Full => Free <= 0;
}
#endif
