/*
 * Builds the Education dashboard snapshot from two tuition invoices, two receipts and one
 * attendance sheet, then checks each card's value and tone and one coming-up note.
 */
using Best.Dashboard;
using Education.Data;
using Education.Models;
using Education.Services;

namespace Education.Tests;

public class SnapshotTests
{
    [Fact]
    public async Task The_dashboard_shows_the_roll_the_money_in_and_what_is_owed()
    {
        var school = await School.OpenAsync();
        var tuition = await school.CategoryAsync(FeeKind.Tuition, "TUI");
        var anu = await school.StudentAsync("Anu");
        var overdue = await school.InvoiceAsync(anu, 1000, School.Today.AddDays(-5), tuition.Id);
        await school.InvoiceAsync(await school.StudentAsync("Bala"), 700, School.Today.AddDays(5), tuition.Id);
        await school.AddAsync(new FeeReceipt { FeeInvoiceId = overdue.Id, StudentId = anu.Id, ReceiptDate = School.Today.AddDays(-1), Amount = 400 },
            EducationSerials.FeeReceiptKey, EducationSerials.FeeReceiptPrefix);
        // Set off against the deposit: no money came in.
        await school.AddAsync(new FeeReceipt { FeeInvoiceId = overdue.Id, StudentId = anu.Id, ReceiptDate = School.Today, Amount = 100, PaymentMode = PayMode.Deposit },
            EducationSerials.FeeReceiptKey, EducationSerials.FeeReceiptPrefix);
        await using var db = school.Open();
        await FeeRules.RefreshPaidAsync(db, overdue.Id);
        await AcademicRules.SaveSheetAsync(db, school.Class.Id, null, School.Today, [(anu.Id, AttendanceStatus.Absent, null)], "teacher");

        // A time of day is passed in, yet AsOn comes back as the bare date.
        var snapshot = await EduSnapshot.BuildAsync(db, School.Today.AddHours(14));

        Assert.Equal(("Education", School.Today), (snapshot.Module, snapshot.AsOn));
        // Cards in order: 2 students; 400 received, with the deposit set-off not counted; 1200
        // owed = 1000 + 700 − 500 paid; 500 overdue = 1000 − 400 − 100; 0% because the only
        // student marked was absent; then a zero amount.
        Assert.Equal([("2", SnapshotTone.Plain), (ModuleSnapshot.Money(400), SnapshotTone.Good), (ModuleSnapshot.Money(1200), SnapshotTone.Warn),
            (ModuleSnapshot.Money(500), SnapshotTone.Bad), ("0%", SnapshotTone.Warn), (ModuleSnapshot.Money(0), SnapshotTone.Plain)],
            snapshot.Cards.Select(c => (c.Value, c.Tone)));
        // Only the second invoice, due in 5 days, falls inside the 30-day window.
        Assert.Contains(snapshot.ComingUp, n => n.Text.StartsWith(ModuleSnapshot.Money(700) + " of fees fall due in the next 30 days"));
    }
}
