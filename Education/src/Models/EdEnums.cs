/*
 * Defines the named value sets shared by the education models, each with explicit numbers starting
 * at 1. No member is 0, so a default value of any of these types matches no name and prints as
 * "0".
 */
namespace Education.Models;

/// <summary>
/// Both is 3, the same integer as Theory | Practical, so that bitwise combination prints as Both
/// even though the enum has no Flags attribute.
/// </summary>
public enum SubjectType { Theory = 1, Practical = 2, Both = 3 }
public enum ExamType { UnitTest = 1, Midterm = 2, Quarterly = 3, HalfYearly = 4, Annual = 5, Practical = 6 }
public enum ExamSession { Forenoon = 1, Afternoon = 2 }
public enum FeeFrequency { OneTime = 1, Monthly = 2, Quarterly = 3, Annual = 4 }
/// <summary>
/// Hostel and Mess come after Other numerically, so sorting by value puts Other before them.
/// </summary>
public enum FeeKind { Tuition = 1, Examination = 2, Transport = 3, Library = 4, Other = 5, Hostel = 6, Mess = 7 }
public enum InvoiceStatus { Pending = 1, PartlyPaid = 2, Paid = 3, Cancelled = 4 }
public enum HostelFor { Boys = 1, Girls = 2 }
public enum Meal { Breakfast = 1, Lunch = 2, Snacks = 3, Dinner = 4 }
public enum Gender { Male = 1, Female = 2, Other = 3 }
public enum StaffType { Teaching = 1, NonTeaching = 2, Administrative = 3 }
public enum GuardianRelation { Father = 1, Mother = 2, Guardian = 3, Sibling = 4, Other = 5 }
public enum StudentStatus { Studying = 1, Transferred = 2, PassedOut = 3, Discontinued = 4, Suspended = 5 }
/// <summary>
/// PassedOut is 4 here but 3 in StudentStatus, so converting between the two through int does not
/// keep names.
/// </summary>
public enum YearResult { InProgress = 1, Promoted = 2, Detained = 3, PassedOut = 4, Left = 5 }
public enum ApplicationStatus { Applied = 1, Approved = 2, Rejected = 3, Admitted = 4, Cancelled = 5 }
public enum AttendanceStatus { Present = 1, Absent = 2, Late = 3, HalfDay = 4, Leave = 5 }
public enum PayMode { Cash = 1, Card = 2, Upi = 3, Cheque = 4, DemandDraft = 5, BankTransfer = 6, Deposit = 7 }
public enum NoticeKind { General = 1, Urgent = 2, Event = 3, Holiday = 4, Examination = 5 }
public enum EduPostingStatus { Posted = 1, Reversed = 2 }
public enum BookIssueStatus { Issued = 1, Returned = 2, Lost = 3 }
public enum OutPassStatus { Requested = 1, Approved = 2, Returned = 3, Rejected = 4 }
public enum AssetCondition { New = 1, Good = 2, Fair = 3, Poor = 4, Damaged = 5, Disposed = 6 }
public enum CertificateKind { HallTicket = 1, MarkSheet = 2, TransferCertificate = 3, ConductCertificate = 4, ProvisionalCertificate = 5 }
