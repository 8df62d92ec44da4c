namespace Contracting.Models;

public enum VoucherType { Income, Expense }
public enum ExpenseType { ProjectExpense, DirectPurchase, SupplierPayment }
/// <summary>
/// Entity Framework Core stores enums as integers by default, so reordering members changes what
/// saved rows mean.
/// </summary>
public enum PaymentMethod { Cash, Bank, Upi, Cheque }
/// <summary>
/// Numbering starts at 1, so the default zero, None, matches no named category and can mark one that
/// was never set (a stage template for any work).
/// </summary>
public enum ProjectCategory { None = 0, Construction = 1, Interior = 2, Exterior = 3 }

/// <summary>Proposal lifecycle.</summary>
public enum ProposalStatus { Draft, Sent, Confirmed }

public enum ProjectStatus { Active, OnHold, Completed, Cancelled }
public enum StageStatus { NotStarted, InProgress, Completed, OnHold }
public enum ExpenseCategory { Labor, Transport, LoadingUnloading, Material, Other }
/// <summary>
/// Reopened takes 2; a default zero is neither status.
/// </summary>
public enum DayEndStatus { Posted = 1, Reopened }
public enum DayEndPostingStatus { Posted = 1, Reversed }
public enum ProjectDurationUnit { Days, Months, Years }
