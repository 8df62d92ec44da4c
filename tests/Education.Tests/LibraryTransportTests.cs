/*
 * Exercises the library, transport and asset rules against a fresh school database per test.
 * Records are numbered and stored through the School helper, and a separate context opened from it
 * is passed to the static rule classes. Their problem lists and computed fines are compared with
 * exact expected values. The library test traces copies on the shelf, late and lost fines, and the
 * single ledger entry a paid fine yields. The transport test fills a one-seat vehicle, and the
 * asset test checks vendor validation and the displays built from serial numbers and codes.
 */
using System.ComponentModel.DataAnnotations;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>The library, transport, vendors and assets.</summary>
public class LibraryTransportTests
{
    [Fact]
    public async Task Books_are_lent_while_copies_are_on_the_shelf_and_fined_when_late_or_lost()
    {
        var school = await School.OpenAsync();
        var student = await school.StudentAsync("Anu");
        var book = await school.AddAsync(new Book { Title = "Wings of Fire", TotalCopies = 2, Price = 350 }, EducationSerials.BookKey, EducationSerials.BookPrefix);
        // Builds a new unsaved issue on each call, so each AddAsync stores its own row; issued 20
        // days ago and due 6 days ago, every such issue is already overdue.
        BookIssue Issue() => new() { BookId = book.Id, StudentId = student.Id, IssueDate = School.Today.AddDays(-20), DueDate = School.Today.AddDays(-6) };
        var first = await school.AddAsync(Issue(), EducationSerials.BookIssueKey, EducationSerials.BookIssuePrefix);
        await school.AddAsync(Issue(), EducationSerials.BookIssueKey, EducationSerials.BookIssuePrefix);
        await using var db = school.Open();
        var settings = new EduSettings { LibraryFinePerDay = 2 };

        // Both copies are out on the two stored issues, so 2 − 2 leaves none on the shelf, a third
        // issue is refused, and the book cannot be cut to one copy.
        Assert.Equal(0, await LibraryRules.AvailableAsync(db, book.Id));
        Assert.Equal(["No copy of this book is on the shelf."], await LibraryRules.IssueProblemsAsync(db, Issue()));
        Assert.Equal("2 copies are out or lost - the copies owned cannot be fewer.", await LibraryRules.BookProblemAsync(db, new Book { Id = book.Id, TotalCopies = 1 }));

        var issue = await db.BookIssues.SingleAsync(i => i.Id == first.Id);
        issue.ReturnDate = School.Today.AddDays(-3);
        // Late fine: returned 3 days ago against a due date 6 days ago is 3 days late, at 2 a day
        // that is 6, and with nothing paid all 6 is still due.
        LibraryRules.Apply(issue, book.Price, settings, School.Today);
        Assert.Equal((BookIssueStatus.Returned, 6m, 6m), (issue.Status, issue.FineAmount, issue.FineDue));
        issue.FineWaived = true;
        // The problem list only reports; the save below still writes the return, which puts one of
        // the two copies back on the shelf.
        Assert.Equal(["Say in Remarks why the fine is waived."], await LibraryRules.IssueProblemsAsync(db, issue));
        await db.SaveChangesAsync();
        Assert.Equal(new Dictionary<int, int> { [book.Id] = 1 }, await LibraryRules.AvailableAsync(db));

        var lost = new BookIssue { Status = BookIssueStatus.Lost, DueDate = School.Today, FinePaid = true, FinePaidOn = School.Today, FinePayMode = PayMode.Cash };
        // A lost book is fined its price, rounded to two places with the half going up: 350.005
        // becomes 350.01.
        LibraryRules.Apply(lost, 350.005m, settings, School.Today);
        Assert.Equal(350.01m, lost.FineAmount);
        // Paid in cash, the fine yields exactly one ledger entry, and it carries the cash mode.
        Assert.Equal(PayMode.Cash, Assert.Single(EduBooks.EntriesOf(lost, settings)).CashBankMode);
    }

    [Fact]
    public async Task A_student_rides_one_vehicle_of_the_route_while_it_has_seats()
    {
        var school = await School.OpenAsync();
        var north = await school.AddAsync(new TransportRoute { Code = "R1", Name = "North", MonthlyFee = 800 }, EducationSerials.RouteKey, EducationSerials.RoutePrefix);
        var south = await school.AddAsync(new TransportRoute { Code = "R2", Name = "South" }, EducationSerials.RouteKey, EducationSerials.RoutePrefix);
        var bus = await school.AddAsync(new Vehicle { RegistrationNumber = "TN01AB1234", Capacity = 1, RouteId = north.Id }, EducationSerials.VehicleKey, EducationSerials.VehiclePrefix);
        var anu = await school.StudentAsync("Anu");
        // Every ride uses the same one-seat vehicle, which belongs to the North route.
        StudentTransport Ride(Student s, TransportRoute route) => new() { StudentId = s.Id, RouteId = route.Id, VehicleId = bus.Id, FromDate = School.Today };
        await using var db = school.Open();

        Assert.Empty(await TransportRules.ProblemsAsync(db, Ride(anu, north)));
        await school.AddAsync(Ride(anu, north), EducationSerials.StudentTransportKey, EducationSerials.StudentTransportPrefix);

        Assert.Equal(["Vehicle TN01AB1234 is full (1 of 1 seats)."], await TransportRules.ProblemsAsync(db, Ride(await school.StudentAsync("Bala"), north)));
        // Moving the seated student to the other route breaks three rules at once, reported in
        // this order.
        Assert.Equal(["This student is already on transport - open that record, or untick Active on it.", "Vehicle TN01AB1234 runs another route.",
            "Vehicle TN01AB1234 is full (1 of 1 seats)."], await TransportRules.ProblemsAsync(db, Ride(anu, south)));
        // The stored record, checked against itself, is not counted as a second transport entry or
        // as taking another seat.
        Assert.Empty(await TransportRules.ProblemsAsync(db, await db.StudentTransports.AsNoTracking().SingleAsync()));
    }

    [Fact]
    public async Task An_asset_is_kept_with_the_vendor_it_came_from_and_the_room_it_is_in()
    {
        var school = await School.OpenAsync();
        var vendor = new Vendor { Name = "Lab Supplies", Gstin = "33AABCD1234E1Z" };
        // The GSTIN given fails the annotation checks; a null one passes, so the vendor can be
        // stored without it.
        Assert.Contains(nameof(Vendor.Gstin), Invalid(vendor));
        vendor.Gstin = null;
        vendor = await school.AddAsync(vendor, EducationSerials.VendorKey, EducationSerials.VendorPrefix);
        var lab = await school.AddAsync(new Room { Code = "LAB", Name = "Lab" }, EducationSerials.RoomKey, EducationSerials.RoomPrefix);

        await school.AddAsync(new Asset { Code = "MIC-01", Name = "Microscope", PurchaseDate = School.Today, PurchasePrice = 18000,
            VendorIdOrZero = vendor.Id, RoomIdOrZero = lab.Id, Condition = AssetCondition.New }, EducationSerials.AssetKey, EducationSerials.AssetPrefix);

        await using var db = school.Open();
        var asset = await db.Assets.Include(a => a.Vendor).Include(a => a.Room).SingleAsync();
        // A vendor displays as its serial number and name, and a room as its code and name.
        Assert.Equal(("AT0001", "VN0001 - Lab Supplies", "LAB - Lab"), (asset.SerialNumber, asset.Vendor!.Display, asset.Room!.Display));
    }

    /// <summary>
    /// Validates every property, not only required ones, and returns the names of the members that
    /// failed.
    /// </summary>
    private static IEnumerable<string> Invalid(object record)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(record, new ValidationContext(record), results, true);
        return results.SelectMany(r => r.MemberNames);
    }
}
