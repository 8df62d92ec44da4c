/*
 * Tests hostel rules. HostelAsync builds a mess charging 2000 a month, a boys' hostel with rent
 * 3000 served by that mess, a two-bed room 101, and two students. Stay makes an allotment starting
 * 30 days ago that takes the mess. The problem methods return a list of messages that is empty
 * when the record may be saved, and the tests save with AddAsync only after such a check.
 */
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>Hostels, rooms, allotments, out-passes, the mess and the month's hostel fees.</summary>
public class HostelTests
{
    private static async Task<(School School, HostelRoom Room, Student Anu, Student Bala)> HostelAsync()
    {
        var school = await School.OpenAsync();
        var kitchen = await school.AddAsync(new Kitchen { Code = "MESS", Name = "Main mess", MonthlyMessFee = 2000 }, EducationSerials.KitchenKey, EducationSerials.KitchenPrefix);
        var hostel = await school.AddAsync(new Hostel { Code = "BH", Name = "Boys Hostel", For = HostelFor.Boys, KitchenId = kitchen.Id, MonthlyRent = 3000 },
            EducationSerials.HostelKey, EducationSerials.HostelPrefix);
        var room = await school.AddAsync(new HostelRoom { HostelId = hostel.Id, RoomNumber = "101", Beds = 2 }, EducationSerials.HostelRoomKey, EducationSerials.HostelRoomPrefix);
        return (school, room, await school.StudentAsync("Anu"), await school.StudentAsync("Bala"));
    }

    /// <summary>
    /// Bed 0 is the default used where the bed number is not what the check is about.
    /// </summary>
    private static HostelAllotment Stay(Student student, HostelRoom room, int bed = 0) =>
        new() { StudentId = student.Id, RoomId = room.Id, BedNumber = bed, FromDate = School.Today.AddDays(-30), TakesMess = true };

    [Fact]
    public async Task A_room_is_allotted_bed_by_bed_to_students_the_hostel_takes()
    {
        var (school, room, anu, bala) = await HostelAsync();
        var girl = await school.StudentAsync("Chitra", Gender.Female);
        await using var db = school.Open();

        Assert.Empty(await HostelRules.AllotmentProblemsAsync(db, Stay(anu, room, 1)));
        await school.AddAsync(Stay(anu, room, 1), EducationSerials.AllotmentKey, EducationSerials.AllotmentPrefix);
        // Each check below reports one problem: a bed already taken, a bed past the room's 2, and
        // a girl in a boys' hostel.
        Assert.Equal(["Bed 1 of room 101 is taken."], await HostelRules.AllotmentProblemsAsync(db, Stay(bala, room, 1)));
        Assert.Equal(["Room 101 has 2 bed(s) - bed 3 does not exist."], await HostelRules.AllotmentProblemsAsync(db, Stay(bala, room, 3)));
        Assert.Equal(["Boys Hostel is a 'boys' hostel - Chitra cannot stay there."], await HostelRules.AllotmentProblemsAsync(db, Stay(girl, room)));
        // Anu already has an allotment covering these dates, and that is the only problem
        // reported.
        Assert.StartsWith("Anu already has a room for these dates", Assert.Single(await HostelRules.AllotmentProblemsAsync(db, Stay(anu, room))));
        await school.AddAsync(Stay(bala, room, 2), EducationSerials.AllotmentKey, EducationSerials.AllotmentPrefix);

        // With both beds taken, the room shows 2 taken, none free, and full.
        var occupancy = Assert.Single(await HostelRules.OccupancyAsync(db, 0, School.Today));
        Assert.Equal((2, 0, true), (occupancy.Taken, occupancy.Free, occupancy.Full));
        // A new student Dev is refused for a full room, and the message gives beds taken of beds.
        Assert.Contains("Room 101 of Boys Hostel is full (2 of 2 beds).", await HostelRules.AllotmentProblemsAsync(db, Stay(await school.StudentAsync("Dev"), room)));
        Assert.Equal("101", (await HostelRules.StayOfAsync(db, anu.Id, School.Today))!.Room!.RoomNumber);
    }

    [Fact]
    public async Task An_out_pass_is_for_a_boarder_out_on_one_pass_and_the_mess_cooks_for_those_not_out()
    {
        var (school, room, anu, bala) = await HostelAsync();
        var dayScholar = await school.StudentAsync("Dev");
        await school.AddAsync(Stay(anu, room, 1), EducationSerials.AllotmentKey, EducationSerials.AllotmentPrefix);
        await school.AddAsync(Stay(bala, room, 2), EducationSerials.AllotmentKey, EducationSerials.AllotmentPrefix);
        await using var db = school.Open();
        // The pass runs from 17:00 yesterday until 18:00 on the day `days` from today, and it is
        // already Approved.
        OutPass Pass(Student s, int days) => new() { StudentId = s.Id, Reason = "Home", OutAt = School.Today.AddDays(-1).AddHours(17),
            ExpectedBackAt = School.Today.AddDays(days).AddHours(18), Status = OutPassStatus.Approved };

        // Dev has no allotment, so he cannot have an out-pass.
        Assert.Equal(["The student has no hostel room on that day - an out-pass is for hostel students."], await HostelRules.OutPassProblemsAsync(db, Pass(dayScholar, 1)));
        // With days at -2, the back time falls two days ago, before the 17:00 departure yesterday.
        Assert.Equal(["The expected back time must be after the going out time."], await HostelRules.OutPassProblemsAsync(db, Pass(anu, -2)));
        Assert.Empty(await HostelRules.OutPassProblemsAsync(db, Pass(anu, 1)));
        await school.AddAsync(Pass(anu, 1), EducationSerials.OutPassKey, EducationSerials.OutPassPrefix);
        // A second pass is refused while Anu is out on the first.
        Assert.Equal(["The student is already out on another pass - mark that one returned first."], await HostelRules.OutPassProblemsAsync(db, Pass(anu, 2)));

        var kitchen = await db.Kitchens.SingleAsync();
        // Today Anu is out, so the mess expects only Bala. Three days on, Anu is back from
        // tomorrow's 18:00 return, so both are expected.
        Assert.Equal(1, await HostelRules.ExpectedAsync(db, kitchen.Id, School.Today));
        Assert.Equal(2, await HostelRules.ExpectedAsync(db, kitchen.Id, School.Today.AddDays(3)));
        // Two days from today at midnight is past the expected 18:00 tomorrow, so the pass is
        // late.
        Assert.True((await db.OutPasses.SingleAsync()).IsLate(School.Today.AddDays(2)));
    }

    [Fact]
    public async Task The_month_s_hostel_fees_charge_the_rent_and_the_mess_once_a_boarder()
    {
        var (school, room, anu, bala) = await HostelAsync();
        await school.AddAsync(Stay(anu, room, 1), EducationSerials.AllotmentKey, EducationSerials.AllotmentPrefix);
        await using var db = school.Open();

        // Fee generation is refused first because the settings are off, and then because no Hostel
        // category exists.
        Assert.Equal("Hostel fees are off - switch them on under Education Settings.", (await HostelRules.GenerateFeesAsync(db, "July 2026", School.Today, School.Today, "office")).Problem);
        await FeeRules.SaveSettingsAsync(db, new EduSettings { HostelsEnabled = true, HostelFeesEnabled = true, MessEnabled = true });
        Assert.Equal("Add a fee category of kind Hostel first (Fee Categories).", (await HostelRules.GenerateFeesAsync(db, "July 2026", School.Today, School.Today, "office")).Problem);
        await school.CategoryAsync(FeeKind.Hostel, "HST");
        await school.CategoryAsync(FeeKind.Mess, "MES");

        // Only Anu boards, so one invoice is made.
        Assert.Equal((1, (string?)null), await HostelRules.GenerateFeesAsync(db, "July 2026", School.Today, School.Today.AddDays(10), "office"));
        // The period is trimmed, so " July 2026 " matches the run already done and nothing new is
        // made.
        Assert.Equal(0, (await HostelRules.GenerateFeesAsync(db, " July 2026 ", School.Today, School.Today, "office")).Made);

        var invoice = await db.FeeInvoices.Include(i => i.Lines).SingleAsync();
        // The invoice charges rent 3000 + mess 2000 = 5000, with "Hostel" put before the period.
        Assert.Equal(("Hostel July 2026", 5000m), (invoice.Period, invoice.NetAmount));
        Assert.Equal(["Room rent BH 101 - July 2026", "Mess fee Main mess - July 2026"], invoice.Lines.OrderBy(l => l.SortOrder).Select(l => l.Description));
    }
}
