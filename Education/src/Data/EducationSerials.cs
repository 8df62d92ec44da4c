using Education.Models;

namespace Education.Data;

/// <summary>
/// The settled key and prefix pairs of the school's serial numbers.
/// </summary>
public static class EducationSerials
{
    /// <summary>All 38 serial keys.</summary>
    public static readonly string[] AllKeys =
    [
        AcademicYearKey, DepartmentKey, ClassKey, SubjectKey, TeacherKey, RoomKey, NoticeKey, StudentKey, ApplicationKey,
        FeeCategoryKey, FeeStructureKey, FeeInvoiceKey, FeeReceiptKey, DepositKey, NoDueKey, RefundKey,
        ExamKey, TimetableKey, HallTicketKey, MarkSheetKey, TransferCertificateKey, ConductCertificateKey, ProvisionalCertificateKey,
        RouteKey, VehicleKey, StudentTransportKey, BookKey, BookIssueKey, AssetKey, VendorKey, ParentKey,
        KitchenKey, HostelKey, HostelRoomKey, AllotmentKey, OutPassKey, VisitorKey, NewspaperKey
    ];

    /// <summary>The serial key and prefix for a certificate type.</summary>
    public static (string Key, string Prefix) For(CertificateKind kind) => kind switch
    {
        CertificateKind.HallTicket => (HallTicketKey, HallTicketPrefix),
        CertificateKind.MarkSheet => (MarkSheetKey, MarkSheetPrefix),
        CertificateKind.TransferCertificate => (TransferCertificateKey, TransferCertificatePrefix),
        CertificateKind.ConductCertificate => (ConductCertificateKey, ConductCertificatePrefix),
        _ => (ProvisionalCertificateKey, ProvisionalCertificatePrefix)
    };

    /// <summary>The serial key for the academic years.</summary>
    public const string AcademicYearKey = "EduAcademicYear";

    /// <summary>The serial prefix for the academic years.</summary>
    public const string AcademicYearPrefix = "AY";

    /// <summary>The serial key for the departments.</summary>
    public const string DepartmentKey = "EduDepartment";

    /// <summary>The serial prefix for the departments.</summary>
    public const string DepartmentPrefix = "DP";

    /// <summary>The serial key for the classes.</summary>
    public const string ClassKey = "EduClass";

    /// <summary>The serial prefix for the classes.</summary>
    public const string ClassPrefix = "CL";

    /// <summary>The serial key for the subjects.</summary>
    public const string SubjectKey = "EduSubject";

    /// <summary>The serial prefix for the subjects.</summary>
    public const string SubjectPrefix = "SB";

    /// <summary>The serial key for the teachers.</summary>
    public const string TeacherKey = "EduTeacher";

    /// <summary>The serial prefix for the teachers.</summary>
    public const string TeacherPrefix = "TR";

    /// <summary>The serial key for the rooms.</summary>
    public const string RoomKey = "EduRoom";

    /// <summary>The serial prefix for the rooms.</summary>
    public const string RoomPrefix = "RM";

    /// <summary>The serial key for the notices.</summary>
    public const string NoticeKey = "EduNotice";

    /// <summary>The serial prefix for the notices.</summary>
    public const string NoticePrefix = "NT";

    /// <summary>The serial key for the students.</summary>
    public const string StudentKey = "EduStudent";

    /// <summary>The serial prefix for the students.</summary>
    public const string StudentPrefix = "A";

    /// <summary>The serial key for the parents.</summary>
    public const string ParentKey = "EduParent";

    /// <summary>The serial prefix for the parents.</summary>
    public const string ParentPrefix = "GP";

    /// <summary>The serial key for the admission applications.</summary>
    public const string ApplicationKey = "EduApplication";

    /// <summary>The serial prefix for the admission applications.</summary>
    public const string ApplicationPrefix = "AP";

    /// <summary>The serial key for the fee categories.</summary>
    public const string FeeCategoryKey = "EduFeeCategory";

    /// <summary>The serial prefix for the fee categories.</summary>
    public const string FeeCategoryPrefix = "FC";

    /// <summary>The serial key for the fee structures.</summary>
    public const string FeeStructureKey = "EduFeeStructure";

    /// <summary>The serial prefix for the fee structures.</summary>
    public const string FeeStructurePrefix = "FS";

    /// <summary>The serial key for the fee invoices.</summary>
    public const string FeeInvoiceKey = "EduFeeInvoice";

    /// <summary>The serial prefix for the fee invoices.</summary>
    public const string FeeInvoicePrefix = "FI";

    /// <summary>The serial key for the fee receipts.</summary>
    public const string FeeReceiptKey = "EduFeeReceipt";

    /// <summary>The serial prefix for the fee receipts.</summary>
    public const string FeeReceiptPrefix = "FR";

    /// <summary>The serial key for the caution deposits.</summary>
    public const string DepositKey = "EduCautionDeposit";

    /// <summary>The serial prefix for the caution deposits.</summary>
    public const string DepositPrefix = "CD";

    /// <summary>The serial key for the No-Due certificates.</summary>
    public const string NoDueKey = "EduNoDue";

    /// <summary>The serial prefix for the No-Due certificates.</summary>
    public const string NoDuePrefix = "ND";

    /// <summary>The serial key for the deposit refunds.</summary>
    public const string RefundKey = "EduDepositRefund";

    /// <summary>The serial prefix for the deposit refunds.</summary>
    public const string RefundPrefix = "RF";

    /// <summary>The serial key for the exams.</summary>
    public const string ExamKey = "EduExam";

    /// <summary>The serial prefix for the exams.</summary>
    public const string ExamPrefix = "EX";

    /// <summary>The serial key for the exam timetables.</summary>
    public const string TimetableKey = "EduTimetable";

    /// <summary>The serial prefix for the exam timetables.</summary>
    public const string TimetablePrefix = "TT";

    /// <summary>The serial key for the hall tickets.</summary>
    public const string HallTicketKey = "EduHallTicket";

    /// <summary>The serial prefix for the hall tickets.</summary>
    public const string HallTicketPrefix = "HT";

    /// <summary>The serial key for the mark sheets.</summary>
    public const string MarkSheetKey = "EduMarkSheet";

    /// <summary>The serial prefix for the mark sheets.</summary>
    public const string MarkSheetPrefix = "MS";

    /// <summary>The serial key for the transfer certificates.</summary>
    public const string TransferCertificateKey = "EduTransferCertificate";

    /// <summary>The serial prefix for the transfer certificates.</summary>
    public const string TransferCertificatePrefix = "TC";

    /// <summary>The serial key for the conduct certificates.</summary>
    public const string ConductCertificateKey = "EduConductCertificate";

    /// <summary>The serial prefix for the conduct certificates.</summary>
    public const string ConductCertificatePrefix = "CC";

    /// <summary>The serial key for the provisional certificates.</summary>
    public const string ProvisionalCertificateKey = "EduProvisionalCertificate";

    /// <summary>The serial prefix for the provisional certificates.</summary>
    public const string ProvisionalCertificatePrefix = "PC";

    /// <summary>The serial key for the transport routes.</summary>
    public const string RouteKey = "EduRoute";

    /// <summary>The serial prefix for the transport routes.</summary>
    public const string RoutePrefix = "RT";

    /// <summary>The serial key for the vehicles.</summary>
    public const string VehicleKey = "EduVehicle";

    /// <summary>The serial prefix for the vehicles.</summary>
    public const string VehiclePrefix = "VH";

    /// <summary>The serial key for the student transports.</summary>
    public const string StudentTransportKey = "EduStudentTransport";

    /// <summary>The serial prefix for the student transports.</summary>
    public const string StudentTransportPrefix = "TU";

    /// <summary>The serial key for the library books.</summary>
    public const string BookKey = "EduBook";

    /// <summary>The serial prefix for the library books.</summary>
    public const string BookPrefix = "BK";

    /// <summary>The serial key for the book issues.</summary>
    public const string BookIssueKey = "EduBookIssue";

    /// <summary>The serial prefix for the book issues.</summary>
    public const string BookIssuePrefix = "BI";

    /// <summary>The serial key for the assets.</summary>
    public const string AssetKey = "EduAsset";

    /// <summary>The serial prefix for the assets.</summary>
    public const string AssetPrefix = "AT";

    /// <summary>The serial key for the vendors.</summary>
    public const string VendorKey = "EduVendor";

    /// <summary>The serial prefix for the vendors.</summary>
    public const string VendorPrefix = "VN";

    /// <summary>The serial key for the kitchen deliveries.</summary>
    public const string KitchenKey = "EduKitchen";

    /// <summary>The serial prefix for the kitchen deliveries.</summary>
    public const string KitchenPrefix = "KD";

    /// <summary>The serial key for the hostels.</summary>
    public const string HostelKey = "EduHostel";

    /// <summary>The serial prefix for the hostels.</summary>
    public const string HostelPrefix = "HS";

    /// <summary>The serial key for the hostel rooms.</summary>
    public const string HostelRoomKey = "EduHostelRoom";

    /// <summary>The serial prefix for the hostel rooms.</summary>
    public const string HostelRoomPrefix = "HR";

    /// <summary>The serial key for the hostel allotments.</summary>
    public const string AllotmentKey = "EduHostelAllotment";

    /// <summary>The serial prefix for the hostel allotments.</summary>
    public const string AllotmentPrefix = "HA";

    /// <summary>The serial key for the out passes.</summary>
    public const string OutPassKey = "EduOutPass";

    /// <summary>The serial prefix for the out passes.</summary>
    public const string OutPassPrefix = "OP";

    /// <summary>The serial key for the hostel visitor log.</summary>
    public const string VisitorKey = "EduHostelVisitor";

    /// <summary>The serial prefix for the hostel visitor log.</summary>
    public const string VisitorPrefix = "VS";

    /// <summary>The serial key for the newspaper subscriptions.</summary>
    public const string NewspaperKey = "EduNewspaper";

    /// <summary>The serial prefix for the newspaper subscriptions.</summary>
    public const string NewspaperPrefix = "NP";
}
