using System.Globalization;

namespace Accounting.Reports;

// Another version of LedgerRowKind.cs and StatementRowKind.cs, which the reports use: out of the build.
#if OTHER_ROW_KINDS
// Display row kinds for the ledger statements
public enum LedgerRowKind
{
	Heading,
	OpeningBalance,
	Item,
	Subtotal,
	Total
}

#endif

// A display row of a ledger-format report.
// Date is null on every row which carries no date.
public sealed class LedgerRow
{
	public int HeadId { get; init; }
	public DateTime? Date { get; init; }
	/// <summary>
	/// Kind alone decides Emphasis, so any kind other than Item prints emphasised, including
	/// OpeningBalance.
	/// </summary>
	public LedgerRowKind Kind { get; init; }
	public string HeadTitle { get; init; } = string.Empty;
	public string Particulars { get; init; } = string.Empty;
	public string VoucherNo { get; init; } = string.Empty;
	/// <summary>
	/// Side is a free string, independent of whether Debit or Credit holds the amount.
	/// </summary>
	public string Side { get; init; } = string.Empty;
	public decimal Debit { get; init; }
	public decimal Credit { get; init; }
	public decimal Balance { get; init; }

	// "dd-MMM-yyyy" for display, from Date — empty when Date is null
	public string DateText => Date?.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
	// derived styling flag — no manual assignment
	public int Emphasis => Kind == LedgerRowKind.Item ? 0 : 1; // emphasis on every row but items
}

#if OTHER_ROW_KINDS
// Display row kinds for the Receipt & Payment Statement
public enum StatementRowKind
{
	Heading,
	Group,
	Item,
	SubItem,
	SubTotal,
	GroupTotal,
	FundTotal,
	Subtotal
}

#endif

// A display row of the Receipt & Payment Statement: one name column plus one
// Receipts column and one Payments column
public sealed class StatementRow
{
	public string Name { get; init; } = string.Empty;
	public decimal Receipts { get; init; }
	public decimal Payments { get; init; }
	public StatementRowKind Kind { get; init; }
	// derived styling flag — no manual assignment
	public int Emphasis => Kind is StatementRowKind.Item or StatementRowKind.SubItem ? 0 : 1;
}

// A display row of the Deficit Statement
public sealed class DeficitRow
{
	public DateTime Date { get; init; }
	public string What { get; init; } = string.Empty;
	public decimal Cash { get; init; }
	public decimal Bank { get; init; }
	// "dd-MMM-yyyy dddd" for display
	public string DateText => Date.ToString("dd-MMM-yyyy dddd", CultureInfo.InvariantCulture);
}

// A display row of the Day Book: particulars, reference and cash/bank
// amounts on the left and on the right side
public sealed class DayBookRow
{
	public DateTime Date { get; init; }
	public DayBookRowKind Kind { get; init; }
	public string LParticulars { get; init; } = string.Empty;
	public string LRef { get; init; } = string.Empty;
	public string RParticulars { get; init; } = string.Empty;
	public string RRef { get; init; } = string.Empty;
	public decimal LCash { get; init; }
	public decimal LBank { get; init; }
	public decimal RCash { get; init; }
	public decimal RBank { get; init; }

	// "dd-MMM-yyyy dddd" for display
	public string DayText => Date.ToString("dd-MMM-yyyy dddd", CultureInfo.InvariantCulture);
	// derived styling flag — no manual assignment
	public int Emphasis => Kind == DayBookRowKind.Entry ? 0 : 1;
}

// Per-day cash and bank balances backing the Day Book.
public sealed record DayBookDay(
	DateTime Date,
	decimal OpeningCash,
	decimal OpeningBank,
	decimal ReceiptsCash,
	decimal ReceiptsBank,
	decimal PaymentsCash,
	decimal PaymentsBank,
	decimal ClosingCash,
	decimal ClosingBank)
{
	/// <summary>
	/// Each property re-declares the positional parameter of the same name, so the record keeps the
	/// primary-constructor shape while its properties stay init-only; the property and parameter
	/// names must keep matching.
	/// </summary>
	public DateTime Date { get; init; } = Date;
	public decimal OpeningCash { get; init; } = OpeningCash;
	public decimal OpeningBank { get; init; } = OpeningBank;
	public decimal ReceiptsCash { get; init; } = ReceiptsCash;
	public decimal ReceiptsBank { get; init; } = ReceiptsBank;
	public decimal PaymentsCash { get; init; } = PaymentsCash;
	public decimal PaymentsBank { get; init; } = PaymentsBank;
	public decimal ClosingCash { get; init; } = ClosingCash;
	public decimal ClosingBank { get; init; } = ClosingBank;
}

// The Day Book: its display rows and the per-day balances.
public sealed class DayBookReportData
{
	public List<DayBookRow> Rows { get; } = new();
	// one entry per day
	public List<DayBookDay> Days { get; } = new();

	// selection totals:
	// sum of the four DayBookDay.Receipts/PaymentsCash/Bank columns
	public decimal ReceiptsCash => Days.Sum(d => d.ReceiptsCash);
	/// <summary>
	/// These totals are recomputed from Days on every read, so changing Days changes them; with no
	/// days each total is 0.
	/// </summary>
	public decimal ReceiptsBank => Days.Sum(d => d.ReceiptsBank);
	public decimal PaymentsCash => Days.Sum(d => d.PaymentsCash);
	public decimal PaymentsBank => Days.Sum(d => d.PaymentsBank);
}
