using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Posts each document to the books as one journal, the way a clerk would.
///
/// A sale debits the customer and credits the heads behind each of its lines, tax and round-off
/// included - every line of the bill is one line in the books. Each settlement of money is then
/// posted on top: a cash sale raises the customer and settles them straight away, so the
/// customer's balance falls back to what they owed before the bill.
/// </summary>
public static partial class PosBooks
{
	public static async Task<PosSettings> SettingsAsync(
		PointOfSaleDbContext context, CancellationToken cancellationToken = default)
	{
		// Settings live in the single row with Id 1. When that row is absent, a fresh object is
		// returned, and SettingsProblems will then report every blank code.
		var settings = await context.Settings.AsNoTracking()
			.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken) ?? new PosSettings();

		// Older settings rows may have no other-charges code. This default is filled in on read
		// only, and is written back only when the settings are next saved.
		if (string.IsNullOrWhiteSpace(settings.OtherChargesHeadCode)) settings.OtherChargesHeadCode = "4403";

		return settings;
	}

	public static async Task SaveSettingsAsync(
		PointOfSaleDbContext context, PosSettings settings, CancellationToken cancellationToken = default)
	{
		// The id is forced to 1 so a save always updates or creates that one row, whatever id the
		// caller sent.
		settings.Id = 1;
		// A blank bank code is stored as null rather than as whitespace.
		settings.BankHeadCode = string.IsNullOrWhiteSpace(settings.BankHeadCode) ? null : settings.BankHeadCode.Trim();

		var any = await context.Settings.AnyAsync(s => s.Id == 1, cancellationToken);
		// Update attaches the object and marks every column as changed, so any field left unset by
		// the caller is written as its default.
		if (any) context.Settings.Update(settings);
		else context.Settings.Add(settings);

		await context.SaveChangesAsync(cancellationToken);
	}

	/// <summary>
	/// Why these settings cannot be saved, or nothing. Every account code is required, and the
	/// sales incentive has to be a percentage.
	/// </summary>
	public static List<string> SettingsProblems(PosSettings s)
	{
		var problems = new List<string>();

		var accounts = new (string Label, string Code)[]
		{
			("Cash",               s.CashHeadCode),
			("Sales",              s.SalesHeadCode),
			("Sales returns",      s.SalesReturnHeadCode),
			("Purchases",          s.PurchasesHeadCode),
			("Stock loss and gain", s.StockLossHeadCode),
			("Round off",          s.RoundOffHeadCode),
			("Customers",          s.ReceivableHeadCode),
			("Suppliers",          s.PayableHeadCode),
			("Staff purchases",    s.StaffRecoveryHeadCode),
			("Output CGST",        s.OutputCgstHeadCode),
			("Output SGST",        s.OutputSgstHeadCode),
			("Output IGST",        s.OutputIgstHeadCode),
			("Input CGST",         s.InputCgstHeadCode),
			("Input SGST",         s.InputSgstHeadCode),
			("Input IGST",         s.InputIgstHeadCode),
			("Other charges",      s.OtherChargesHeadCode),
		};

		problems.AddRange(accounts.Where(a => string.IsNullOrWhiteSpace(a.Code))
			.Select(a => $"The {a.Label} account code is required."));

		// Both ends are allowed, so 0 and 100 pass.
		if (s.IncentivePercent is < 0 or > 100)
			problems.Add("The Sales Incentive % must be between 0 and 100.");

		return problems;
	}

#if OTHER_VERSION // balances kept on ledger accounts per party and collections split over bill lines: another version; the build uses PosBooks.BillCollections, .CustomerBalances and .SupplierBalances
	/// <summary>Every customer's balance - their opening balance plus everything posted to them.</summary>
	public static async Task<List<PosPartyBalance>> CustomerBalancesAsync(
		PointOfSaleDbContext context, int? customerId = null,
		CancellationToken cancellationToken = default)
	{
		var customers = context.Customers.AsNoTracking();
		if (customerId is not null) customers = customers.Where(c => c.Id == customerId);

		var parties = await customers.OrderBy(c => c.Name)
			.Select(c => new { c.Id, c.Code, c.Name, c.OpeningBalance })
			.ToListAsync(cancellationToken);
		if (parties.Count == 0) return [];

		// A customer without a code is held under "MCUST-" plus their id, and a kept code is
		// trimmed. The same list is indexed by position below, so it must stay in the same order
		// as the parties.
		var accounts = parties.Select(c => string.IsNullOrWhiteSpace(c.Code)
			? "MCUST-" + c.Id : c.Code.Trim()).ToList();

		// Contains on a local list is sent to SQL as an IN list of every party's code, which grows
		// with the number of customers fetched.
		var postings = context.AccountPostings.AsNoTracking()
			.Where(p => accounts.Contains(p.HeadCode));

		// The postings are summed per account in SQL, then matched to the parties here.
		var sums = await postings
			.GroupBy(p => p.HeadCode)
			.Select(g => new
			{
				g.Key,
				Debit = g.Sum(p => p.DebitAmount),
				Credit = g.Sum(p => p.CreditAmount)
			})
			.ToListAsync(cancellationToken);

		// Account codes compare without regard to case: the books wrote them upper-cased and a
		// customer kept their own spelling, and the balance is one figure however it is spelt.
		var byCode = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
		// Codes that differ only in case are grouped apart in SQL when the collation is
		// case-sensitive. Here the later one overwrites the earlier instead of being added to it.
		foreach (var s in sums) byCode[s.Key] = s.Debit - s.Credit;

		var balances = new List<PosPartyBalance>(parties.Count);
		foreach (var (party, i) in parties.Select((p, i) => (p, i)))
			balances.Add(new PosPartyBalance(
				party.Id,
				$"MCUST-{party.Id}",
				accounts[i],
				party.Name,
				party.OpeningBalance + byCode.GetValueOrDefault(accounts[i])));

		return balances;
	}

	/// <summary>
	/// Every supplier's balance - their opening balance plus everything posted to them.
	/// Managed suppliers are held under the account their code names; the common part-one
	/// frontier suppliers fall back to the fixed account 4400, the code frontier bills carry.
	/// </summary>
	public static async Task<List<PosPartyBalance>> SupplierBalancesAsync(
		PointOfSaleDbContext context, int? supplierId = null,
		CancellationToken cancellationToken = default)
	{
		var suppliers = context.Suppliers.AsNoTracking();
		if (supplierId is not null) suppliers = suppliers.Where(s => s.Id == supplierId);

		var parties = await suppliers.OrderBy(s => s.Name)
			.Select(s => new { s.Id, s.Code, s.Name, s.OpeningBalance })
			.ToListAsync(cancellationToken);
		if (parties.Count == 0) return [];

		// A supplier without a code is held under "PSUPP-" plus their id.
		var accounts = parties.Select(s => string.IsNullOrWhiteSpace(s.Code)
			? "PSUPP-" + s.Id : s.Code.Trim()).ToList();

		var sums = await context.AccountPostings.AsNoTracking()
			.GroupBy(p => p.HeadCode)
			.Select(g => new
			{
				g.Key,
				Debit = g.Sum(p => p.DebitAmount),
				Credit = g.Sum(p => p.CreditAmount)
			})
			.ToListAsync(cancellationToken);

		var byCode = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
		foreach (var s in sums) byCode[s.Key] = s.Debit - s.Credit;

		var balances = new List<PosPartyBalance>(parties.Count);
		foreach (var (party, i) in parties.Select((p, i) => (p, i)))
			balances.Add(new PosPartyBalance(
				party.Id,
				$"PSUPP-{party.Id}",
				accounts[i],
				party.Name,
				party.OpeningBalance
					+ byCode.GetValueOrDefault(accounts[i])
					+ byCode.GetValueOrDefault(FrontierSupplier.AccountCode)));

		return balances;
	}

	/// <summary>
	/// What has been collected so far against each bill of a customer - a collection applies to
	/// bills one by one. <paramref name="exceptCollectionId"/> leaves one collection out of the
	/// count, so a collection being edited sees the bills as they stood before it.
	/// </summary>
	public static async Task<Dictionary<int, decimal>> CollectedByBillAsync(
		PointOfSaleDbContext context, int? customerId = null, int? exceptCollectionId = null,
		CancellationToken cancellationToken = default)
	{
		var lines = context.CollectionBills.AsNoTracking().AsQueryable();
		// A collection-bill line is filtered through its parent collection's customer, not through
		// the bill's own customer.
		if (customerId is not null) lines = lines.Where(l => l.Collection!.CustomerId == customerId);
		if (exceptCollectionId is not null) lines = lines.Where(l => l.CollectionId != exceptCollectionId);

		return await lines.GroupBy(l => l.SaleBillId)
			.Select(g => new { g.Key, Amount = g.Sum(l => l.Amount) })
			.ToDictionaryAsync(g => g.Key, g => g.Amount, cancellationToken);
	}

	/// <summary>
	/// Every bill of a customer with what is owing against each - the whole amount less what
	/// collections have been recorded against it. Bills paid in full are left out when
	/// <paramref name="onlyOwing"/> is set. The newest bills appear first.
	/// </summary>
	public static async Task<List<BillBalance>> BillBalancesAsync(
		PointOfSaleDbContext context, int? customerId = null, bool onlyOwing = false,
		int? exceptCollectionId = null, CancellationToken cancellationToken = default)
	{
		var bills = context.SaleBills.AsNoTracking();
		if (customerId is not null) bills = bills.Where(b => b.CustomerId == customerId);

		var rows = await bills
			.OrderByDescending(b => b.DocumentDate).ThenByDescending(b => b.Id)
			.Select(b => new
			{
				b.Id, b.SerialNumber, b.DocumentDate, b.TotalAmount
			})
			.ToListAsync(cancellationToken);
		if (rows.Count == 0) return [];

		var ids = rows.Select(r => r.Id).ToHashSet();
		var tendered = await CollectedByBillAsync(context, customerId, exceptCollectionId, cancellationToken);
		var collected = new Dictionary<int, decimal>();
		foreach (var bill in ids)
			collected[bill] = tendered.GetValueOrDefault(bill);

		// Balance is the bill total less what was collected against it. For example, a 500 bill
		// with 120 and 80 collected shows 300.
		var balance = rows.ToDictionary(b => b.Id, b => b.TotalAmount - collected[b.Id]);

		// A bill whose balance is zero or below, that is paid in full or over-collected, is
		// dropped when only owing bills are wanted.
		var shown = onlyOwing ? rows.Where(b => balance[b.Id] > 0).ToList() : rows;
		return shown.Select(b => new BillBalance(
			b.Id, b.SerialNumber, b.DocumentDate, b.TotalAmount, allocated: collected[b.Id],
			balance: balance[b.Id])).ToList();
	}
#endif

	/// <summary>What has been collected so far on one bill.</summary>
	public static decimal CollectedOn(SaleBill bill, IReadOnlyDictionary<int, decimal> collectedByBill)
		=> bill.Id == 0 ? 0 : collectedByBill.GetValueOrDefault(bill.Id);

	/// <summary>What a bill still has to yield - what it owes less what has been collected on it.</summary>
	public static decimal BalanceOf(SaleBill bill, IReadOnlyDictionary<int, decimal> collectedByBill)
		=> bill.Balance - CollectedOn(bill, collectedByBill);

#if OTHER_VERSION // a cash desk over bill lines: another version; the build uses PosBooks.BillCollections and .CollectionProblems
	/// <summary>
	/// Why a bill cannot be saved as it now stands — a cash desk cannot take back more than
	/// what a bill still owes. Checked against the database as it stands; the bill's own
	/// collections are left out the same way <see cref="BalanceOf">BalanceOf</see> leaves
	/// them out, so editing one cannot trip over the other.
	/// </summary>
	public static async Task<List<string>> BillChangeProblemsAsync(
		PointOfSaleDbContext context, SaleBill bill,
		CancellationToken cancellationToken = default)
	{
		var problems = new List<string>();

		var collectedByBill = await CollectedByBillAsync(context,
			cancellationToken: cancellationToken);
		var cashReturned = PosCollection.CashReturnedOf(
			[.. bill.Collections.Select(c => (c.PaymentMode, c.Amount))]);

		var collected = collectedByBill.GetValueOrDefault(bill.Id != 0 ? bill.Id : 0);
		var owing = bill.Balance + cashReturned - collected;
		if (bill.CashPaid > owing)
			problems.Add($"CashPaid of {bill.CashPaid:C2} is more than this bill still owes"
				+ (bill.Id != 0 ? $" ({owing:C2})." : "."));

		return problems;
	}

	public static async Task<List<string>> CollectionProblemsAsync(
		PointOfSaleDbContext context, PosCollection collection,
		CancellationToken cancellationToken = default)
	{
		var problems = new List<string>();

		// Only collectable modes make a collection. One mode carries the whole amount.
		if (!PosTotals.CanCollect(collection.PaymentMode))
			problems.Add("A collection is received against one of the collectable modes.");
		else if (collection.Amount <= 0)
			problems.Add("The collection has no value.");

		// Each bill line gets at most one problem: a missing value first, then an unknown bill,
		// then a bill of another customer.
		foreach (var line in collection.Bills)
			if (line.Amount <= 0)
				problems.Add("Each bill collected against needs a value.");
			else if (line.SaleBillId is not (not 0 and var id) || !context.SaleBills.Any(b => b.Id == id))
				problems.Add("Collect against bills of this customer.");
			else if (context.SaleBills.Where(b => b.Id == line.SaleBillId)
				.Select(b => b.CustomerId).FirstOrDefault() != collection.CustomerId)
				problems.Add("Collect against bills of this customer.");

		// The total is checked only when the collection itself has a value, so a zero collection
		// is not also reported as unplaced.
		if (collection.Amount > 0)
		{
			var total = collection.Bills.Sum(l => l.Amount);
			if (total > collection.Amount) problems.Add("The collection is short of what is collected against the bills.");

			// Every point of the collection must be placed - against a bill or an advance.
			else if (total < collection.Amount) problems.Add("The whole collection must be placed - against a bill or an advance.");
		}

		// A collection may not take more than a bill still owes.
		var owing = await BillBalancesAsync(context, collection.CustomerId,
			exceptCollectionId: collection.Id != 0 ? collection.Id : (int?)null, cancellationToken: cancellationToken);
		foreach (var line in collection.Bills)
		{
			// A line for a bill not found among this customer's bills is skipped here, since it
			// was already reported above.
			var bill = owing.FirstOrDefault(b => b.Id == line.SaleBillId);
			if (bill is not null && line.Amount > bill.Balance)
				problems.Add($"{line.Amount:C2} is more than bill {bill.SerialNumber} still owes ({bill.Balance:C2}).");
		}

		// A blank serial number is reported last, after every amount check.
		if (string.IsNullOrWhiteSpace(collection.SerialNumber))
			problems.Add("The collection needs a serial number.");

		return problems;
	}
#endif

	/// <summary>Whether a kind of movement posts to the books at all.</summary>
	/// <remarks>
	/// An opening stock is the position already taken when the books were set up, and a return
	/// to a supplier is posted through its own document - posting either as an adjustment as
	/// well would count it twice.
	/// </remarks>
	public static bool IsPosted(AdjustmentReason reason)
		=> reason is not (AdjustmentReason.OpeningStock or AdjustmentReason.ReturnedToSupplier);

	/// <summary>The movements of one kind of document.</summary>
	/// <remarks>
	/// A bill (its lines, tax, round off), a return (its lines, tax, round off), a stock
	/// inward (its purchases, tax, round off) or a stock return (its suppliers, tax,
	/// round off), a stock adjustment, a collection or a payment - whichever moved the money.
	/// Exposed so the figures can be audited without the database.
	/// </remarks>
	public static List<PosEntry> EntriesOf(SaleBill bill, PosSettings s)
	{
		// A bill with no positive total posts nothing, not even a receipt, so a zero bill leaves
		// the books untouched.
		if (bill.TotalAmount <= 0) return [];

		// A salary bill is charged to the staff recovery head instead of the customers' head. Its
		// receipt line below goes to the same head, so both sides of one bill always meet on one
		// account.
		var from = bill.PaymentMode == PaymentMode.Salary ? s.StaffRecoveryHeadCode : s.ReceivableHeadCode;
		var party = bill.PartyName;

		var entries = new List<PosEntryLine>
		{
			new(from, bill.TotalAmount, 0, $"Bill {bill.SerialNumber} - {party}"),
			new(s.SalesHeadCode, 0, bill.SubTotal, $"Sales {bill.SerialNumber}")
		};
		AddTax(entries, bill, s.OutputCgstHeadCode, s.OutputSgstHeadCode, s.OutputIgstHeadCode, true);

		if (bill.OtherChargesAmount > 0)
			entries.Add(new(s.OtherChargesHeadCode, 0, bill.OtherChargesAmount,
				Trim((String.IsNullOrWhiteSpace(bill.OtherChargesLabel) ? "Other charges" : bill.OtherChargesLabel)
					+ $" {bill.SerialNumber}")));

		AddRoundOff(entries, s, bill.RoundOff, true);

		// The journal is built by Journal with all lines at once; tax, other charges and round off
		// must be added before it, or they fall out of the posted entry.
		var list = new List<PosEntry> { Journal("bill", bill, $"Sale bill {bill.SerialNumber} - {party}", entries) };

		// Credit and salary bills raise the debt without settling it, so only the other modes post
		// a receipt. The receipt carries a single credit line; the cash or bank side is left to
		// whoever posts the entry, chosen by the payment mode and the flag after it.
		if (bill.AmountReceived > 0 && bill.PaymentMode is not (PaymentMode.Credit or PaymentMode.Salary))
			list.Add(new PosEntry("bill-receipt", bill.Id, bill.SerialNumber, bill.DocumentDate.Date,
				Trim($"Received on bill {bill.SerialNumber} - {party} ({PosTotals.Label(bill.PaymentMode)})"),
				bill.PaymentMode, true,
				[new PosEntryLine(from, 0, bill.AmountReceived, $"Received on {bill.SerialNumber}")],
				bill.AmountReceived));

		return list;
	}

	/// <summary>
	/// A sales return: the return and its tax debited back, the customer credited, and any
	/// refund paid out posted on top.
	/// </summary>
	public static List<PosEntry> EntriesOf(SalesReturn r, PosSettings s)
	{
		if (r.TotalAmount <= 0) return [];
		var party = r.PartyName;

		var entries = new List<PosEntryLine>
		{
			new(s.SalesReturnHeadCode, r.SubTotal, 0, $"Sales return {r.SerialNumber}")
		};
		AddTax(entries, r, s.OutputCgstHeadCode, s.OutputSgstHeadCode, s.OutputIgstHeadCode, false);
		AddRoundOff(entries, s, r.RoundOff, false);
		// The customer's credit goes last, after tax and round off, so the debits above add up to
		// the total it carries. For example, 100 of goods with 9 CGST, 9 SGST and -0.00 round off
		// credits the customer 118.
		entries.Add(new PosEntryLine(s.ReceivableHeadCode, 0, r.TotalAmount, $"Return {r.SerialNumber} - {party}"));

		var list = new List<PosEntry> { Journal("return", r, $"Sales return {r.SerialNumber} - {party}", entries) };

		// A refund is posted for the full return total whenever the mode is neither credit nor
		// salary, so the customer's balance is raised back by what the return took off.
		if (r.RefundMode is not (PaymentMode.Credit or PaymentMode.Salary))
			list.Add(new PosEntry("return-refund", r.Id, r.SerialNumber, r.DocumentDate.Date,
				Trim($"Refund of return {r.SerialNumber} - {party} ({PosTotals.Label(r.RefundMode)})"),
				r.RefundMode, false,
				[new PosEntryLine(s.ReceivableHeadCode, r.TotalAmount, 0, $"Refund of {r.SerialNumber}")],
				r.TotalAmount));

		return list;
	}

	/// <summary>
	/// The journal entries behind a stock inward - purchases, tax, round off and the one
	/// payable the supplier is owed.
	/// </summary>
	public static List<PosEntry> EntriesOf(StockInward inward, PosSettings s,
		string? supplierName = null)
	{
		if (inward.TotalAmount <= 0) return [];
		var supplier = supplierName ?? inward.Supplier?.Name ?? "supplier";
		// When there is no supplier bill number this stays empty, so the remark reads "S1 -
		// supplier" with no trailing comma.
		var party = String.IsNullOrWhiteSpace(inward.SupplierBillNo) ? String.Empty
			: ", bill " + inward.SupplierBillNo;

		var entries = new List<PosEntryLine>
		{
			new(s.PurchasesHeadCode, inward.SubTotal, 0, $"Purchases {inward.SerialNumber}")
		};
		AddTax(entries, inward, s.InputCgstHeadCode, s.InputSgstHeadCode, s.InputIgstHeadCode, false);
		AddRoundOff(entries, s, inward.RoundOff, false);
		// The supplier's payable is the balancing line for purchases, input tax and round off, and
		// it is written last for the same reason.
		entries.Add(new PosEntryLine(s.PayableHeadCode, 0, inward.TotalAmount, $"{inward.SerialNumber} - {supplier}{party}"));

		return [Journal("inward", inward, $"Stock inward {inward.SerialNumber} - {supplier}{party}", entries)];
	}

	/// <summary>
	/// The journal entries behind an inward sent back to its supplier: the supplier's
	/// account, then purchases, tax back and round off.
	/// </summary>
	public static List<PosEntry> EntriesOf(SupplierReturn back, PosSettings s,
		string? supplierName = null)
	{
		if (back.TotalAmount <= 0) return [];
		var supplier = supplierName ?? back.Supplier?.Name ?? "supplier";

		// A supplier return mirrors an inward: the payable is debited first, and purchases, tax
		// and round off are credited, hence the true flag to AddTax and AddRoundOff.
		var entries = new List<PosEntryLine>
		{
			new(s.PayableHeadCode, back.TotalAmount, 0, $"Return {back.SerialNumber} - {supplier}"),
			new(s.PurchasesHeadCode, 0, back.SubTotal, $"Purchases returned {back.SerialNumber}")
		};
		AddTax(entries, back, s.InputCgstHeadCode, s.InputSgstHeadCode, s.InputIgstHeadCode, true);
		AddRoundOff(entries, s, back.RoundOff, true);

		return [Journal("supplier-return", back, $"Supplier return {back.SerialNumber} - {supplier}", entries)];
	}

	/// <summary>
	/// An adjustment filed on the stock book, posted against the purchases account with the
	/// movement held on the stock-loss head: a loss debits the stock-loss head, a gain credits it.
	/// </summary>
	public static List<PosEntry> EntriesOf(StockAdjustment adjustment, PosSettings s)
	{
		var amount = adjustment.SubTotal;
		// A zero adjustment, or one whose reason is not posted, gives no journal. The sign of the
		// subtotal alone picks the direction, and the amount is always posted as its absolute
		// value.
		if (amount == 0 || !IsPosted(adjustment.Reason)) return [];

		var remark = $"Stock adjustment {adjustment.SerialNumber} - {PosTotals.Label(adjustment.Reason)}";
		var value = Math.Abs(amount);

		// A negative subtotal is a loss: -250 debits the stock-loss head 250 and credits purchases
		// 250. A positive subtotal swaps the two.
		var entries = amount < 0
			? new List<PosEntryLine>(){
					new(s.StockLossHeadCode, value, 0, remark),
					new(s.PurchasesHeadCode, 0, value, remark) }
			: new List<PosEntryLine>(){
					new(s.PurchasesHeadCode, value, 0, remark),
					new(s.StockLossHeadCode, 0, value, remark) };

		return [Journal("adjustment", adjustment, remark, entries)];
	}

	/// <summary>Money taken on account of a customer - one journal crediting the customers' head.</summary>
	public static List<PosEntry> EntriesOf(PosCollection c, PosSettings s, string? customerName = null)
	{
		var party = customerName ?? c.Customer?.Name ?? "customer";
		// A collection or payment that is zero or negative posts nothing. Either one carries a
		// single party line, and the mode's own account is left to the posting side.
		return c.Amount <= 0 ? []
			: [new PosEntry("collection", c.Id, c.SerialNumber, c.DocumentDate.Date,
				Trim($"Collection {c.SerialNumber} - {party} ({PosTotals.Label(c.PaymentMode)})"),
				c.PaymentMode, true, [new PosEntryLine(s.ReceivableHeadCode, 0, c.Amount, $"Collection {c.SerialNumber} - {party}")],
				c.Amount)];
	}

	/// <summary>Money paid on account of a supplier - one journal through the supplier.</summary>
	public static List<PosEntry> EntriesOf(PosSupplierPayment p, PosSettings s,
		string? supplierName = null)
	{
		var party = supplierName ?? p.Supplier?.Name ?? "supplier";
		return p.Amount <= 0 ? []
			: [new PosEntry("payment", p.Id, p.SerialNumber, p.DocumentDate.Date,
				Trim($"Supplier payment {p.SerialNumber} - {party} ({PosTotals.Label(p.PaymentMode)})"),
				p.PaymentMode, false, [new PosEntryLine(s.PayableHeadCode, p.Amount, 0,
					$"Payment {p.SerialNumber} - {party}")], p.Amount)];
	}

	/// <summary>Which movement kinds belong together for one document.</summary>
	public static string[] KindsOf(string documentKind) => documentKind switch
	{
		"bill" => ["bill", "bill-receipt"],
		"return" => ["return", "return-refund"],
		_ => [documentKind]
	};

	/// <summary>The journal entries a document, by kind and id, posts to the books.</summary>
	public static async Task<List<PosEntry>> EntriesAsync(
		PointOfSaleDbContext context, string documentKind, int id, PosSettings s,
		CancellationToken cancellationToken = default)
		=> documentKind switch
		{
			"bill" => await context.SaleBills.AsNoTracking().Include(b => b.Customer)
				.FirstOrDefaultAsync(b => b.Id == id, cancellationToken) is { } bill
					? EntriesOf(bill, s) : [],
			"return" => await context.SalesReturns.AsNoTracking().Include(r => r.Customer)
				.FirstOrDefaultAsync(r => r.Id == id, cancellationToken) is { } ret
					? EntriesOf(ret, s) : [],
			"inward" => await context.StockInwards.AsNoTracking().Include(i => i.Supplier)
				.FirstOrDefaultAsync(i => i.Id == id, cancellationToken) is { } inward
					? EntriesOf(inward, s) : [],
			"adjustment" => await context.StockAdjustments.AsNoTracking()
				.FirstOrDefaultAsync(a => a.Id == id, cancellationToken) is { } adjustment
					? EntriesOf(adjustment, s) : [],
			"collection" => await context.Collections.AsNoTracking().Include(c => c.Customer)
				.FirstOrDefaultAsync(c => c.Id == id, cancellationToken) is { } c
					? EntriesOf(c, s) : [],
			"payment" => await context.SupplierPayments.AsNoTracking().Include(p => p.Supplier)
				.FirstOrDefaultAsync(p => p.Id == id, cancellationToken) is { } p
					? EntriesOf(p, s) : [],
			"supplier-return" => await context.SupplierReturns.AsNoTracking()
				.Include(x => x.Supplier)
				.FirstOrDefaultAsync(x => x.Id == id, cancellationToken) is { } back
					? EntriesOf(back, s) : [],
			_ => []
		};
}
