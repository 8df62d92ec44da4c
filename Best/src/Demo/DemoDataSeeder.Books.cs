/*
 * Seeds a demo financial year's books in two phases. The first opens one year-bound context,
 * ensures two bank heads and six expense or income heads exist, and adds opening balances only
 * when that table is empty. After that context is disposed, a fresh context builds a map from head
 * code to id. A posting service bound to the same year then posts monthly rent, electricity,
 * internet and cash-to-bank vouchers, plus one interest receipt. Only the opening balances are
 * guarded by an emptiness check; voucher posting runs on every call.
 */
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Core.Entry;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Demo
{
    /// <summary>Seeds a believable working installation for screenshots and demos.</summary>
    public sealed partial class DemoDataSeeder
    {
        #region Accounting

        static async Task SeedBooksAsync(
            Accounting.Services.IFinancialYearContext yearContext,
            FinancialYear year, DemoCalendar plan, Random rng, CancellationToken cancellationToken)
        {
            // The block scope disposes this context before the posting service below opens
            // contexts of its own through the year-bound factory.
            await using (var books = await yearContext.CreateDbContextForAsync(year, cancellationToken))
            {
                // The lambda reads User at each call, so it reflects the value current at save
                // time rather than when it was assigned.
                books.UserNameProvider = () => User;

                // An existing head with this code is reused; otherwise the local function below
                // creates a bank head through ChartOfAccounts.
                var sbi = await books.AccountHeads.FirstOrDefaultAsync(h => h.Code == "1201", cancellationToken)
                          ?? await BankHeadAsync("1201", "Demo Bank", "Main Branch", "000111222333", "DEMO0000001");
                var indian = await books.AccountHeads.FirstOrDefaultAsync(h => h.Code == "1202", cancellationToken)
                             ?? await BankHeadAsync("1202", "Sample Co-operative Bank", "Town Branch",
                                 "000444555666", "SMPL0000002");

                // A few heads commonly used for offices.
                foreach (var (code, name, type) in new[]
                {
                    ("5101", "Office Rent", AccountType.Expense),
                    ("5102", "Electricity Charges", AccountType.Expense),
                    ("5103", "Telephone and Internet", AccountType.Expense),
                    ("5104", "Printing and Stationery", AccountType.Expense),
                    ("5105", "Vehicle Fuel", AccountType.Expense),
                    ("4401", "Interest on Deposits", AccountType.Income)
                })
                    await ChartOfAccounts.EnsureHeadAsync(books, code, name, type,
                        cancellationToken);

                // Opening balances recorded on the very first day of the year.
                if (!await books.OpeningBalances.AnyAsync(cancellationToken))
                {
                    // FirstAsync throws if no head has code 1101 or 3001, so both must already
                    // exist in the year's chart.
                    var cash = await books.AccountHeads.FirstAsync(h => h.Code == "1101", cancellationToken);
                    var capital = await books.AccountHeads.FirstAsync(h => h.Code == "3001", cancellationToken);

                    // The debits 75000 + 850000 + 225000 total 1150000, which matches the single
                    // capital credit, so the opening entries balance.
                    foreach (var (head, debit, credit) in new[]
                    {
                        (cash, 75000m, 0m),
                        (sbi, 850000m, 0m),
                        (indian, 225000m, 0m),
                        (capital, 0m, 1150000m)
                    })
                    {
                        var opening = new OpeningBalance
                        {
                            AccountHeadId = head.Id,
                            Debit = debit,
                            Credit = credit,
                            AsOfDate = year.StartDate,
                            SerialNumber = await SerialNumbers.NextAsync(books, nameof(OpeningBalance), "OB")
                        };
                        books.OpeningBalances.Add(opening);
                    }
                    // A single save persists all four opening rows together after each has been
                    // given its serial number.
                    await books.SaveChangesAsync(cancellationToken);
                }

                // This local function captures books and the token, so it is only usable inside
                // this using block.
                Task<AccountHead> BankHeadAsync(string code, string a, string b, string c, string d) =>
                    ChartOfAccounts.EnsureBankAsync(books, code, a, b, c, d, cancellationToken);
            }

            // —— Monthly running expenses ——
            var posting = new PostingService(new Best.Payroll.FixedYearDbContextFactory(yearContext, year, User));
            // Each lookup below indexes by code and throws KeyNotFoundException if a code is
            // absent; a repeated code would keep the last id read.
            var ids = new Dictionary<string, int>();
            await using (var read = await yearContext.CreateDbContextForAsync(year, cancellationToken))
                foreach (var head in await read.AccountHeads.AsNoTracking().ToListAsync(cancellationToken))
                    ids[head.Code] = head.Id;
            var cashId = ids["1101"];

            // The loop steps from YearStart by whole months while the month start is on or before
            // LastDay. Each voucher is dated at a fixed day offset from the month start and posted
            // only if that date has not passed LastDay. For example, in the final month, rent at
            // +4 days may post while the deposit at +19 days is skipped.
            for (var month = plan.YearStart; month <= plan.LastDay; month = month.AddMonths(1))
            {
                if (month.AddDays(4) <= plan.LastDay)
                    await posting.PostAsync(VoucherBuilder.Payment(month.AddDays(4), ids["1201"],
                        [(ids["5101"], 18000m, $"Office rent {month:MMMM yyyy}")],
                        "Office rent", $"RENT/{month:MM}"), User, cancellationToken);

                // rng.Next(0, 900) excludes 900, so the bill ranges from 2100 to 2999.
                if (month.AddDays(11) <= plan.LastDay)
                    await posting.PostAsync(VoucherBuilder.Payment(month.AddDays(11), cashId,
                        [(ids["5102"], 2100 + rng.Next(0, 900), "TANGEDCO bill")],
                        "Electricity - office"), User, cancellationToken);

                if (month.AddDays(14) <= plan.LastDay)
                    await posting.PostAsync(VoucherBuilder.Payment(month.AddDays(14), ids["1201"],
                        [(ids["5103"], 1499, "BSNL fibre")],
                        "Internet - office"), User, cancellationToken);

                // Some cash goes to the bank each month.
                if (month.AddDays(19) <= plan.LastDay)
                    await posting.PostAsync(VoucherBuilder.Contra(month.AddDays(19), cashId, ids["1201"],
                        40000m, "Cash deposited to SBI"), User, cancellationToken);
            }

            // Interest earned recently on one of the banks.
            await posting.PostAsync(VoucherBuilder.Receipt(plan.Ago(7), ids["1202"],
                [(ids["4401"], 3412, "Quarterly interest")],
                "Interest credited - Sample Co-operative Bank"), User, cancellationToken);
        }

        #endregion
    }
}
