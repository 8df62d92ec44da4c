/*
 * Seeds a demo school into an empty education database and returns false, writing nothing, when
 * any class or academic year already exists. Master rows are created first, each saved at once
 * through the local Add helper so its generated id can feed the rows that follow. Later sections
 * call the FeeRules, ExamRules, AcademicRules and BookCirculation services for invoices, payments,
 * marks, seating, attendance, certificates and loans. Local lists and dictionaries carry the
 * created entities between sections, and later code picks from them by index (rooms[4],
 * students[28], teachers[0]), so reordering a seed array changes who gets what. One seeded Random
 * feeds attendance, payments and marks, so the order of its draws decides the output.
 */
using System.Collections.Generic;
using System.Linq;
using Education.Data;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Demo;

/// <summary>
/// Builds the demo school once on an empty database. The masters come first
/// (academic years, departments, rooms, subjects, teachers, classes, students,
/// guardians). After them come attendance, fees with payments, exams,
/// certificates, the library, a timetable, notices, transport and assets.
/// Everything is named "Demo/Sample" so a real school can wipe it out.
/// </summary>
public static partial class EducationDemoSeeder
{
    /// <param name="user">The operator recorded as the maker</param>
    public static async Task<bool> SeedAsync(
        IDbContextFactory<EducationDbContext> factory, string user, DateTime today)
    {
        // One context serves the whole seed and is disposed when the method returns, so the local
        // helpers below all share its change tracker.
        await using var context = await factory.CreateDbContextAsync();
        // The guard checks classes and academic years only; a database holding other rows but
        // neither of these is still seeded.
        if (await context.Classes.AnyAsync() || await context.AcademicYears.AnyAsync())
            return false;   // a real school already lives here

        // Dropping the time part makes every date derived from today fall at midnight.
        today = today.Date;
        var now = DateTime.UtcNow;
        // A fixed seed makes the random draws repeat from run to run for the same today, as long
        // as the number and order of rng calls stay the same.
        var rng = new Random(2026);

        // The academic year: one year ending this month, one running.
        int baseYear = today.Month < 6 ? today.Year - 1 : today.Year;        // year begins in June
        // baseYear is the calendar year in which the current academic year began, taking June as
        // the start. For example, today in March 2025 gives baseYear 2024, so this row is
        // "2023-24" (1 June 2023 to 30 April 2024) and the next is "2024-25".
        var previous = await Add(new AcademicYear
        {
            Name = $"{baseYear - 1}-{(baseYear) % 100:00}",
            StartDate = new DateTime(baseYear - 1, 6, 1),
            EndDate = new DateTime(baseYear, 4, 30),
            IsActive = true
        }, "EduAcademicYear", "AY");
        // This is the year all students, fee structures and applications below point to.
        var year = await Add(new AcademicYear
        {
            Name = $"{baseYear}-{(baseYear + 1) % 100:00}",
            StartDate = new DateTime(baseYear, 6, 1),
            EndDate = new DateTime(baseYear + 1, 4, 30),
            IsCurrent = true
        }, "EduAcademicYear", "AY");

        // These values set the late fine and library rules that the fee and circulation calls
        // below work with.
        var settings = new EduSettings
        {
            LateFinePerDay = 5, LateFineMax = 500,
            LibraryFinePerDay = 2, LibraryLoanDays = 14,
            PeriodWiseAttendance = true
        };
        // Saving through FeeRules lets it create the settings row itself instead of adding it
        // here.
        await FeeRules.SaveSettingsAsync(context, settings);         // let FeeRules create the row
        // Clearing detaches everything tracked so far, including both academic years and the
        // settings row; their ids stay valid in the local variables, but later changes to those
        // objects would not be saved.
        context.ChangeTracker.Clear();
        await ExamRules.GradeBandsAsync(context);                                  // and the grade bands
        // Subjects are not linked to departments; only teachers and classes 11 and 12 use these
        // ids.
        var science = await Add(new EduDepartment { Code = "SCI", Name = "Science" }, "EduDepartment", "DP");
        // The variable named store holds the languages and arts department; the English, Tamil and
        // head teachers belong to it.
        var store = await Add(new EduDepartment { Code = "ART", Name = "Languages and Arts" }, "EduDepartment", "DP");

        // The order of rooms matters: sections take rooms[0] and rooms[1], exam seating uses the
        // two halls at positions 4 and 5, and assets go to rooms[1], [4] and [6].
        var rooms = new List<Room>();
        // Each tuple is code, name, capacity, exam-hall flag and seat rows and columns; only the
        // halls have a seat grid, 4 by 5 and 4 by 4.
        var roomData = new[]
        {
            ("R101", "Room 101", 40, false, 0, 0), ("R102", "Room 102", 40, false, 0, 0),
            ("R201", "Room 201", 40, false, 0, 0), ("R202", "Room 202", 40, false, 0, 0),
            ("H1", "Main Hall", 120, true, 4, 5), ("H2", "Hall 2", 60, true, 4, 4),
            ("LAB", "Science Lab", 30, false, 0, 0)
        };
        // The block is chosen from the code, so only codes starting with H count as ground floor.
        foreach (var (id, name, capacity, isHall, rows, cols) in roomData)
            rooms.Add(await Add(new Room
            {
                Code = id, Name = name, Block = id.StartsWith('H') ? "Ground floor" : "Main block",
                Capacity = capacity, IsExamHall = isHall, SeatRows = rows, SeatColumns = cols
            }, "EduRoom", "RM"));

        // The subjects. Class 9-10 take the first five; 11-12 take
        // Computer Science in place of Social Science.
        var subjects = new Dictionary<string, Subject>();
        // Science and Computer Science are the two practical-and-theory subjects.
        var subjectData = new[]
        {
            ("ENG", "English", SubjectType.Theory), ("TAM", "Tamil", SubjectType.Theory),
            ("MAT", "Mathematics", SubjectType.Theory), ("SCI", "Science", SubjectType.PracticalTheory),
            ("SOC", "Social Science", SubjectType.Theory), ("CS", "Computer Science", SubjectType.PracticalTheory)
        };
        // Only Computer Science is marked elective.
        foreach (var (sCode, name, type) in subjectData)
            subjects[sCode] = await Add(new Subject
            {
                Code = sCode, Name = name, SubjectType = type, IsElective = sCode == "CS"
            }, "EduSubject", "SB");

        // The staff.
        var teachers = new List<Teacher>();
        // The last item is the teacher's index, used below for the staff type and the phone number
        // suffix.
        var teacherData = new[]
        {
            ("S. Revathi", "Head Mistress", store, 0), ("K. Mohan", "Mathematics Teacher", science, 1),
            ("P. Sudha", "Science Teacher", science, 2), ("R. Vimal", "English Teacher", store, 3),
            ("T. Kala", "Tamil Teacher", store, 4), ("N. Arun", "Computer Science Teacher", science, 5)
        };
        // Only index 0 is administrative staff; all others are teaching staff.
        foreach (var (name, designation, dept, index) in teacherData)
            teachers.Add(await Add(new Teacher
            {
                Name = name, Designation = designation, DepartmentId = dept.Id,
                StaffType = index == 0 ? StaffType.Administrative : StaffType.Teaching,
                Phone = $"+91 98765 4335{index}", Qualification = "M.Sc., B.Ed."
            }, "EduTeacher", "TR"));
        // Each subject has one teacher for every class that takes it; Social Science goes to
        // teachers[0], the administrative head.
        var teacherOf = new Dictionary<string, Teacher>
        {
            ["ENG"] = teachers[3], ["TAM"] = teachers[4], ["MAT"] = teachers[1],
            ["SCI"] = teachers[2], ["SOC"] = teachers[0], ["CS"] = teachers[5]
        };

        // The classes, 12 down to 9, so each one can point to the next.
        var classes = new Dictionary<int, SchoolClass>();
        // Building from 12 downwards means classes[level + 1] already exists and has an id when
        // class level is added.
        for (int level = 12; level >= 9; level--)
        {
            // Classes 9 and 10 get five subjects ending in Social Science; 11 and 12 swap it for
            // Computer Science. The array order becomes SortOrder, which exam papers and the
            // timetable follow.
            string[] subjectCodes = level < 11 ? ["ENG", "TAM", "MAT", "SCI", "SOC"] : ["ENG", "TAM", "MAT", "SCI", "CS"];
            // Sections and subjects are saved with the class in one SaveChangesAsync. Only class
            // 10 gets a second section, B. Class teachers are teachers[level % 6] (class 9 gets
            // index 3, 10 gets 4, 11 gets 5), with class 12 taken by teachers[0]. Section A sits
            // in rooms[0] and section B in rooms[1], and only the first section of each class gets
            // a lab assistant.
            classes[level] = await Add(new SchoolClass
            {
                Code = level.ToString(), Name = $"Class {level}", Level = level,
                DepartmentId = level < 11 ? null : science.Id,
                NextClassId = level == 12 ? null : classes[level + 1].Id,
                Sections = (level == 10 ? new[] { "A", "B" } : new[] { "A" }).Select((secName, index) => new Section
                {
                    Name = secName,
                    ClassTeacherId = level == 12 ? teachers[0].Id : teachers[level % teachers.Count].Id,
                    RoomId = rooms[index % rooms.Count].Id,
                    Assistant = index == 0 ? "Lab assistant" : null
                }).ToList(),
                Subjects = subjectCodes.Select((s, order) => new ClassSubject
                {
                    SubjectId = subjects[s].Id,
                    TeacherId = teacherOf[s].Id,
                    SortOrder = order
                }).ToList()
            }, "EduClass", "CL");
        }

        // The students: nine in each class, class 10 split over two
        // sections. Roll numbers stay unique per class.
        var students = new List<Student>();
        // nameIndex runs across all four classes, so it picks names from the Names array in turn,
        // wrapping round with modulo, and also drives gender, address, blood group and guardian
        // phone.
        int nameIndex = 0;
        // Nine students per class for classes 9 to 12 gives 36 students. students[0..8] are class
        // 9, [9..17] class 10, [18..26] class 11 and [27..35] class 12; the indexes used later
        // rely on this order.
        for (int level = 9; level <= 12; level++)
            for (int i = 1; i <= 9; i++)
            {
                // The name must contain a space, because the parent names below take its second
                // word; a single-word name would throw.
                string name = Names[nameIndex++ % Names.Length];
                var cls = classes[level];
                // In class 10, students 1 to 5 go to section A and 6 to 9 to section B; every
                // other class has only section A.
                var section = cls.Sections[level == 10 && i > 5 ? 1 : 0];
                // Birth year is baseYear − 5 − level. Month 1 + (i*5 + level) % 12 lies in 1..12
                // and day 1 + (i*7) % 27 in 1..27, so the date is valid in any month. Roll number
                // is level plus i as two digits, such as "903" or "1207", and the last digit is
                // always i. The fourth student of each class gets a 25% concession and the eighth
                // 10%.
                var student = await Add(new Student
                {
                    Name = name, DateOfBirth = new DateTime(baseYear - 5 - level, 1 + (i * 5 + level) % 12, 1 + (i * 7) % 27),
                    Gender = nameIndex % 2 == 0 ? Gender.Female : Gender.Male,
                    Phone = null,
                    Address = $"No {10 + nameIndex}, Sample Street, Demo Nagar", City = "Chennai",
                    BloodGroup = new[] { "O+", "A+", "B+", "AB+" }[nameIndex % 4], Nationality = "Indian",
                    RollNumber = $"{level}{i:00}", AdmissionDate = new DateTime(baseYear, 6, 3),
                    ClassId = cls.Id, SectionId = section.Id, AcademicYearId = year.Id,
                    FatherName = "Mr. " + name.Split(' ')[1], MotherName = "Mrs. " + name.Split(' ')[1],
                    GuardianName = "Mr. " + name.Split(' ')[1], GuardianPhone = $"+91 98765 43{2 + nameIndex / 100}{nameIndex % 100:00}",
                    GuardianRelation = GuardianRelation.Father,
                    ConcessionPercent = i == 4 ? 25 : i == 8 ? 10 : 0,
                    ConcessionReason = i == 4 ? "Sibling concession" : i == 8 ? "Staff ward" : null
                }, "EduStudent", "A");
                // the StudentYear row the other modules read
                context.StudentYears.Add(new StudentYear
                {
                    StudentId = student.Id, AcademicYearId = year.Id,
                    ClassId = cls.Id, SectionId = section.Id, RollNumber = student.RollNumber
                });
                // Each Student is already saved by Add, but its StudentYear row is only added to
                // the tracker here.
                students.Add(student);
            }
        // This saves the 36 pending StudentYear rows in one batch.
        await context.SaveChangesAsync();

        // Two siblings share their guardians.
        await AddGuardian("Mr. Ravi Sample", GuardianRelation.Father, "+91 98765 43380",
            "Shop owner", (students[3], true), (students[13], true));
        // students[3] (roll 904) and students[13] (roll 1005) get the same father and mother, each
        // marked primary only for the father.
        await AddGuardian("Mrs. Latha Sample", GuardianRelation.Mother, "+91 98765 43381",
            "Teacher", (students[3], false), (students[13], false));     // a second guardian for the same children
        // students[0] gets a single primary guardian.
        await AddGuardian("Mr. Suresh Demo", GuardianRelation.Father, "+91 98765 43382",
            "Bank clerk", (students[0], true));
        // students[20] (roll 1103) gets a guardian of relation Guardian rather than a parent.
        await AddGuardian("Mrs. Kamala Demo", GuardianRelation.Guardian, "+91 98765 43383",
            "Nurse", (students[20], true));

        // Admission applications: one of each status.
        var applications = new[]
        {
            ("Naveen Demo", 9, ApplicationStatus.Submitted, 2),
            ("Oviya Sample", 11, ApplicationStatus.Confirmed, 6),
            ("Pranav Demo", 10, ApplicationStatus.Rejected, 9)
        };
        // Here cls is a class level, not a class entity. Only submitted applications leave the
        // decision date and decision maker empty, and the decision is dated one day after the
        // application.
        foreach (var (name, cls, status, daysAgo) in applications)
            await Add(new AdmissionApplication
            {
                ApplicationDate = today.AddDays(-daysAgo), AcademicYearId = year.Id, ClassId = classes[cls].Id,
                Name = name, DateOfBirth = new DateTime(baseYear - 5 - cls, 3, 12), Gender = Gender.Male,
                Address = "No 4, Demo Colony", City = "Chennai",
                GuardianName = "Mr. " + name.Split(' ')[1], GuardianPhone = $"+91 98765 4339{cls % 10}",
                GuardianRelation = GuardianRelation.Father, PreviousSchool = "Sample Matriculation School",
                PreviousClass = $"Class {cls - 1}", Status = status,
                DecisionDate = status == ApplicationStatus.Submitted ? null : today.AddDays(-daysAgo + 1),
                DecisionBy = status == ApplicationStatus.Submitted ? null : user,
                Remarks = status == ApplicationStatus.Rejected ? "No seat left in the section asked for." : null
            }, "EduApplication", "AP");

        // ---- ten days of attendance (Sundays skipped) -----------------------

        var schoolDays = Enumerable.Range(1, 16).Select(back => today.AddDays(-back))
            .Where(d => d.DayOfWeek != DayOfWeek.Sunday).Take(10).ToList();
        // The schoolDays list holds the ten most recent days before today that are not Sundays,
        // newest first; sixteen days back always hold at least ten of them. Each day saves one
        // sheet per class section, which is five sheets: 9A, 10A, 10B, 11A and 12A.
        foreach (var day in schoolDays)
            foreach (var grp in students.GroupBy(s => (s.ClassId, s.SectionId)))
                await AcademicRules.SaveSheetAsync(context,
                    grp.Key.ClassId, grp.Key.SectionId, day,
                    grp.Select(s => (s.Id,
                        // Mostly present; some absent, a few late
                        rng.Next(20) == 0 ? AttendanceStatus.Absent
                        : rng.Next(15) == 0 ? AttendanceStatus.Late : AttendanceStatus.Present,
                        (string?)null)), user);

        // ---- fees -----------------------------------------------------------

        var tuition = await Add(new FeeCategory { Code = "TUI", Name = "Tuition fee", Kind = FeeKind.Tuition }, "EduFeeCategory", "FC");
        // Only the tuition and laboratory categories are kept in variables; the exam and transport
        // ones are looked up elsewhere when needed.
        var lab = await Add(new FeeCategory { Code = "LAB", Name = "Laboratory fee", Kind = FeeKind.Laboratory }, "EduFeeCategory", "FC");
        // The examination category is not given a fee structure here.
        await Add(new FeeCategory { Code = "EXM", Name = "Examination fee", Kind = FeeKind.Examination }, "EduFeeCategory", "FC");
        await Add(new FeeCategory { Code = "TRN", Name = "Transport fee", Kind = FeeKind.Transport }, "EduFeeCategory", "FC");

        // The fee structure: tuition for every class and a laboratory fee
        // for classes 11 and 12, all due a week back.
        var due = today.AddDays(-8);
        // The due date is eight days before today. Iteration follows the dictionary's insertion
        // order, 12 down to 9. Tuition is 6000 + (level − 9) × 1000, so class 9 pays 6000 and
        // class 12 pays 9000.
        foreach (var (level, cls) in classes)
        {
            await Add(new FeeStructure
            {
                AcademicYearId = year.Id, ClassId = cls.Id, FeeCategoryId = tuition.Id,
                Amount = 6000 + (level - 9) * 1000, Frequency = FeeFrequency.Term, DueDate = due
            }, "EduFeeStructure", "FS");
            // The 750 laboratory fee applies only to classes 11 and 12.
            if (level >= 11)
                await Add(new FeeStructure
                {
                    AcademicYearId = year.Id, ClassId = cls.Id, FeeCategoryId = lab.Id,
                    Amount = 750, Frequency = FeeFrequency.Term, DueDate = due
                }, "EduFeeStructure", "FS");
        }

        // PayAsync picks one of these modes at random for each payment.
        PayMode[] modes = [PayMode.Cash, PayMode.Bank, PayMode.NetBanking, PayMode.Cheque, PayMode.UpiCard];
        // Term 1 is dated 10 June of baseYear unless that day is later than 60 days ago, in which
        // case 90 days ago is used. For example, with today on 1 July 2024, 10 June is later than
        // 2 May, so the invoice date becomes 3 April 2024.
        var feeDate = new DateTime(baseYear, 6, 10) > today.AddDays(-60) ? today.AddDays(-90) : new DateTime(baseYear, 6, 10);
        // Invoices are generated for each class from the structures above, with the due date 30
        // days after the invoice date.
        foreach (var cls in classes.Values)
        {
            // The same user is passed to every service call as the operator.
            await FeeRules.GenerateAsync(context, year.Id, cls.Id, "Term 1", feeDate, feeDate.AddDays(30), user);
        }

        // Term 1 is paid in full.
        var invoices1 = await context.FeeInvoices.AsNoTracking().Where(i => i.Period == "Term 1").OrderBy(i => i.Id).ToListAsync();
        // The invoices were read with AsNoTracking, so PayAsync loads a tracked copy itself. Each
        // payment falls 5 to 24 days after the Term 1 invoice date.
        foreach (var invoice in invoices1)
            await PayAsync(invoice, invoice.NetAmount, feeDate.AddDays(5 + rng.Next(20)));

        // Generate term 2.
        foreach (var cls in classes.Values)
            await FeeRules.GenerateAsync(context, year.Id, cls.Id, "Term 2", today.AddDays(-35), due, user);
        // Term 2 is dated 35 days ago with the earlier due date, eight days back, so every unpaid
        // Term 2 invoice is already overdue.
        var invoices2 = await context.FeeInvoices.AsNoTracking().Where(i => i.Period == "Term 2").OrderBy(i => i.Id).ToListAsync();
        // Ordered by id, invoices fall into groups of nine: positions 0 to 5 are paid in full, 6
        // is half paid and fined, and 7 and 8 are only fined. Full payments fall between 30 and 11
        // days ago.
        for (int i = 0; i < invoices2.Count; i++)
            if (i % 9 < 6)                               // about two thirds of them fully paid
                await PayAsync(invoices2[i], invoices2[i].NetAmount, today.AddDays(-30 + rng.Next(20)));
            else if (i % 9 == 6)                          // some part-paid, with a fine
            {
                // Half the net amount rounded to whole units; for example 6750 gives 3375, paid
                // twelve days ago.
                await PayAsync(invoices2[i], Math.Round(invoices2[i].NetAmount / 2, 0), today.AddDays(-12));
                // The fine is worked out as of today, after the part payment has been recorded.
                await FeeRules.ApplyLateFineAsync(context, invoices2[i].Id, today);
            }
            else
                await FeeRules.ApplyLateFineAsync(context, invoices2[i].Id, today);   // and the rest overdue, with a fine

        // Class 9 tuition becomes annual; the other structures fall due in three weeks.
        var due2 = today.AddMonths(-1);
        // This runs after both terms have been generated. It edits the structures of the current
        // year in place, making class 9 tuition annual at 2000.
        var newStructures = await context.FeeStructures
            .Where(f => f.AcademicYearId == year.Id).ToListAsync();
        // Every structure other than class 9 tuition keeps its amount and only gets a new due date
        // three weeks ahead.
        foreach (var structure in newStructures)
        {
            // The annual due date is the 10th of the previous month; for example, today on 20
            // March gives 10 February.
            if (structure.ClassId == classes[9].Id && structure.FeeCategoryId == tuition.Id)
            { structure.Frequency = FeeFrequency.Annual; structure.Amount = 2000; structure.DueDate = new DateTime(due2.Year, due2.Month, 10); }
            else
                structure.DueDate = today.AddDays(21);
        }
        // One save writes every edited structure.
        await context.SaveChangesAsync();

        // ---- caution deposits -----------------------------------------------

        foreach (var student in students.Where(s => s.RollNumber!.EndsWith('3')))
            await Add(new CautionDeposit
            {
                StudentId = student.Id,
                DepositDate = new DateTime(baseYear, 6, 5) > today ? today.AddDays(-80) : new DateTime(baseYear, 6, 5),
                Amount = 2000,
                PaymentMode = PayMode.NetBanking, PaymentReference = $"NEFT {rng.Next(10000, 99999)}"
            }, "EduCautionDeposit", "CD");

        // ---- exams: one held (quarterly, marks written), one to come --------

        var quarterly = await AddExamAsync("Quarterly Examination", ExamType.Quarterly, today.AddDays(-45), 0, true);
        // The quarterly exam started 45 days ago, has no fee and is published. Each of its papers
        // gets marks for the students of that paper's class, drawn from 35 to 94.
        foreach (var paper in await context.ExamPapers.AsNoTracking().Where(p => p.ExamId == quarterly.Id).ToListAsync())
            await ExamRules.SaveMarksAsync(context, paper.Id,
                students.Where(s => s.ClassId == paper.ClassId)
                    .Select(s => (s.Id,
                        (decimal?)(35 + rng.Next(60)),
                        false,
                        (string?)null)).ToList());

        // The half-yearly starts in six days with a fee of 200 and is not published yet. Its exam
        // fee invoices are dated ten days ago and due in three days.
        var halfYearly = await AddExamAsync("Half Yearly Examination", ExamType.HalfYearly, today.AddDays(6), 200, false);

        // Fees for the half-yearly, so hall tickets can be demonstrated.
        await FeeRules.GenerateExamFeesAsync(context, halfYearly.Id, today.AddDays(-10), today.AddDays(3), user);
        // Ordered by id, every sixth invoice (i % 6 == 5) stays unpaid; the rest are paid between
        // eight and three days ago.
        var feeInvoices = await context.FeeInvoices.AsNoTracking().Where(i => i.ExamId == halfYearly.Id).OrderBy(i => i.Id).ToListAsync();
        // The payment dates draw on rng, so adding or removing invoices here shifts every later
        // random value.
        for (int i = 0; i < feeInvoices.Count; i++)
            if (i % 6 != 5)
                await PayAsync(feeInvoices[i], feeInvoices[i].NetAmount, today.AddDays(-8 + rng.Next(6)));

        // Seating in the exam halls for the first day, both sessions.
        var halls = rooms.Where(r => r.IsExamHall).Select(r => r.Id).ToList();
        // MinAsync throws if the exam has no papers, so this step relies on AddExamAsync having
        // produced papers for the half-yearly.
        var start = (await context.ExamPapers.AsNoTracking().Where(p => p.ExamId == halfYearly.Id)
            .MinAsync(p => p.ExamDate));
        // Both calls use the earliest half-yearly paper date and the two exam halls. Classes 9 and
        // 10 sit in the forenoon and 11 and 12 in the afternoon, so the FN allocation covers the
        // lower classes and the AN allocation the upper ones.
        await ExamRules.AllocateAsync(context, halfYearly.Id, start, ExamSession.FN, halls, true);
        // The last argument is passed as true to both allocations.
        await ExamRules.AllocateAsync(context, halfYearly.Id, start, ExamSession.AN, halls, true);

        // ---- certificates ---------------------------------------------------

        foreach (var student in students.Where(s => s.RollNumber!.EndsWith('5')).Take(5))
            await IssueCertificateAsync(CertificateKind.Bonafide, student, halfYearly, today.AddDays(-1), null);
        foreach (var student in students.Where(s => s.RollNumber!.EndsWith('0')).Take(3))
            await IssueCertificateAsync(CertificateKind.TransferCertificate, student, quarterly, today.AddDays(-20), null);
        // students[20] is the same student who has the nurse guardian. The callback sets Conduct
        // only when the service returns a certificate.
        await IssueCertificateAsync(CertificateKind.CharacterCertificate, students[20], null, today.AddDays(-4),
            c => c.Conduct = "Very good");

        // ---- library --------------------------------------------------------

        var books = new List<Education.Models.Book>();
        // Each tuple is title, author, category, copies and price; the price literals are
        // decimals.
        var bookData = new[]
        {
            ("Demo English Reader", "A. Sample", "Language", 4, 180m),
            ("Sample Mathematics Guide", "B. Demo", "Mathematics", 3, 260m),
            ("Demo Science Atlas", "C. Sample", "Science", 2, 450m),
            ("Sample History of India", "D. Demo", "Social Science", 2, 320m),
            ("Demo Tamil Poems", "E. Sample", "Language", 3, 150m),
            ("Sample Computer Basics", "F. Demo", "Computer Science", 2, 380m)
        };
        // The shelf location is the category's first letter plus the book's position counted from
        // 1, taken before the book is added, such as "L-1" then "M-2". An empty category would
        // throw on the range slice.
        foreach (var (title, author, category, copies, price) in bookData)
            books.Add(await Add(new Education.Models.Book
            {
                Title = title, Author = author, Category = category, Publisher = "Demo Books",
                TotalCopies = copies, Price = price, ShelfLocation = $"{category[..1]}-{books.Count + 1}"
            }, "EduBook", "BK"));

        settings = await FeeRules.SettingsAsync(context);

        // Arguments after the student are loan days and days ago. A null daysAgo issues as of
        // today, so this loan of 5 days starts today.
        await LendAsync(books[0], students[0], 5, null, false, false);
        await LendAsync(books[1], students[10], 25, null, false, false);
        // Issued ten days ago for 30 days, so it is still within its loan period.
        await LendAsync(books[2], students[11], 30, 10, false, true);
        await LendAsync(books[3], students[19], 28, 9, false, false);
        // Issued 30 days ago for a 40-day loan.
        await LendAsync(books[4], students[2], 40, 30, false, false);
        // students[28] (roll 1202) is the leaver below; printOnly true is passed to the
        // circulation call as false.
        await LendAsync(books[5], students[28], 50, null, true, false);

        // One no-due with a deposit refund.
        var leaver = students[28];
        // The no-due for students[28] is dated three days ago; only its first result is used.
        var (noDue, _) = await FeeRules.IssueNoDueAsync(context, leaver.Id, true, "Leaving the city.", user, today.AddDays(-3));
        // The certificate and refund follow only when the service returns a no-due record.
        if (noDue is not null)
        {
            // The callback writes Nil as the fee balance on the returned certificate.
            await IssueCertificateAsync(CertificateKind.NoDueCertificate, leaver, null, today.AddDays(-3),
                c => c.FeeBalance = "Nil");

            // The refund keeps back 100 as another deduction beside whatever PrepareRefundAsync
            // works out.
            var refund = new DepositRefund
            {
                StudentId = leaver.Id, RefundDate = today.AddDays(-2), PaymentMode = PayMode.NetBanking,
                PaymentReference = "NEFT 55102", OtherDeduction = 100, DeductionReason = "Identity card not returned"
            };
            // The refund is saved only when PrepareRefundAsync returns null; any other result
            // skips it without notice.
            if (await FeeRules.PrepareRefundAsync(context, refund) is null)
                await Add(refund, "EduDepositRefund", "RF");
        }

        // ---- timetable: two days of periods for class 10A and 9A ------------

        var periods = new[]
        {
            ("09:00", "09:45"), ("09:45", "10:30"), ("10:45", "11:30"), ("11:30", "12:15")
        };
        // The second value is an offset into the subject list: class 10A starts at subject 0 and
        // class 9A at subject 1.
        foreach (var (level, day) in new[] { (10, 0), (9, 1) })       // class 10 section A, class 9 section A
        {
            var cls = classes[level];
            // Slots follow SortOrder, which matches the subjectCodes order used when the class was
            // built.
            var subjectList = cls.Subjects.OrderBy(s => s.SortOrder).ToList();
            foreach (var dayOfWeek in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday })
                for (int i = 0; i < periods.Length; i++)
                {
                    // The index is (period + offset + 2 on Tuesday) mod 5. Class 10 on Monday runs
                    // English, Tamil, Mathematics, Science, and on Tuesday Mathematics, Science,
                    // Social Science, English. Class 9 is always one subject ahead, and every
                    // subject has its own teacher, so the two classes never have the same teacher
                    // in the same period.
                    var row = subjectList[(i + day + (dayOfWeek == DayOfWeek.Tuesday ? 2 : 0)) % subjectList.Count];
                    // Both classes use the room of their section A.
                    var slot = new TimetableSlot
                    {
                        ClassId = cls.Id, SectionId = cls.Sections[0].Id, Day = dayOfWeek,
                        PeriodNumber = i + 1, StartTime = periods[i].Item1, EndTime = periods[i].Item2,
                        SubjectId = row.SubjectId, TeacherId = row.TeacherId, RoomId = cls.Sections[0].RoomId
                    };
                    // A slot is saved only when the check finds no problem; otherwise it is
                    // dropped without notice.
                    if ((await AcademicRules.TimetableProblemsAsync(context, slot)).Count == 0)
                        await Add(slot, "EduTimetable", "TT");
                }
        }

        // ---- period-wise attendance (class 10 section A) ---------------------

        var periodRng = new Random(72);
        // Period attendance uses its own Random seed, so its draws do not shift rng and do not
        // depend on it.
        var tenA = classes[10].Sections[0];
        // Section 10A holds the first five class 10 students.
        var tenStudents = students.Where(s => s.SectionId == tenA.Id).ToList();
        // Only the Mondays and Tuesdays among the ten school days are used, since only those days
        // have timetable slots. PeriodsOfAsync reads the slots saved above, so this must run after
        // the timetable. About one in twelve is absent, and of the rest about one in nine is late.
        foreach (var day in schoolDays.Where(d =>
                     d.DayOfWeek is DayOfWeek.Monday or DayOfWeek.Tuesday))
            foreach (var slot in await AcademicRules.PeriodsOfAsync(context, classes[10].Id, tenA.Id, day.DayOfWeek))
                await AcademicRules.SavePeriodSheetAsync(context, classes[10].Id, tenA.Id, day, slot.PeriodNumber, slot.SubjectId,
                    tenStudents.Select(s => (s.Id,
                        periodRng.Next(12) == 0 ? AttendanceStatus.Absent
                        : periodRng.Next(9) == 0 ? AttendanceStatus.Late : AttendanceStatus.Present)),
                    user);

        // ---- notices --------------------------------------------------------

        await Add(new Notice
        {
            Title = "Half Yearly Examination",
            Message = $"The Half Yearly Examination begins on {start:dd MMMM}. Hall tickets are issued at the office once the examination fee is paid. Seating is on the notice board the day before each paper.",
            Kind = NoticeKind.Exam, ShowFrom = today.AddDays(-5), ShowUntil = start.AddDays(9)
        }, "EduNotice", "NT");
        // The fees notice runs from a week ago to two weeks ahead.
        await Add(new Notice
        {
            Title = "Term 2 fees",
            Message = "Term 2 fees were due last week. A late fee is added for each day after the due date. Please pay at the office.",
            Kind = NoticeKind.Fees, ShowFrom = today.AddDays(-7), ShowUntil = today.AddDays(14)
        }, "EduNotice", "NT");
        // No ShowUntil is set, and ClassId limits this notice to class 10.
        await Add(new Notice
        {
            Title = "Science exhibition",
            Message = "Class 10 will hold a science exhibition in the Main Hall next month. Parents are welcome.",
            Kind = NoticeKind.Event, ShowFrom = today.AddDays(-2), ClassId = classes[10].Id
        }, "EduNotice", "NT");

        // ---- transport ------------------------------------------------------

        var routeA = await Add(new TransportRoute { Code = "R1", Name = "North route", StartPoint = "Demo Nagar", EndPoint = "School", DistanceKm = 12, MonthlyFee = 900 }, "EduRoute", "RT");
        // The two routes differ in distance and monthly fee: 12 km for 900 and 8 km for 700.
        var routeB = await Add(new TransportRoute { Code = "R2", Name = "South route", StartPoint = "Sample Colony", EndPoint = "School", DistanceKm = 8, MonthlyFee = 700 }, "EduRoute", "RT");
        // The variable named van is on route R1 with capacity 40.
        var van = await Add(new Vehicle { RegistrationNumber = "TN00DM0101", Model = "School bus", Capacity = 40, DriverName = "M. Demo", DriverPhone = "+91 98765 43360", RouteId = routeA.Id }, "EduVehicle", "VH");
        // The variable named bus is on route R2 with capacity 3; the three route R2 riders below
        // fill it exactly.
        var bus = await Add(new Vehicle { RegistrationNumber = "TN00DM0102", Model = "Van", Capacity = 3, DriverName = "S. Sample", DriverPhone = "+91 98765 43361", RouteId = routeB.Id }, "EduVehicle", "VH");
        // Each tuple is student, route, vehicle and pickup point; riders come from all four
        // classes.
        var riders = new[]
        {
            (students[1], routeA, van, "Demo Nagar 1st Street"), (students[5], routeA, van, "Demo Nagar Park"),
            (students[12], routeA, van, "Sample Bridge"), (students[14], routeB, bus, "Sample Colony Gate"),
            (students[22], routeB, bus, "Demo Market"), (students[30], routeB, bus, "Sample Temple")
        };
        // The start date follows the same rule as the caution deposits: 10 June of baseYear, or 60
        // days ago when that date is still ahead.
        foreach (var (rider, route, vehicle, point) in riders)
            await Add(new StudentTransport { StudentId = rider.Id, RouteId = route.Id, VehicleId = vehicle.Id, PickupPoint = point, FromDate = new DateTime(baseYear, 6, 10) > today ? today.AddDays(-60) : new DateTime(baseYear, 6, 10) }, "EduStudentTransport", "TU");

        // ---- vendors and a few assets --------------------------------------

        var vendor = await Add(new Vendor { Name = "Demo School Furniture", ContactPerson = "Mr. Sample", Phone = "+91 98765 43370", City = "Chennai" }, "EduVendor", "VN");
        // Both vendors are kept, since assets pick one or the other.
        var electronics = await Add(new Vendor { Name = "Sample Electronics", ContactPerson = "Ms. Demo", Phone = "+91 98765 43371", City = "Chennai" }, "EduVendor", "VN");
        // Each tuple is code, name, category, price, vendor, room and condition. rooms[4] is the
        // Main Hall, rooms[6] the Science Lab and rooms[1] Room 102.
        var assets = new[]
        {
            ("PRJ-01", "Projector", "Electronics", 42000m, electronics, rooms[4], AssetCondition.Fair),
            ("PC-LAB", "Lab computers (10)", "Electronics", 310000m, electronics, rooms[6], AssetCondition.Fair),
            ("DSK-10", "Desks, class 10 (40)", "Furniture", 96000m, vendor, rooms[1], AssetCondition.Good),
            ("MIC-01", "Microscope set", "Laboratory", 28000m, electronics, rooms[6], AssetCondition.New)
        };
        // Every asset is dated 14 months before today.
        foreach (var (assetCode, name, category, price, vend, room, condition) in assets)
            await Add(new Asset
            {
                Code = assetCode, Name = name, Category = category, PurchaseDate = today.AddMonths(-14), PurchasePrice = price,
                VendorId = vend.Id, RoomId = room.Id, Condition = condition
            }, "EduAsset", "AT");
        // Reaching here means every section ran; an exception in any service call ends the seed
        // early with the rows saved so far kept.
        return true;

        // Add returns the same entity instance once it has been saved, so its generated Id is
        // filled in.
        async Task<T> Add<T>(T entity, string table, string prefix) where T : class
        {
            // The entity and anything reachable from it, such as a class's sections and subjects,
            // are inserted together.
            context.Add(entity);
            // Save each one at once so its identity is known for the next.
            await context.SaveChangesAsync();
            return entity;
        }

        /// <summary>Record one payment against an invoice.</summary>
        async Task PayAsync(FeeInvoice invoice, decimal amount, DateTime date)
        {
            // Invoices are passed in untracked, so the invoice and its payments are reloaded as a
            // tracked entity for RecordPaymentAsync. FirstAsync throws if the invoice no longer
            // exists.
            var refreshed = await context.FeeInvoices.Include(i => i.Payments)
                .FirstAsync(i => i.Id == invoice.Id);
            // Mode and reference are drawn from rng, so every payment consumes two draws from the
            // shared sequence.
            await FeeRules.RecordPaymentAsync(context,
                new FeePayment
                {
                    FeeInvoiceId = refreshed.Id, PaidOn = date, Amount = amount,
                    Mode = modes[rng.Next(modes.Length)],
                    Reference = $"REF{rng.Next(100000, 999999)}"
                }, refreshed, user);
        }

        /// <summary>An examination with its start date and fee, and a paper for each subject of
        /// each class.</summary>
        async Task<Exam> AddExamAsync(string name, ExamType type, DateTime startDate, decimal fee, bool published)
        {
            // The exam is saved before its papers because the papers need its Id.
            var exam = new Exam
            {
                Name = name, ExamType = type,
                StartDate = startDate, FeeAmount = fee, IsPublished = published
            };
            context.Add(exam);
            await context.SaveChangesAsync();
            // One subject a day from the start date, Sundays skipped; classes 9 and 10 sit in the
            // forenoon, 11 and 12 in the afternoon.
            foreach (var cls in classes.Values)
            {
                // Each class restarts from the start date, so all classes write their first
                // subject on the same day.
                var date = startDate;
                // Papers follow SortOrder, one subject per day. For example, a Saturday start with
                // five subjects gives Saturday, Monday, Tuesday, Wednesday and Thursday.
                foreach (var subject in cls.Subjects.OrderBy(s => s.SortOrder))
                {
                    // Only Sundays are skipped; Saturdays are exam days.
                    while (date.DayOfWeek == DayOfWeek.Sunday)
                        date = date.AddDays(1);
                    context.Add(new ExamPaper
                    {
                        ExamId = exam.Id, ClassId = cls.Id, SubjectId = subject.SubjectId, ExamDate = date,
                        Session = cls.Level <= 10 ? ExamSession.FN : ExamSession.AN
                    });
                    // The next subject moves one day on, and the loop above then skips it past a
                    // Sunday.
                    date = date.AddDays(1);
                }
            }
            // All papers for every class are written in one save.
            await context.SaveChangesAsync();
            return exam;
        }

        /// <summary>A campus certificate, with its record built in one place.</summary>
        async Task IssueCertificateAsync(CertificateKind kind, Student student, Exam? exam,
            DateTime issuedOn, Action<Education.Models.Certificate>? describe)
        {
            // The service builds and saves the certificate; the result may hold no certificate, in
            // which case nothing more is done.
            var result = await AcademicRules.IssueCertificateAsync(context, kind, student, exam, issuedOn);
            // Any edit made by the describe callback happens after the service has returned.
            if (result.Certificate is { } certificate)
                describe?.Invoke(certificate);                          // fields not covered by the normal creator
        }

        /// <summary>A guardian plus the children in their care. Each pair
        /// is a child and whether this guardian is the primary one.</summary>
        async Task AddGuardian(string name, GuardianRelation relation, string phone,
            string occupation, params (Student student, bool primary)[] children)
        {
            // The same address is used for every guardian.
            var guardian = new Guardian
            {
                Name = name, Relation = relation, Phone = phone, Occupation = occupation,
                Address = "Demo Nagar, Chennai"
            };
            context.Add(guardian);
            // The guardian is saved first so its Id can be used in the link rows.
            await context.SaveChangesAsync();
            // Each child gets one link row carrying whether this guardian is primary for that
            // child.
            foreach (var (child, primary) in children)
                context.Add(new StudentGuardian { StudentId = child.Id, GuardianId = guardian.Id, IsPrimary = primary });
            // The links for all children are saved together.
            await context.SaveChangesAsync();
        }

        /// <summary>Lend one copy of a book, checking it out through the library.</summary>
        async Task LendAsync(Education.Models.Book book, Student student, int days,
            int? daysAgo, bool printOnly, bool overdue)
        {
            // The first on-shelf copy of the book is taken; FirstAsync throws when none is on the
            // shelf, so each book needs a free copy at this point.
            int copy = await context.BookCopies.Where(c => c.BookId == book.Id && c.Status == BookCopyStatus.OnShelf)
                .Select(c => c.Id).FirstAsync();
            // A days-ago value sets an earlier issue date; null is passed on as-is.
            DateTime? asOf = daysAgo is int back ? today.AddDays(-back) : null;
            // The student's Id is passed twice, and printOnly goes in inverted.
            await BookCirculation.IssueAsync(context, copy, BorrowerKind.Student, student.Id, null, student.Id, days, asOf, !printOnly, null);
        }

    }    // SeedAsync

}   // class
