/*
 * Seeds demo school data: exams with a paper timetable per class, random marks and attendance,
 * certificates and library loans. SeedScope's helpers share its context, classes (keyed by level),
 * rng, periodRng, settings and rooms, and hand each new entity to lnp with a serial key and
 * prefix. The small LevelScope, PaperScope and EntryScope classes hold one value each for their
 * lambdas. EntryScope.SaveAsync numbers, stamps and saves one entity per call.
 */
using Best.Core.Entry;
using Education.Data;
using Education.Models;
using Education.Services;

namespace Best.Demo;

public static partial class EducationDemoSeeder
{
    private sealed partial class SeedScope
    {
        // an exam with its papers scheduled per class, one subject a day, Sundays skipped
        internal async Task<Exam> ExamAsync(string name, ExamType type, DateTime start, decimal fee, bool published)
        {
            // EndDate is always start plus eight days, however many papers the classes have.
            Exam exam = await lnp(new Exam
            {
                Name = name,
                AcademicYearId = year.Id,
                ExamType = type,
                StartDate = start,
                EndDate = start.AddDays(8),
                ExamFee = fee,
                IsPublished = published,
            }, "EduExam", "EX");

            foreach (SchoolClass schoolClass in classes.Values)
            {
                // Every class restarts at the exam's start date, so classes sit their papers on
                // the same days, in subject SortOrder.
                DateTime date = start;
                var papers = new List<ExamPaper>();
                foreach (ClassSubject subject in schoolClass.Subjects.OrderBy(s => s.SortOrder))
                {
                    // The date moves one day per paper, so this skips at most one day. Example:
                    // starting on a Saturday, three subjects fall on Saturday, Monday and Tuesday.
                    while (date.DayOfWeek == DayOfWeek.Sunday)
                        date = date.AddDays(1);

                    // Levels up to 10 sit at 10:00 in the morning and higher levels at 14:00 in
                    // the afternoon.
                    papers.Add(new ExamPaper
                    {
                        SubjectId = subject.SubjectId,
                        ExamDate = date,
                        Session = schoolClass.Level <= 10 ? ExamSession.Morning : ExamSession.Afternoon,
                        StartTime = schoolClass.Level <= 10 ? "10:00" : "14:00",
                        DurationMinutes = 150,
                        MaxMarks = 100,
                        PassingMarks = 35,
                    });
                    date = date.AddDays(1);
                }

                await ExamRules.SaveScheduleAsync(context, exam.Id, schoolClass.Id, papers);
            }

            return exam;
        }

        // a student's mark around a stable per-student baseline; now and then the student is absent
        internal (int StudentId, decimal? Marks, bool Absent, string? Remarks) MarksFor(Student s)
        {
            // The modulo binds before the addition, giving 45 to 94. Example: Id 3 gives 111 % 50
            // = 11, a baseline of 56, and marks of 44 to 68.
            int baseline = 45 + s.Id * 37 % 50;
            int marks = Math.Clamp(baseline + rng.Next(-12, 13), 18, 99);
            // The mark is drawn before the absence roll, so each student always uses two rng
            // draws. The chance of being absent is 1 in 60.
            bool absent = rng.Next(60) == 0;
            decimal? mark = absent ? null : marks;
            return (s.Id, mark, absent, null);
        }

        // a certificate issued through the same rules the screens use; skipped when the rules object
        internal async Task CertificateAsync(CertificateKind kind, Student student, Exam? exam, DateTime date, Action<Certificate>? fill = null)
        {
            // Any problem skips the certificate silently.
            string? problem = await CertificateRules.ProblemAsync(context, kind, student.Id, exam?.Id, 0);
            if (problem != null)
                return;

            (string key, string prefix) = EducationSerials.For(kind);
            var certificate = new Certificate
            {
                Kind = kind,
                StudentId = student.Id,
                ExamId = exam?.Id,
                IssueDate = date,
                ClassName = classes.Values.First(c => c.Id == student.ClassId).Name,
                IssuedBy = lnh.user,
            };
            // fill runs before lnp, so the caller's changes are included in the saved certificate,
            // and ApplyTransferAsync then gets that certificate.
            fill?.Invoke(certificate);
            await lnp(certificate, key, prefix);
            await CertificateRules.ApplyTransferAsync(context, certificate);
        }

        internal bool InClassTen(Student s) => s.ClassId == classes[10].Id;

        internal bool InClassNine(Student s) => s.ClassId == classes[9].Id;

        // a library loan dated back from today, with its fine worked out by the library rules
        internal async Task BookIssueAsync(Book book, Student student, int issuedAgo, int? returnedAgo, bool lost = false, bool paid = false)
        {
            // Example: issuedAgo 20 with 14 loan days gives an issue 20 days ago and a due date 6
            // days ago.
            var issue = new BookIssue
            {
                BookId = book.Id,
                StudentId = student.Id,
                IssueDate = lnh.today.AddDays(-issuedAgo),
                DueDate = lnh.today.AddDays(-issuedAgo + settings.LibraryLoanDays),
                ReturnDate = returnedAgo is int days ? lnh.today.AddDays(-days) : null,
                Status = lost ? BookIssueStatus.Lost : BookIssueStatus.Issued,
            };

            LibraryRules.Apply(issue, book.Price, settings, lnh.today);
            // This is read after Apply, so a paid flag with a zero fine leaves the loan unpaid.
            issue.FinePaid = paid && issue.FineAmount > 0;
            if (issue.FinePaid)
            {
                // An unreturned loan, such as a lost one, is paid today.
                issue.FinePaidOn = issue.ReturnDate ?? lnh.today;
                issue.FinePayMode = PayMode.Cash;
            }

            await lnp(issue, "EduBookIssue", "BI");
        }

        internal bool InTenA(Student s) => s.ClassId == classes[10].Id && s.SectionId == tenA.Id;

        internal (int StudentId, AttendanceStatus Status) AttendanceFor(Student s)
        {
            // periodRng is used here, apart from rng. Rolls 0 to 6 are absent (7%), 7 to 10 are
            // late (4%) and the rest are present.
            int roll = periodRng.Next(100);
            return (s.Id, roll < 7 ? AttendanceStatus.Absent : roll < 11 ? AttendanceStatus.Late : AttendanceStatus.Present);
        }
    }

    private sealed class LevelScope
    {
        public int level;
        public SeedScope scope = null!;

        /// <summary>
        /// The room index cycles through four rooms. Example: level 10, index 3 gives (1 + 3) % 4 =
        /// room 0.
        /// </summary>
        internal Section NewSection(string name, int index) => new Section
        {
            Name = name,
            Capacity = 40,
            RoomId = scope.rooms[(level - 9 + index) % 4].Id,
            SortOrder = index + 1,
        };
    }

    private sealed class PaperScope
    {
        public ExamPaper paper = null!;

        internal bool SitsPaper(Student s) => s.ClassId == paper.ClassId;
    }

    private sealed class EntryScope
    {
        public string user = null!;
        public EducationDbContext context = null!;
        public DateTime now;

        // numbers, stamps and saves an entry
        internal async Task<T> SaveAsync<T>(T entity, string key, string prefix) where T : EduEntity
        {
            // The serial is taken before the save, and each entity is saved by itself.
            entity.SerialNumber = await SerialNumbers.NextAsync(context, key, prefix);
            entity.CreatedUtc = now;
            entity.CreatedBy = user;
            context.Add(entity);
            await context.SaveChangesAsync();
            return entity;
        }
    }
}
