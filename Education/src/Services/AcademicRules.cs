using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

// The rules of the academic years: word the problems so a clerk knows what to fix, and know which
// year is the current one and whether a class's section can take another child.
public static class AcademicRules
{
    // The problems with a year as it stands; nobody else is involved.
    public static List<string> YearProblems(AcademicYear year)
    {
        var problems = new List<string>();
        if (year.EndDate.Date <= year.StartDate.Date) problems.Add("The year must end after it starts.");
        return problems;
    }

    // The year is the ONE current year: choosing it clears the others first.
    public static async Task SetCurrentAsync(EducationDbContext context, int yearId,
        CancellationToken cancellationToken = default)
    {
        // This loads the year being chosen together with every year now marked current, so one
        // save leaves exactly one current year. If no year has that id, every loaded year ends up
        // not current.
        var years = await context.AcademicYears.Where(y => y.IsCurrent || y.Id == yearId).ToListAsync(cancellationToken);
        foreach (var year in years) year.IsCurrent = year.Id == yearId;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only active years are considered. The current one comes first because true sorts above false
    /// in descending order. When no active year is current, the active year with the latest start
    /// date is returned instead.
    /// </summary>
    public static Task<AcademicYear?> CurrentYearAsync(EducationDbContext context, CancellationToken cancellationToken = default)
        => context.AcademicYears.AsNoTracking().OrderByDescending(y => y.IsCurrent).ThenByDescending(y => y.StartDate)
            .FirstOrDefaultAsync(y => y.IsActive, cancellationToken);

    // The problem with putting a student INTO a section if the section is full; null when it has room.
    public static async Task<string?> SectionProblemAsync(EducationDbContext context, int? sectionId, int exceptStudentId = 0,
        CancellationToken cancellationToken = default)
    {
        if (sectionId is null) return null;

        var section = await context.Sections.AsNoTracking().Include(s => s.Class)
            .FirstOrDefaultAsync(s => s.Id == sectionId, cancellationToken);
        // A capacity of zero or less means the section has no limit. A section that cannot be
        // found is not reported as a problem here.
        if (section is null || section.Capacity <= 0) return null;

        // The students on its roll: studying in it, not counting the one being edited
        var onRoll = await context.Students.CountAsync(s => s.SectionId == sectionId
            && s.Status == StudentStatus.Studying && s.Id != exceptStudentId, cancellationToken);
        // The test is >= because the student being placed is not in the count yet. For example,
        // with a capacity of 30 and 30 others studying there, the section is full; with 29 others
        // it has room.
        return onRoll >= section.Capacity
            ? $"Section {section.Name} of {section.Class?.Name} is full ({onRoll} of {section.Capacity})." : null;
    }

    // Keep the student's row for their CURRENT year right with what they now are
    public static async Task SyncYearRowAsync(EducationDbContext context, Student student,
        CancellationToken cancellationToken = default)
    {
        var row = await context.StudentYears.FirstOrDefaultAsync(y => y.StudentId == student.Id
            && y.AcademicYearId == student.AcademicYearId, cancellationToken);
        if (row is null)
        {
            row = new StudentYear { StudentId = student.Id, AcademicYearId = student.AcademicYearId };
            context.StudentYears.Add(row);
        }

        row.ClassId = student.ClassId;
        row.SectionId = student.SectionId;
        row.RollNumber = student.RollNumber;

        // And the LAST result follows the status of the year: a transfer or a discontinuation
        // leaves the year; coming off a suspension puts it back in progress
        var result = row.Result;
        // Only InProgress and Left switch back and forth here. A Promoted, Detained or PassedOut
        // result is never changed by a status edit.
        if (result == YearResult.InProgress && student.Status is StudentStatus.Transferred or StudentStatus.Discontinued)
            row.Result = YearResult.Left;
        else if (result == YearResult.Left && student.Status is StudentStatus.Studying or StudentStatus.Suspended)
            row.Result = YearResult.InProgress;

        await context.SaveChangesAsync(cancellationToken);
    }

    // Say yes to an application - or no: returns the problem, or null when it is done. Neither one
    // sends anyone anywhere; admitting is the next step
    public static async Task<string?> DecideAsync(EducationDbContext context, int applicationId,
        bool approve, string? remarks, string user, DateTime today, CancellationToken cancellationToken = default)
    {
        var application = await context.Applications.FirstOrDefaultAsync(a => a.Id == applicationId, cancellationToken);
        if (application is null) return "That application does not exist any more.";
        if (application.Status != ApplicationStatus.Applied)
            return $"Application {application.SerialNumber} is already {application.Status.ToString().ToLowerInvariant()}.";

        application.Status = approve ? ApplicationStatus.Approved : ApplicationStatus.Rejected;
        application.DecisionDate = today.Date;
        application.DecisionBy = user;
        if (!string.IsNullOrWhiteSpace(remarks)) application.Remarks = remarks.Trim();

        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    // Withdrawn before anyone was admitted. An admitted application cannot be cancelled - the student
    // is made inactive instead, which keeps the record
    public static async Task<string?> CancelApplicationAsync(EducationDbContext context, int applicationId,
        CancellationToken cancellationToken = default)
    {
        var application = await context.Applications.FirstOrDefaultAsync(a => a.Id == applicationId, cancellationToken);
        if (application is null || application.Status is ApplicationStatus.Admitted or ApplicationStatus.Cancelled)
            return "Only an application that is not yet admitted can be cancelled.";

        application.Status = ApplicationStatus.Cancelled;
        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    // Admit it: the student is placed in the class and section the application was made for, and gets
    // a row of their own for the year. Returns the student, or the problem. Copies the form - someone
    // with access can still amend the copy. SAVES - it touches the students table
    public static async Task<(Student? Student, string? Problem)> AdmitAsync(EducationDbContext context,
        int applicationId, int? sectionId, string user, DateTime today,
        CancellationToken cancellationToken = default)
    {
        var application = await context.Applications.FirstOrDefaultAsync(a => a.Id == applicationId, cancellationToken);
        if (application is null) return (null, "That application does not exist any more.");
        if (application.Status != ApplicationStatus.Approved)
            return (null, $"Application {application.SerialNumber} is {application.Status.ToString().ToLowerInvariant()} - only an approved application is admitted.");
        // The section must belong to the class applied for, so a child cannot be admitted into
        // another class's section.
        if (sectionId is not null &&
            !await context.Sections.AnyAsync(s => s.Id == sectionId && s.ClassId == application.ClassId, cancellationToken))
            return (null, "That section does not belong to the class applied for.");

        // The student does not exist yet and has no id, so the default exceptStudentId of 0 leaves
        // every student on the roll in the count.
        var problem = await SectionProblemAsync(context, sectionId, cancellationToken: cancellationToken);
        if (problem is not null) return (null, problem);

        var student = new Student
        {
            Name = application.Name,
            DateOfBirth = application.DateOfBirth,
            Gender = application.Gender,
            Phone = application.Phone,
            Email = application.Email,
            Address = application.Address,
            City = application.City,
            GuardianName = application.GuardianName,
            GuardianPhone = application.GuardianPhone,
            GuardianRelation = application.GuardianRelation,
            AdmissionDate = today.Date,
            ClassId = application.ClassId,
            SectionId = sectionId,
            AcademicYearId = application.AcademicYearId,
            Status = StudentStatus.Studying,
            ApplicationId = application.Id,
            CreatedUtc = DateTime.UtcNow,
            CreatedBy = user,
        };
        // The serial number is taken before the transaction begins.
        student.SerialNumber = await SerialNumbers.NextAsync(context, "EduStudent", "A");

        // Both saves share this transaction. If the second save fails, the transaction is disposed
        // without a commit, and the inserted student is rolled back along with the rest.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        context.Students.Add(student);
        // This first save gives the student the generated Id that the application and the year row
        // below need.
        await context.SaveChangesAsync(cancellationToken);

        application.Status = ApplicationStatus.Admitted;
        application.StudentId = student.Id;
        application.AdmissionNumber = student.SerialNumber;

        // The year's own row
        context.StudentYears.Add(new StudentYear
        {
            StudentId = student.Id,
            AcademicYearId = student.AcademicYearId,
            ClassId = student.ClassId,
            SectionId = sectionId,
        });
        await context.SaveChangesAsync(cancellationToken);
        // The application becomes Admitted and the year row appears only together with the
        // student.
        await transaction.CommitAsync(cancellationToken);
        return (student, null);
    }

    // What a single day is worth: present is a whole day, late still counts, a half day half, and
    // leave or absent takes a day off the percentage
    public static decimal DayValue(AttendanceStatus status) => status switch
    {
        AttendanceStatus.Present or AttendanceStatus.Late => 1,
        AttendanceStatus.HalfDay => 0.5m,
        _ => 0,
    };

    // Take a day sheet - one status and remark per student. One registration per student per day:
    // marking the day again replaces it, so the percentages count a day once.
    // SAVES - it touches the attendance table
    public static async Task<int> SaveSheetAsync(EducationDbContext context, int classId, int? sectionId,
        DateTime date, IEnumerable<(int StudentId, AttendanceStatus Status, string? Remarks)> rows,
        string user, CancellationToken cancellationToken = default)
    {
        date = date.Date;
        // The count returned is the number of lines given. A student who appears twice is written
        // once, and the later line wins.
        var list = rows.ToList();
        var ids = list.Select(r => r.StudentId).ToList();

        // The dictionary is keyed by student, which relies on there being at most one attendance
        // row per student per date.
        var marked = await context.Attendances.Where(a => a.Date == date && ids.Contains(a.StudentId))
            .ToDictionaryAsync(a => a.StudentId, cancellationToken);
        var sections = await context.Students.Where(s => ids.Contains(s.Id)).AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.SectionId, cancellationToken);

        foreach (var (studentId, status, remarks) in list)
        {
            if (!marked.TryGetValue(studentId, out var day))
            {
                day = new StudentAttendance { StudentId = studentId, Date = date };
                context.Attendances.Add(day);
                marked[studentId] = day;
            }
            day.ClassId = classId;
            // The student's own section wins. The sheet's section is used only for an id that is
            // not found among the students.
            day.SectionId = sections.TryGetValue(studentId, out var section) ? section : sectionId;
            day.Status = status;
            day.Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks.Trim();
            day.MarkedBy = user;
            day.MarkedUtc = DateTime.UtcNow;
        }

        await context.SaveChangesAsync(cancellationToken);
        return list.Count;
    }

    // A student's attendance for a span of days, as percentages
    public static async Task<List<AttendanceSummary>> AttendanceAsync(EducationDbContext context, int classId,
        int? sectionId, DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        from = from.Date;
        var next = to.Date.AddDays(1);
        var rows = await context.Attendances.AsNoTracking()
            .Where(a => a.ClassId == classId && (sectionId == null || a.SectionId == sectionId) && a.Date >= from && a.Date < next)
            .Select(a => new { a.StudentId, a.Date, a.Status }).ToListAsync(cancellationToken);

        // The working days are the days someone was registered - nothing else to go on
        var workingDays = rows.Select(r => r.Date).Distinct().Count();

        // Every student studying in the class or section, so someone with no days at all
        // still gets a line
        var everyone = await context.Students.AsNoTracking()
            .Where(s => s.ClassId == classId && (sectionId == null || s.SectionId == sectionId)
                && s.Status == StudentStatus.Studying)
            .Select(s => s.Id).ToListAsync(cancellationToken);

        // Only students studying now are listed. Marks left by students who have moved on or left
        // are used only to count the working days.
        return everyone.Select(id =>
        {
            var registered = rows.Where(r => r.StudentId == id).ToList();
            return new AttendanceSummary(id, workingDays,
                registered.Sum(r => DayValue(r.Status)),
                workingDays - registered.Count + registered.Count(r => r.Status == AttendanceStatus.Absent),
                registered.Count(r => r.Status == AttendanceStatus.Late),
                registered.Count(r => r.Status == AttendanceStatus.HalfDay),
                registered.Count(r => r.Status == AttendanceStatus.Leave));
        }).ToList();
    }

    // The whole-day status of a student's periods in a day: present when every period counts, leave
    // when every one is leave, absent when none counts, and a half day otherwise. Returns null when
    // there are no periods
    public static AttendanceStatus? DayStatusFrom(IEnumerable<AttendanceStatus> periods)
    {
        var list = periods.ToList();
        if (list.Count == 0) return null;
        // Late counts as attending. For example, Present, Late and Late gives Present.
        if (list.All(s => s is AttendanceStatus.Present or AttendanceStatus.Late)) return AttendanceStatus.Present;
        if (list.All(s => s == AttendanceStatus.Leave)) return AttendanceStatus.Leave;
        // Leave mixed with Absent gives Absent, and any period that counts mixed with one that
        // does not gives HalfDay. For example, Present and Absent gives HalfDay, and Leave and
        // Absent gives Absent.
        return list.All(s => s is AttendanceStatus.Absent or AttendanceStatus.Leave)
            ? AttendanceStatus.Absent : AttendanceStatus.HalfDay;
    }

    // The day's periods of a class: one slot per period number, the section's own slot ahead of the
    // whole class's
    public static async Task<List<TimetableSlot>> PeriodsOfAsync(EducationDbContext context, int classId,
        int? sectionId, DayOfWeek day, CancellationToken cancellationToken = default) =>
        (await context.TimetableSlots.AsNoTracking().Include(t => t.Subject)
            .Where(t => t.ClassId == classId && t.Day == day
                && (sectionId == null || t.SectionId == null || t.SectionId == sectionId))
            .ToListAsync(cancellationToken))
            .OrderBy(t => t.PeriodNumber).ThenBy(t => t.SectionId == sectionId ? 0 : 1).ThenBy(t => t.Id)
            .DistinctBy(t => t.PeriodNumber).ToList();

    // Take a class or section period sheet. One mark per student per date per period number, so
    // marking the period again replaces it. The subject is stored with the mark, and the day sheet
    // is then worked out again from all the periods of the day.
    // SAVES - it touches the period attendance and the attendance tables
    public static async Task<int> SavePeriodSheetAsync(EducationDbContext context, int classId, int? sectionId,
        DateTime date, int periodNumber, int? subjectId, IEnumerable<(int StudentId, AttendanceStatus Status)> rows,
        string user, CancellationToken cancellationToken = default)
    {
        date = date.Date;
        var list = rows.ToList();
        var ids = list.Select(r => r.StudentId).ToList();
        // The key of a mark is the date, the period number and the student. The subject is
        // overwritten, not part of the key.
        var marked = await context.PeriodAttendances
            .Where(a => a.Date == date && a.PeriodNumber == periodNumber && ids.Contains(a.StudentId))
            .ToDictionaryAsync(a => a.StudentId, cancellationToken);
        var sections = await context.Students.Where(s => ids.Contains(s.Id)).AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.SectionId, cancellationToken);

        foreach (var (studentId, status) in list)
        {
            if (!marked.TryGetValue(studentId, out var period))
            {
                period = new PeriodAttendance { StudentId = studentId, Date = date, PeriodNumber = periodNumber };
                context.PeriodAttendances.Add(period);
                marked[studentId] = period;
            }
            period.ClassId = classId;
            // As with the day sheet, the student's own section wins over the sheet's section.
            period.SectionId = sections.TryGetValue(studentId, out var section) ? section : sectionId;
            period.SubjectId = subjectId;
            period.Status = status;
            period.MarkedBy = user;
            period.MarkedUtc = DateTime.UtcNow;
        }

        await context.SaveChangesAsync(cancellationToken);

        // The day follows the periods: each student's whole day from every period marked that day,
        // keeping the remark already on the day
        var periods = await context.PeriodAttendances.AsNoTracking()
            .Where(a => a.Date == date && ids.Contains(a.StudentId))
            .Select(a => new { a.StudentId, a.Status }).ToListAsync(cancellationToken);
        var remarks = await context.Attendances.AsNoTracking()
            .Where(a => a.Date == date && ids.Contains(a.StudentId))
            .Select(a => new { a.StudentId, a.Remarks })
            .ToDictionaryAsync(a => a.StudentId, a => a.Remarks, cancellationToken);
        var days = periods.GroupBy(p => p.StudentId)
            .Select(g => (g.Key, DayStatusFrom(g.Select(p => p.Status)) ?? AttendanceStatus.Present, remarks.GetValueOrDefault(g.Key)))
            .ToList();
        // This saves a second time, rewriting the day row of each student on this sheet.
        await SaveSheetAsync(context, classId, sectionId, date, days, user, cancellationToken);
        return list.Count;
    }

    // Subject wise attendance for the same range as the daily summary: for each subject, the
    // periods held and what each student's marks in it are worth
    public static async Task<List<SubjectAttendance>> SubjectAttendanceAsync(EducationDbContext context, int classId,
        int? sectionId, DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        from = from.Date;
        var next = to.Date.AddDays(1);

        var rows = await context.PeriodAttendances.AsNoTracking()
            .Where(a => a.ClassId == classId && (sectionId == null || a.SectionId == sectionId) && a.Date >= from && a.Date < next)
            .Select(a => new { a.StudentId, a.Date, a.PeriodNumber, a.SubjectId, a.Status }).ToListAsync(cancellationToken);

        var subjectIds = rows.Where(r => r.SubjectId.HasValue).Select(r => r.SubjectId!.Value).Distinct().ToList();
        var names = await context.Subjects.AsNoTracking().Where(s => subjectIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);
        var everyone = await context.Students.AsNoTracking()
            .Where(s => s.ClassId == classId && (sectionId == null || s.SectionId == sectionId)
                && s.Status == StudentStatus.Studying)
            .Select(s => s.Id).ToListAsync(cancellationToken);

        var output = new List<SubjectAttendance>();
        foreach (var subject in rows.GroupBy(r => r.SubjectId).OrderBy(g => g.Key is null ? "~" : names.GetValueOrDefault(g.Key.Value)))
        {
            // Periods held are the distinct pairs of date and period number in which anyone was
            // marked for the subject, not the marks of one student.
            var held = subject.Select(r => new { r.Date, r.PeriodNumber }).Distinct().Count();
            var name = subject.Key is null ? "No subject" : names.GetValueOrDefault(subject.Key.Value) ?? "Subject";
            output.AddRange(everyone.Select(id => new SubjectAttendance(id, subject.Key, name, held,
                subject.Where(r => r.StudentId == id).Sum(r => DayValue(r.Status)))));
        }
        return output;
    }

    // The problems with a set of a student's children as the form presents them; nobody else is
    // involved
    public static List<string> ChildrenProblems(IEnumerable<StudentParent> children)
    {
        var problems = new List<string>();
        var rows = children.ToList();
        if (rows.Any(c => c.StudentId <= 0)) problems.Add("Pick the student on each line under Children (or remove the empty line).");
        // Lines with no student picked are reported by the rule above, so they are left out of the
        // duplicate test.
        if (rows.Where(c => c.StudentId > 0).GroupBy(c => c.StudentId).Any(g => g.Count() > 1))
            problems.Add("The same student is under Children twice.");
        return problems;
    }

    // Make a parent's children match the selection (SAVES - it touches StudentParent). A child
    // marked primary makes this parent that student's primary contact; a student with no primary
    // is normal
    public static async Task SaveChildrenAsync(EducationDbContext context, int parentId,
        IEnumerable<(int StudentId, bool Primary)> children, CancellationToken cancellationToken = default)
    {
        // Lines for the same student are merged into one, and that student counts as primary if
        // any of the lines says so. Lines with no student picked are dropped.
        var wanted = children.Where(c => c.StudentId > 0).GroupBy(c => c.StudentId)
            .ToDictionary(g => g.Key, g => g.Any(c => c.Primary));
        var existing = await context.StudentParents.Where(l => l.ParentId == parentId).ToListAsync(cancellationToken);
        // Links to students who are no longer selected are removed. Links that are kept are
        // updated in place rather than replaced.
        context.StudentParents.RemoveRange(existing.Where(l => !wanted.ContainsKey(l.StudentId)));
        foreach (var (studentId, primary) in wanted)
        {
            var link = existing.FirstOrDefault(l => l.StudentId == studentId) ?? context.StudentParents.Add(
                new StudentParent { ParentId = parentId, StudentId = studentId }).Entity;
            link.IsPrimaryContact = primary;
        }

        // A student has one primary contact: the others are standing down
        var primaryOf = wanted.Where(w => w.Value).Select(w => w.Key).ToList();
        // Other parents marked primary for these students lose the flag, so each student keeps one
        // primary contact. Students not marked primary here are not touched.
        foreach (var steal in await context.StudentParents.Where(l => l.ParentId != parentId && l.IsPrimaryContact
            && primaryOf.Contains(l.StudentId)).ToListAsync(cancellationToken))
            steal.IsPrimaryContact = false;

        await context.SaveChangesAsync(cancellationToken);
    }

    // Make one of a student's guardians their primary contact, displacing the others.
    // Returns the problem, or null. SAVES - it touches StudentParent
    public static async Task<string?> SetPrimaryAsync(EducationDbContext context, int studentId, int parentId,
        CancellationToken cancellationToken = default)
    {
        var links = await context.StudentParents.Where(l => l.StudentId == studentId)
            .ToListAsync(cancellationToken);
        // This also holds when the student has no links at all.
        if (links.All(l => l.ParentId != parentId)) return "That parent is not linked to the student - add the student under the parent's Children first.";

        // Every other guardian of the student loses the primary flag in the same save.
        foreach (var link in links) link.IsPrimaryContact = link.ParentId == parentId;
        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    public static async Task<List<StudentContact>> ContactsOfAsync(EducationDbContext context, int studentId,
        CancellationToken cancellationToken = default) =>
        (await context.StudentParents.AsNoTracking().Include(l => l.Parent).Where(l => l.StudentId == studentId).ToListAsync(cancellationToken))
            .Where(l => l.Parent is not null).OrderByDescending(l => l.IsPrimaryContact).ThenBy(l => l.Parent.Name)
            .Select(l => new StudentContact(l.ParentId, l.Parent.SerialNumber, l.Parent.Name!, l.Parent.Relation,
                l.Parent.Phone, l.IsPrimaryContact)).ToList();

    // The other students under the same guardians
    public static async Task<List<Student>> SiblingsOfAsync(EducationDbContext context, int studentId,
        CancellationToken cancellationToken = default)
    {
        var parentIds = await context.StudentParents.AsNoTracking().Where(l => l.StudentId == studentId)
            .Select(l => l.ParentId).ToListAsync(cancellationToken);
        if (parentIds.Count == 0) return new List<Student>();

        // The student is left out of their own siblings, and a student who shares two guardians is
        // listed once.
        var siblingIds = await context.StudentParents.AsNoTracking()
            .Where(l => parentIds.Contains(l.ParentId) && l.StudentId != studentId)
            .Select(l => l.StudentId).Distinct().ToListAsync(cancellationToken);
        return await context.Students.AsNoTracking().Where(s => siblingIds.Contains(s.Id))
            .OrderBy(s => s.SerialNumber).ToListAsync(cancellationToken);
    }

    // Move the pupils at the end of an academic year along together: asked once for the year, not
    // page by page. Those on detention stay in the class; the rest move up to the class that follows
    // (a section kept by name - a section of that name missing there leaves the child unplaced), a
    // student with nowhere left to go leaves with a passed out result, and everyone still studying
    // gets their row for the new year in progress. Returns the counts, or the problem - and changes
    // nothing when there is a problem.
    // SAVES - this touches the students and their year rows.
    public static async Task<(PromotionResult? Result, string? Problem)> PromoteAsync(EducationDbContext context,
        int fromYearId, int toYearId, int classId, IReadOnlyCollection<int> detainIds, string user, DateTime today,
        CancellationToken cancellationToken = default)
    {
        if (fromYearId == toYearId) return (null, "Pick the academic year to promote into - it must be another year.");
        var years = await context.AcademicYears.AsNoTracking().Where(y => y.Id == fromYearId || y.Id == toYearId)
            .ToListAsync(cancellationToken);
        var from = years.FirstOrDefault(y => y.Id == fromYearId);
        var to = years.FirstOrDefault(y => y.Id == toYearId);
        if (from is null || to is null) return (null, "Pick both academic years.");
        // The target year must start later than the year being closed, not merely be different
        // from it.
        if (to.StartDate <= from.StartDate) return (null, $"{to.Name} does not come after {from.Name}.");

        var current = await context.Classes.AsNoTracking().Include(c => c.Sections)
            .FirstOrDefaultAsync(c => c.Id == classId, cancellationToken);
        if (current is null) return (null, "Pick the class.");

        // Nowhere to go out of the top class
        var next = current.NextClassId is { } nextId
            ? await context.Classes.AsNoTracking().Include(c => c.Sections).FirstOrDefaultAsync(c => c.Id == nextId, cancellationToken) : null;

        // Only students studying in the year being closed are promoted. Once a class has been
        // promoted, its students carry the new year id, so a second run finds nobody and stops
        // with the message below.
        var students = await context.Students.Where(s => s.ClassId == classId && s.AcademicYearId == fromYearId
            && s.Status == StudentStatus.Studying).ToListAsync(cancellationToken);
        if (students.Count == 0) return (null, $"{current.Name} has no students on its rolls in {from.Name} - it may already be promoted.");

        var ids = students.Select(s => s.Id).ToList();
        // Rows for both years are loaded up front, so a rerun reuses rows that already exist
        // instead of adding duplicates.
        var rows = await context.StudentYears.Where(y => ids.Contains(y.StudentId) && (y.AcademicYearId == fromYearId || y.AcademicYearId == toYearId))
            .ToListAsync(cancellationToken);

        var promoted = 0;
        var detained = 0;
        var passedOut = 0;
        foreach (var student in students)
        {
            // The row for the year being closed; made now if the student has none
            var yearRow = rows.FirstOrDefault(r => r.StudentId == student.Id && r.AcademicYearId == fromYearId);
            if (yearRow is null)
            {
                yearRow = new StudentYear { StudentId = student.Id, AcademicYearId = fromYearId,
                    ClassId = student.ClassId, SectionId = student.SectionId, RollNumber = student.RollNumber };
                context.StudentYears.Add(yearRow);
            }

            // Detained students keep their class and section. They are still studying, so they too
            // get an in-progress row for the new year in the same class.
            if (detainIds.Contains(student.Id))
            {
                yearRow.Result = YearResult.Detained;
                detained++;
            }
            else if (next is null)
            {
                // With no next class, the student leaves with a PassedOut result. Their
                // AcademicYearId stays on the closed year, and they get no row for the new year.
                yearRow.Result = YearResult.PassedOut;
                student.Status = StudentStatus.PassedOut;
                student.LeftDate = today.Date;
                student.IsActive = false;
                passedOut++;
            }
            else
            {
                yearRow.Result = YearResult.Promoted;
                // The section name is read before ClassId changes. The section is then matched by
                // name within the next class, and it becomes null when that class has no section
                // of the same name.
                var sectionName = current.Sections.FirstOrDefault(s => s.Id == student.SectionId)?.Name;
                student.ClassId = next.Id;
                student.SectionId = next.Sections.FirstOrDefault(s => s.Name == sectionName)?.Id;
                // Roll numbers do not carry over into the new class.
                student.RollNumber = null;
                promoted++;
            }

            student.UpdatedUtc = DateTime.UtcNow;
            student.UpdatedBy = user;

            // Only pupils still studying move to the new year
            if (student.Status == StudentStatus.Studying)
            {
                student.AcademicYearId = toYearId;
                var newYear = rows.FirstOrDefault(r => r.StudentId == student.Id && r.AcademicYearId == toYearId);
                if (newYear is null)
                {
                    newYear = new StudentYear { StudentId = student.Id, AcademicYearId = toYearId };
                    context.StudentYears.Add(newYear);
                }
                newYear.ClassId = student.ClassId;
                newYear.SectionId = student.SectionId;
                newYear.Result = YearResult.InProgress;
            }
        }

        // Everything is written in one save, so on a problem returned earlier nothing has changed.
        await context.SaveChangesAsync(cancellationToken);
        return (new PromotionResult(promoted, detained, passedOut), null);
    }

    // The minutes since midnight in an HH:mm time; null when it is not a time
    public static int? Minutes(string? time) =>
        TimeOnly.TryParseExact(time?.Trim(), "HH:mm", out var parsed)
            || TimeOnly.TryParseExact(time?.Trim(), "H:mm", out parsed)
            ? parsed.Hour * 60 + parsed.Minute : null;

    // Everything that is wrong about putting a period into the timetable: the same slot at the same
    // time for the same students, a teacher already teaching then, or a room already taken then.
    // Nobody else is involved - the caller saves when the list is empty.
    public static async Task<List<string>> TimetableProblemsAsync(EducationDbContext context, TimetableSlot slot,
        CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();
        var start = Minutes(slot.StartTime);
        var end = Minutes(slot.EndTime);
        if (start is null || end is null)
        {
            problems.Add("Type the times as HH:mm, for example 09:00.");
            return problems;
        }
        // A period must take at least a minute. For example, 09:00-09:00 is refused.
        if (end <= start)
        {
            problems.Add("The period must end after it starts.");
            return problems;
        }

        // Only the periods of that day count
        var others = await context.TimetableSlots.AsNoTracking().Include(t => t.Class).Include(t => t.Section)
            .Include(t => t.Teacher).Include(t => t.Room)
            .Where(t => (int)t.Day == (int)slot.Day && t.Id != slot.Id)
            .ToListAsync(cancellationToken);

        // The two overlap when each one starts before the other ends
        bool Overlaps(TimetableSlot other) => Minutes(other.StartTime) is { } otherStart
            && Minutes(other.EndTime) is { } otherEnd && otherStart < end && start < otherEnd;
        string Describe(TimetableSlot other) =>
            $"{other.Class?.Name}{(other.Section is null ? string.Empty : " - " + other.Section.Name)}, period {other.PeriodNumber} ({other.StartTime}-{other.EndTime})";

        // A null section means the whole class, so it clashes with every section of that class.
        bool SameClass(TimetableSlot other) => other.ClassId == slot.ClassId
            && (other.SectionId is null || slot.SectionId is null || other.SectionId == slot.SectionId);

        // A section and the whole class sitting the same period at the same time is an overlap too
        if (others.FirstOrDefault(t => SameClass(t) && (t.PeriodNumber == slot.PeriodNumber || Overlaps(t))) is { } sameClass)
            problems.Add($"The class already has a period then: {Describe(sameClass)}.");

        if (slot.TeacherId is { } teacherId
            && others.FirstOrDefault(t => t.TeacherId == teacherId && Overlaps(t)) is { } busyTeacher)
            problems.Add($"{busyTeacher.Teacher?.Name} is already teaching then: {Describe(busyTeacher)}.");

        if (slot.RoomId is { } roomId
            && others.FirstOrDefault(t => t.RoomId == roomId && Overlaps(t)) is { } busyRoom)
            problems.Add($"{busyRoom.Room?.Name} is already in use then: {Describe(busyRoom)}.");

        return problems;
    }
}
