/*
 * Builds printed reports from a BookData: a two-sided cash and bank day book, general and bank
 * ledgers, a receipts and payments statement, bank balances, an account head list, deficit days
 * and a trial balance. The period reports start from data.BalancesBefore(from) for opening
 * figures, where a positive balance is debit and a negative one credit. They then walk the
 * vouchers dated from..to by calendar date, ignoring the time of day. Amounts are split by sign
 * into paired columns with Math.Max, and closing figures sit on the side opposite their sign so
 * the two columns can be totalled against each other. DeficitDays reuses DayBook's per-day
 * summaries instead of recomputing balances.
 */
using System.Globalization;
using Accounting.Models;

namespace Accounting.Reports;

public static class BookReports
{
    /// <summary>
    /// Opening cash and bank come from balances before the first day, and each day's closing
    /// becomes the next day's opening through runningCash and runningBank. Days must therefore be
    /// handled in date order, which the OrderBy on the grouping guarantees.
    /// </summary>
    public static DayBookReportData DayBook(BookData data, DateTime from, DateTime to)
    {
        var report = new DayBookReportData();
        var opening = data.BalancesBefore(from);
        var runningCash = data.CashNet(opening);
        var runningBank = data.BankNet(opening);
        // Vouchers are bucketed by calendar date; dates with no vouchers in range produce nothing.
        foreach (var day in data.Vouchers.Where(v => v.Date.Date >= from.Date && v.Date.Date <= to.Date)
                                         .GroupBy(v => v.Date.Date)
                                         .OrderBy(g => g.Key))
        {
            // Only vouchers with at least one cash or bank line belong in the day book; ordering
            // by Id fixes the sequence within the day.
            var vouchers = day.Where(v => v.Lines.Any(l => data.Heads[l.HeadId].IsCashOrBank))
                              .OrderBy(v => v.Id)
                              .ToList();
            // Skipping such a day leaves the running balances untouched, which holds because a day
            // without cash or bank lines moves neither.
            if (vouchers.Count == 0)
                continue;

            // The opening row puts a positive balance on the left (receipt) side and an overdrawn
            // one on the right as a positive figure. Example: cash 500 and bank -200 give LCash
            // 500, RBank 200 and the overdrawn note on the right.
            var rows = new List<DayBookRow>
            {
                new()
                {
                    Date = day.Key,
                    Kind = DayBookRowKind.Opening,
                    LParticulars = "Opening Balance",
                    RParticulars = runningCash < 0 || runningBank < 0 ? "Opening Balance (overdrawn)" : "",
                    LCash = Math.Max(runningCash, 0m),
                    LBank = Math.Max(runningBank, 0m),
                    RCash = Math.Max(-runningCash, 0m),
                    RBank = Math.Max(-runningBank, 0m)
                }
            };
            // These movement totals leave out the opening and closing rows and feed the DayBookDay
            // summary.
            decimal receiptCash = 0, receiptBank = 0, paymentCash = 0, paymentBank = 0;

            // Contra vouchers come first: withdrawals, then deposits, then other transfers, each
            // group in Id order.
            foreach (var contra in vouchers.Where(v => v.Type == VoucherType.Contra).OrderBy(v => ContraOrder(data, v)).ThenBy(v => v.Id))
            {
                var words = Words(contra);
                var label = ContraLabel(data, contra);
                var text = words.Length > 0 ? $"{label} - {words}" : label;
                // Amount sums one column of the contra's non-bank cash-or-bank lines (bankSide
                // false) or bank lines (bankSide true). Debits fill the left side and credits the
                // right, so a withdrawal of 1000 shows LCash 1000 and RBank 1000 on one row.
                decimal Amount(bool debit, bool bankSide) => contra.Lines
                    .Where(l => data.Heads[l.HeadId].IsBank == bankSide && data.Heads[l.HeadId].IsCashOrBank)
                    .Sum(l => debit ? l.Debit : l.Credit);
                var row = new DayBookRow
                {
                    Date = day.Key,
                    Kind = DayBookRowKind.Entry,
                    LParticulars = text,
                    RParticulars = text,
                    LRef = contra.Reference ?? contra.SerialNumber,
                    RRef = contra.Reference ?? contra.SerialNumber,
                    LCash = Amount(true, false),
                    LBank = Amount(true, true),
                    RCash = Amount(false, false),
                    RBank = Amount(false, true)
                };
                rows.Add(row);
                receiptCash += row.LCash; receiptBank += row.LBank;
                paymentCash += row.RCash; paymentBank += row.RBank;
            }

            // Other vouchers are split into receipt and payment entries independently and then
            // paired row by row, so a receipt and an unrelated payment can share a row.
            var receiptPairs = new List<(string Particular, string Ref, decimal Cash, decimal Bank)>();
            var paymentPairs = new List<(string Particular, string Ref, decimal Cash, decimal Bank)>();
            foreach (var voucher in vouchers.Where(v => v.Type != VoucherType.Contra))
            {
                receiptPairs.AddRange(Allocate(data, voucher, true));
                paymentPairs.AddRange(Allocate(data, voucher, false));
            }
            // The shorter list is padded with default tuples, whose null strings become empty text
            // and whose amounts are zero; three receipts and one payment give three rows, the last
            // two with an empty right side.
            for (var i = 0; i < Math.Max(receiptPairs.Count, paymentPairs.Count); i++)
            {
                var receiptPair = i < receiptPairs.Count ? receiptPairs[i] : default;
                var paymentPair = i < paymentPairs.Count ? paymentPairs[i] : default;
                rows.Add(new DayBookRow
                {
                    Date = day.Key,
                    Kind = DayBookRowKind.Entry,
                    LParticulars = receiptPair.Particular ?? "",
                    LRef = receiptPair.Ref ?? "",
                    LCash = receiptPair.Cash,
                    LBank = receiptPair.Bank,
                    RParticulars = paymentPair.Particular ?? "",
                    RRef = paymentPair.Ref ?? "",
                    RCash = paymentPair.Cash,
                    RBank = paymentPair.Bank
                });
                receiptCash += receiptPair.Cash; receiptBank += receiptPair.Bank;
                paymentCash += paymentPair.Cash; paymentBank += paymentPair.Bank;
            }

            // The closing sums debit minus credit over every cash line, and separately every bank
            // line, across all the day's vouchers, contra included, so it does not depend on how
            // Allocate split amounts.
            var closingCash = runningCash + vouchers.Sum(v => v.Lines.Where(l => data.Heads[l.HeadId].IsCash).Sum(l => l.Debit - l.Credit));
            var closingBank = runningBank + vouchers.Sum(v => v.Lines.Where(l => data.Heads[l.HeadId].IsBank).Sum(l => l.Debit - l.Credit));
            // Closing goes on the side opposite its sign so the columns balance. Example: opening
            // cash 500, a receipt of 300 and a payment of 100 give closing 700 on the right; the
            // left 500+300 and the right 100+700 both total 800.
            var closing = new DayBookRow
            {
                Date = day.Key,
                Kind = DayBookRowKind.Closing,
                LParticulars = closingCash < 0 || closingBank < 0 ? "Closing Balance (overdrawn)" : "",
                RParticulars = "Closing Balance",
                LCash = Math.Max(-closingCash, 0m),
                LBank = Math.Max(-closingBank, 0m),
                RCash = Math.Max(closingCash, 0m),
                RBank = Math.Max(closingBank, 0m)
            };
            rows.Add(closing);
            // The Total row sums every row built for this day, opening and closing included; it is
            // not part of its own sums because the sums are taken before it is added.
            rows.Add(new DayBookRow
            {
                Date = day.Key,
                Kind = DayBookRowKind.Total,
                LParticulars = "Total",
                RParticulars = "Total",
                LCash = rows.Sum(r => r.LCash),
                LBank = rows.Sum(r => r.LBank),
                RCash = rows.Sum(r => r.RCash),
                RBank = rows.Sum(r => r.RBank)
            });
            report.Rows.AddRange(rows);
            // The summary keeps the day's opening, movements and closing; DeficitDays reads the
            // closing values from it.
            report.Days.Add(new DayBookDay(day.Key, runningCash, runningBank, receiptCash, receiptBank, paymentCash, paymentBank, closingCash, closingBank));
            runningCash = closingCash;
            runningBank = closingBank;
        }
        return report;
    }

    /// <summary>
    /// A non-null voucher narration wins even when blank; otherwise the first non-blank line
    /// narration is used. The result is trimmed and may be empty.
    /// </summary>
    private static string Words(VoucherData voucher) =>
        (voucher.Narration ?? voucher.Lines.Select(l => l.Narration).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "").Trim();

    /// <summary>
    /// The sort key is derived from the label text, so changing a label in ContraLabel changes the
    /// order.
    /// </summary>
    private static int ContraOrder(BookData data, VoucherData v) => ContraLabel(data, v) switch
    {
        "Withdrawal" => 0,
        "Deposit" => 1,
        _ => 2,
    };

    /// <summary>
    /// Classifies by the heads on each side: all debits cash and all credits bank is a withdrawal,
    /// the reverse is a deposit, anything mixed is a transfer. All on an empty list is true, so a
    /// side with no lines does not block a match.
    /// </summary>
    private static string ContraLabel(BookData data, VoucherData v)
    {
        var debits = v.Lines.Where(l => l.Debit > 0).Select(l => data.Heads[l.HeadId]).ToList();
        var credits = v.Lines.Where(l => l.Credit > 0).Select(l => data.Heads[l.HeadId]).ToList();
        if (debits.All(h => h.IsCash) && credits.All(h => h.IsBank)) return "Withdrawal";
        if (debits.All(h => h.IsBank) && credits.All(h => h.IsCash)) return "Deposit";
        return "Transfer";
    }

    /// <summary>
    /// Spreads the voucher's cash and bank amount on one side over its non-cash, non-bank lines on
    /// the other side, using cash before bank. The receipt side pairs cash and bank debits with
    /// counter credits; the payment side pairs cash and bank credits with counter debits.
    /// </summary>
    private static List<(string Particular, string Ref, decimal Cash, decimal Bank)> Allocate(BookData data, VoucherData voucher, bool receiptSide)
    {
        var cash = 0m;
        var bank = 0m;
        foreach (var l in voucher.Lines)
        {
            var h = data.Heads[l.HeadId];
            var amount = receiptSide ? l.Debit : l.Credit;
            if (h.IsCash) cash += amount;
            else if (h.IsBank) bank += amount;
        }
        var result = new List<(string Particular, string Ref, decimal Cash, decimal Bank)>();
        // A voucher with nothing on this side, such as a pure payment when receiptSide is true,
        // yields no entries.
        if (cash == 0 && bank == 0)
            return result;

        var voucherRef = voucher.Reference ?? voucher.SerialNumber;
        // Example: a cash debit of 1000 and a bank debit of 500 against counter credits of 800 and
        // 700 give (cash 800, bank 0) and then (cash 200, bank 500).
        foreach (var l in voucher.Lines.Where(l => !data.Heads[l.HeadId].IsCashOrBank && (receiptSide ? l.Credit : l.Debit) > 0))
        {
            var amount = receiptSide ? l.Credit : l.Debit;
            var useCash = Math.Min(cash, amount);
            cash -= useCash;
            var useBank = Math.Min(bank, amount - useCash);
            bank -= useBank;
            var narration = (l.Narration ?? voucher.Narration ?? "").Trim();
            var head = data.Heads[l.HeadId].FullName;
            result.Add((narration.Length > 0 ? $"{head} - {narration}" : head, voucherRef, useCash, useBank));
        }
        // Cash or bank left over once the counter lines are used up is added to the last entry so
        // the full amount still shows; with no counter lines there is no entry to take it.
        if (cash != 0 || bank != 0)
        {
            if (result.Count > 0)
            {
                var last = result[^1];
                result[^1] = (last.Particular, last.Ref, last.Cash + cash, last.Bank + bank);
            }
        }
        return result;
    }

    /// <summary>
    /// Without headIds, cash and bank heads are left out unless includeCashBank is set, and heads
    /// with no activity are dropped. With headIds exactly those heads are used, and empty ones get
    /// a placeholder row.
    /// </summary>
    public static List<LedgerRow> GeneralLedger(BookData data, DateTime from, DateTime to, IReadOnlyCollection<int>? headIds = null, bool includeCashBank = false) =>
        Ledger(data, from, to,
               data.Heads.Values.Where(h => headIds == null ? (includeCashBank || !h.IsCashOrBank) : headIds.Contains(h.Id)),
               headIds != null);

    /// <summary>
    /// Only bank heads, optionally narrowed to bankHeadIds; placeholders for empty heads appear
    /// only when a list is given.
    /// </summary>
    public static List<LedgerRow> BankLedger(BookData data, DateTime from, DateTime to, IReadOnlyCollection<int>? bankHeadIds = null) =>
        Ledger(data, from, to, data.Heads.Values.Where(h => h.IsBank && (bankHeadIds == null || bankHeadIds.Contains(h.Id))), bankHeadIds != null);

    /// <summary>
    /// Emits per head an optional opening row, one row per line with a running balance, a total
    /// after each calendar month, a closing row and a Total row. Positive balances show as Dr,
    /// negative as Cr.
    /// </summary>
    private static List<LedgerRow> Ledger(BookData data, DateTime from, DateTime to, IEnumerable<HeadInfo> heads, bool showEmpty)
    {
        var rows = new List<LedgerRow>();
        var balances = data.BalancesBefore(from);
        var vouchers = data.Vouchers.Where(v => v.Date.Date >= from.Date && v.Date.Date <= to.Date).ToList();

        // Heads without a legacy group number sort last, heads without a legacy sub number sort
        // first within their group, and the code breaks ties by ordinal comparison.
        foreach (var head in heads.OrderBy(h => h.LegacyGroupNo ?? int.MaxValue).ThenBy(h => h.LegacySubNo ?? 0).ThenBy(h => h.Code, StringComparer.Ordinal))
        {
            var running = balances.GetValueOrDefault(head.Id);
            // Lines keep the order of data.Vouchers; the month break below compares only
            // neighbours, so one total per month relies on that order being by date.
            var lines = new List<(VoucherData voucher, LineData line)>();
            foreach (var voucher in vouchers)
            {
                foreach (var line in voucher.Lines.Where(l => l.HeadId == head.Id))
                {
                    lines.Add((voucher, line));
                }
            }

            // The title is the legacy number plus two spaces when present, else the code plus a
            // dash, followed by the full name.
            var title = (head.LegacyNo != null ? head.LegacyNo + "  " : head.Code + " - ") + head.FullName;
            if (running == 0 && lines.Count == 0)
            {
                if (showEmpty)
                {
                    rows.Add(new LedgerRow { HeadId = head.Id, HeadTitle = title, Kind = LedgerRowKind.Empty, Particulars = "No opening balance and no entries in this period." });
                }
                continue;
            }

            var closing = running;
            decimal debitTotal = 0, creditTotal = 0;
            // The opening balance counts toward the column totals so the final Total row balances;
            // a zero opening adds no row.
            if (running != 0)
            {
                rows.Add(new LedgerRow
                {
                    HeadId = head.Id,
                    HeadTitle = title,
                    Date = from.Date,
                    Kind = LedgerRowKind.Opening,
                    Particulars = "Opening Balance",
                    Debit = Math.Max(running, 0m),
                    Credit = Math.Max(-running, 0m),
                    Balance = Math.Abs(running),
                    Side = running > 0 ? "Dr" : "Cr"
                });
                debitTotal += Math.Max(running, 0m);
                creditTotal += Math.Max(-running, 0m);
            }

            decimal monthDebit = 0, monthCredit = 0;
            for (var i = 0; i < lines.Count; i++)
            {
                var (voucher, line) = lines[i];
                // closing is the running balance after each line; a zero balance is shown as Dr.
                closing += line.Debit - line.Credit;
                debitTotal += line.Debit;
                creditTotal += line.Credit;
                monthDebit += line.Debit;
                monthCredit += line.Credit;
                rows.Add(new LedgerRow
                {
                    HeadId = head.Id,
                    HeadTitle = title,
                    Date = voucher.Date,
                    Kind = LedgerRowKind.Item,
                    Particulars = Particulars(data, voucher, line, head),
                    VoucherNo = voucher.Reference ?? voucher.SerialNumber,
                    Debit = line.Debit,
                    Credit = line.Credit,
                    Balance = Math.Abs(closing),
                    Side = closing >= 0 ? "Dr" : "Cr"
                });

                // A month ends at the last line or when the next line falls in another month or
                // year. Month totals hold only that month's lines, not the opening balance.
                var endsMonth = i == lines.Count - 1 ||
                                lines[i + 1].voucher.Date.Month != voucher.Date.Month ||
                                lines[i + 1].voucher.Date.Year != voucher.Date.Year;
                if (endsMonth)
                {
                    rows.Add(new LedgerRow
                    {
                        HeadId = head.Id,
                        HeadTitle = title,
                        Date = voucher.Date,
                        Kind = LedgerRowKind.MonthTotal,
                        Particulars = "Total for " + voucher.Date.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                        Debit = monthDebit,
                        Credit = monthCredit
                    });
                    monthDebit = 0;
                    monthCredit = 0;
                }
            }

            // side equals the closing balance, since both start from the opening and add the same
            // debits and credits. It goes opposite its sign: opening Dr 100, debits 50 and credits
            // 30 give side 120 in the Credit column, shown as balance 120 Dr.
            var side = debitTotal - creditTotal;
            rows.Add(new LedgerRow
            {
                HeadId = head.Id,
                HeadTitle = title,
                Date = to.Date,
                Kind = LedgerRowKind.Closing,
                Particulars = "Closing Balance",
                Debit = side < 0 ? -side : 0,
                Credit = side > 0 ? side : 0,
                Balance = Math.Abs(closing),
                Side = closing >= 0 ? "Dr" : "Cr"
            });
            // Both totals equal the larger column; in the example, 150 on the debit side matches
            // 30 plus the 120 closing on the credit side.
            var total = Math.Max(debitTotal, creditTotal);
            rows.Add(new LedgerRow { HeadId = head.Id, HeadTitle = title, Kind = LedgerRowKind.Total, Particulars = "Total", Debit = total, Credit = total });
        }
        return rows;
    }

    /// <summary>
    /// Names the voucher's other heads, distinct and in line order; up to two are listed, and more
    /// show the first followed by an ellipsis. Debit lines read To and credit lines By, and a
    /// non-null line narration is used before the voucher's.
    /// </summary>
    private static string Particulars(BookData data, VoucherData voucher, LineData line, HeadInfo head)
    {
        var other = voucher.Lines.Where(l => l.HeadId != head.Id).Select(l => data.Heads[l.HeadId].Name).Distinct().ToList();
        var names = other.Count <= 2 ? string.Join(", ", other) : other[0] + ", ...";
        var side = line.Debit > 0 ? "To" : "By";
        var narration = (line.Narration ?? voucher.Narration ?? "").Trim();
        var text = names.Length > 0 ? $"{side} {names}" : side;
        return narration.Length > 0 ? $"{text} - {narration}" : text;
    }

    /// <summary>
    /// Cash and bank movements cover every voucher in range, contra included. The receipt and
    /// payment sections count only non-contra vouchers that touch cash or bank, netted per counter
    /// head.
    /// </summary>
    public static List<StatementRow> ReceiptsAndPayments(BookData data, DateTime from, DateTime to)
    {
        var opening = data.BalancesBefore(from);
        var cash = data.CashNet(opening);
        var bank = data.BankNet(opening);
        var counter = new Dictionary<int, decimal>();
        decimal cashMove = 0, bankMove = 0;
        foreach (var voucher in data.Vouchers.Where(v => v.Date.Date >= from.Date && v.Date.Date <= to.Date))
        {
            foreach (var line in voucher.Lines)
            {
                var h = data.Heads[line.HeadId];
                if (h.IsCash) cashMove += line.Debit - line.Credit;
                else if (h.IsBank) bankMove += line.Debit - line.Credit;
            }
            if (voucher.Type == VoucherType.Contra || !voucher.Lines.Any(l => data.Heads[l.HeadId].IsCashOrBank))
                continue;
            foreach (var line in voucher.Lines.Where(l => !data.Heads[l.HeadId].IsCashOrBank))
            {
                // Credit minus debit is netted per head: a head credited 1000 in one receipt and
                // debited 200 in a payment ends at 800 and is listed as a receipt only, while a
                // head netting to zero is listed nowhere.
                counter[line.HeadId] = counter.GetValueOrDefault(line.HeadId) + line.Credit - line.Debit;
            }
        }
        var closingCash = cash + cashMove;
        var closingBank = bank + bankMove;
        // Opening balances sit under receipts when positive and under payments when overdrawn; the
        // closing rows below take the opposite side.
        var rows = new List<StatementRow>
        {
            new() { Name = "Opening Cash Balance", Receipts = Math.Max(cash, 0m), Payments = Math.Max(-cash, 0m), Kind = StatementRowKind.Opening },
            new() { Name = "Opening Bank Balance", Receipts = Math.Max(bank, 0m), Payments = Math.Max(-bank, 0m), Kind = StatementRowKind.Opening }
        };
        AddSection(rows, data, counter.Where(n => n.Value > 0), true);
        AddSection(rows, data, counter.Where(n => n.Value < 0), false);
        rows.Add(new StatementRow { Name = "Closing Bank Balance", Receipts = Math.Max(-closingBank, 0m), Payments = Math.Max(closingBank, 0m), Kind = StatementRowKind.Closing });
        rows.Add(new StatementRow { Name = "Closing Cash Balance", Receipts = Math.Max(-closingCash, 0m), Payments = Math.Max(closingCash, 0m), Kind = StatementRowKind.Closing });
        // Group headings and subtotals stay out of the grand total because their sub-items are
        // already counted.
        var totals = rows.Where(r => r.Kind is not (StatementRowKind.GroupHeading or StatementRowKind.Subtotal));
        rows.Add(new StatementRow { Name = "Total Rs.", Receipts = totals.Sum(r => r.Receipts), Payments = totals.Sum(r => r.Payments), Kind = StatementRowKind.Total });
        return rows;
    }

    /// <summary>
    /// Sorts by legacy group number, group code, legacy sub number and code, then groups by
    /// GroupId. GroupBy keeps the first-appearance order of groups and of items within them.
    /// Amounts are made positive and written to the column chosen by receipts.
    /// </summary>
    private static void AddSection(List<StatementRow> rows, BookData data, IEnumerable<KeyValuePair<int, decimal>> amounts, bool receipts)
    {
        var items = amounts
            .Select(x => (Head: data.Heads[x.Key], Amount: Math.Abs(x.Value)))
            .OrderBy(x => x.Head.LegacyGroupNo ?? int.MaxValue)
            .ThenBy(x => x.Head.GroupCode, StringComparer.Ordinal)
            .ThenBy(x => x.Head.LegacySubNo ?? 0)
            .ThenBy(x => x.Head.Code, StringComparer.Ordinal)
            .ToList();
        foreach (var group in items.GroupBy(x => x.Head.GroupId))
        {
            var first = group.First().Head;
            // Groups with a legacy number get a heading, indented sub-items and a subtotal; other
            // groups list their heads flat under their full names.
            if (first.GroupLegacyNo != null)
            {
                rows.Add(new StatementRow { Name = first.GroupName, Kind = StatementRowKind.GroupHeading });
                foreach (var item in group)
                {
                    rows.Add(new StatementRow
                    {
                        Name = "- " + item.Head.Name,
                        Receipts = receipts ? item.Amount : 0,
                        Payments = receipts ? 0 : item.Amount,
                        Kind = StatementRowKind.SubItem
                    });
                }
                var total = group.Sum(x => x.Amount);
                rows.Add(new StatementRow
                {
                    Name = first.GroupName + " - total",
                    Receipts = receipts ? total : 0,
                    Payments = receipts ? 0 : total,
                    Kind = StatementRowKind.Subtotal
                });
            }
            else
            {
                foreach (var item in group)
                {
                    rows.Add(new StatementRow
                    {
                        Name = item.Head.FullName,
                        Receipts = receipts ? item.Amount : 0,
                        Payments = receipts ? 0 : item.Amount,
                        Kind = StatementRowKind.Item
                    });
                }
            }
        }
    }

    /// <summary>
    /// Balances before the following day include every entry dated asOn itself. Each bank head is
    /// listed by code, its balance split into Balance or Overdrawn by sign, followed by bank, cash
    /// and combined totals.
    /// </summary>
    public static List<BankBalanceRow> BankBalances(BookData data, DateTime asOn)
    {
        var balances = data.BalancesBefore(asOn.Date.AddDays(1));
        var rows = new List<BankBalanceRow>();
        foreach (var bank in data.BankHeads.OrderBy(h => h.Code, StringComparer.Ordinal))
        {
            var bal = balances.GetValueOrDefault(bank.Id);
            rows.Add(new BankBalanceRow
            {
                Name = bank.BankName ?? bank.Name,
                Account = bank.AccountNumber ?? bank.Code,
                Balance = Math.Max(bal, 0m),
                Overdrawn = Math.Max(-bal, 0m)
            });
        }
        var totalBank = data.BankNet(balances);
        rows.Add(new BankBalanceRow { Name = "Total in banks", Balance = Math.Max(totalBank, 0m), Overdrawn = Math.Max(-totalBank, 0m), Total = true });
        var cash = data.CashNet(balances);
        rows.Add(new BankBalanceRow { Name = "Cash in hand", Balance = Math.Max(cash, 0m), Overdrawn = Math.Max(-cash, 0m), Total = true });
        var all = totalBank + cash;
        rows.Add(new BankBalanceRow { Name = "Total cash and bank", Balance = Math.Max(all, 0m), Overdrawn = Math.Max(-all, 0m), Total = true });
        return rows;
    }

    /// <summary>
    /// Orders heads by account type (asset, liability, capital, income, then the rest), then group
    /// code, legacy numbers and code. The cash/bank column is blank for heads of kind None.
    /// </summary>
    public static List<HeadListRow> AccountHeadList(BookData data) =>
        data.Heads.Values
            .OrderBy(h => TypeOrder(h.Type))
            .ThenBy(h => h.GroupCode, StringComparer.Ordinal)
            .ThenBy(h => h.LegacyGroupNo ?? int.MaxValue)
            .ThenBy(h => h.LegacySubNo ?? 0)
            .ThenBy(h => h.Code, StringComparer.Ordinal)
            .Select(h => new HeadListRow
            {
                TypeOrder = TypeOrder(h.Type),
                TypeText = AccountTypes.Label(h.Type),
                Group = h.GroupName,
                Code = h.Code,
                Name = h.Name,
                CashBank = h.Kind == CashBankKind.None ? "" : h.Kind.ToString(),
                Active = h.IsActive ? "Yes" : "No",
                LegacyNo = h.LegacyNo ?? ""
            })
            .ToList();

    /// <summary>
    /// Every type not named shares rank 5 and sorts last.
    /// </summary>
    private static int TypeOrder(AccountType type) => type switch
    {
        AccountType.Asset => 1,
        AccountType.Liability => 2,
        AccountType.Capital => 3,
        AccountType.Income => 4,
        _ => 5
    };

    /// <summary>
    /// Keeps the DayBook days whose closing cash or bank is negative. Days without cash or bank
    /// vouchers have no summary, so an overdraft carried across quiet days shows only on days with
    /// entries.
    /// </summary>
    public static List<DeficitRow> DeficitDays(BookData data, DateTime from, DateTime to) =>
        DayBook(data, from, to).Days.Where(d => d.ClosingCash < 0 || d.ClosingBank < 0)
            .Select(d => new DeficitRow
            {
                Date = d.Date,
                Cash = d.ClosingCash,
                Bank = d.ClosingBank,
                What = d.ClosingCash < 0 && d.ClosingBank < 0 ? "Cash and bank" : d.ClosingCash < 0 ? "Cash" : "Bank"
            })
            .ToList();

    /// <summary>
    /// Period debit and credit totals per head are added to the opening balance to give the
    /// closing, and each figure is split into debit and credit columns by sign.
    /// </summary>
    public static List<TrialBalanceLine> TrialBalance(BookData data, DateTime from, DateTime to)
    {
        var before = data.BalancesBefore(from);
        var period = new Dictionary<int, (decimal Debit, decimal Credit)>();
        foreach (var voucher in data.Vouchers.Where(v => v.Date.Date >= from.Date && v.Date.Date <= to.Date))
        {
            foreach (var line in voucher.Lines)
            {
                var cur = period.GetValueOrDefault(line.HeadId);
                period[line.HeadId] = (cur.Debit + line.Debit, cur.Credit + line.Credit);
            }
        }
        // A head appears when it has a nonzero opening or any line in the period, even if those
        // lines net to zero; heads with neither are left out, and Distinct removes heads found in
        // both sources.
        var lines = before.Where(b => b.Value != 0).Select(b => b.Key).Concat(period.Keys).Distinct().ToList()
            .Select(id =>
            {
                var head = data.Heads[id];
                var opening = before.GetValueOrDefault(id);
                var p = period.GetValueOrDefault(id);
                var closing = opening + p.Debit - p.Credit;
                return new TrialBalanceLine
                {
                    Code = head.Code,
                    Name = head.Name,
                    TypeText = AccountTypes.Label(head.Type),
                    OpeningDebit = Math.Max(opening, 0m),
                    OpeningCredit = Math.Max(-opening, 0m),
                    PeriodDebit = p.Debit,
                    PeriodCredit = p.Credit,
                    ClosingDebit = Math.Max(closing, 0m),
                    ClosingCredit = Math.Max(-closing, 0m)
                };
            })
            .OrderBy(l => l.Code, StringComparer.Ordinal)
            .ToList();
        // The Total row sums each column over the head lines only, because it is computed before
        // it is added.
        lines.Add(new TrialBalanceLine
        {
            Name = "Total",
            Total = true,
            OpeningDebit = lines.Sum(l => l.OpeningDebit),
            OpeningCredit = lines.Sum(l => l.OpeningCredit),
            PeriodDebit = lines.Sum(l => l.PeriodDebit),
            PeriodCredit = lines.Sum(l => l.PeriodCredit),
            ClosingDebit = lines.Sum(l => l.ClosingDebit),
            ClosingCredit = lines.Sum(l => l.ClosingCredit)
        });
        return lines;
    }
}
