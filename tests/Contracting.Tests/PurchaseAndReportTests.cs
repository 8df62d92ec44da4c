/*
 * Checks purchase bills, expense validation and four reports against a real, migrated database.
 * Most tests start from BooksAsync, which fills a fresh Office database with one completed
 * project's records. These are a quote, an invoice, a receipt, a purchase bill, a labour expense
 * and a part payment, all dated just before the fixed AsOn day, so every expected report figure
 * can be traced back to those few amounts. Each test owns its database through Office and disposes
 * it at the end. The validation and single-rate theories need no database at all.
 */
using System.ComponentModel.DataAnnotations;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Tests;

public class PurchaseAndReportTests
{
    /// <summary>
    /// Fixed reporting day, so the month, the financial year and the day windows come out the same
    /// on every run. BooksAsync dates everything three or five days before it.
    /// </summary>
    private static readonly DateTime AsOn = new(2026, 6, 15);

    /// <summary>A finished project: a quote, an invoice, a receipt, a purchase bill with its scan, a project expense and a payment against the bill.</summary>
    private static async Task<(Office Office, Project Project, PurchaseBill Bill)> BooksAsync()
    {
        // The Office is handed back to the caller, which must dispose it to delete the database.
        var office = await Office.OpenAsync();
        // Completed, so this project counts among the finished ones in OngoingProjects rather than
        // showing as a running tile.
        var project = await office.ProjectAsync(status: ProjectStatus.Completed);
        var supplier = await office.AddAsync(new Supplier { Name = "Steel Mart" }, ContractingSerials.SupplierKey, ContractingSerials.SupplierPrefix);
        await office.AddAsync(new Proposal { ProjectId = project.Id, Status = ProposalStatus.Confirmed, Total = 1500 }, ContractingSerials.ProposalKey, ContractingSerials.ProposalPrefix);
        // 1000 plus 90 CGST and 90 SGST gives 1180. These figures feed the invoiced, receivable
        // and GST totals asserted below.
        await office.AddAsync(new Invoice { ProjectId = project.Id, CustomerId = project.CustomerId, InvoiceDate = AsOn.AddDays(-5), SubTotal = 1000, CgstAmount = 90, SgstAmount = 90, TotalAmount = 1180 },
            ContractingSerials.InvoiceKey, ContractingSerials.InvoicePrefix);
        // 500 is received against the project with no invoice set on it. That is why the auditor
        // extract shows an empty AgainstInvoice and the invoice's balance stays at 1180.
        await office.AddAsync(new Receipt { ProjectId = project.Id, Amount = 500, ReceiptDate = AsOn.AddDays(-3), PaymentMethod = PaymentMethod.Upi },
            ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        var bill = new PurchaseBill { ProjectId = project.Id, SupplierId = supplier.Id, BillNumber = "SM/77", BillDate = AsOn.AddDays(-5), BasicAmount = 250, CgstRate = 9, SgstRate = 9,
            DocumentPath = "bill-77.pdf", DocumentFileName = "scan.pdf", DocumentContentType = "application/pdf" };
        // Recalculate must run before the save, because AddAsync stores whatever totals the bill
        // holds. Here 250 at 9% + 9% gives an amount of 295, the figure the reports count for
        // purchase bills.
        bill.Recalculate();
        await office.AddAsync(bill, ContractingSerials.PurchaseBillKey, ContractingSerials.PurchaseBillPrefix);
        // An ordinary project expense of 100, the only cost the day book and the profit report
        // count as an expense.
        await office.AddAsync(new ProjectExpense { ProjectId = project.Id, Amount = 100, Description = "Labour", ExpenseDate = AsOn.AddDays(-3) },
            ContractingSerials.ExpenseKey, ContractingSerials.ExpensePrefix);
        // A supplier payment of 200 against the bill, with no project. It lowers the payable to 95
        // and counts among the month's supplier expenses, but the day book leaves it out.
        await office.AddAsync(new ProjectExpense { ExpenseType = ExpenseType.SupplierPayment, SupplierId = supplier.Id, PurchaseBillId = bill.Id, Amount = 200,
            Description = "Part payment", ExpenseDate = AsOn.AddDays(-3) }, ContractingSerials.ExpenseKey, ContractingSerials.ExpensePrefix);
        return (office, project, bill);
    }

    [Fact]
    public async Task A_purchase_bill_at_several_rates_is_the_sum_of_its_tax_lines_and_keeps_its_scan()
    {
        await using var office = await Office.OpenAsync();
        var project = await office.ProjectAsync();
        var supplier = await office.AddAsync(new Supplier { Name = "Tiles" }, ContractingSerials.SupplierKey, ContractingSerials.SupplierPrefix);
        var bill = new PurchaseBill { ProjectId = project.Id, SupplierId = supplier.Id, Discount = 50, RoundOff = 0.4m, DocumentPath = "t.jpg",
            TaxLines = [new() { TaxableAmount = 1000, CgstRate = 9, SgstRate = 9 }, new() { TaxableAmount = 100.5m, IgstRate = 5 }] };
        // 1000 at 9% + 9% gives 90 + 90, and 100.5 at 5% IGST gives 5.025, rounded to 5.03. The
        // basic amount becomes the lines' sum, 1100.5, and the 50 discount comes back as 0. With
        // the 0.4 round-off the amount is 1100.5 + 180 + 5.03 + 0.4 = 1285.93.
        bill.Recalculate();
        Assert.Equal((1100.5m, 0m, 5.03m, 1285.93m), (bill.BasicAmount, bill.Discount, bill.IgstAmount, bill.Amount));

        await office.AddAsync(bill, ContractingSerials.PurchaseBillKey, ContractingSerials.PurchaseBillPrefix);

        await using var context = office.Context();
        var saved = await context.PurchaseBills.Include(b => b.TaxLines).SingleAsync();
        // The first bill in a fresh database takes serial PB0001, and both tax lines and the scan
        // path come back with it.
        Assert.Equal(("PB0001", 2, true), (saved.SerialNumber, saved.TaxLines.Count, saved.HasDocument));
        // Removing the bill must take its tax lines with it, so none may remain afterwards.
        context.PurchaseBills.Remove(saved);
        await context.SaveChangesAsync();
        Assert.Empty(await context.PurchaseBillTaxLines.ToListAsync());
    }

    [Theory]
    [InlineData(false, 1000, 0, 0, 1180)]       // tax on top
    [InlineData(true, 1180, 0, 90, 1180)]       // the amount holds the tax
    [InlineData(false, 1000, 1200, 0, 0)]       // a discount past the amount leaves nothing to tax
    public void A_single_rate_bill_works_out_its_tax(bool inclusive, decimal basic, decimal discount, decimal cgst, decimal amount)
    {
        // Tax on top: 1000 + 90 + 90 = 1180. Inclusive: the 1180 already holds the tax, so CGST is
        // 90 and the amount is unchanged. A discount of 1200 on 1000 leaves nothing to tax, so the
        // amount is 0.
        var bill = new PurchaseBill { BasicAmount = basic, Discount = discount, TaxInclusive = inclusive, CgstRate = 9, SgstRate = 9 };
        bill.Recalculate();
        Assert.Equal(amount, bill.Amount);
        if (inclusive) Assert.Equal(cgst, bill.CgstAmount);
    }

    [Theory]
    [InlineData(ExpenseType.ProjectExpense, 0, 0, "The Project field is required.")]
    [InlineData(ExpenseType.SupplierPayment, 3, 0, "Pick the supplier being paid.")]
    [InlineData(ExpenseType.SupplierPayment, 0, 4, null)]
    [InlineData(ExpenseType.DirectPurchase, 0, 0, null)]
    public void An_expense_names_the_link_its_type_needs(ExpenseType type, int project, int supplier, string? error)
    {
        // ProjectIdOrZero and SupplierIdOrZero take 0 for "no link". A project expense needs a
        // project, and a supplier payment needs a supplier even when a project is given. A
        // supplier payment with a supplier, and a direct purchase with no links, both pass, so the
        // expected error is null.
        var expense = new ProjectExpense { ExpenseType = type, ProjectIdOrZero = project, SupplierIdOrZero = supplier, Amount = 10, Description = "Cartage" };
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(expense, new ValidationContext(expense), results, true);
        // Only the first error is compared. Passing true makes the validator check every
        // property's attributes, not just the required ones.
        Assert.Equal(error, results.FirstOrDefault()?.ErrorMessage);
    }

    [Fact]
    public async Task The_day_book_counts_each_day_s_flows_without_supplier_payments()
    {
        var (office, _, _) = await BooksAsync();
        // Disposes the database when the test ends; the deconstruction itself cannot declare an
        // await using variable.
        await using var _office = office;
        await using var context = office.Context();

        // Over the thirty days up to AsOn, the day five days back carries the bill's 295 and the
        // invoice's 1180. The day three days back carries the receipt's 500 and the labour's 100.
        // The 200 supplier payment appears on no row. Net flow is -295 on the first day and 500 -
        // 100 = 400 on the second.
        var rows = await DayBookReport.LoadAsync(context, AsOn.AddDays(-30), AsOn);

        Assert.Equal([new DayBookRow(AsOn.AddDays(-5), 295, 1180, 0, 0), new DayBookRow(AsOn.AddDays(-3), 0, 0, 500, 100)], rows);
        Assert.Equal([-295m, 400m], rows.Select(r => r.NetCashFlow));

        var receipt = await context.Receipts.SingleAsync();
        // The receipt is moved ten hours into its day, yet a report ending on that day still
        // counts it. So the end date covers the whole of its day.
        receipt.ReceiptDate = receipt.ReceiptDate.AddHours(10);
        await context.SaveChangesAsync();
        Assert.Equal(500m, (await DayBookReport.LoadAsync(context, AsOn.AddDays(-30), AsOn.AddDays(-3))).Last().Receipts);
    }

    [Fact]
    public async Task Project_profit_sets_costs_against_what_was_quoted_invoiced_and_received()
    {
        var (office, project, _) = await BooksAsync();
        await using var _office = office;
        await using var context = office.Context();

        // Profit is invoiced less costs: 1180 - 100 - 295 = 785. The margin is 785 / 1180, shown
        // as 66.5%. The cash position is received less costs: 500 - 100 - 295 = 105.
        var row = Assert.Single(await ProjectProfitReport.LoadAsync(context, AsOn.AddDays(-30), AsOn));

        Assert.Equal((1500m, true, 1180m, 500m, 100m, 295m), (row.Quoted, row.QuotedConfirmed, row.Invoiced, row.Received, row.Expenses, row.PurchaseBills));
        Assert.Equal((785m, 66.5m, 105m), (row.Profit, row.MarginPercent, row.CashPosition));
        // A project id with no project behind it yields no rows.
        Assert.Empty(await ProjectProfitReport.LoadAsync(context, projectId: project.Id + 1));
    }

    [Fact]
    public async Task The_management_summary_adds_up_receivables_payables_and_the_month_and_is_redone_after_a_save()
    {
        var (office, project, bill) = await BooksAsync();
        await using var _office = office;
        await using var context = office.Context();

        // Receivable is 1180 - 500 = 680 from one customer, and payable is 295 - 200 = 95 on one
        // bill to one supplier. For June: 500 received, 1180 billed and 300 spent, 200 of it on
        // the supplier. The financial year holding 15 June 2026 starts on 1 April 2026.
        var summary = await ManagementSummary.LoadCachedAsync(context, AsOn);

        Assert.Equal((680m, 1, 95m, 1, 1), (summary.ReceivableOutstanding, summary.CustomersOwing, summary.PayablePending, summary.SuppliersOwed, summary.BillsPending));
        Assert.Equal((500m, 1180m, 300m, 200m), (summary.IncomeThisMonth, summary.BilledThisMonth, summary.ExpensesThisMonth.Total, summary.ExpensesThisMonth.Supplier));
        Assert.Equal(new DateTime(2026, 4, 1), ManagementSummaryData.YearStart(AsOn));
        // A second load with no save in between returns the very same instance. After an 80
        // receipt is saved, the summary is worked out again and receivable falls to 600.
        Assert.Same(summary, await ManagementSummary.LoadCachedAsync(context, AsOn));
        context.Receipts.Add(new Receipt { ProjectId = project.Id, Amount = 80, ReceiptDate = AsOn, SerialNumber = "R0009" });
        await context.SaveChangesAsync();
        Assert.Equal(600m, (await ManagementSummary.LoadCachedAsync(context, AsOn)).ReceivableOutstanding);
    }

    [Fact]
    public async Task Ongoing_projects_show_each_active_project_s_stage_and_draw()
    {
        var (office, _, _) = await BooksAsync();
        await using var _office = office;
        // Tower is active while the booked project is completed, so Tower is the only tile.
        var running = await office.ProjectAsync("Tower");
        await using var context = office.Context();
        // Tower gets its standard stages and a 150 expense saved directly with its own serial. The
        // tile shows Foundation as the current stage and is flagged over budget, while the
        // completed project's 680 shows as finished outstanding.
        await StageService.SaveAsync(context, running.Id, StageRules.BuildStandardStages(running.Id, 100, DateTime.UtcNow), "admin", DateTime.UtcNow);
        context.ProjectExpenses.Add(new ProjectExpense { ProjectId = running.Id, Amount = 150, Description = "Steel", SerialNumber = "EX0009" });
        await context.SaveChangesAsync();

        var summary = await OngoingProjects.LoadAsync(context, AsOn);

        var tile = Assert.Single(summary.Projects);
        Assert.Equal(("Tower", "Foundation", true), (tile.Project, tile.Stages.Single(s => s.IsCurrent).Name, tile.IsOverBudget));
        Assert.Equal((680m, 1), (summary.FinishedOutstanding, summary.FinishedWithOutstanding));
    }

    [Fact]
    public async Task The_auditor_extract_lists_the_period_s_invoices_bills_with_scans_and_receipts()
    {
        var (office, _, bill) = await BooksAsync();
        await using var _office = office;
        await using var context = office.Context();

        // This window runs from four days before AsOn to an hour before it. The invoice and bill,
        // dated five days before, fall outside it, so only the receipt is listed, with its
        // customer, its mode as text and no invoice.
        var extract = await AuditorExtract.LoadAsync(context, AsOn.AddDays(-4), AsOn.AddHours(-1));

        Assert.Empty(extract.Invoices);
        Assert.Empty(extract.PurchaseBills);
        var receipt = Assert.Single(extract.Receipts);
        Assert.Equal(("Villa owner", "Upi", "", 500m), (receipt.Customer, receipt.PaymentMode, receipt.AgainstInvoice, extract.ReceiptTotal));
        // Starting the window at five days brings in the bill, with its entry serial, the
        // supplier's own bill number and the scan's file name. It also brings in the invoice,
        // whose customer has no GSTIN (shown as NIL), whose GST is 90 + 90 = 180, and whose 1180
        // is still owed.
        extract = await AuditorExtract.LoadAsync(context, AsOn.AddDays(-5), AsOn);
        var row = Assert.Single(extract.PurchaseBills);
        Assert.Equal((bill.Id, "PB0001", "SM/77", true, "scan.pdf"), (row.Id, row.EntryNo, row.SupplierBillNo, row.HasScan, row.DocumentFileName));
        var invoice = Assert.Single(extract.Invoices);
        Assert.Equal(("NIL", true, 1180m, 180m), (invoice.CustomerGstin, invoice.GstCharged, invoice.Balance, extract.InvoiceGst));
    }
}
