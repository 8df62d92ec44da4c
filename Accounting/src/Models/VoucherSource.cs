namespace Accounting.Models;

public enum VoucherSource
{
    /// <summary>
    /// Starts at 1; the values after Manual name the module or process that posted the voucher.
    /// </summary>
    Manual = 1,
    Import = 2,
    ContractingDayEnd = 3,
    /// <summary>Posted by the HR module's Payroll → Accounting bridge.</summary>
    HrPayroll = 4,
    /// <summary>Posted by the POS / Sales module.</summary>
    PointOfSale = 5,
    /// <summary>Posted by the Student Management module's fee invoicing/collection — the Student ledgers (AR) / Fee Income.</summary>
    Education = 6,
}
