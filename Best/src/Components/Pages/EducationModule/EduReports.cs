/*
 * Builds the school's printable documents. Each public method loads one record and its related
 * rows with AsNoTracking, so nothing read here is saved back. It turns the record into header
 * fields, table rows, a footer line and free-text sections, then hands them to
 * DevelopmentReportBuilder.Create. Each returns null when the record, or an entity the document
 * cannot do without, is missing, so callers must handle null. Report cards and mark sheets share
 * MarkColumns, MarkRows and ResultFooter. Every certificate kind goes through Build, which gives
 * them one subtitle and file-name pattern. Results, seats and labels come from ExamRules, FeeRules
 * and CertificateRules.
 */
using System.Collections;
using Education.Data;
using Education.Models;
using Education.Services;
using HumanResource.Reports.Development;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>Makes the printable documents of the school - fee invoices, receipts, no-due certificates, report cards, hall allocation and certificates - as XtraReport documents ready for the viewer, through DevelopmentReportBuilder.</summary>
public static class EduReports {
	/// <summary>
	/// Shared by the transfer certificate and the mark sheet. The report card writes its own line
	/// with an extra Parent slot.
	/// </summary>
	private const string Signatures = "Class teacher: ____________________          Head of the institution: ____________________";

	/// <summary>
	/// Only the brand fields, title and subtitle are set here. The invoice, receipt and no-due
	/// methods copy these properties one by one into a fuller Options, so a property added here
	/// must also be copied there or it will be lost.
	/// </summary>
	private static DevelopmentReportBuilder.Options Head(ReportBrand brand, string title, string subtitle) => new() { Organisation = brand.Organisation, Tagline = brand.AddressAndContact, BrandColor = brand.BrandColor, BandPicturePath = brand.BandPicturePath, Title = title, Subtitle = subtitle };

	/// <summary>
	/// The single place the student's class text is read. Certificates prefer the class name stored
	/// on the certificate and fall back to this.
	/// </summary>
	private static string ClassOf(Student s) => s.ClassAndSection;

	/// <summary>A fee invoice: Who, what period, the lines, the totals and the status.</summary>
	public static async Task<DevExpress.XtraReports.UI.XtraReport?> InvoiceAsync(EducationDbContext db, int id, ReportBrand brand, DateTime today) {
		// The student is included twice, once for Class and once for Section, because each
		// ThenInclude path needs its own Include. The fee lines come with their category for the
		// fallback name.
		FeeInvoice? invoice = await db.FeeInvoices.AsNoTracking()
			.Include(i => i.Student).ThenInclude(s => s.Class).Include(i => i.Student).ThenInclude(s => s.Section)
			.Include(i => i.AcademicYear).Include(i => i.Lines).ThenInclude(l => l.FeeCategory)
			.FirstOrDefaultAsync(i => i.Id == id);
		// An unknown id gives null rather than an empty document.
		if (invoice == null) return null;

		// Lines are ordered by SortOrder first, and the Select index then numbers them from 1. For
		// example, lines with SortOrder 5 and 2 print as "1" for the SortOrder 2 line and "2" for
		// the other. The fee text falls back from Description to the category name to empty. A
		// zero concession prints blank, not "0.00". N2 follows the current culture, so 1500 prints
		// as "1,500.00" under a comma-grouping culture.
		List<FeeRow> rows = invoice.Lines.OrderBy(l => l.SortOrder).Select((l, n) => new FeeRow((n + 1).ToString(), l.Description ?? l.FeeCategory?.Name ?? string.Empty, l.Amount.ToString("N2"), l.Concession == 0 ? string.Empty : l.Concession.ToString("N2"), l.Net.ToString("N2"))).ToList();
		// The late fee actually charged. FineAmount 100 with FineWaived 40 gives 60, printed as
		// "Late fee 60.00". Zero or a negative result leaves the late-fee segment out of the
		// footer.
		decimal fine = invoice.FineAmount - invoice.FineWaived;

		// Built only so its values can be copied into the fuller Options below.
		DevelopmentReportBuilder.Options head = Head(brand, "Fee Invoice", $"{invoice.SerialNumber} - {invoice.InvoiceDate:dd MMM yyyy}");
		// In the footer, the concession and late-fee segments appear only when positive, while
		// NET, Received and BALANCE always appear. For the status, Cancelled wins over Overdue.
		// Overdue is judged against the passed-in date, not the clock. Any other status is worded
		// by FeeStatus. A missing student leaves the display name as the serial number followed by
		// "_".
		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options {
			Organisation = head.Organisation, Tagline = head.Tagline, BrandColor = head.BrandColor, BandPicturePath = head.BandPicturePath, Title = head.Title, Subtitle = head.Subtitle,
			Fields = new[] { new ReportField("Invoice No", invoice.SerialNumber), new ReportField("Date", invoice.InvoiceDate.ToString("dd-MMM-yyyy")), new ReportField("Student", invoice.Student?.Name), new ReportField("Admission No", invoice.Student?.SerialNumber), new ReportField("Class", invoice.Student == null ? null : ClassOf(invoice.Student)), new ReportField("Academic year", invoice.AcademicYear?.Name), new ReportField("For", invoice.Period), new ReportField("Due date", invoice.DueDate.ToString("dd-MMM-yyyy")) },
			TableHeading = "Fees",
			Columns = new[] { new ReportColumn("No", "#", 0.4f), new ReportColumn("Fee", "Fee", 4.6f), new ReportColumn("Amount", "Amount", 1.4f, Right: true), new ReportColumn("Concession", "Concession", 1.4f, Right: true), new ReportColumn("Net", "Net", 1.4f, Right: true) },
			Rows = rows,
			Footer = $"Total {invoice.TotalAmount:N2}" + (invoice.ConcessionAmount > 0 ? $"     Concession {invoice.ConcessionAmount:N2}" : string.Empty) + (fine > 0 ? $"     Late fee {fine:N2}" : string.Empty) + $"     NET {invoice.NetAmount:N2}     Received {invoice.PaidAmount:N2}     BALANCE {invoice.Balance:N2}",
			Sections = new[] { new ReportSection("Status", invoice.Status == InvoiceStatus.Cancelled ? "Cancelled" : invoice.IsOverdue(today) ? "Overdue" : FeeStatus(invoice.Status)), new ReportSection("Notes", invoice.Notes) },
			DisplayName = invoice.SerialNumber + "_" + invoice.Student?.Name
		});
	}

	/// <summary>The status worded for people.</summary>
	public static string FeeStatus(InvoiceStatus status) => status == InvoiceStatus.PartlyPaid ? "Partly paid" : status.ToString();

	/// <summary>A fee receipt: the amount in words, against which invoice, how taken, and a cancelled one marked as such.</summary>
	public static async Task<DevExpress.XtraReports.UI.XtraReport?> ReceiptAsync(EducationDbContext db, int id, ReportBrand brand) {
		// Only the receipt's own invoice is loaded with its lines; the academic year is not needed
		// here.
		FeeReceipt? receipt = await db.FeeReceipts.AsNoTracking()
			.Include(r => r.Student).ThenInclude(s => s.Class).Include(r => r.Student).ThenInclude(s => s.Section)
			.Include(r => r.FeeInvoice).ThenInclude(i => i.Lines).ThenInclude(l => l.FeeCategory)
			.FirstOrDefaultAsync(r => r.Id == id);
		// An unknown id gives null.
		if (receipt == null) return null;

		// A receipt without an invoice still prints, with an empty table, no footer and no
		// "Against invoice" value.
		FeeInvoice? invoice = receipt.FeeInvoice;
		// Builds the same rows as InvoiceAsync, so a change to the row format must be made in both
		// places. The empty list stands in when there is no invoice, so OrderBy has something to
		// run on.
		List<FeeRow> rows = (invoice?.Lines ?? new List<FeeInvoiceLine>()).OrderBy(l => l.SortOrder).Select((l, n) => new FeeRow((n + 1).ToString(), l.Description ?? l.FeeCategory?.Name ?? string.Empty, l.Amount.ToString("N2"), l.Concession == 0 ? string.Empty : l.Concession.ToString("N2"), l.Net.ToString("N2"))).ToList();

		// A cancelled receipt keeps its layout and only changes its title. The Notes section
		// further down also switches to the cancel reason.
		DevelopmentReportBuilder.Options head = Head(brand, receipt.IsCancelled ? "Fee Receipt (Cancelled)" : "Fee Receipt", $"{receipt.SerialNumber} - {receipt.ReceiptDate:dd MMM yyyy}");
		// "Against invoice" adds " - period" only when the invoice has a period. "By" is the
		// payment-mode label, with the reference in brackets when it is not blank. The amount
		// section puts the N2 figure in a sentence, so 2500 prints as "Rupees 2,500.00 only."
		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options {
			Organisation = head.Organisation, Tagline = head.Tagline, BrandColor = head.BrandColor, BandPicturePath = head.BandPicturePath, Title = head.Title, Subtitle = head.Subtitle,
			Fields = new[] { new ReportField("Receipt No", receipt.SerialNumber), new ReportField("Date", receipt.ReceiptDate.ToString("dd-MMM-yyyy")), new ReportField("Student", receipt.Student?.Name), new ReportField("Admission No", receipt.Student?.SerialNumber), new ReportField("Class", receipt.Student == null ? null : ClassOf(receipt.Student)), new ReportField("Against invoice", invoice == null ? null : invoice.SerialNumber + (invoice.Period == null ? string.Empty : " - " + invoice.Period)), new ReportField("Received", receipt.Amount.ToString("N2")), new ReportField("By", FeeRules.Label(receipt.PaymentMode) + (string.IsNullOrWhiteSpace(receipt.PaymentReference) ? string.Empty : " (" + receipt.PaymentReference + ")")) },
			TableHeading = "The invoice",
			Columns = new[] { new ReportColumn("No", "#", 0.4f), new ReportColumn("Fee", "Fee", 4.6f), new ReportColumn("Amount", "Amount", 1.4f, Right: true), new ReportColumn("Concession", "Concession", 1.4f, Right: true), new ReportColumn("Net", "Net", 1.4f, Right: true) },
			Rows = rows,
			Footer = invoice == null ? null : $"Invoice net {invoice.NetAmount:N2}     Received so far {invoice.PaidAmount:N2}     Balance {invoice.Balance:N2}",
			Sections = new[] { new ReportSection("Amount received", $"Rupees {receipt.Amount:N2} only."), new ReportSection("Notes", receipt.IsCancelled ? "CANCELLED: " + receipt.CancelReason : receipt.Notes), new ReportSection("Signature", "Received by: ____________________") },
			DisplayName = receipt.SerialNumber + "_" + receipt.Student?.Name
		});
	}

	/// <summary>A no-due certificate's report document.</summary>
	public static async Task<DevExpress.XtraReports.UI.XtraReport?> NoDueAsync(EducationDbContext db, int id, ReportBrand brand) {
		// The student is loaded with class and section for the class text in the statement.
		NoDueCertificate? certificate = await db.NoDueCertificates.AsNoTracking().Include(n => n.Student).ThenInclude(s => s.Class).Include(n => n.Student).ThenInclude(s => s.Section).FirstOrDefaultAsync(n => n.Id == id);
		// A missing certificate and a certificate without a student both lead to the null return
		// below.
		Student? student = certificate?.Student;
		// Past this point the certificate is known to exist, which is why it is dereferenced with
		// ! in the statement.
		if (student == null) return null;

		// The set-off sentence is added only when DuesAdjusted is positive. For example, 350 with
		// the note "library fine" adds "Dues of 350.00 (library fine) were set off against the
		// caution deposit."
		string statement = $"This is to certify that {student.Name} (admission number {student.SerialNumber}, {ClassOf(student)}) has no dues to the institution as on {certificate!.IssueDate:dd MMMM yyyy}: "
			+ "no fees are outstanding, no library book is to be returned, and no fine is unpaid."
			+ (certificate.DuesAdjusted > 0 ? $" Dues of {certificate.DuesAdjusted:N2} ({certificate.DuesNote}) were set off against the caution deposit." : string.Empty);

		// The subtitle pairs the serial number with the issue date, as the fee documents do.
		DevelopmentReportBuilder.Options head = Head(brand, "No Due Certificate", $"{certificate.SerialNumber} - {certificate.IssueDate:dd MMM yyyy}");
		// No table heading, columns or rows are set, so the document has fields and sections only.
		// The signature line has slots for Accounts and Library as well as the head.
		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options {
			Organisation = head.Organisation, Tagline = head.Tagline, BrandColor = head.BrandColor, BandPicturePath = head.BandPicturePath, Title = head.Title, Subtitle = head.Subtitle,
			Fields = new[] { new ReportField("Certificate No", certificate.SerialNumber), new ReportField("Date", certificate.IssueDate.ToString("dd-MMM-yyyy")), new ReportField("Student", student.Name), new ReportField("Admission No", student.SerialNumber) },
			Sections = new[] { new ReportSection("Certificate", statement), new ReportSection("Remarks", certificate.Remarks), new ReportSection("Signatures", "Accounts: ____________________     Library: ____________________     Head of the institution: ____________________") },
			DisplayName = certificate.SerialNumber + "_" + student.Name
		});
	}

	/// <summary>A result's report card.</summary>
	public static async Task<DevExpress.XtraReports.UI.XtraReport?> ReportCardAsync(EducationDbContext db, int examId, int studentId, ReportBrand brand) {
		// The academic year is included only for the subtitle.
		Exam? exam = await db.Exams.AsNoTracking().Include(e => e.AcademicYear).FirstOrDefaultAsync(e => e.Id == examId);
		// The result is looked up only when the exam exists.
		StudentResult? result = exam == null ? null : await ExamRules.ResultOfAsync(db, examId, studentId);
		// Either one missing gives null, so a student with no result for the exam gets no card.
		if (exam == null || result == null) return null;
		Student student = result.Student;

		// The brand is copied directly instead of through Head. A missing academic year leaves the
		// subtitle ending in " - ". In the marks rows, "Absent" wins, then "-" when no marks are
		// entered, then Pass or Fail. The footer prints "0.##" figures, so 72.50 shows as "72.5"
		// and 80 as "80", and it adds the rank only when there is one.
		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options {
			Organisation = brand.Organisation, Tagline = brand.AddressAndContact, BrandColor = brand.BrandColor, BandPicturePath = brand.BandPicturePath,
			Title = "Report Card", Subtitle = exam.Name + " - " + exam.AcademicYear?.Name,
			Fields = new[] { new ReportField("Student", student.Name), new ReportField("Admission No", student.SerialNumber), new ReportField("Class", ClassOf(student)), new ReportField("Roll No", student.RollNumber), new ReportField("Examination", exam.Name), new ReportField("Result", result.ResultText) },
			TableHeading = "Marks",
			Columns = MarkColumns,
			Rows = MarkRows(result),
			Footer = ResultFooter(result),
			Sections = new[] { new ReportSection("Remarks", result.GradeRemark), new ReportSection("Signatures", "Class teacher: ____________________          Head of the institution: ____________________          Parent: ____________________") },
			DisplayName = "ReportCard_" + exam.Name + "_" + student.Name
		});
	}

	/// <summary>The marks columns.</summary>
	private static readonly ReportColumn[] MarkColumns = [new ReportColumn("Subject", "Subject", 4.0f), new ReportColumn("Max", "Maximum", 1.3f, Right: true), new ReportColumn("Pass", "Pass marks", 1.3f, Right: true), new ReportColumn("Marks", "Marks", 1.3f, Right: true), new ReportColumn("Result", "Result", 1.2f)];

	/// <summary>A result as report rows.</summary>
	private static List<MarkRow> MarkRows(StudentResult? result) => (result?.Papers ?? Array.Empty<PaperMark>()).Select(p => new MarkRow(p.Subject, p.MaxMarks.ToString("0.##"), p.PassingMarks.ToString("0.##"), p.Shown, p.Absent ? "Absent" : !p.Marks.HasValue ? "-" : p.Passed ? "Pass" : "Fail")).ToList();

	/// <summary>A result's totals line.</summary>
	private static string? ResultFooter(StudentResult? result) => result == null ? null : $"Total {result.Total:0.##} / {result.MaxTotal:0.##}     {result.Percent:0.##}%     Grade {result.Grade}     {result.ResultText.ToUpperInvariant()}" + (result.Rank is int rank ? $"     Rank {rank}" : string.Empty);

	/// <summary>The declared seating for a stretch of the time-table, hall by hall, as one report for the notice boards.</summary>
	public static async Task<DevExpress.XtraReports.UI.XtraReport?> SeatingAsync(EducationDbContext db, int examId, DateTime date, ExamSession session, ReportBrand brand) {
		// Change tracking is off because the exam is needed only for its name.
		Exam? exam = await db.Exams.AsNoTracking().FirstOrDefaultAsync(e => e.Id == examId);
		// Seats are asked for only when the exam exists. Otherwise the empty list leads to the
		// null return below.
		List<HallSeat> seats = exam == null ? new List<HallSeat>() : await ExamRules.SeatsAsync(db, examId, date, session);
		// No seats for that date and session means nothing has been declared, so no document is
		// made.
		if (exam == null || seats.Count == 0) return null;

		// The Hall text carries the room's candidate count, found by counting seats with the same
		// RoomId. Three seats in a room named "R1" all get "R1 (3 candidates)". Because every row
		// of one room has the same text, grouping on this field still gives one group per room. A
		// missing student or paper leaves its cells blank.
		List<SeatRow> rows = seats.Select(s => new SeatRow(s.Room?.Name + " (" + seats.Count(x => x.RoomId == s.RoomId) + " candidates)", s.SeatNumber.ToString(), s.Student == null ? string.Empty : ExamRules.RollOf(s.Student), s.Student?.Name ?? string.Empty, s.Student?.Class?.Name ?? string.Empty, s.ExamPaper?.Subject?.Name ?? string.Empty)).ToList();
		// One notice line per entry from ExamRules.NoticeLines, joined with the platform's
		// newline. An example line is "R1: X - Maths - roll numbers 101 to 130 (30)".
		string notice = string.Join(Environment.NewLine, ExamRules.NoticeLines(seats).Select(l => $"{l.Room.Name}: {l.ClassName} - {l.Subject} - roll numbers {l.FromRoll} to {l.ToRoll} ({l.Count})"));

		// GroupField "Hall" names the SeatRow.Hall property, so rows are grouped in the order
		// SeatsAsync returned them. The display name uses the date as yyyyMMdd.
		return DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options {
			Organisation = brand.Organisation, Tagline = brand.AddressAndContact, BrandColor = brand.BrandColor, BandPicturePath = brand.BandPicturePath,
			Title = "Hall Allocation", Subtitle = $"{exam.Name} - {date:dd MMM yyyy} - {ExamRules.Label(session)}",
			Fields = new[] { new ReportField("Examination", exam.Name), new ReportField("Date", date.ToString("dd-MMM-yyyy (dddd)")), new ReportField("Session", ExamRules.Label(session)), new ReportField("Candidates", seats.Count.ToString()) },
			TableHeading = "Seating, hall by hall", GroupField = "Hall",
			Columns = new[] { new ReportColumn("Seat", "Seat", 0.8f, Right: true), new ReportColumn("Roll", "Roll No", 1.4f), new ReportColumn("Name", "Name", 3.6f), new ReportColumn("Class", "Class", 2.2f), new ReportColumn("Subject", "Subject", 2.4f) },
			Rows = rows,
			Sections = new[] { new ReportSection("Notice board", notice) },
			DisplayName = $"HallAllocation_{exam.Name}_{date:yyyyMMdd}"
		});
	}

	/// <summary>A fee invoice or receipt row, as the report decorator spells it.</summary>
	public sealed record FeeRow(string No, string Fee, string Amount, string Concession, string Net);

	/// <summary>A hall ticket's paper row.</summary>
	public sealed record PaperRow(string Subject, string Date, string Session, string Time, string Hall, string Seat);

	/// <summary>A report card's marks row, as the report decorator spells it.</summary>
	public sealed record MarkRow(string Subject, string Max, string Pass, string Marks, string Result);

	/// <summary>A hall ticket, mark statement, transfer certificate, character certificate or provisional certificate, as one report each: the heading, the person's details, the body of the certificate, and the paper's table where there is one.</summary>
	public static async Task<DevExpress.XtraReports.UI.XtraReport?> CertificateAsync(EducationDbContext db, int id, ReportBrand brand) {
		// The exam is included for hall tickets, mark sheets and provisional certificates. Other
		// kinds ignore it.
		Certificate? certificate = await db.Certificates.AsNoTracking()
			.Include(c => c.Student).ThenInclude(s => s.Class).Include(c => c.Student).ThenInclude(s => s.Section).Include(c => c.Exam)
			.FirstOrDefaultAsync(c => c.Id == id);
		// A missing certificate or a certificate without a student gives null.
		if (certificate?.Student == null) return null;
		// The title is the kind's label, shared by every branch below.
		string title = CertificateRules.Label(certificate.Kind);
		// The class stored on the certificate wins over the student's current class, so a reprint
		// keeps the class it was issued for.
		string @class = certificate.ClassName ?? ClassOf(certificate.Student);

		// The fields every kind starts with. Branches append theirs after Roll No.
		List<ReportField> fields = new() { new ReportField("Number", certificate.SerialNumber), new ReportField("Date", certificate.IssueDate.ToString("dd-MMM-yyyy")), new ReportField("Student", certificate.Student.Name), new ReportField("Admission No", certificate.Student.SerialNumber), new ReportField("Class", @class), new ReportField("Roll No", certificate.Student.RollNumber) };

		// Hall ticket: the student's papers, each with its hall and seat if one has been given.
		if (certificate.Kind == CertificateKind.HallTicket) {
			Exam? examRule = certificate.Exam;
			// Without an exam, a hall ticket falls back to a plain document with the fields and
			// remarks only.
			if (examRule == null) return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Remarks", certificate.Remarks));
			// Only papers for the student's class are listed, ordered by date and then session.
			List<ExamPaper> papers = await db.ExamPapers.AsNoTracking().Include(p => p.Subject).Where(p => p.ExamId == examRule.Id && p.ClassId == certificate.Student.ClassId).OrderBy(p => p.ExamDate).ThenBy(p => p.Session).ToListAsync();
			// Only this student's seats in this exam are loaded, with their rooms.
			List<HallSeat> seats = await db.HallSeats.AsNoTracking().Include(h => h.Room).Where(h => h.ExamId == examRule.Id && h.StudentId == certificate.Student.Id).ToListAsync();
			// Each paper is matched to a seat by ExamPaperId. An unmatched paper shows "To be
			// announced" with a blank seat. Forenoon prints as FN and any other session as AN.
			List<PaperRow> rows = papers.Select(p => { HallSeat? seat = seats.FirstOrDefault(s => s.ExamPaperId == p.Id); return new PaperRow(p.Subject?.Name ?? string.Empty, p.ExamDate.ToString("dd-MMM-yyyy (ddd)"), p.Session == ExamSession.Forenoon ? "FN" : "AN", p.StartTime ?? string.Empty, seat?.Room?.Name ?? "To be announced", seat == null ? string.Empty : seat.SeatNumber.ToString()); }).ToList();
			fields.Add(new ReportField("Examination", examRule.Name));
			// A missing date of birth passes null as the value.
			fields.Add(new ReportField("Date of birth", certificate.Student.DateOfBirth?.ToString("dd-MMM-yyyy")));
			// The instructions, remarks and signature sections follow the papers table.
			return Build(brand, title, certificate, certificate.Student, fields, "Papers", new[] { new ReportColumn("Subject", "Subject", 3.4f), new ReportColumn("Date", "Date", 2.0f), new ReportColumn("Session", "Session", 0.9f), new ReportColumn("Time", "Time", 0.9f), new ReportColumn("Hall", "Hall", 2.0f), new ReportColumn("Seat", "Seat", 0.8f, Right: true) }, rows, null, new ReportSection("Instructions", "Bring this hall ticket to every paper. Be seated 15 minutes before the paper starts. Mobile phones and written material are not allowed in the hall."), new ReportSection("Remarks", certificate.Remarks), new ReportSection("Signatures", "Candidate: ____________________          Head of the institution: ____________________"));
		}

		// Transfer certificate: identity, admission and leaving details, and a certifying
		// statement.
		if (certificate.Kind == CertificateKind.TransferCertificate) {
			fields.Add(new ReportField("Date of birth", certificate.Student.DateOfBirth?.ToString("dd-MMM-yyyy")));
			// The father's name is used when set, otherwise the guardian's.
			fields.Add(new ReportField("Father / guardian", certificate.Student.FatherName ?? certificate.Student.GuardianName));
			fields.Add(new ReportField("Date of admission", certificate.Student.AdmissionDate.ToString("dd-MMM-yyyy")));
			// A missing leaving date falls back to the issue date. The statement below uses the
			// same fallback, so the two dates always agree.
			fields.Add(new ReportField("Date of leaving", (certificate.LeavingDate ?? certificate.IssueDate).ToString("dd-MMM-yyyy")));
			fields.Add(new ReportField("Class last studied", @class));
			fields.Add(new ReportField("Nationality", certificate.Student.Nationality));
			// Conduct prints "Good" only when it is null. A blank string stays blank.
			return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Reason for leaving", certificate.Reason), new ReportSection("Conduct", certificate.Conduct ?? "Good"), new ReportSection("Certificate", $"Certified that {certificate.Student.Name} was a student of this institution from {certificate.Student.AdmissionDate:dd MMMM yyyy} to {(certificate.LeavingDate ?? certificate.IssueDate):dd MMMM yyyy}, and that all dues to the institution have been cleared."), new ReportSection("Remarks", certificate.Remarks), new ReportSection("Signatures", Signatures));
		}

		// Mark sheet: the result table that a report card would show, under the certificate's
		// number.
		if (certificate.Kind == CertificateKind.MarkSheet) {
			Exam? examRule = certificate.Exam;
			// Without an exam, it falls back to fields and remarks only.
			if (examRule == null) return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Remarks", certificate.Remarks));
			// The result may be null. MarkRows then gives an empty table, and ResultFooter gives
			// no footer.
			StudentResult? result = await ExamRules.ResultOfAsync(db, examRule.Id, certificate.Student.Id);
			fields.Add(new ReportField("Examination", examRule.Name));
			fields.Add(new ReportField("Result", result?.ResultText));
			// The certificate's own remarks win over the result's grade remark.
			return Build(brand, title, certificate, certificate.Student, fields, "Marks", MarkColumns, MarkRows(result), ResultFooter(result), new ReportSection("Remarks", certificate.Remarks ?? result?.GradeRemark), new ReportSection("Signatures", Signatures));
		}

		// Conduct certificate: a blank conduct reads "good", otherwise it is trimmed and
		// lower-cased, so " Very Good " reads "very good".
		if (certificate.Kind == CertificateKind.ConductCertificate)
			return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Certificate", $"This is to certify that {certificate.Student.Name}, admission number {certificate.Student.SerialNumber}, is a student of {@class} of this institution. To the best of my knowledge the conduct and character of the student are {(string.IsNullOrWhiteSpace(certificate.Conduct) ? "good" : certificate.Conduct!.Trim().ToLowerInvariant())}."), new ReportSection("Remarks", certificate.Remarks), new ReportSection("Signature", "Head of the institution: ____________________"));

		// Provisional certificate: a statement of the exam passed, with marks when a result
		// exists.
		if (certificate.Kind == CertificateKind.ProvisionalCertificate) {
			Exam? exam = certificate.Exam;
			// Without an exam, it falls back to fields and remarks only.
			if (exam == null) return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Remarks", certificate.Remarks));
			StudentResult? result = await ExamRules.ResultOfAsync(db, exam.Id, certificate.Student.Id);
			fields.Add(new ReportField("Examination", exam.Name));
			// The result field combines the result text, percent and grade. It is null when no
			// result is found.
			fields.Add(new ReportField("Result", result == null ? null : $"{result.ResultText} - {result.Percent:0.##}% - grade {result.Grade}"));
			// With a result, the marks are added, for example "with 412 marks out of 500 (82.4%),
			// grade A." Without one, the sentence ends after the class.
			return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Certificate", $"This is to certify that {certificate.Student.Name}, admission number {certificate.Student.SerialNumber}, has passed the {exam.Name} of {@class}" + (result == null ? "." : $" with {result.Total:0.##} marks out of {result.MaxTotal:0.##} ({result.Percent:0.##}%), grade {result.Grade}.") + " This provisional certificate is issued pending the final certificate."), new ReportSection("Remarks", certificate.Remarks), new ReportSection("Signature", "Head of the institution: ____________________"));
		}

		// Any other kind gets the common fields and remarks only.
		return Build(brand, title, certificate, certificate.Student, fields, null, Array.Empty<ReportColumn>(), null, null, new ReportSection("Remarks", certificate.Remarks));
	}

	/// <summary>The one certificate's report document.</summary>
	private static DevExpress.XtraReports.UI.XtraReport Build(ReportBrand brand, string title, Certificate certificate, Student student, List<ReportField> fields, string? tableHeading, IReadOnlyList<ReportColumn> columns, IList? rows, string? footer, params ReportSection[] sections) => DevelopmentReportBuilder.Create(new DevelopmentReportBuilder.Options { Organisation = brand.Organisation, Tagline = brand.AddressAndContact, BrandColor = brand.BrandColor, BandPicturePath = brand.BandPicturePath, Title = title, Subtitle = $"{certificate.SerialNumber} - {certificate.IssueDate:dd MMM yyyy}", Fields = fields, TableHeading = tableHeading, Columns = columns, Rows = rows, Footer = footer, Sections = sections, DisplayName = certificate.SerialNumber + "_" + student.Name });

	/// <summary>A seating row as the report decorator spells it.</summary>
	public sealed record SeatRow(string Hall, string Seat, string Roll, string Name, string Class, string Subject);
}
