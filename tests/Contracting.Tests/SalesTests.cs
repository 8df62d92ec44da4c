/*
 * Tests for the sales side: express proposals turned into customers and projects, proposal
 * validation, invoice tax, adjustment of advances, invoice renumbering, and receivables aging with
 * its CSV export. Records are added through Office.AddAsync with a serial key and prefix, so the
 * serials in the assertions follow the order of those calls. Services that take the factory open
 * their own contexts, so results are read back through new contexts from the same office. The tax
 * and aging theories run the calculations without a database.
 */
using System.ComponentModel.DataAnnotations;
using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Tests;

public class SalesTests
{
    [Fact]
    public async Task An_express_proposal_becomes_a_customer_and_project_with_its_receipts()
    {
        await using var office = await Office.OpenAsync();
        // An express proposal carries a prospect's name, phone and location instead of a project.
        // The later error text shows it was numbered E0001.
        var proposal = await office.AddAsync(new Proposal { IsExpress = true, ProspectName = "Kumar", ProspectPhone = "98400 12345", ProspectLocation = "Salem",
            Lines = [new() { Description = "Flooring", Quantity = 100, Rate = 50 }] }, ContractingSerials.ProposalKey, ContractingSerials.ProposalPrefix);
        // Until conversion, the advance receipt is tied only to the proposal.
        var advance = await office.AddAsync(new Receipt { ProposalId = proposal.Id, Amount = 2000 }, ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        await using (var context = office.Context())
            Assert.Equal(proposal.Id, Assert.Single(await ExpressConversion.ListUnconvertedAsync(context)).ProposalId);

        // Conversion goes through the factory, so the test reads the outcome through fresh
        // contexts.
        var result = await ExpressConversion.ConvertAsync(office.Factory, new ExpressConversionRequest(proposal.Id, "Kumar house"));

        Assert.True(result.Success, result.Error);
        // The customer is made from the prospect, which is why CustomerCreated is true and the
        // customer's Location is Salem.
        Assert.Equal(("P0001", "C0001", true, 1), (result.ProjectSerial, result.CustomerSerial, result.CustomerCreated, result.ReceiptsLinked));
        await using (var context = office.Context())
        {
            Assert.Empty(await ExpressConversion.ListUnconvertedAsync(context));
            Assert.Equal(result.ProjectId, (await context.Receipts.SingleAsync(r => r.Id == advance.Id)).ProjectId);
            Assert.Equal("Salem", (await context.Customers.SingleAsync()).Location);
        }
        // A second conversion of the same proposal is refused, and the message names the project
        // it already went to.
        var again = await ExpressConversion.ConvertAsync(office.Factory, new ExpressConversionRequest(proposal.Id, "Kumar house"));
        Assert.Equal("Proposal E0001 has already been converted - it is on project P0001.", again.Error);
        // A request with Category None does not succeed either.
        Assert.False((await ExpressConversion.ConvertAsync(office.Factory, new ExpressConversionRequest(proposal.Id, "X", Category: ProjectCategory.None))).Success);
    }

    [Theory]
    [InlineData(true, null, null, 40, "The Customer Name field is required.")]
    [InlineData(false, null, null, 40, "The Project field is required.")]
    [InlineData(false, 5, null, 41, "The three payment milestones must add up to 100%.")]
    [InlineData(true, null, "Kumar", 40, null)]
    public void A_proposal_needs_a_project_or_prospect_and_milestones_of_100(bool express, int? projectId, string? prospect, int advance, string? error)
    {
        // Each row trips one rule. An express proposal needs the prospect's name, reported as
        // Customer Name, and a normal one needs a project. With project 5 set, an advance of 41
        // breaks the 100% rule where 40 passes, so the other two milestones' defaults total 60.
        var proposal = new Proposal { IsExpress = express, ProjectId = projectId, ProspectName = prospect, AdvancePercent = advance };
        var results = new List<ValidationResult>();
        // The results are collected, not just a bool, so the first message can be compared; a
        // valid proposal gives null.
        Validator.TryValidateObject(proposal, new ValidationContext(proposal), results, true);
        Assert.Equal(error, results.FirstOrDefault()?.ErrorMessage);
    }

    [Fact]
    public async Task An_invoice_adjusts_the_customer_s_advances_and_releases_unticked_ones()
    {
        await using var office = await Office.OpenAsync();
        var project = await office.ProjectAsync();
        // A second project whose receipt must not be picked up by the first project's invoice.
        var other = await office.ProjectAsync("Shop");
        var first = await office.AddAsync(new Receipt { ProjectId = project.Id, Amount = 500 }, ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        // This receipt is tied to the customer rather than a project, and it still counts as an
        // advance for the invoice.
        var direct = await office.AddAsync(new Receipt { CustomerId = project.CustomerId, Amount = 300 }, ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        var foreign = await office.AddAsync(new Receipt { ProjectId = other.Id, Amount = 100 }, ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        var invoice = new Invoice { ProjectId = project.Id, CustomerId = project.CustomerId, Lines = [new() { Description = "Slab", Quantity = 1, Rate = 1000 }] };
        // Recalculate prices the single 1000 line; the saved total of 1180 shows the tax is added
        // on top.
        invoice.Recalculate();
        // The foreign receipt is ticked too, to show that ticking alone does not link a receipt of
        // another project.
        List<int> ticked = [first.Id, direct.Id, foreign.Id];

        // The last delegate runs InvoiceAdvances.Apply on the context that adds the invoice, so
        // the ticked advances are linked as part of the same add.
        await office.Factory.AddAsync(invoice, ContractingSerials.InvoiceKey, ContractingSerials.InvoicePrefix,
            (e, serial) => e.SerialNumber = serial, (context, e) => InvoiceAdvances.Apply(context, e, ticked));

        await using var context = office.Context();
        var candidates = await InvoiceAdvances.Candidates(context, project.CustomerId, invoice.Id).ToListAsync();
        Assert.Equal([first.Id, direct.Id], candidates.Select(r => r.Id));
        // Worked example: the 500 and 300 advances adjust 800, and 1180 less 800 leaves 380
        // outstanding.
        Assert.Equal(800m, InvoiceAdvances.AdjustedTotal(candidates, ticked));
        Assert.Null((await context.Receipts.SingleAsync(r => r.Id == foreign.Id)).InvoiceId);
        var saved = await context.Invoices.Include(i => i.Receipts).SingleAsync();
        Assert.Equal((1180m, 380m), (saved.TotalAmount, saved.AmountOutstanding));

        // Applying again with only the first receipt ticked unlinks the direct one.
        await InvoiceAdvances.ApplyAsync(context, saved, [first.Id]);
        await context.SaveChangesAsync();
        Assert.Equal([first.Id], await context.Receipts.Where(r => r.InvoiceId == saved.Id).Select(r => r.Id).ToListAsync());
    }

    [Theory]
    [InlineData(false, false, false, false, 1000, 0, 0, 1000)]   // no GST
    [InlineData(true, false, false, false, 1000, 90, 0, 1180)]   // CGST + SGST on top
    [InlineData(true, true, false, false, 1000, 0, 180, 1180)]   // IGST inter-state
    [InlineData(true, false, true, false, 1000, 76.27, 0, 1000)] // the price holds the tax
    [InlineData(true, false, false, true, 1150, 93.75, 0, 1338)] // each line at its own rate
    public void An_invoice_works_out_its_tax_and_rounds_the_total(bool gst, bool interState, bool inclusive, bool several,
        decimal lines, decimal cgst, decimal igst, decimal total)
    {
        // The several-rates case sets a GST percent on each line; the section header's Rate of 9
        // adds nothing to the sums.
        var invoice = new Invoice { IncludesGst = gst, InterState = interState, TaxInclusive = inclusive, SeveralRates = several, IgstPercent = 18,
            Lines = several
                ? [new() { Quantity = 1, Rate = 1000, GstPercent = 18 }, new() { Quantity = 1, Rate = 150, GstPercent = 5 }, new() { IsSectionHeader = true, Rate = 9 }]
                : [new() { Quantity = 1, Rate = lines }] };
        invoice.Recalculate();
        // The tuples are crossed so that CGST and SGST are each compared with the expected half.
        // 18% of 1000 splits into 90 each. With the tax held in the price, 1000 / 1.18 is 847.46,
        // and the tax of 152.54 halves to 76.27.
        Assert.Equal((cgst, invoice.CgstAmount), (invoice.SgstAmount, cgst));
        Assert.Equal((igst, total), (invoice.IgstAmount, invoice.TotalAmount));
        // The total must equal the parts plus RoundOff. At separate rates, 180 on 1000 and 7.50 on
        // 150 make 187.50 of tax (93.75 a half), and the 1337.50 rounds to 1338 with a RoundOff of
        // 0.50.
        Assert.Equal(total, invoice.SubTotal + invoice.CgstAmount + invoice.SgstAmount + invoice.IgstAmount + invoice.RoundOff);
    }

    [Fact]
    public async Task Renumbering_puts_invoice_numbers_in_date_order_only_after_an_unchanged_preview()
    {
        await using var office = await Office.OpenAsync();
        var project = await office.ProjectAsync();
        // Invoices for days 3, 1 and 2 are added in that order, so I0001, I0002 and I0003 are out
        // of date order.
        foreach (var day in new[] { 3, 1, 2 })
            await office.AddAsync(new Invoice { ProjectId = project.Id, CustomerId = project.CustomerId, InvoiceDate = new DateTime(2026, 3, day), TotalAmount = day },
                ContractingSerials.InvoiceKey, ContractingSerials.InvoicePrefix);
        var (from, to) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        await using var context = office.Context();
        // Preview lists the invoices in the range in date order, each with its old and new number.
        var preview = await InvoiceRenumbering.PreviewAsync(context, from, to);
        Assert.Equal(["I0002", "I0003", "I0001"], preview.Select(r => r.OldNumber));
        Assert.Equal(["I0001", "I0002", "I0003"], preview.Select(r => r.NewNumber));

        // A preview with only two rows is refused as stale and changes nothing; the full apply
        // that follows still changes all three.
        var stale = await InvoiceRenumbering.ApplyAsync(office.Factory, from, to, preview.Take(2).ToList(), DateTime.UtcNow);
        var applied = await InvoiceRenumbering.ApplyAsync(office.Factory, from, to, preview, DateTime.UtcNow);

        Assert.False(stale.Success);
        Assert.Equal((true, 3), (applied.Success, applied.Changed));
        // This context was opened before the apply, but the query goes to the database and sees
        // the new serials.
        Assert.Equal(["I0001", "I0002", "I0003"], await context.Invoices.OrderBy(i => i.InvoiceDate).Select(i => i.SerialNumber).ToListAsync());
    }

    [Fact]
    public async Task Receivables_age_what_finished_projects_still_owe()
    {
        await using var office = await Office.OpenAsync();
        // By default only the completed project counts, so the running one added next is left out.
        var project = await office.ProjectAsync(status: ProjectStatus.Completed);
        await office.ProjectAsync("Running");
        var asOn = new DateTime(2026, 6, 30);
        var old = await office.AddAsync(new Invoice { ProjectId = project.Id, CustomerId = project.CustomerId, InvoiceDate = asOn.AddDays(-100), TotalAmount = 1000 },
            ContractingSerials.InvoiceKey, ContractingSerials.InvoicePrefix);
        await office.AddAsync(new Invoice { ProjectId = project.Id, CustomerId = project.CustomerId, InvoiceDate = asOn.AddDays(-10), TotalAmount = 500 },
            ContractingSerials.InvoiceKey, ContractingSerials.InvoicePrefix);
        // The 1200 receipt is tied to the 1000 invoice.
        await office.AddAsync(new Receipt { ProjectId = project.Id, InvoiceId = old.Id, Amount = 1200, ReceiptDate = asOn.AddDays(-5) },
            ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        await using var context = office.Context();

        var row = Assert.Single(await ReceivablesReport.LoadAsync(context, asOn));

        // The 200 paid over the old invoice settles part of the newer one.
        Assert.Equal((1500m, 1200m, 300m, 300m, 0m), (row.Invoiced, row.Received, row.Outstanding, row.Days0To30, row.Days91To180));
        // The oldest age is 10 days because the 100-day-old invoice is fully paid.
        Assert.Equal(10, row.OldestAgeDays);
        Assert.Equal(2, (await ReceivablesReport.LoadAsync(context, asOn, finishedOnly: false)).Count + 1);
        // A customer name starting with = gets an apostrophe in front. Because it holds a comma
        // and quotes, it is wrapped in quotes and its quotes are doubled.
        var csv = ReceivablesCsv.Build([row with { Customer = "=cmd, \"x\"" }]);
        Assert.Contains("\"'=cmd, \"\"x\"\"\"", csv);
        // The CSV ends with a Total row and CRLF, with amounts at two decimals, then the oldest
        // open invoice's date and its age.
        Assert.EndsWith(",Total,,,1500.00,1200.00,300.00,0.00,300.00,0.00,0.00,0.00,0.00," + asOn.AddDays(-10).ToString("yyyy-MM-dd") + ",10\r\n", csv);
    }

    [Theory]
    [InlineData(0, "0-30")]
    [InlineData(30, "0-30")]
    [InlineData(60, "31-60")]
    [InlineData(61, "61-90")]
    [InlineData(180, "91-180")]
    [InlineData(181, "180+")]
    public void Aging_bands_end_on_their_last_day(int days, string bucket)
    {
        // Each band includes its last day: 30 is still 0-30, 60 is 31-60 and 180 is 91-180.
        Assert.Equal(bucket, Aging.BucketOf(days));
        var asOn = new DateTime(2026, 6, 30);
        // An invoice of 100, aged by the given number of days, meets a receipt of 30 dated on the
        // report day, which leaves 70 in that invoice's band.
        var result = Aging.Compute([new AgingInvoice(1, asOn.AddDays(-days), 100)], [new AgingReceipt(null, asOn, 30)], asOn);
        // The band names index the five bucket values, so only the expected band's value is
        // compared.
        Assert.Equal(70m, new[] { result.Bucket0To30, result.Bucket31To60, result.Bucket61To90, result.Bucket91To180, result.Bucket180Plus }
            [Array.IndexOf(["0-30", "31-60", "61-90", "91-180", "180+"], bucket)]);
    }
}
