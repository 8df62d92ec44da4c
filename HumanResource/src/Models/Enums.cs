namespace HumanResource.Models;

/// <summary>Employee employment classification. Integer codes align with production
/// <c>Emp.EmploymentType</c> rows (0 = Regular, 1 = Labor Contract). Do not reorder/renumber.</summary>
public enum EmploymentType
{
    /// <summary>
    /// RegularEmployee is 0, the default of an unset field, so an employment row that never had its
    /// type assigned reads back as a regular employee.
    /// </summary>
    RegularEmployee = 0,
    LaborContract = 1,
}

/// <summary>ID card lifecycle. Integer codes are our own (ID-card schema is greenfield).</summary>
public enum IdCardStatus
{
    /// <summary>
    /// Codes start at 1, so a zero value is not a valid card status.
    /// </summary>
    Active = 1,
    /// <summary>Deactivated — see the deactivation reason for why.</summary>
    Inactive = 2,
    Lost = 3,
    /// <summary>Superseded by a newer card (a reissue).</summary>
    Replaced = 4,
    /// <summary>Handed back (e.g. at exit).</summary>
    Returned = 5,
}

/// <summary>Why a card was deactivated. Carries the legacy description strings —
/// Resigned / Damaged / Other reads the same in legacy reports.</summary>
public enum IdCardDeactivationReason
{
    Lost = 1,
    Damaged = 2,
    Resigned = 3,
    Other = 4,
}

/// <summary>The kind of employee ID card: a full profile for a <see cref="EmploymentType.RegularEmployee">
/// regular employee</see>, or a simple identity card for everyone else.</summary>
public enum IdCardType
{
    /// <summary>Permanent identity card — for regular employees (full profile).</summary>
    Permanent = 1,

    /// <summary>Temporary identity card — the simple card for labour-contract, contract and
    /// village-to-village workers.</summary>
    Temporary = 2,
}

/// <summary>The kind of company asset issued to an employee.</summary>
public enum AssetType
{
    Laptop = 1,
    Mobile = 2,
    Bike = 3,
    Car = 4,
    SimCard = 5,
    Tools = 6,
    Other = 7,
}

/// <summary>Whether an asset is currently issued or has been handed back.</summary>
public enum AssetStatus
{
    Issued = 1,
    Returned = 2,
}

/// <summary>The condition an asset is in.</summary>
public enum AssetCondition
{
    /// <summary>Not returned yet - no condition recorded.</summary>
    None = 0,
    Good = 1,
    Damaged = 2,
    Lost = 3,
}

/// <summary>What an employee document scan represents. Integer codes are our own
/// (the document store is greenfield).</summary>
public enum EmployeeDocumentType
{
    Photo = 1,
    Certificate = 2,
    BankDetails = 3,
    Aadhaar = 4,
    Pan = 5,
    DrivingLicence = 6,
    Passport = 7,
    /// <summary>Experience certificate — a past employer's certificate, shown on the
    /// biodata as the verifiable record of a past employment.</summary>
    ExperienceCertificate = 8,
}

/// <summary>Classification of an attendance record. Integer codes align 1:1 with the
/// production <c>BUPEMP.EmpAttendance.Attendance</c> tinyint rows (probed Feb 2026):
/// 1 = Present, 2 = Absent, 3 = Half-Day. These must NOT be reordered or renumbered.</summary>
public enum AttendanceStatus
{
    /// <summary>
    /// These codes match stored tinyint values one to one, so renumbering misreads every existing
    /// attendance row.
    /// </summary>
    Present = 1,
    Absent = 2,
    HalfDay = 3,
    /// <summary>On approved leave - written by the leave rules when a request is approved.</summary>
    OnLeave = 4,
}


/// <summary>Recorded payment mode for a salary payment (0=Cashier, 1=BankTransfer, 2=UPI).
/// Schema-strict storage form is <c>SalaryPaymentMethod.ToString()</c>; the strict queue
/// method only accepts Cashier (cash page), BankTransfer (transfer page) and Upi (UPI page).</summary>
public enum SalaryPaymentMethod
{
    /// <summary>
    /// Cashier is 0, the default value, so a payment whose method was never set reads as Cashier;
    /// the stored form is the name, so renaming a member breaks rows already saved.
    /// </summary>
    Cashier = 0,
    BankTransfer = 1,
    Upi = 2,
}

/// <summary>Recorded kind of a salary payment. Storage form is
/// <c>ToString()</c>. Advance payments are not deducted from future payroll.</summary>
public enum SalaryPaymentKind
{
    /// <summary>
    /// Salary starts at 1, so a default zero value is no named kind and fails a check against
    /// defined members.
    /// </summary>
    Salary = 1,
    Advance = 2,

    /// <summary>A payout of festival-fund savings (bank transfer /
    /// UPI). Recorded only by the festival payout batch.</summary>
    FestivalFundPayout = 3,

    /// <summary>A payout of monthly kitty savings (same rail).
    /// Recorded only by the kitty savings payout batch.</summary>
    KittySavingsPayout = 4,
}

/// <summary>The savings fund an employee saves into.</summary>
public enum SavingsFundKind
{
    FestivalFund = 1,
    KittySavings = 2,
}

/// <summary>The state of a savings withdrawal request.</summary>
public enum SavingsWithdrawalStatus
{
    Requested = 1,
    Paid = 2,
    Cancelled = 3,
}

/// <summary>The state of an employee claim.</summary>
public enum ClaimStatus
{
    Submitted = 1,
    Approved = 2,
    Rejected = 3,
    Paid = 4,
}

/// <summary>Leave category. Integer codes are our own (the legacy leave schema
/// is greenfield, not probed against live data).</summary>
public enum LeaveType
{
    Casual = 1,
    Sick = 2,
    Earned = 3,
    LossOfPay = 4,
    /// <summary>Compensatory off — earned for working on a holiday or a rest day.</summary>
    CompOff = 5,
}

/// <summary>Leave request workflow status. Codes are our own.</summary>
/// <remarks>A leave request is a <b>task</b> ("HR – Task – Cancel this task"):
/// Approved / Rejected / Cancelled close it by St="Cancel" — they are terminal states
/// like Paid, not ones that go back to sleep. HR keeps an audit-first archive onto a
/// parallel table and deletes the cancelled item, so there is no reopen transition.
/// <b>There is no notification</b> when a request is applied — HR finds it on the
/// approvers' list; only Approved/Rejected/Cancelled mail anyone.</remarks>
public enum LeaveStatus
{
    /// <summary>
    /// Approved, Rejected and Cancelled are terminal, so no transition leads back to Applied.
    /// </summary>
    Applied = 1,
    Approved = 2,
    Rejected = 3,
    /// <summary>Cancelled before approval.</summary>
    Cancelled = 4,
}

/// <summary>Monthly pay period. <see cref="Daily"/> and
/// <see cref="Weekly"/> are retained only so historic rows still load — day/week runs
/// were retired; payroll and leave-for-pay are month-based only.</summary>
public enum PayPeriod
{
    /// <summary>
    /// Daily and Weekly keep codes 0 and 1 only so historic rows still load; an unset period
    /// defaults to Daily, not Monthly.
    /// </summary>
    Daily = 0,
    Weekly = 1,
    Monthly = 2,
}

/// <summary>OT adjustment line classification on a payroll run.
/// An <see cref="Earning"/> adds to gross pay (holiday OT); a <see cref="Deduction"/>
/// subtracts from it (late mark, damage charge).</summary>
public enum PayrollAdjustmentKind
{
    Earning = 1,
    Deduction = 2,
}

/// <summary>Catalog kind of a roster pay head. <see cref="AllowanceClaim"/> = a
/// per-person claim amount typed by accounts; <see cref="MonthlyAllowance"/> = payroll NET ADDITION;
/// <see cref="MonthlyDeduction"/> = payroll NET DEDUCTION. Integer codes align with production
/// <c>EmpSalaryCappedAbove.Type</c> — do not reorder.</summary>
public enum PayHeadKind
{
    /// <summary>
    /// The codes match the production Type column, and 3 is shared with the weekly deduction table.
    /// </summary>
    AllowanceClaim = 1,
    MonthlyAllowance = 2,

    /// <summary>A monthly DEDUCTION per person per month —
    /// payroll subtracts it as a NET DEDUCTION. Integer code matches production
    /// <c>EmpWeeklyDeductionAbove.Type = 3</c>.</summary>
    MonthlyDeduction = 3,
}

/// <summary>Audit status of a daily salary calculation.</summary>
public enum PayrollStatus
{
    Draft = 1,
    Finalised = 2,
}

/// <summary>Whether a payroll posting stands or has been reversed.</summary>
public enum PayrollPostingStatus
{
    Posted = 1,
    Reversed = 2,
}

/// <summary>A performance rating.</summary>
public enum Rating
{
    /// <summary>No rating given yet.</summary>
    NotRated = 0,
    AboveExpectation = 1,
    MeetsExpectation = 2,
    BelowExpectation = 3,
}

/// <summary>The fixed stacked approval steps for a development plan or competency dossier.
/// <c>Planned</c> → <c>InProgress</c> is
/// automatic on the first step; steps step forward ONE at a time in this exact order; each
/// step needs explicit <c>Planned</c> → <c>Completed</c> to advance (never auto-completes).
/// <c>Discontinued</c> restarts everything back to the first step.</summary>
public enum PlanApprovalStep
{
    /// <summary>
    /// The steps advance one at a time in rising code order, so the codes carry the sequence
    /// itself, and reordering members changes which step follows which.
    /// </summary>
    InductionMeeting = 1,
    DraftSentToDepartment = 2,
    DraftSignedByDepartment = 3,
    FinalSentToDepartment = 4,
    FinalSignedByDepartment = 5,
    SentForApproval = 6,
    Approved = 7,
}

/// <summary>The simplified two-stage status flow the legacy <c>EmpStatus.St</c> column
/// reduces to: <c>Planned</c> until the plan/dossier is actually under progress, then
/// <c>InProgress</c>, then <c>Completed</c>. <c>Discontinued</c> is a terminal state.</summary>
public enum ActivityStatus
{
    /// <summary>
    /// The codes run Planned, InProgress, Completed; Discontinued is last and terminal.
    /// </summary>
    Planned = 1,
    InProgress = 2,
    Completed = 3,
    Discontinued = 4,
}

/// <summary>What a development plan/dossier document is: a job description or a
/// competency plan.</summary>
public enum PlanType
{
    JobDescription = 1,
    Competency = 2,
}

/// <summary>A committee time entry from the monthly minutes breakdown — an ACTION (a
/// person's day-count column) or a DECISION (free text).</summary>
public enum CommitteeItemKind
{
    Action = 1,
    Decision = 2,
}

/// <summary>The stage of a behaviour-journal case.</summary>
public enum BeStage
{
    /// <summary>
    /// None is 0, so a default case value sits at no stage, which differs from Cleared.
    /// </summary>
    None = 0,
    Information = 1,
    Action = 2,
    Surveillance = 3,
    Cleared = 4,
}

/// <summary>The managed development lookup lists — legacy <c>EmpData.Dat.Dat</c>
/// <c>SaveCode</c> buckets: Track, Division, Directorate, Location, JobGrade (style
/// 2015) and PositionType, QualificationType, MeetingCategory, ActionBy, ActionStatus
/// (style 2034).</summary>
public enum DevelopmentLookupKind
{
    Track = 1,
    Division = 2,
    Directorate = 3,
    /// <summary>
    /// Only Track, Division and Directorate carry explicit codes; Location onward follow implicitly
    /// as 4 through 10 and MemoType as 11, so inserting a member anywhere in this list shifts every
    /// later stored code.
    /// </summary>
    Location,
    JobGrade,
    PositionType,
    QualificationType,
    MeetingCategory,
    ActionBy,
    ActionStatus,
    /// <summary>Lookup bucket "33" — the board-memo TYPE list.</summary>
    MemoType,
}

/// <summary>Tax regime selection. Integer codes align with production
/// <c>EmpTaxRegime.DefaultRegime/Regime</c> (1 = New, 2 = Old) — do not reorder.</summary>
public enum TaxRegime
{
    /// <summary>No regime chosen yet.</summary>
    None = 0,
    /// <summary>
    /// The codes match the stored regime columns, so New must stay 1 and Old must stay 2.
    /// </summary>
    New = 1,
    Old = 2,
}

/// <summary>Approval state of a tax declaration.</summary>
public enum TaxDeclarationStatus
{
    /// <summary>HR is assisting an employee without their own login —
    /// the employee confirms in person; nothing is sent to accounts yet.</summary>
    Declared = 1,
    /// <summary>
    /// Declared, code 1, sends nothing to accounts; only the later states involve them.
    /// </summary>
    ProofSubmitted = 2,
    Approved = 3,
    Rejected = 4,
}

/// <summary>Classification of a deduction within a tax declaration:
/// drives both the capped-section (80C/80D/80CCD/NPS) vs uncapped split and the
/// new-regime Chapter VI-A eligibility.</summary>
public enum TaxBenefitSection
{
    /// <summary>
    /// This section list drives the split between capped and uncapped deductions.
    /// </summary>
    Section80C = 1,
    Section80D = 2,
    HouseRent = 3,
    HomeLoanInterest = 4,
    Nps = 5,
    EducationLoan = 6,
    Donations = 7,
    Other = 8,
}

/// <summary>The relieving workflow stage of an employee. Derived
/// from the legacy <c>EmpData.Users</c> columns — see <c>EmployeeService.RelievingStageOf</c>.</summary>
public enum RelievingStatus
{
    /// <summary>Assigning # set; no forward-into-relieving date yet.</summary>
    Requested = 1,
    /// <summary>Forward-into-relieving date set; not yet relieved.</summary>
    Accepted = 2,
    /// <summary>Last-working-day set — the relieve act, or an exit whose date already passed.</summary>
    Relieved = 3,
    /// <summary>Cleared (St = Exit) but no relieve date — company paid through the month end.</summary>
    Withdrawn = 4,
}

/// <summary>The state of an Employee Redesignation request, on
/// the divisional model ("HR – Task – EmpRedesignation"). Stored as
/// <c>Employment.RedesignationStatus</c> (string).</summary>
public enum RedesignationStatus
{
    /// <summary>Forwarded by divisional HR; nothing sent yet (department fields read-only).</summary>
    Draft = 1,
    /// <summary>HR has sent the form to the department (inbox (ii)) — now read-only for divisional HR.</summary>
    SentToHR = 2,
    /// <summary>Department signed; back in divisional HR's custody for effecting + approval inbox (iv).</summary>
    CompletedByHR = 3,
    Cancelled = 4,
}

/// <summary>The promotion workflow status. <c>Endorsed</c> is the terminal
/// success state — the endorsement act moved here from confirmation on 2026-07-30;
/// <c>Approved</c> is retained on the constant for backward compat but never entered, and
/// <c>Completed</c>/<c>Rejected</c> stay terminal too.</summary>
public enum PromotionStatus
{
    /// <summary>
    /// Approved keeps code 4 although the flow never enters it, so removing it would break the
    /// numbering of Completed and Rejected.
    /// </summary>
    Initiated = 1,
    /// <summary>HR sent the promotion to divisional HR — awaiting CEO endorsement.</summary>
    SentForEndorsement = 2,
    Endorsed = 3,
    /// <summary>
    /// This is never entered because Endorsed is the terminal success state; it is kept only so
    /// stored codes stay stable.
    /// </summary>
    Approved = 4,
    Completed = 5,
    Rejected = 6,
}

/// <summary>Whether a promotion is an <c>Interim</c> one (a period) or a
/// <c>Confirmation</c> of a <c>ConfirmationDue</c> probation (a confirm-or-extend decision).</summary>
/// <remarks>A HR New Promotion has a two-choice Confirmation-or-Temporary bar that drives a Type = "Confirmation"
/// row; until now every row read back as an <b>Interim</b> promotion, the enum default. Stored
/// as the enum name on <c>Employment.PromotionKind</c>, with a null cell reading as
/// <c>Interim</c>, so rows already in the table need no backfill.</remarks>
public enum PromotionKind
{
    /// <summary>
    /// Interim is 1, so a zero value is no named kind; a null stored cell is read as Interim, which
    /// means Confirmation rows must be written explicitly.
    /// </summary>
    Interim = 1,
    Confirmation = 2,
}
