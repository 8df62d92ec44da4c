/*
 * Builds the contracting demo data: customers, suppliers and projects with staged budgets and
 * confirmed proposals, then advances, running bills, receipts, daily site expenses, supplier bills
 * and vendor payments across the demo calendar window. The first loop creates each project and
 * saves its stages, and collects them with their contract values in a list. The second loop reads
 * that list and generates all money movement from it. Every record goes through AddAndNumberAsync
 * with an entity label and a prefix. All random choices draw from the one shared rng, so changing
 * the order of the draws changes the data produced for a given seed.
 */
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;

namespace Best.Demo;

public sealed partial class DemoDataSeeder
{
    /// <summary>
    /// Uses a single context for the whole seed. Customers and suppliers are referenced by list
    /// position later, so they must be created before the projects.
    /// </summary>
    private static async Task SeedContractingAsync(IDbContextFactory<Contracting.Data.ContractingDbContext> factory, DemoCalendar plan, Random rng, CancellationToken cancellationToken)
    {
        // The context is created from the factory and disposed asynchronously when the method
        // returns.
        await using var c = await factory.CreateDbContextAsync(cancellationToken);
        var customers = new List<Contracting.Models.Customer>();
        // The order matters: the jobs table refers to customers 0 to 4 by index, and the closing
        // token advance and expense use customers[5]. GSTIN is null for individuals.
        foreach (var (name, location, phone, gstin) in new[]
        {
            ("Mr. R. Senthil Kumar", "Thillai Nagar, Trichy", "+91 98765 43201", null as string),
            ("Mrs. Lakshmi Narayanan", "Srirangam", "+91 98765 43202", null),
            ("Dr. A. Prakash", "Thuraiyur", "+91 98765 43203", null),
            ("Sri Balaji Textiles", "Karur", "+91 98765 43204", "33AABCD1111E1Z1"),
            ("Mr. K. Murugan", "Lalgudi", "+91 98765 43205", null),
            ("Mrs. Priya Raman", "K.K. Nagar, Trichy", "+91 98765 43206", null),
        })
            customers.Add(await c.AddAndNumberAsync(new Contracting.Models.Customer { Name = name, Location = location, Phone = phone, Gstin = gstin, Address = location }, "Customer", "C"));

        // The phone suffix reads suppliers.Count before each Add, so the four suppliers get
        // numbers ending 0, 1, 2 and 3.
        var suppliers = new List<Contracting.Models.Supplier>();
        foreach (var (name, gstin) in new[] { ("Sri Murugan Cement Agencies", "33AABCD2222E1Z2"), ("Kaveri Steels", "33AABCD3333E1Z3"), ("Annai Bricks and Blue Metals", null as string), ("Sakthi Electricals", "33AABCD4444E1Z4") })
            suppliers.Add(await c.AddAndNumberAsync(new Contracting.Models.Supplier { Name = name, Gstin = gstin, Phone = $"+91 98765 4321{suppliers.Count}" }, "Supplier", "S"));

        (int Customer, string Name, Contracting.Models.ProjectCategory Category, string Site, decimal Area, decimal Rate, int DaysAgo, int Done, Contracting.Models.ProjectStatus Status)[] jobs =
        {
            (0, "Senthil Residence - G+1", Contracting.Models.ProjectCategory.Construction, "Plot 14, 5th Cross, Thillai Nagar", 2400m, 2150m, 119, 2, Contracting.Models.ProjectStatus.Active),
            (1, "Lakshmi Villa interiors", Contracting.Models.ProjectCategory.Interior, "North Uthra Street, Srirangam", 1600m, 1250m, 67, 1, Contracting.Models.ProjectStatus.Active),
            (2, "Prakash Clinic building", Contracting.Models.ProjectCategory.Construction, "Main Road, Thuraiyur", 3200m, 1950m, 158, 3, Contracting.Models.ProjectStatus.Active),
            (3, "Balaji Textiles godown", Contracting.Models.ProjectCategory.Construction, "SIDCO Estate, Karur", 5000m, 1400m, 175, 5, Contracting.Models.ProjectStatus.Completed),
            (4, "Murugan house - elevation", Contracting.Models.ProjectCategory.Exterior, "Bazaar Street, Lalgudi", 900m, 1450m, 48, 1, Contracting.Models.ProjectStatus.Active),
        };

        // Keeps each project with its contract value and saved stages, because the billing and
        // expense loop below needs all three.
        var projects = new List<(Contracting.Models.Project Project, decimal Contract, List<Contracting.Models.ProjectStage> Stages)>();
        foreach (var spec in jobs)
        {
            // The contract value is area times rate, for example 2400 sq.ft at 2150 gives
            // 5,160,000.
            var contract = spec.Area * spec.Rate;
            // DaysAgo counts back from plan.Today. The project is dated 12 days before this start
            // and its proposal 10 days before it.
            var start = plan.Today.AddDays(-spec.DaysAgo);
            var project = await c.AddAndNumberAsync(new Contracting.Models.Project
            {
                CustomerId = customers[spec.Customer].Id,
                Name = spec.Name,
                Category = spec.Category,
                SiteAddress = spec.Site,
                AreaSquareFeet = spec.Area,
                CostPerSquareFoot = spec.Rate,
                ExpectedStartDate = start,
                DurationValue = spec.Category == Contracting.Models.ProjectCategory.Construction ? 8 : 3,
                DurationUnit = Contracting.Models.ProjectDurationUnit.Months,
                Status = spec.Status,
                CreatedDate = start.AddDays(-12)
            }, "Project", "P");

            // Only interior and exterior jobs get their own stage names. Construction keeps the
            // template names from Library.
            var names = spec.Category switch
            {
                Contracting.Models.ProjectCategory.Interior => new[] { "Design and approvals", "Carpentry and false ceiling", "Painting and handover" },
                Contracting.Models.ProjectCategory.Exterior => new[] { "Scaffolding and surface preparation", "Elevation cladding and grooves", "Exterior painting and handover" },
                _ => null
            };
            // Non-construction jobs take the first three template stages with their status and
            // percent, but each amount is divided by 0.75. The three then sum to the full contract
            // only when the template's first three percentages total 75.
            var shape = names is null ? Library(contract, spec.Done) :
                Library(contract, spec.Done).Take(3).Select((x, i) => (names[i], x.Item2 / 0.75m, x.Item3, x.Item4)).ToArray();

            var stages = new List<Contracting.Models.ProjectStage>();
            // Sequence numbers start at 1. Each stage is planned for 35 days, but the cursor moves
            // 36, so stage k starts 36 × (k − 1) days after the project start.
            var sequence = 1;
            var cursor = start;
            foreach (var stage in shape)
            {
                // ActualStart stays null for stages not started, and ActualEnd is set only for
                // completed stages, 33 days after their planned start.
                var s = new Contracting.Models.ProjectStage
                {
                    ProjectId = project.Id,
                    Sequence = sequence++,
                    Name = stage.Item1,
                    AllocatedAmount = Math.Round(stage.Item2, 0),
                    PlannedStart = cursor,
                    PlannedEnd = cursor.AddDays(35),
                    Status = stage.Item3,
                    PercentComplete = stage.Item4,
                    ActualStart = stage.Item3 == Contracting.Models.StageStatus.NotStarted ? null : cursor,
                    ActualEnd = stage.Item3 == Contracting.Models.StageStatus.Completed ? cursor.AddDays(33) : null,
                    CreatedUtc = DateTime.UtcNow,
                    CreatedBy = User
                };
                // The stage is added to both the context and the local list. The local list is
                // what the billing loop iterates later.
                c.ProjectStages.Add(s);
                stages.Add(s);
                cursor = cursor.AddDays(36);
            }
            // The stages are saved as one batch before they are used, since the later
            // activeStageId lookup reads their Id values.
            await c.SaveChangesAsync(cancellationToken);
            projects.Add((project, contract, stages));

            // Every project gets the same two extras, a compound wall and a sump, whatever its
            // category. The section header lines carry no quantity or rate.
            var proposal = new Contracting.Models.Proposal
            {
                ProjectId = project.Id,
                ProposalDate = start.AddDays(-10),
                Status = Contracting.Models.ProposalStatus.Confirmed,
                Notes = "Rates valid for 60 days. Materials as per approved brands.",
                Lines =
                {
                    new Contracting.Models.ProposalLine { SortOrder = 1, IsSectionHeader = true, Description = "Civil works" },
                    new Contracting.Models.ProposalLine { SortOrder = 2, Description = "Built-up area as per approved plan", Quantity = spec.Area, Unit = "sq.ft", Rate = spec.Rate },
                    new Contracting.Models.ProposalLine { SortOrder = 3, IsSectionHeader = true, Description = "Extras" },
                    new Contracting.Models.ProposalLine { SortOrder = 4, Description = "Compound wall", Quantity = 120, Unit = "rft", Rate = 1450m },
                    new Contracting.Models.ProposalLine { SortOrder = 5, Description = "Sump 12,000 litres", Quantity = 1, Unit = "no", Rate = 95000m }
                }
            };
            // Recalculate runs after all lines are in place and before the proposal is numbered
            // and added.
            proposal.Recalculate();
            await c.AddAndNumberAsync(proposal, "Proposal", "E");
        }

        // The express proposal is a draft for a prospect only, with no project or customer
        // attached.
        var express = new Contracting.Models.Proposal
        {
            IsExpress = true,
            ProspectName = "Mr. S. Arun",
            ProspectPhone = "+91 98765 43207",
            ProspectLocation = "Woraiyur",
            ProposalDate = plan.Ago(4),
            Status = Contracting.Models.ProposalStatus.Draft,
            Lines = { new Contracting.Models.ProposalLine { SortOrder = 1, Description = "Duplex house - built-up area", Quantity = 1850m, Unit = "sq.ft", Rate = 2050m } }
        };
        express.Recalculate();
        await c.AddAndNumberAsync(express, "Proposal", "E");

        // Receipt methods are chosen from these three with equal chance.
        var methods = new[] { Contracting.Models.PaymentMethod.Bank, Contracting.Models.PaymentMethod.Upi, Contracting.Models.PaymentMethod.Cheque };
        // Work days run from WindowStart to LastDay inclusive, skipping Sundays.
        var workDays = new List<DateTime>();
        for (var d = plan.WindowStart; d <= plan.LastDay; d = d.AddDays(1))
            if (d.DayOfWeek != DayOfWeek.Sunday)
                workDays.Add(d);

        foreach (var (project, contract, stages) in projects)
        {
            // The lookup matches the customer index used when the project was built.
            var customer = customers.First(cu => cu.Id == project.CustomerId);
            // Projects that started before the window are moved to the day after WindowStart, then
            // clamped. This keeps the advance and the first bills inside the window.
            var start = plan.Clamp(project.ExpectedStartDate < plan.WindowStart ? plan.WindowStart.AddDays(1) : project.ExpectedStartDate);

            // The advance is 10% of the contract, rounded to the nearest 1000. For example,
            // 5,160,000 gives 516,000.
            var advance = contract * 0.10m;
            await c.AddAndNumberAsync(new Contracting.Models.Receipt
            {
                ProjectId = project.Id,
                Amount = Nearest(advance, 1000m),
                PaymentMethod = Contracting.Models.PaymentMethod.Bank,
                ReceiptDate = start,
                RefNo = $"NEFT{rng.Next(100_000, 999_999)}",
                Remarks = "Advance towards work"
            }, "Receipt", "R");

            // The first running bill falls 18 days after start and later ones every 24 days. There
            // is one bill per started stage, and billing stops once a date passes LastDay.
            var billDay = start.AddDays(18);
            foreach (var stage in stages.Where(s => s.Status != Contracting.Models.StageStatus.NotStarted))
            {
                if (billDay > plan.LastDay) break;
                var invoice = new Contracting.Models.Invoice
                {
                    ProjectId = project.Id,
                    CustomerId = customer.Id,
                    CustomerGstin = customer.Gstin,
                    InvoiceDate = billDay,
                    IncludesGst = true,
                    CgstPercent = 9m,
                    SgstPercent = 9m,
                    Notes = $"Running bill - {stage.Name}"
                };
                // A completed stage bills its full share. An in-progress stage bills by its
                // percent, which Library sets at 50, giving 0.5.
                var progress = stage.Status == Contracting.Models.StageStatus.Completed ? 1m : stage.PercentComplete / 100m;
                // Each bill charges 80% of the earned amount, rounded to 100. For example, a
                // completed stage allocated 100,000 bills 80,000 before GST.
                invoice.Lines.Add(new Contracting.Models.InvoiceLine { SortOrder = 1, Description = $"{stage.Name} ({progress * 100:0}% complete)", Quantity = 1, Unit = "ls", Rate = Nearest(stage.AllocatedAmount * progress * 0.8m, 100m) });
                invoice.Recalculate();
                await c.AddAndNumberAsync(invoice, "Invoice", "I");

                // rng.Next excludes its upper bound, so payment arrives 4 to 11 days after the
                // bill. Bills whose payment would fall past LastDay stay unpaid.
                var payDay = billDay.AddDays(rng.Next(4, 12));
                if (payDay <= plan.LastDay)
                {
                    // Most bills are settled in full, but AR is expected to carry some genuinely aged balances.
                    var settle = project.Status == Contracting.Models.ProjectStatus.Completed || rng.Next(0, 3) > 0
                        ? invoice.TotalAmount
                        : Nearest(invoice.TotalAmount * 0.6m, 100m);
                    // A cheque gets a CHQ reference. Bank and UPI payments get a UTR reference.
                    var how = methods[rng.Next(0, methods.Length)];
                    await c.AddAndNumberAsync(new Contracting.Models.Receipt
                    {
                        ProjectId = project.Id,
                        InvoiceId = invoice.Id,
                        Amount = settle,
                        PaymentMethod = how,
                        ReceiptDate = payDay,
                        RefNo = how == Contracting.Models.PaymentMethod.Cheque ? $"CHQ {rng.Next(100_000, 999_999)}" : $"UTR{rng.Next(10_000_000, 99_999_999)}",
                        Remarks = $"Against {invoice.SerialNumber}"
                    }, "Receipt", "R");
                }
                // The bill date advances whether or not this bill was paid.
                billDay = billDay.AddDays(24);
            }

            // Site outflow, which is also what drives budget burn
            var activeStageId = stages.Where(s => s.Status == Contracting.Models.StageStatus.InProgress)
                .Select(s => (int?)s.Id).FirstOrDefault();
            // Contract values above 2,000,000 count as big. The G+1 residence (5,160,000), the
            // clinic (6,240,000) and the godown (7,000,000) qualify. The Srirangam interiors job
            // at exactly 2,000,000 and the elevation job (1,305,000) do not.
            var bigJob = contract > 2_000_000; // big jobs have more activity every day
            // The filter uses the unclamped ExpectedStartDate. Work days only cover the window, so
            // earlier projects simply get an expense chance on every window day.
            foreach (var day in workDays.Where(d => d >= project.ExpectedStartDate))
            {
                // Big jobs book labour on about two days in three. Others book it on about one day
                // in four.
                if (bigJob ? rng.Next(0, 3) != 0 : rng.Next(0, 4) == 0)
                {
                    // Labour is tied to the in-progress stage, or null when no stage is in
                    // progress. The amount ranges from 4,000 (3 masons, 2 helpers) to 8,000 (6 and
                    // 4).
                    await c.AddAndNumberAsync(new Contracting.Models.ProjectExpense
                    {
                        ProjectId = project.Id,
                        StageId = activeStageId,
                        ExpenseType = Contracting.Models.ExpenseType.DirectPurchase,
                        Category = Contracting.Models.ExpenseCategory.Labor,
                        Description = $"Mason and helpers - {rng.Next(3, 7)} nos",
                        Amount = 900m * rng.Next(3, 7) + 650m * rng.Next(2, 5),
                        ExpenseDate = day,
                        PaidTo = "Site maistry Raju",
                        PaymentMethod = Contracting.Models.PaymentMethod.Cash
                    }, "Expense", "EX");

                    // About one labour day in four also gets a small material or transport cost of
                    // 600 to 1,700, with no stage attached.
                    if (rng.Next(0, 4) == 0)
                        await c.AddAndNumberAsync(new Contracting.Models.ProjectExpense
                        {
                            ProjectId = project.Id,
                            ExpenseType = Contracting.Models.ExpenseType.DirectPurchase,
                            Category = rng.Next(0, 2) == 0 ? Contracting.Models.ExpenseCategory.Material : Contracting.Models.ExpenseCategory.Transport,
                            Description = rng.Next(0, 2) == 0 ? "Tractor load - sand" : "Unloading cement bags",
                            Amount = 600m + 100m * rng.Next(0, 12),
                            ExpenseDate = day,
                            PaymentMethod = Contracting.Models.PaymentMethod.Cash
                        }, "Expense", "EX");
                }
            }

            // Supplier billing and vendor payments off company money
            for (var bill = 0; bill < 3; bill++)
            {
                // The up to three supplier bills fall at start plus 7, 24 and 41 days. The loop
                // stops at the first one past LastDay.
                var at = start.AddDays(7 + bill * 17);
                if (at > plan.LastDay) break;
                // Suppliers rotate by project Id plus bill index, modulo the four suppliers.
                var supplier = suppliers[(project.Id + bill) % suppliers.Count];
                // BillNumber takes the first three characters of the supplier name, so every
                // supplier name needs at least three characters. The basic amount ranges from
                // 20,000 to 62,500.
                var purchase = new Contracting.Models.PurchaseBill
                {
                    ProjectId = project.Id,
                    SupplierId = supplier.Id,
                    StageId = activeStageId,
                    BillNumber = $"{supplier.Name[..3].ToUpperInvariant()}/{rng.Next(1000, 9999)}",
                    BillDate = at,
                    BasicAmount = 15000m + 2500m * rng.Next(2, 20),
                    CgstRate = 9m,
                    SgstRate = 9m,
                    Description = supplier.Name.Contains("Cement") ? "OPC 53 grade cement" :
                                  supplier.Name.Contains("Steel") ? "TMT bars Fe500" :
                                  supplier.Name.Contains("Bricks") ? "Wire-cut bricks and blue metal" : "Wiring and switches"
                };
                // Recalculate runs after the basic amount and GST rates are set, before the bill
                // is numbered. The payment below copies the bill's Amount.
                purchase.Recalculate();
                await c.AddAndNumberAsync(purchase, "PurchaseBill", "PB");

                // Payment comes 3 to 9 days after the bill and is made for about four bills in
                // five. The payment carries no ProjectId and is linked only through its supplier
                // and purchase bill.
                var paidOn = at.AddDays(rng.Next(3, 10));
                if (paidOn <= plan.LastDay && rng.Next(0, 5) > 0) // ~80% paid; the rest are open payables
                    await c.AddAndNumberAsync(new Contracting.Models.ProjectExpense
                    {
                        ExpenseType = Contracting.Models.ExpenseType.SupplierPayment,
                        SupplierId = supplier.Id,
                        PurchaseBillId = purchase.Id,
                        Category = Contracting.Models.ExpenseCategory.Other,
                        Description = $"Payment for bill {purchase.BillNumber}",
                        Amount = purchase.Amount,
                        ExpenseDate = paidOn,
                        PaymentMethod = rng.Next(0, 2) == 0 ? Contracting.Models.PaymentMethod.Bank : Contracting.Models.PaymentMethod.Cheque,
                        RefNo = $"{rng.Next(100_000, 999_999)}"
                    }, "Expense", "EX");
            }
        }

        // One token advance yet to convert and one expense booked against the customer before any project
        await c.AddAndNumberAsync(new Contracting.Models.Receipt { CustomerId = customers[5].Id, Amount = 25000m, PaymentMethod = Contracting.Models.PaymentMethod.Upi, ReceiptDate = plan.Ago(5), RefNo = "UPI 4471029", Remarks = "Token advance - kitchen interiors" }, "Receipt", "R");
        // This expense is linked to customer 5 only, alongside the token advance above, with no
        // project or stage.
        await c.AddAndNumberAsync(new Contracting.Models.ProjectExpense { ExpenseType = Contracting.Models.ExpenseType.DirectPurchase, CustomerId = customers[5].Id, Category = Contracting.Models.ExpenseCategory.Other, Description = "Laminate samples", Amount = 3800m, ExpenseDate = plan.Ago(4), PaymentMethod = Contracting.Models.PaymentMethod.Cash }, "Expense", "EX");
    }

    /// <summary>
    /// The stages of a construction job from the standard construction template, each with its share of
    /// the contract: the first <paramref name="done"/> completed, the next one half way, the rest not started.
    /// </summary>
    private static (string, decimal, Contracting.Models.StageStatus, decimal)[] Library(decimal contract, int done) =>
        Contracting.Data.StageRules.ConstructionTemplate.Select((stage, i) => (
            stage.Name,
            contract * stage.Pct / 100m,
            i < done ? Contracting.Models.StageStatus.Completed : i == done ? Contracting.Models.StageStatus.InProgress : Contracting.Models.StageStatus.NotStarted,
            i < done ? 100m : i == done ? 50m : 0m)).ToArray();
}
