namespace Accounting.Reports;

// A display row of the Bank Balances statement: one bank head, or one of the totals under them.
public sealed class BankBalanceRow
{
	public string Name { get; init; } = string.Empty;
	public string Account { get; init; } = string.Empty;
	public decimal Balance { get; init; }
	public decimal Overdrawn { get; init; }
	public bool Total { get; init; }
	// derived styling flag — no manual assignment
	public int Emphasis => Total ? 1 : 0;
}

// A display row of the Trial Balance: one account head, or the grand total.
public sealed class TrialBalanceLine
{
	public string Code { get; init; } = string.Empty;
	public string Name { get; init; } = string.Empty;
	public string TypeText { get; init; } = string.Empty;
	public decimal OpeningDebit { get; init; }
	public decimal OpeningCredit { get; init; }
	public decimal PeriodDebit { get; init; }
	public decimal PeriodCredit { get; init; }
	public decimal ClosingDebit { get; init; }
	public decimal ClosingCredit { get; init; }
	public bool Total { get; init; }
	// derived styling flag — no manual assignment
	public int Emphasis => Total ? 1 : 0;
}

// A display row of the Account Head List, grouped by account type.
public sealed class HeadListRow
{
	public int TypeOrder { get; init; }
	public string TypeText { get; init; } = string.Empty;
	public string Group { get; init; } = string.Empty;
	public string Code { get; init; } = string.Empty;
	public string Name { get; init; } = string.Empty;
	// "Cash", "Bank" or empty
	public string CashBank { get; init; } = string.Empty;
	// "Yes" or "No"
	public string Active { get; init; } = string.Empty;
	public string LegacyNo { get; init; } = string.Empty;
}
