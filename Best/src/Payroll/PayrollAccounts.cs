/*
 * Fixed payroll chart-of-accounts entries, each bundling a code, display name and account type in
 * one named tuple.
 */
using Accounting.Models;

namespace Best.Payroll
{
    /// <summary>
    /// The leading code digit matches the type throughout: 5 for expense, 2 for liability, 4 for
    /// income; all twelve codes are distinct, and edits should keep both rules.
    /// </summary>
    public static class PayrollAccounts
    {
        /// <summary>
        /// Being static readonly, the tuple cannot be reassigned or altered through this field
        /// after type initialization.
        /// </summary>
        public static readonly (string Code, string Name, AccountType Type) SalaryExpense =
            ("5201", "Salaries and Wages", AccountType.Expense);

        public static readonly (string Code, string Name, AccountType Type) SalaryPayable =
            ("2201", "Salary Payable", AccountType.Liability);

        public static readonly (string Code, string Name, AccountType Type) DeductionsPayable =
            ("2202", "Payroll Deductions Payable", AccountType.Liability);

        /// <summary>
        /// The only income entry here, code 4201.
        /// </summary>
        public static readonly (string Code, string Name, AccountType Type) CardFee =
       ("4201", "ID Card Fee Recovery", AccountType.Income);

        public static readonly (string Code, string Name, AccountType Type) PfPayable =
            ("2203", "Provident Fund Payable", AccountType.Liability);

        public static readonly (string Code, string Name, AccountType Type) EsiPayable =
            ("2204", "ESI Payable", AccountType.Liability);

        /// <summary>
        /// A second expense code beside 5201, keeping employer contributions apart from wages.
        /// </summary>
        public static readonly (string Code, string Name, AccountType Type) EmployerContribution =
            ("5202", "Employer PF and ESI Contribution", AccountType.Expense);

        public static readonly (string Code, string Name, AccountType Type) FestivalFund =
            ("2205", "Staff Festival Fund", AccountType.Liability);

        public static readonly (string Code, string Name, AccountType Type) Reimbursements =
            ("5203", "Staff Allowances Reimbursed", AccountType.Expense);

        public static readonly (string Code, string Name, AccountType Type) TdsPayable =
            ("2207", "TDS on Salary Payable", AccountType.Liability);

        public static readonly (string Code, string Name, AccountType Type) ProfessionalTax =
            ("2208", "Professional Tax Payable", AccountType.Liability);

        /// <summary>
        /// Declared last though 2206 falls between 2205 and 2207, so field order is not code order.
        /// </summary>
        public static readonly (string Code, string Name, AccountType Type) KittySavings =
            ("2206", "Staff Kitty Savings", AccountType.Liability);
    }
}
