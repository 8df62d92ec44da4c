using System.ComponentModel.DataAnnotations;

namespace Education.Models;

/// <summary>
/// The settings of the education campus - fines, the pass mark, the hostel features switched on and
/// the chart heads fees and fines are posted to.
/// </summary>
public class EduSettings
{
    /// <summary>The settings are a single record, so this names that one.</summary>
    public const int SingleId = 1;

    /// <summary>Cash and bank in hand - the account a fee collection debits.</summary>
    public const string DefaultCashCode = "1101";

    /// <summary>What a student owes the school - Student Fees Receivable.</summary>
    public const string DefaultReceivableCode = "1501";

    /// <summary>Money held for a student and given back or forfeited - Student Caution Deposits.</summary>
    public const string DefaultDepositCode = "2501";

    /// <summary>The tuition income - Fee Income.</summary>
    public const string DefaultFeeIncomeCode = "4501";

    /// <summary>Late and overdue fines - Fines and Late Fees.</summary>
    public const string DefaultFineIncomeCode = "4502";

    /// <summary>Internal serial number, always the single record.</summary>
    public int Id { get; set; } = SingleId;

    /// <summary>The late fee charged for each day late.</summary>
    [Range(typeof(decimal), "0", "999999", ErrorMessage = "The late fee a day cannot be negative.")]
    public decimal LateFinePerDay { get; set; }

    /// <summary>The most a late fee may be, however many days late.</summary>
    [Range(typeof(decimal), "0", "9999999", ErrorMessage = "The most a late fee may be cannot be negative.")]
    public decimal LateFineMax { get; set; }

    /// <summary>The fine for a book returned after it is due back, a day.</summary>
    [Range(typeof(decimal), "0", "999999", ErrorMessage = "The library fine a day cannot be negative.")]
    public decimal LibraryFinePerDay { get; set; } = 1;

    /// <summary>How many days a book may be out before it is overdue.</summary>
    [Range(1, 365, ErrorMessage = "The loan days must be between 1 and 365.")]
    public int LibraryLoanDays { get; set; } = 14;

    /// <summary>The percentage a student needs in an exam to pass it.</summary>
    [Range(typeof(decimal), "0", "100", ErrorMessage = "The pass mark % must be between 0 and 100.")]
    public decimal PassPercent { get; set; } = 35;

    /// <summary>Whether a hall ticket needs the exam fee to have been paid.</summary>
    public bool HallTicketNeedsExamFee { get; set; } = true;

    /// <summary>Whether students of different classes may be seated together in an exam hall.</summary>
    public bool MixClassesInHall { get; set; } = true;

    /// <summary>Whether attendance is taken period by period rather than once a day.</summary>
    public bool PeriodWiseAttendance { get; set; }

    /// <summary>Whether the hostel is kept here. A college without one switches it off.</summary>
    public bool HostelsEnabled { get; set; }

    /// <summary>Whether boarders leaving the hostel need an out pass.</summary>
    public bool HostelOutPassEnabled { get; set; }

    /// <summary>Whether visitors coming to the hostel are signed in and out.</summary>
    public bool HostelVisitorsEnabled { get; set; }

    /// <summary>Whether boarders take their meals at the hostel's kitchen - the mess.</summary>
    public bool MessEnabled { get; set; }

    /// <summary>Whether the written menu for the mess is kept.</summary>
    public bool WeeklyMenuEnabled { get; set; }

    /// <summary>Whether the hostel keeps a daily head count of the boarders who eat at the mess.</summary>
    public bool MealCountEnabled { get; set; }

    /// <summary>Whether boarders are charged hostel fees.</summary>
    public bool HostelFeesEnabled { get; set; }

    /// <summary>Whether the hostel keeps a list of the newspapers it takes in.</summary>
    public bool NewspapersEnabled { get; set; }

    /// <summary>Whether the college runs a canteen.</summary>
    public bool CanteenEnabled { get; set; }

    /// <summary>The stock location code the canteen works from.</summary>
    [StringLength(20)]
    public string? CanteenLocationCode { get; set; }

    /// <summary>The chart head of the bank account, where one is set.</summary>
    [StringLength(20)]
    public string? BankHeadCode { get; set; }

    /// <summary>Whether entries are posted to the books automatically.</summary>
    public bool AutoPost { get; set; } = true;

    /// <summary>The chart head cash and bank in hand is kept under.</summary>
    [Required]
    [StringLength(20)]
    public string CashHeadCode { get; set; } = DefaultCashCode;

    /// <summary>The chart head a fee is booked as receivable from a student under.</summary>
    [Required]
    [StringLength(20)]
    public string ReceivableHeadCode { get; set; } = DefaultReceivableCode;

    /// <summary>The chart head a caution deposit is held under until it is returned or forfeited.</summary>
    [Required]
    [StringLength(20)]
    public string DepositHeadCode { get; set; } = DefaultDepositCode;

    /// <summary>The chart head the tuition is booked against.</summary>
    [Required]
    [StringLength(20)]
    public string FeeIncomeHeadCode { get; set; } = DefaultFeeIncomeCode;

    /// <summary>The chart head fines and late fees are booked against.</summary>
    [Required]
    [StringLength(20)]
    public string FineIncomeHeadCode { get; set; } = DefaultFineIncomeCode;

    /// <summary>The default name of a chart head, or null for a code without one.</summary>
    public static string? DefaultNameFor(string code) => code switch
    {
        DefaultReceivableCode => "Student Fees Receivable",
        DefaultDepositCode => "Student Caution Deposits",
        DefaultFeeIncomeCode => "Fee Income",
        DefaultFineIncomeCode => "Fines and Late Fees",
        _ => null
    };
}
