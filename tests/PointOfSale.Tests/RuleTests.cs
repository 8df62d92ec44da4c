/*
 * Checks pure rules on in-memory objects with no database: GST totals and rounding, parsing and
 * formatting a cash count, when a branch transfer is taxed, and the ledger entries for stock
 * adjustments, supplier payments and supplier returns.
 */
using PointOfSale.Models;
using PointOfSale.Services;

namespace PointOfSale.Tests;

public class RuleTests
{
    /// <summary>
    /// In the rounding row, 121.72 rounds up to the rupee, giving 122 with a round-off of 0.28.
    /// </summary>
    [Theory]
    // 1 x 111.67 at 9 %: tax 10.05, CGST carries the odd paisa.
    [InlineData(false, false, false, 111.67, 9, 111.67, 5.03, 5.02, 0, 0, 121.72)]
    [InlineData(false, true, false, 111.67, 9, 111.67, 0, 0, 10.05, 0, 121.72)]
    // 118 with 18 % in it: 100 taxable.
    [InlineData(true, false, false, 118, 18, 100, 9, 9, 0, 0, 118)]
    [InlineData(false, false, true, 111.67, 9, 111.67, 5.03, 5.02, 0, 0.28, 122)]
    public void Totals_split_the_gst_by_place_of_supply_and_round_to_the_rupee(bool inclusive, bool interState, bool round,
        decimal rate, decimal gst, decimal subTotal, decimal cgst, decimal sgst, decimal igst, decimal roundOff, decimal total)
    {
        var bill = new SaleBill { TaxInclusive = inclusive, InterState = interState };
        bill.Lines.Add(new SaleBillLine { ProductId = 1, Quantity = 1m, Rate = rate, GstPercent = gst });
        // The second argument turns rounding of the total to the rupee on or off.
        PosTotals.Recalculate(bill, round);
        Assert.Equal((subTotal, cgst, sgst, igst, roundOff, total),
            (bill.SubTotal, bill.CgstAmount, bill.SgstAmount, bill.IgstAmount, bill.RoundOff, bill.TotalAmount));
    }

    [Fact]
    public void A_cash_count_is_read_and_written_by_the_known_notes()
    {
        // The blank entry, the 7-unit note, the non-numeric "20xz" and the negative "10x-1" are
        // dropped. What remains is 500x2 and 50x1, so 1000 + 50 = 1050, formatted with the highest
        // note first.
        var counts = CounterShifts.ParseCount("50x1, ,500x2,7x3,20xz,10x-1");
        Assert.Equal(("500x2,50x1", 1050m), (CounterShifts.FormatCount(counts), CounterShifts.Counted(counts)));
        // A negative difference reads as short, a positive one as excess and zero as tallies, with
        // two decimals.
        Assert.Equal(["Short by 50.00", "Excess 5.00", "Tallies"], new[] { -50m, 5m, 0m }.Select(CounterShifts.DifferenceText));
    }

    /// <summary>
    /// The same registration, even with different case and a trailing space, isn't taxed. Another
    /// state's registration is taxed inter-state. A different registration in the same state is
    /// taxed within the state.
    /// </summary>
    [Theory]
    [InlineData("33AABCD1234E1Z5", "33", "33aabcd1234e1z5 ", "33", false, false)]
    [InlineData("33AABCD1234E1Z5", "33", "32AABCD1234E1Z5", "32", true, true)]
    [InlineData("33AABCD1234E1Z5", "33", "33AABCE1234E1Z5", "33", true, false)]
    public void A_transfer_is_taxed_only_between_two_registrations(string from, string fromState, string to, string toState, bool taxable, bool interState) =>
        Assert.Equal((taxable, interState), PosBranches.TransferTax(new GstHome(from, fromState), new GstHome(to, toState)));

    [Fact]
    public void Adjustments_payments_and_supplier_returns_post_through_their_own_heads()
    {
        var s = new PosSettings();
        var loss = new StockAdjustment { SerialNumber = "SA0001", Reason = AdjustmentReason.Damage, SubTotal = -250m };
        // A damage write-off of -250 posts 250 as a debit to head 5402 and a credit to 5401. An
        // opening-stock adjustment posts no entry.
        Assert.Equal([("5402", 250m, 0m), ("5401", 0m, 250m)], Assert.Single(PosBooks.EntriesOf(loss, s)).Lines.Select(l => (l.HeadCode, l.Debit, l.Credit)));
        Assert.Empty(PosBooks.EntriesOf(new StockAdjustment { Reason = AdjustmentReason.OpeningStock, SubTotal = 900m }, s));

        var payment = Assert.Single(PosBooks.EntriesOf(new PosSupplierPayment { SerialNumber = "SP0001", Amount = 700m, PaymentMode = PaymentMode.BankTransfer }, s, "Grain Traders"));
        // A bank-transfer supplier payment is a payment, not a receipt, and its first line debits
        // 700 to head 2404.
        Assert.Equal((PaymentMode.BankTransfer, false, "2404", 700m), (payment.CashBankMode, payment.IsReceipt, payment.Lines[0].HeadCode, payment.Lines[0].Debit));

        // The supplier is debited the 117.6 total. The credits are 100 to 5401 and 18 to 1403, and
        // the -0.4 round-off appears as a 0.4 debit on 5403. Debits then total 118, equal to the
        // credits.
        var back = new SupplierReturn { SerialNumber = "RS0001", SubTotal = 100m, IgstAmount = 18m, RoundOff = -0.4m, TotalAmount = 117.6m };
        Assert.Equal([("2404", 117.6m, 0m), ("5401", 0m, 100m), ("1403", 0m, 18m), ("5403", 0.4m, 0m)],
            Assert.Single(PosBooks.EntriesOf(back, s, "Grain Traders")).Lines.Select(l => (l.HeadCode, l.Debit, l.Credit)));
    }
}
