/*
 * Tests examinations from schedule to promotion. ExamAsync builds a final exam running from
 * PaperDay to five days later, three students with Chitra alone in section B, and a schedule of
 * Maths in the forenoon and English in the afternoon of PaperDay. The tests then seat candidates
 * in halls, enter marks, read results and promote the class. SaveScheduleAsync returns null when
 * the schedule is saved and a message when it is refused, and a refused schedule leaves the stored
 * papers as they were.
 */
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>Examinations: the schedule, hall seating, marks, results and promotion.</summary>
public class ExamTests
{
    /// <summary>
    /// PaperDay is the fixed date every paper and seating call in these tests uses.
    /// </summary>
    private static readonly DateTime PaperDay = new(2026, 9, 14);

    private static async Task<(School School, Exam Exam, Student[] Students)> ExamAsync()
    {
        var school = await School.OpenAsync();
        var exam = await school.AddAsync(new Exam { Name = "Quarterly", AcademicYearId = school.Year.Id, StartDate = PaperDay,
            EndDate = PaperDay.AddDays(5), IsFinal = true }, EducationSerials.ExamKey, EducationSerials.ExamPrefix);
        var students = new[] { await school.StudentAsync("Anu"), await school.StudentAsync("Bala"), await school.StudentAsync("Chitra", section: school.B) };
        await using var db = school.Open();
        // Two papers on the same day are allowed because they sit in different sessions.
        Assert.Null(await ExamRules.SaveScheduleAsync(db, exam.Id, school.Class.Id,
        [
            new ExamPaper { SubjectId = school.Maths.Id, ExamDate = PaperDay, Session = ExamSession.Forenoon, StartTime = "10:00" },
            new ExamPaper { SubjectId = school.English.Id, ExamDate = PaperDay, Session = ExamSession.Afternoon },
        ]));
        return (school, exam, students);
    }

    [Fact]
    public async Task The_schedule_holds_one_paper_a_subject_and_session_and_the_halls_seat_every_candidate()
    {
        var (school, exam, students) = await ExamAsync();
        var hall = await school.AddAsync(new Room { Code = "H1", Name = "Hall 1", IsExamHall = true, SeatRows = 1, SeatColumns = 2 },
            EducationSerials.RoomKey, EducationSerials.RoomPrefix);
        var annex = await school.AddAsync(new Room { Code = "H2", Name = "Hall 2", IsExamHall = true, SeatRows = 2, SeatColumns = 2 },
            EducationSerials.RoomKey, EducationSerials.RoomPrefix);
        await using var db = school.Open();

        // Each rejected schedule shows one rule: one paper a subject, one paper a session a day,
        // and dates inside the exam's range.
        Assert.Equal("A subject can have only one paper in an examination.", await ExamRules.SaveScheduleAsync(db, exam.Id, school.Class.Id,
            [new ExamPaper { SubjectId = school.Maths.Id, ExamDate = PaperDay }, new ExamPaper { SubjectId = school.Maths.Id, ExamDate = PaperDay.AddDays(1) }]));
        Assert.Equal("The class cannot sit two papers in the same session of a day.", await ExamRules.SaveScheduleAsync(db, exam.Id, school.Class.Id,
            [new ExamPaper { SubjectId = school.Maths.Id, ExamDate = PaperDay }, new ExamPaper { SubjectId = school.English.Id, ExamDate = PaperDay }]));
        Assert.StartsWith("The paper's date is outside", await ExamRules.SaveScheduleAsync(db, exam.Id, school.Class.Id,
            [new ExamPaper { SubjectId = school.Maths.Id, ExamDate = PaperDay.AddDays(30) }]));
        // The three refused saves changed nothing, so the two papers from ExamAsync remain.
        Assert.Equal(2, await db.ExamPapers.CountAsync());

        // Hall 1 holds 1 × 2 = 2 seats against 3 candidates. Nobody is seated, the count returned
        // is 0, and the message gives the shortfall of 1.
        Assert.Equal((0, "The halls picked seat 2, but 3 candidates sit this session - add a hall for 1 more."),
            await ExamRules.AllocateAsync(db, exam.Id, PaperDay, ExamSession.Forenoon, [hall.Id], false));
        // Hall 2 adds 2 × 2 = 4 seats, making 6, so all 3 candidates are seated.
        Assert.Equal((3, (string?)null), await ExamRules.AllocateAsync(db, exam.Id, PaperDay, ExamSession.Forenoon, [hall.Id, annex.Id], false));

        var seats = await ExamRules.SeatsAsync(db, exam.Id, PaperDay, ExamSession.Forenoon);
        // Seats fill in the order the halls were passed, numbered from 1 within each hall, with
        // students taken by serial. Hall 1 takes A0001 and A0002, and the third candidate goes to
        // Hall 2.
        Assert.Equal([("H1", 1, "A0001"), ("H1", 2, "A0002"), ("H2", 1, "A0003")], seats.Select(s => (s.Room!.Code, s.SeatNumber, s.Student!.SerialNumber)));
        // NoticeLines turns one room's seats into a roll range with a count and the subject.
        var line = Assert.Single(ExamRules.NoticeLines(seats), l => l.Room.Code == "H1");
        Assert.Equal(("A0001", "A0002", 2, "Mathematics"), (line.FromRoll, line.ToRoll, line.Count, line.Subject));
        // A paper with seats against it stays on the schedule.
        Assert.Equal("The Mathematics paper already has marks or seats - it cannot be removed from the schedule.",
            await ExamRules.SaveScheduleAsync(db, exam.Id, school.Class.Id, [new ExamPaper { SubjectId = school.English.Id, ExamDate = PaperDay }]));
    }

    [Fact]
    public async Task Marks_give_results_grades_and_ranks_and_the_class_is_promoted_on_them()
    {
        var (school, exam, students) = await ExamAsync();
        // Class 7 has only section B, and the current class points to it through NextClassId
        // below.
        var next = await school.AddAsync(new SchoolClass { Code = "VII", Name = "Class 7", Level = 7, Sections = [new Section { Name = "B" }] },
            EducationSerials.ClassKey, EducationSerials.ClassPrefix);
        var nextYear = await school.AddAsync(new AcademicYear { Name = "2027-28", StartDate = new(2027, 4, 1), EndDate = new(2028, 3, 31) },
            EducationSerials.AcademicYearKey, EducationSerials.AcademicYearPrefix);
        await using var db = school.Open();
        (await db.Classes.SingleAsync(c => c.Id == school.Class.Id)).NextClassId = next.Id;
        await db.SaveChangesAsync();
        // Ordering by SortOrder gives Maths first and English second, as saved.
        var papers = await db.ExamPapers.OrderBy(p => p.SortOrder).Select(p => p.Id).ToListAsync();
        var (anu, bala, chitra) = (students[0].Id, students[1].Id, students[2].Id);

        Assert.Equal("Marks must be between 0 and 100.", await ExamRules.SaveMarksAsync(db, papers[0], [(anu, 101m, false, "")]));
        // Chitra's row has its flag set, and her 120 does not count; her total later comes to 30
        // from English alone.
        await ExamRules.SaveMarksAsync(db, papers[0], [(anu, 72m, false, ""), (bala, 90m, false, ""), (chitra, 120m, true, "")]);
        await ExamRules.SaveMarksAsync(db, papers[1], [(anu, 92m, false, ""), (bala, 74m, false, "")]);

        // Anu has 72 + 92 = 164 and Bala has 90 + 74 = 164, so both get grade A and share rank 1.
        // Chitra has no English mark yet, so her result is Awaited with no rank.
        var results = await ExamRules.ResultsAsync(db, exam.Id, school.Class.Id);
        Assert.Equal([("Anu", "A", 1, "Pass"), ("Bala", "A", 1, "Pass"), ("Chitra", "-", null, "Awaited")],
            results.Select(r => (r.Student.Name, r.Grade, r.Rank, r.ResultText)));
        await ExamRules.SaveMarksAsync(db, papers[1], [(chitra, 30m, false, "")]);
        // With English at 30, Chitra totals 30, fails with grade F and gets no rank.
        Assert.True((await ExamRules.ResultOfAsync(db, exam.Id, chitra))! is { Grade: "F", ResultText: "Fail", Rank: null, Total: 30 });

        // Chitra is the one student passed in the list. She is detained, while the other two move
        // up.
        var (promotion, problem) = await AcademicRules.PromoteAsync(db, school.Year.Id, nextYear.Id, school.Class.Id, [chitra], "office", School.Today);

        Assert.Null(problem);
        Assert.Equal(new PromotionResult(2, 1, 0), promotion);
        var moved = await db.Students.AsNoTracking().OrderBy(s => s.Id).ToListAsync();
        // Promoted students go to Class 7 with no section; Chitra keeps her class and section B.
        // All three move to the next year, as the following line checks.
        Assert.Equal([(next.Id, (int?)null), (next.Id, null), (school.Class.Id, school.B.Id)], moved.Select(s => (s.ClassId, s.SectionId)));
        Assert.All(moved, s => Assert.Equal(nextYear.Id, s.AcademicYearId));
        Assert.Equal(YearResult.Detained, (await db.StudentYears.SingleAsync(y => y.StudentId == chitra && y.AcademicYearId == school.Year.Id)).Result);
        // A second promotion of the same class and year is refused.
        Assert.EndsWith("it may already be promoted.", (await AcademicRules.PromoteAsync(db, school.Year.Id, nextYear.Id, school.Class.Id, [], "office", School.Today)).Problem);
    }
}
