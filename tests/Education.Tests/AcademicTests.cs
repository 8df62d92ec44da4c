/*
 * Checks the school-side rules in AcademicRules against a seeded school. They cover one current
 * academic year, section capacity, taking an application through decision to admission, linking
 * parents with one primary contact, day and period attendance percentages, and timetable clashes.
 * Each test opens a new School, which supplies a year, a class with sections A and B, the Maths
 * and English subjects and a today date. Rows are added through AddAsync with a serial key and
 * prefix. The rules are then called on a context from school.Open(), so they read what the school
 * saved and save their own changes through that context.
 */
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Education.Tests;

/// <summary>The school year, its classes, admissions, parents, attendance, the timetable.</summary>
public class AcademicTests
{
    [Fact]
    public async Task The_year_set_up_keeps_one_current_year_and_a_full_section_takes_nobody_more()
    {
        var school = await School.OpenAsync();
        var next = await school.AddAsync(new AcademicYear { Name = "2027-28", StartDate = new(2027, 4, 1), EndDate = new(2028, 3, 31) },
            EducationSerials.AcademicYearKey, EducationSerials.AcademicYearPrefix);
        await using var db = school.Open();

        // SetCurrentAsync moves the current mark instead of adding another, so exactly one year is
        // current after the new one is chosen.
        await AcademicRules.SetCurrentAsync(db, next.Id);

        Assert.Equal(next.Id, (await AcademicRules.CurrentYearAsync(db))!.Id);
        Assert.Equal(1, await db.AcademicYears.CountAsync(y => y.IsCurrent));
        // A year whose end equals its start yields that single message.
        Assert.Equal(["The year must end after it starts."], AcademicRules.YearProblems(new AcademicYear { StartDate = next.StartDate, EndDate = next.StartDate }));

        (await db.Sections.SingleAsync(s => s.Id == school.B.Id)).Capacity = 1;
        // Capacity is cut to 1 and saved before the student is added, so one student fills section
        // B.
        await db.SaveChangesAsync();
        var only = await school.StudentAsync("Anu", section: school.B);
        // With B at 1 of 1, a newcomer gets the full message naming the section and its class.
        Assert.Equal("Section B of Class 6 is full (1 of 1).", await AcademicRules.SectionProblemAsync(db, school.B.Id));
        // The student already in it is not counted against a move within it.
        Assert.Null(await AcademicRules.SectionProblemAsync(db, school.B.Id, only.Id));
    }

    [Fact]
    public async Task An_application_is_approved_then_admitted_as_a_student_with_the_year_row()
    {
        var school = await School.OpenAsync();
        var application = await school.AddAsync(new AdmissionApplication
        {
            Name = "Kavin", AcademicYearId = school.Year.Id, ClassId = school.Class.Id, Gender = Gender.Male,
            GuardianName = "Ravi", GuardianPhone = "9876543210", ApplicationDate = School.Today
        }, EducationSerials.ApplicationKey, EducationSerials.ApplicationPrefix);
        await using var db = school.Open();

        // Admitting a pending application is refused. DecideAsync with true approves it and
        // returns null when nothing is wrong.
        Assert.Contains("only an approved application is admitted", (await AcademicRules.AdmitAsync(db, application.Id, school.A.Id, "office", School.Today)).Problem);
        Assert.Null(await AcademicRules.DecideAsync(db, application.Id, true, "Interview cleared", "office", School.Today));
        // A section id 100 past A is not a section of the class applied for, so the admission is
        // refused.
        Assert.Equal("That section does not belong to the class applied for.",
            (await AcademicRules.AdmitAsync(db, application.Id, school.A.Id + 100, "office", School.Today)).Problem);

        // AdmitAsync returns the student and a problem as a pair, and on success the problem is
        // null.
        var (student, problem) = await AcademicRules.AdmitAsync(db, application.Id, school.A.Id, "office", School.Today);

        Assert.Null(problem);
        // The student's serial A0001 is also written onto the application as its admission number,
        // together with the new StudentId and the Admitted status.
        Assert.Equal("A0001", student!.SerialNumber);
        var saved = await db.Applications.AsNoTracking().SingleAsync();
        Assert.Equal((ApplicationStatus.Admitted, student.Id, "A0001"), (saved.Status, saved.StudentId, saved.AdmissionNumber));
        // Admission also writes the student's year row, placed in the section chosen at admission.
        Assert.Equal(school.A.Id, (await db.StudentYears.SingleAsync(y => y.StudentId == student.Id)).SectionId);
        // After admission the application can no longer be decided either way, and the message
        // quotes its own serial, AP0001.
        Assert.Equal("Application AP0001 is already admitted.", await AcademicRules.DecideAsync(db, application.Id, false, null, "office", School.Today));
    }

    [Fact]
    public async Task A_parent_made_primary_contact_takes_it_from_the_other_and_siblings_are_found()
    {
        var school = await School.OpenAsync();
        var anu = await school.StudentAsync("Anu", Gender.Female);
        var arun = await school.StudentAsync("Arun");
        var father = await school.AddAsync(new Parent { Name = "Ravi", Phone = "9876543210" }, EducationSerials.ParentKey, EducationSerials.ParentPrefix);
        var mother = await school.AddAsync(new Parent { Name = "Meena", Relation = GuardianRelation.Mother, Phone = "9876543211" },
            EducationSerials.ParentKey, EducationSerials.ParentPrefix);
        await using var db = school.Open();

        // Father is saved as primary for both children. Mother then lists Anu twice, once as
        // primary and once not.
        await AcademicRules.SaveChildrenAsync(db, father.Id, [(anu.Id, true), (arun.Id, true)]);
        await AcademicRules.SaveChildrenAsync(db, mother.Id, [(anu.Id, true), (anu.Id, false)]);

        // Mother ends as Anu's primary and Father loses that role, so a student keeps one primary
        // contact. The list puts the primary first.
        var contacts = await AcademicRules.ContactsOfAsync(db, anu.Id);
        Assert.Equal([("Meena", true), ("Ravi", false)], contacts.Select(c => (c.Name, c.IsPrimary)));
        // Arun is found as Anu's sibling through the shared father, and Anu is not listed among
        // her own siblings.
        Assert.Equal([arun.Id], (await AcademicRules.SiblingsOfAsync(db, anu.Id)).Select(s => s.Id));
        // Mother is not linked to Arun, so making her his primary returns a problem. Father is
        // Anu's parent, so that call returns null and he takes the first place back.
        Assert.NotNull(await AcademicRules.SetPrimaryAsync(db, arun.Id, mother.Id));
        Assert.Null(await AcademicRules.SetPrimaryAsync(db, anu.Id, father.Id));
        Assert.True((await AcademicRules.ContactsOfAsync(db, anu.Id))[0] is { Name: "Ravi", IsPrimary: true });
        // ChildrenProblems flags the very duplicate that SaveChildrenAsync accepted above.
        Assert.Equal(["The same student is under Children twice."],
            AcademicRules.ChildrenProblems([new StudentParent { StudentId = anu.Id }, new StudentParent { StudentId = anu.Id }]));
    }

    [Fact]
    public async Task Day_sheets_and_period_sheets_give_the_attendance_percentages()
    {
        var school = await School.OpenAsync();
        var anu = await school.StudentAsync("Anu");
        var arun = await school.StudentAsync("Arun");
        var monday = new DateTime(2026, 7, 13);
        await using var db = school.Open();

        // Monday is marked by day, with Anu present and Arun absent with fever.
        await AcademicRules.SaveSheetAsync(db, school.Class.Id, school.A.Id, monday,
            [(anu.Id, AttendanceStatus.Present, null), (arun.Id, AttendanceStatus.Absent, "fever")], "teacher");
        // The second period of Tuesday settles the day: present in one, absent in the other is a half day.
        await AcademicRules.SavePeriodSheetAsync(db, school.Class.Id, school.A.Id, monday.AddDays(1), 1, school.Maths.Id,
            [(anu.Id, AttendanceStatus.Present), (arun.Id, AttendanceStatus.Absent)], "teacher");
        // Late in the second period still counts as present, so Anu keeps a full Tuesday. Arun,
        // absent then present, gets half of it.
        await AcademicRules.SavePeriodSheetAsync(db, school.Class.Id, school.A.Id, monday.AddDays(1), 2, school.English.Id,
            [(anu.Id, AttendanceStatus.Late), (arun.Id, AttendanceStatus.Present)], "teacher");
        // Marking a day again replaces it.
        await AcademicRules.SaveSheetAsync(db, school.Class.Id, null, monday, [(arun.Id, AttendanceStatus.Leave, null)], "teacher");

        // Over Monday and Tuesday each student has two working days. Anu has 2 present, or 100%.
        // Arun has 0.5 of 2, or 25%, because his re-marked Monday is Leave and counts nothing
        // present. Anu keeps her Monday mark even though the second sheet leaves her out.
        var days = await AcademicRules.AttendanceAsync(db, school.Class.Id, school.A.Id, monday, monday.AddDays(1));
        // The rows are sorted by StudentId, and Anu, who was added first, is expected first.
        Assert.Equal([(2, 2m, 100m), (2, 0.5m, 25m)], days.OrderBy(d => d.StudentId).Select(d => (d.WorkingDays, d.DaysPresent, d.Percent)));
        Assert.Equal(1, days.Single(d => d.StudentId == arun.Id).Leave);
        // Subject attendance counts only the period marks. Maths was period 1, where Anu was
        // present and Arun absent, so they get 100 and 0.
        var maths = (await AcademicRules.SubjectAttendanceAsync(db, school.Class.Id, null, monday, monday.AddDays(1)))
            .Where(s => s.SubjectId == school.Maths.Id).OrderBy(s => s.StudentId).Select(s => s.Percent);
        Assert.Equal([100m, 0m], maths);
    }

    [Fact]
    public async Task A_student_listed_twice_on_a_sheet_is_marked_once_with_the_later_line()
    {
        var school = await School.OpenAsync();
        var anu = await school.StudentAsync("Anu");
        var monday = new DateTime(2026, 7, 13);
        await using var db = school.Open();

        // Anu appears twice on each sheet and the later line wins, so the day mark is Present and
        // the period mark is Late.
        await AcademicRules.SaveSheetAsync(db, school.Class.Id, school.A.Id, monday,
            [(anu.Id, AttendanceStatus.Absent, null), (anu.Id, AttendanceStatus.Present, null)], "teacher");
        await AcademicRules.SavePeriodSheetAsync(db, school.Class.Id, school.A.Id, monday, 1, school.Maths.Id,
            [(anu.Id, AttendanceStatus.Absent), (anu.Id, AttendanceStatus.Late)], "teacher");

        // SingleAsync also proves that only one row was written for her from each sheet.
        Assert.Equal(AttendanceStatus.Late, (await db.PeriodAttendances.AsNoTracking().SingleAsync(a => a.StudentId == anu.Id)).Status);
        Assert.Equal(AttendanceStatus.Present, (await db.Attendances.AsNoTracking().SingleAsync(a => a.StudentId == anu.Id)).Status);
    }

    /// <summary>
    /// kind chooses the clash under test: 0 is the same class, 1 is teacher Sita, 2 is the Lab
    /// room, and 3 is none, where only the times can be at fault. Each row expects exactly one
    /// problem starting with the given text, or no problem at all.
    /// </summary>
    [Theory]
    [InlineData(0, "09:00", "09:45", "The class already has a period then")]
    [InlineData(1, "09:30", "10:15", "Sita is already teaching then")]
    [InlineData(2, "09:40", "10:30", "Lab is already in use then")]
    [InlineData(3, "9.30", "10:15", "Type the times as HH:mm")]
    [InlineData(3, "10:15", "10:15", "The period must end after it starts.")]
    [InlineData(3, "09:45", "10:30", null)]
    public async Task A_timetable_period_may_not_clash_with_the_class_the_teacher_or_the_room(int kind, string start, string end, string? problem)
    {
        var school = await School.OpenAsync();
        var other = await school.AddAsync(new SchoolClass { Code = "VII", Name = "Class 7", Level = 7 }, EducationSerials.ClassKey, EducationSerials.ClassPrefix);
        var sita = await school.AddAsync(new Teacher { Name = "Sita" }, EducationSerials.TeacherKey, EducationSerials.TeacherPrefix);
        var ravi = await school.AddAsync(new Teacher { Name = "Ravi" }, EducationSerials.TeacherKey, EducationSerials.TeacherPrefix);
        var lab = await school.AddAsync(new Room { Code = "LAB", Name = "Lab" }, EducationSerials.RoomKey, EducationSerials.RoomPrefix);
        // The standing slot is Class section A, Maths with Sita in the Lab, on Monday from 09:00
        // to 09:45.
        await school.AddAsync(new TimetableSlot { ClassId = school.Class.Id, SectionId = school.A.Id, SubjectId = school.Maths.Id,
            TeacherId = sita.Id, RoomId = lab.Id, Day = DayOfWeek.Monday, PeriodNumber = 1, StartTime = "09:00", EndTime = "09:45" },
            EducationSerials.TimetableKey, EducationSerials.TimetablePrefix);
        await using var db = school.Open();
        // The new slot is Monday period 2. It takes Sita or the Lab only in the kind that tests
        // them, and otherwise Ravi with no room.
        var slot = new TimetableSlot
        {
            // The whole class clashes with its section; another class only through the teacher or room.
            ClassId = kind == 0 ? school.Class.Id : other.Id, SubjectId = school.English.Id, Day = DayOfWeek.Monday,
            PeriodNumber = 2, TeacherId = kind == 1 ? sita.Id : ravi.Id, RoomId = kind == 2 ? lab.Id : null, StartTime = start, EndTime = end
        };

        var problems = await AcademicRules.TimetableProblemsAsync(db, slot);

        // The last row starts at 09:45, the moment the standing slot ends, and reports no clash,
        // so touching periods do not overlap. A start typed as 9.30 yields only the format
        // problem.
        if (problem is null) Assert.Empty(problems);
        else Assert.StartsWith(problem, Assert.Single(problems));
    }
}
