using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

/// <summary>
/// Examinations: timetables, marks, results and grades, the promotion examination,
/// and the seating of candidates in exam halls.
/// </summary>
public static class ExamRules
{
    /// <summary>
    /// The grade ladder: at each percentage and above, this grade, remark and result.
    /// Kept as defaults; the real values live on the GradeBand rows, which are the editable list.
    /// </summary>
    public static readonly (decimal MinPercent, string Grade, string Remark)[] DefaultBands =
    [
        (90, "A+", "Outstanding"), (80, "A", "Excellent"), (70, "B+", "Very good"),
        (60, "B", "Good"), (50, "C", "Average"), (35, "D", "Pass"), (0, "E", "Needs improvement"),
    ];

    /// <summary>The grade ladder, loading the defaults the first time one is read.</summary>
    public static async Task<List<GradeBand>> GradeBandsAsync(EducationDbContext context, CancellationToken cancellationToken = default)
    {
        // Defaults are seeded only when the table is empty, so once an admin has edited the bands
        // they are never reset. Removing every band brings the defaults back the next time one is
        // read.
        if (!await context.GradeBands.AnyAsync(cancellationToken))
        {
            context.GradeBands.AddRange(DefaultBands.Select(b => new GradeBand { MinPercent = b.MinPercent, Grade = b.Grade, Remark = b.Remark }));
            await context.SaveChangesAsync(cancellationToken);
        }

        var bands = await context.GradeBands.AsNoTracking().ToListAsync(cancellationToken);
        // Highest first is what GradeOf relies on: it takes the first band the percent reaches.
        // With the defaults, 72 gives "B+". A percent below every band gives null.
        return bands.OrderByDescending(b => b.MinPercent).ToList();
    }

    /// <summary>The grade of a percentage, against a loaded set of bands.</summary>
    public static GradeBand? GradeOf(decimal percent, IReadOnlyList<GradeBand> bandsHighestFirst)
        => bandsHighestFirst.FirstOrDefault(b => percent >= b.MinPercent);

    /// <summary>Forenoon (FN) or Afternoon (AN), for a session.</summary>
    public static string Label(ExamSession session)
        => session == ExamSession.Forenoon ? "Forenoon (FN)" : "Afternoon (AN)";

    /// <summary>What is wrong with a paper: its marks, a date outside the examination, or its start time.</summary>
    public static List<string> PaperProblems(ExamPaper paper, Exam exam)
    {
        List<string> problems = [];
        if (paper.MaxMarks <= 0) problems.Add("The maximum marks must be above zero.");
        if (paper.PassingMarks < 0 || paper.PassingMarks > paper.MaxMarks) problems.Add("The pass marks must be between 0 and the maximum marks.");
        // Dates are compared by day only. With no end date, there is no upper bound.
        if (paper.ExamDate.Date < exam.StartDate.Date || (exam.EndDate is { } end && paper.ExamDate.Date > end.Date))
            problems.Add($"The paper's date is outside the examination's dates ({exam.StartDate:dd-MMM-yyyy}{(exam.EndDate is { } e ? $" to {e:dd-MMM-yyyy}" : string.Empty)}).");
        // A blank start time is allowed; only a typed one must parse.
        if (!string.IsNullOrWhiteSpace(paper.StartTime) && AcademicRules.Minutes(paper.StartTime) is null)
            problems.Add("Type the start time as HH:mm, for example 10:00.");
        return problems;
    }

    /// <summary>
    /// Save one class's timetable: add the new papers, move changed ones, and remove
    /// the ones dropped - but never one that already has marks or seats against it.
    /// Null is success; otherwise the message to show.
    /// </summary>
    public static async Task<string?> SaveScheduleAsync(
        EducationDbContext context, int examId, int classId,
        IReadOnlyList<ExamPaper> papers, CancellationToken cancellationToken = default)
    {
        Exam? exam = await context.Exams.AsNoTracking().FirstOrDefaultAsync(e => e.Id == examId, cancellationToken);
        if (exam is null) return "Pick the examination.";

        // A subject is sat once, and a class sits two papers of one day only in two sessions.
        if (papers.GroupBy(p => p.SubjectId).Any(g => g.Count() > 1)) return "A subject can have only one paper in an examination.";
        // Grouping is by calendar day and session, so two papers at different times of the same
        // session still clash.
        if (papers.GroupBy(p => (p.ExamDate.Date, p.Session)).Any(g => g.Count() > 1)) return "The class cannot sit two papers in the same session of a day.";

        foreach (ExamPaper paper in papers)
        {
            if (paper.SubjectId <= 0) return "Pick the subject on every line (or remove the empty line).";
            // Only the first problem of the first bad paper is returned.
            if (ExamRules.PaperProblems(paper, exam) is { Count: > 0 } problems) return problems[0];
        }

        List<ExamPaper> existing = await context.ExamPapers.Where(p => p.ExamId == examId && p.ClassId == classId).ToListAsync(cancellationToken);
        int order = 0;
        foreach (ExamPaper paper in papers)
        {
            // Rows are matched by subject, not by id, so changing a line's date or session moves
            // the existing paper and keeps its marks and seats.
            ExamPaper row = existing.FirstOrDefault(s => s.SubjectId == paper.SubjectId) ?? context.ExamPapers.Add(new ExamPaper { ExamId = examId, ClassId = classId, SubjectId = paper.SubjectId }).Entity;
            row.ExamDate = paper.ExamDate.Date;
            row.Session = paper.Session;
            row.StartTime = string.IsNullOrWhiteSpace(paper.StartTime) ? null : paper.StartTime.Trim();
            row.DurationMinutes = paper.DurationMinutes;
            row.MaxMarks = paper.MaxMarks;
            row.PassingMarks = paper.PassingMarks;
            // SortOrder follows the order of the incoming list, starting at 1.
            row.SortOrder = ++order;
        }

        // A dropped line only goes once nothing is recorded against it.
        foreach (ExamPaper paper in existing.Where(s => papers.All(p => p.SubjectId != s.SubjectId)))
        {
            // One paper with marks or seats stops the whole save, and the message is returned
            // before SaveChanges, so none of the adds or changes above are stored either.
            if (await context.Marks.AnyAsync(m => m.ExamPaperId == paper.Id, cancellationToken) || await context.HallSeats.AnyAsync(h => h.ExamPaperId == paper.Id, cancellationToken))
            {
                string subjectName = await context.Subjects.AsNoTracking().Where(s => s.Id == paper.SubjectId).Select(s => s.Name).FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
                return $"The {subjectName} paper already has marks or seats - it cannot be removed from the schedule.";
            }
            context.ExamPapers.Remove(paper);
        }

        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    /// <summary>
    /// Type marks for one paper's batch. Rows come as (student, marks, absent, remarks);
    /// absent wins over a typed number. Null is success, else the message to show.
    /// </summary>
    public static async Task<string?> SaveMarksAsync(
        EducationDbContext context, int paperId,
        IReadOnlyList<(int StudentId, decimal? Marks, bool Absent, string Remarks)> rows,
        CancellationToken cancellationToken = default)
    {
        ExamPaper? paper = await context.ExamPapers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == paperId, cancellationToken);
        if (paper is null) return "Pick the paper.";
        // The maximum itself is allowed; a negative number is rejected.
        if (rows.Any(r => !r.Absent && r.Marks is { } m && (m < 0 || m > paper.MaxMarks))) return $"Marks must be between 0 and {paper.MaxMarks:0.##}.";

        List<int> ids = rows.Select(r => r.StudentId).ToList();
        Dictionary<int, StudentMark> marks = await context.Marks.Where(m => m.ExamPaperId == paperId && ids.Contains(m.StudentId)).ToDictionaryAsync(m => m.StudentId, cancellationToken);

        foreach ((int studentId, decimal? typed, bool absent, string remarks) in rows)
        {
            if (!marks.TryGetValue(studentId, out StudentMark? mark))
            {
                // A student with no stored mark and a blank, non-absent row gets no row at all. A
                // stored mark that is blanked stays, with null marks.
                if (typed is null && !absent) continue;
                mark = context.Marks.Add(new StudentMark { ExamPaperId = paperId, StudentId = studentId }).Entity;
            }
            mark.IsAbsent = absent;
            // Absent clears any typed number, so a mark over the maximum on an absent row passes
            // the range check and is then thrown away.
            mark.MarksObtained = absent ? null : typed;
            mark.Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks.Trim();
        }

        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    /// <summary>
    /// The results of a class in one examination: every paper its subject has, each mark,
    /// the total, grade and pass/fail. A student not yet fully marked is shown as pending.
    /// </summary>
    public static async Task<List<StudentResult>> ResultsAsync(
        EducationDbContext context, int examId, int classId, CancellationToken cancellationToken = default)
    {
        List<ExamPaper> papers = await context.ExamPapers.AsNoTracking().Include(p => p.Subject)
            .Where(p => p.ExamId == examId && p.ClassId == classId).OrderBy(p => p.SortOrder).ThenBy(p => p.ExamDate).ToListAsync(cancellationToken);
        if (papers.Count == 0) return [];

        List<int> paperIds = papers.Select(p => p.Id).ToList();
        List<StudentMark> marks = await context.Marks.AsNoTracking().Where(m => paperIds.Contains(m.ExamPaperId)).ToListAsync(cancellationToken);
        List<int> markedIds = marks.Select(m => m.StudentId).Distinct().ToList();
        DateTime lastPaper = papers.Max(p => p.ExamDate).Date;

        // The class's studying students and anyone marked in its papers; of those, the marked
        // ones and the ones admitted no later than the examination's last paper.
        List<Student> students = (await context.Students.AsNoTracking().Include(s => s.Class).Include(s => s.Section)
            .Where(s => (s.ClassId == classId && s.Status == StudentStatus.Studying) || markedIds.Contains(s.Id)).ToListAsync(cancellationToken))
            .Where(s => markedIds.Contains(s.Id) || s.AdmissionDate.Date <= lastPaper).ToList();
        List<GradeBand> bands = await GradeBandsAsync(context, cancellationToken);

        List<StudentResult> built = students.Select(student =>
        {
            List<PaperMark> result = papers.Select(p =>
            {
                StudentMark? mark = marks.FirstOrDefault(m => m.ExamPaperId == p.Id && m.StudentId == student.Id);
                return new PaperMark(p.Id, p.Subject?.Name ?? string.Empty, p.MaxMarks, p.PassingMarks, mark?.MarksObtained, mark?.IsAbsent ?? false);
            }).ToList();
            StudentResult row = new(student, result, string.Empty);
            GradeBand? grade = row.Complete ? GradeOf(row.Percent, bands) : null;
            // Grades are given only once every paper is marked. A student who fails any paper gets
            // "F" whatever the percentage, and "-" marks one still pending or a percentage below
            // every band.
            return row with { Grade = row.Complete ? (row.Passed ? grade?.Grade ?? "-" : "F") : "-", GradeRemark = row.Complete && row.Passed ? grade?.Remark : null };
        }).ToList();

        // Ranked by the total among those whose every paper is marked and cleared; the
        // rest, pending or failing, by total and then name underneath.
        List<StudentResult> complete = built.Where(r => r.Complete && r.Passed).OrderByDescending(r => r.Total).ThenBy(r => r.Student.Name).ToList();
        List<StudentResult> ranked = new();
        for (int i = 0; i < complete.Count; i++)
            ranked.Add(complete[i] with { Rank = i > 0 && complete[i].Total == complete[i - 1].Total ? ranked[i - 1].Rank : i + 1 });
        ranked.AddRange(built.Where(r => !r.Complete || !r.Passed).OrderByDescending(r => r.Total).ThenBy(r => r.Student.Name));
        return ranked;
    }

    /// <summary>One student's result in an examination.</summary>
    public static async Task<StudentResult?> ResultOfAsync(EducationDbContext context, int examId, int studentId, CancellationToken cancellationToken = default)
    {
        // The class comes from the student's marks in this examination first, so a promoted
        // student still shows with the class they sat it in; the current class is the fallback
        // only when they have no mark.
        int? classId = await context.Marks.AsNoTracking().Where(m => m.StudentId == studentId && m.ExamPaper.ExamId == examId).Select(m => (int?)m.ExamPaper.ClassId).FirstOrDefaultAsync(cancellationToken)
            ?? await context.Students.AsNoTracking().Where(s => s.Id == studentId).Select(s => (int?)s.ClassId).FirstOrDefaultAsync(cancellationToken);
        return classId is null ? null : (await ResultsAsync(context, examId, classId.Value, cancellationToken)).FirstOrDefault(r => r.Student.Id == studentId);
    }

    /// <summary>
    /// The examination whose results decide promotion from a class: the newest final or
    /// annual examination of the year with papers for the class. Failing that, the newest
    /// published examination of the year the class has marks in, with the flag set when found.
    /// </summary>
    public static async Task<(Exam? Exam, bool Entrance)> PromotionExamAsync(EducationDbContext context, int yearId, int classId, CancellationToken cancellationToken = default)
    {
        Exam? theClass = await context.Exams.AsNoTracking().Where(e => e.AcademicYearId == yearId && (e.IsFinal || e.ExamType == ExamType.Annual) && e.Papers.Any(p => p.ClassId == classId)).OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id).FirstOrDefaultAsync(cancellationToken);
        if (theClass is not null) return (theClass, false);
        // The marked exam ids are taken from every year; the year filter is applied in the next
        // query.
        List<int> marked = await context.Marks.AsNoTracking().Where(m => m.ExamPaper.ClassId == classId).Select(m => m.ExamPaper.ExamId).Distinct().ToListAsync(cancellationToken);
        Exam? published = await context.Exams.AsNoTracking().Where(e => e.AcademicYearId == yearId && e.IsPublished && marked.Contains(e.Id)).OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id).FirstOrDefaultAsync(cancellationToken);
        // The flag is true only when the fallback found an examination; it stays false for a final
        // or annual one and when nothing is found.
        return (published, published is not null);
    }

    // ----- Exam halls ---------------------------------------------------------

    /// <summary>A student's roll, for the halls and the marks both: their own, or else their serial.</summary>
    public static string RollOf(Student student) => string.IsNullOrWhiteSpace(student.RollNumber) ? student.SerialNumber : student.RollNumber;

    /// <summary>
    /// Hand out the halls of one day and session: the students of every class sitting it, each
    /// class in roll order, into the halls in the order picked. Replaces what is taken for the
    /// day and the session - the day's other session stays, so either session may be taken
    /// first. The problem is null on success; otherwise the message to show.
    /// </summary>
    public static async Task<(int Seated, string? Problem)> AllocateAsync(
        EducationDbContext context, int examId, DateTime date, ExamSession session,
        IReadOnlyList<int> roomIds, bool mixClasses, CancellationToken cancellationToken = default)
    {
        // Dates are stored without their time, so the time is cut off here to make the equality
        // queries match.
        date = date.Date;
        List<ExamPaper> papers = await context.ExamPapers.AsNoTracking().Include(p => p.Class)
            .Where(p => p.ExamId == examId && p.ExamDate == date && p.Session == session).OrderBy(p => p.Class.Level).ThenBy(p => p.Class.Code).ToListAsync(cancellationToken);
        if (papers.Count == 0) return (0, $"No paper of this examination is on {date:dd-MMM-yyyy}, {ExamRules.Label(session)}.");

        // The halls are put back in the order the ids were picked, since the database returns them
        // in no set order. An id that matches no room is simply dropped.
        List<Room> rooms = (await context.Rooms.AsNoTracking().Where(r => roomIds.Contains(r.Id)).ToListAsync(cancellationToken)).OrderBy(r => roomIds.ToList().IndexOf(r.Id)).ToList();
        if (rooms.Count == 0) return (0, "Pick at least one hall.");
        if (rooms.FirstOrDefault(r => r.ExamCapacity <= 0) is { } unplanned) return (0, $"{unplanned.Name} has no seating layout - type its rows and columns under Rooms and Halls.");

        List<int> classIds = papers.Select(p => p.ClassId).ToList();
        List<Student> students = await context.Students.AsNoTracking().Where(s => classIds.Contains(s.ClassId) && s.Status == StudentStatus.Studying).ToListAsync(cancellationToken);
        List<(ExamPaper Paper, Queue<Student> Students)> queues = papers
            .Select(p => (Paper: p, Students: new Queue<Student>(students.Where(s => s.ClassId == p.ClassId).OrderBy(s => RollOf(s).Length).ThenBy(RollOf).ThenBy(s => s.Id))))
            .Where(q => q.Students.Count > 0).ToList();
        int candidates = queues.Sum(q => q.Students.Count);
        if (candidates == 0) return (0, "The classes sitting this session have no students on their rolls.");
        int capacity = rooms.Sum(r => r.ExamCapacity);
        // The capacity check comes before any seat is built, so a hall set that is too small
        // changes nothing: the old seating for the session stays as it was.
        if (capacity < candidates) return (0, $"The halls picked seat {capacity}, but {candidates} candidates sit this session - add a hall for {candidates - capacity} more.");

        // Walk the halls row by row, column by column: without mixing, one class fills the
        // seats before the next; with mixing, the classes alternate by row and column. Each
        // student takes that seat's number, row and column for the day.
        List<HallSeat> seats = [];
        foreach (Room room in rooms)
        {
            int number = 0;
            // The loop stops as soon as every queue is empty, so the last hall may be only partly
            // filled; the numbering restarts at 1 in each hall.
            for (int row = 1; row <= room.SeatRows && queues.Any(q => q.Students.Count > 0); row++)
                for (int column = 1; column <= room.SeatColumns && queues.Any(q => q.Students.Count > 0); column++)
                {
                    (ExamPaper Paper, Queue<Student> Students) queue = mixClasses && queues.Count > 1
                        ? queues[(row + column) % queues.Count]
                        : queues.First(q => q.Students.Count > 0);
                    // With mixing, the slot picked by (row + column) may belong to a class already
                    // emptied; the seat then goes to the class with the most left, so no seat is
                    // skipped while others wait. Example with two classes: row 1, column 1 gives
                    // index 0, column 2 gives index 1, alternating across a row and shifting by
                    // one on the next row.
                    if (queue.Students.Count == 0) queue = queues.OrderByDescending(q => q.Students.Count).First();
                    Student student = queue.Students.Dequeue();
                    seats.Add(new HallSeat { ExamId = examId, ExamDate = date, Session = session, RoomId = room.Id, StudentId = student.Id, ExamPaperId = queue.Paper.Id, SeatNumber = ++number, SeatRow = row, SeatColumn = column });
                }
        }

        // What is taken for this day and session goes; the day's other session stays.
        List<HallSeat> taken = await context.HallSeats.Where(h => h.ExamId == examId && h.ExamDate == date && h.Session == session).ToListAsync(cancellationToken);
        // The old seats are removed and saved before the new ones are added, in two saves. If the
        // second save fails, the session is left with no seats at all.
        context.HallSeats.RemoveRange(taken);
        await context.SaveChangesAsync(cancellationToken);

        context.HallSeats.AddRange(seats);
        await context.SaveChangesAsync(cancellationToken);
        return (seats.Count, null);
    }

    /// <summary>The halls one day's session was handed out to, by hall and then seat number.</summary>
    public static async Task<List<HallSeat>> SeatsAsync(EducationDbContext context, int examId, DateTime date, ExamSession session, CancellationToken cancellationToken = default)
        => await context.HallSeats.AsNoTracking().Include(h => h.Room).Include(h => h.Student).ThenInclude(s => s.Class).Include(h => h.ExamPaper).ThenInclude(p => p.Subject)
            .Where(h => h.ExamId == examId && h.ExamDate == date.Date && h.Session == session).OrderBy(h => h.Room.Code).ThenBy(h => h.SeatNumber).ToListAsync(cancellationToken);

    /// <summary>The day's halls for the notice: one line per hall and class, with the first and last roll and the count.</summary>
    public static List<HallNoticeLine> NoticeLines(IEnumerable<HallSeat> seats)
        => seats.Where(s => s.Room is not null && s.Student is not null)
            .GroupBy(s => new { s.RoomId, ClassId = s.Student!.ClassId })
            .Select(g =>
            {
                // The shortest roll comes first here too, matching the seating order, so the first
                // and last rolls bound the hall's range.
                List<string> rolls = g.Select(s => RollOf(s.Student!)).OrderBy(r => r.Length).ThenBy(r => r).ToList();
                HallSeat first = g.First();
                return new HallNoticeLine(first.Room!, first.Student!.Class?.Name ?? string.Empty, first.ExamPaper?.Subject?.Name ?? string.Empty, rolls[0], rolls[^1], rolls.Count);
            })
            .OrderBy(l => l.Room.Code).ThenBy(l => l.ClassName)
            .ToList();
}
