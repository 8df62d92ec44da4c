/*
 * Turns a parsed legacy backup into an import plan with no side effects. GuessYear proposes the
 * financial year, MapHeads classes each head group, and Plan walks every row in date, type and
 * serial order. Each row is either rejected with a reason or turned into a balanced voucher of
 * cash, bank and head lines. Plan calls MapHeads itself and cleans each accepted row's narration
 * and reference, and its counters become warnings after the loop. LegacyClosing replays the
 * planned cash and bank lines on top of the book's opening balances, so it should be given
 * vouchers planned from the same book.
 */
using System.Text.RegularExpressions;
using Accounting.Models;
using Accounting.Services;

namespace Accounting.Import;

// The pure half of the import: a parsed backup in, a plan out. Nothing in here touches a file, a session
// or the database, so every choice the import makes (which rows are entries, which are rejected, what
// a head is classed as) can be tested.
public static partial class LegacyPlanner
{
    // The composite key a raw row's head is found by.
    public static string HeadKey(string slNo, string suNo) => slNo + "|" + suNo;

    // R and P are an income head and an expense head; anything else the legacy kept is an asset.
    public static AccountType SuggestType(string legacyType) => legacyType switch
    {
        "R" => AccountType.Income,
        "P" => AccountType.Expense,
        _   => AccountType.Asset,
    };

    /// <summary>
    /// Uses the book's own year record when there is one, flagged true. Otherwise it picks the
    /// April-to-March year that holds the earliest dated row, flagged false.
    /// </summary>
    public static LegacyYearGuess GuessYear(LegacyBook book)
    {
        if (book.YearRecord is { } year)
        {
            return new LegacyYearGuess(FinancialYearRules.SuggestName(year.From, year.To),
                year.From.Date, year.To.Date, true);
        }
        // The fallback applies only when no row has a date: the cash record's date, or today if
        // there is no cash record. A single dated row wins over the cash date even when the cash
        // date is earlier.
        var earliest = book.Rows.Where(r => r.Date.HasValue).Select(r => r.Date!.Value)
            .DefaultIfEmpty(book.Cash?.Date ?? DateTime.Today).Min();
        // January to March belong to the year that began the previous April. An earliest date in
        // February of year Y gives a start of 1 April Y-1, and one in June of Y gives 1 April Y.
        var startYear = earliest.Month >= 4 ? earliest.Year : earliest.Year - 1;
        var start = new DateTime(startYear, 4, 1);
        // One year on, less a day: a start of 1 April Y ends on 31 March Y+1, whether or not the
        // year is a leap year.
        var end = start.AddYears(1).AddDays(-1);
        return new LegacyYearGuess(FinancialYearRules.SuggestName(start, end), start, end, false);
    }

    /// <summary>
    /// Builds one mapping per distinct SlNo, ordered by number. An override keyed by SlNo replaces
    /// Type, while Suggested keeps the type read from the legacy code so the two can be compared.
    /// </summary>
    public static List<HeadMapping> MapHeads(LegacyBook book,
        IReadOnlyDictionary<string, AccountType>? overrides = null)
    {
        // How many legacy receipt and payment rows each head is used by, so the review can show it.
        // A row here counts whether or not it is a clean entry.
        var usedBy = book.Rows
            .Where(r => r.Type is "R" or "P")
            .GroupBy(r => r.SlNo, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var mapped = new List<HeadMapping>();
        // NumberOrMax sorts "2" before "10". Keys that are not numbers all share int.MaxValue and
        // keep their source order, because OrderBy is stable.
        foreach (var group in book.Heads.GroupBy(h => h.SlNo).OrderBy(g => NumberOrMax(g.Key)))
        {
            // The group's name and legacy type come from its heading, the entry that is not a sub.
            // If a group has only sub entries, its first entry is used.
            var heading = group.FirstOrDefault(h => !h.IsSub) ?? group.First();
            var suggested = SuggestType(heading.Type);
            mapped.Add(new HeadMapping
            {
                SlNo = group.Key,
                Name = heading.Name,
                LegacyType = heading.Type,
                Suggested = suggested,
                Type = overrides != null && overrides.TryGetValue(group.Key, out var chosen) ? chosen : suggested,
                SubCount = group.Count(h => h.IsSub),
                Rows = usedBy.GetValueOrDefault(group.Key, 0),
            });
        }
        return mapped;
    }

    /// <summary>
    /// Text that is not a number, or that overflows int, sorts after every numeric key.
    /// </summary>
    private static int NumberOrMax(string text) => int.TryParse(text, out var n) ? n : int.MaxValue;

    // "[BOI-149] " before a narration names one of the book's banks; it is dropped when it matches one.
    [GeneratedRegex(@"^\[([^\]]*)\]\s*")]
    private static partial Regex BankMarker();

    /// <summary>
    /// Collapses any run of whitespace, including tabs and newlines, into a single space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Blanks();

    /// <summary>
    /// Strips a leading bracket marker only when it names a known bank; a marker naming no bank
    /// stays in the text. Returns null when nothing is left, and otherwise at most 500 characters.
    /// </summary>
    public static string? CleanNarration(string desc, IEnumerable<string> bankNames)
    {
        var d = desc.Trim();
        var marker = BankMarker().Match(d);
        if (marker.Success)
        {
            var inside = marker.Groups[1].Value.Trim();
            // Banks are matched by their first twenty characters.
            if (bankNames.Any(b => string.Equals(Left20(b), inside, StringComparison.OrdinalIgnoreCase)))
            {
                // marker.Length also covers the whitespace matched by \s* after the bracket, so
                // the narration starts at its first real character.
                d = d[marker.Length..];
            }
        }
        // Collapsing happens after the marker test, so spaces inside the brackets are compared as
        // they were written.
        d = Blanks().Replace(d, " ").Trim();
        // A narration longer than 500 characters is cut, not rejected.
        return d.Length == 0 ? null : (d.Length <= 500 ? d : d[..500]);
    }

    /// <summary>
    /// The name is trimmed after the cut, so a name whose twentieth character is a space still
    /// matches a marker written without that space.
    /// </summary>
    private static string Left20(string name) => (name.Length > 20 ? name[..20] : name).Trim();

    /// <summary>
    /// Joins the kept parts with a slash. A voucher number "12" with file number "-" gives "12",
    /// and "12" with "A3" gives "12/A3". If neither part is kept the result is null, and longer
    /// results are cut to 50 characters.
    /// </summary>
    private static string? CleanReference(string vno, string fno)
    {
        // A reference has to carry at least one letter or digit to be shown to anyone as anything.
        string Keep(string s) => s.Any(char.IsLetterOrDigit) ? s : string.Empty;
        var joined = string.Join("/", new[] { Keep(vno.Trim()), Keep(fno.Trim()) }.Where(s => s.Length > 0));
        return joined.Length == 0 ? null : (joined.Length <= 50 ? joined : joined[..50]);
    }

    /// <summary>
    /// Every row ends as exactly one voucher or one reject. The checks run in a fixed order: type,
    /// date, year range, serial, sign, duplicate id, then the rules for its type. A row that fails
    /// several checks is reported only for the first.
    /// </summary>
    public static LegacyPlan Plan(LegacyBook book, DateTime yearStart, DateTime yearEnd,
        IReadOnlyDictionary<string, AccountType>? overrides = null)
    {
        var plan = new LegacyPlan();
        plan.Heads.AddRange(MapHeads(book, overrides));
        // The full SlNo|SuNo keys that a receipt or payment row must match.
        var heads = book.Heads.Select(h => HeadKey(h.SlNo, h.SuNo)).ToHashSet(StringComparer.Ordinal);
        // The SlNo values that have sub entries; postings to their SuNo "0" are refused below.
        var headings = book.Heads.Where(h => h.IsSub).Select(h => h.SlNo).ToHashSet(StringComparer.Ordinal);
        // Bank ids are matched ignoring case, and they must be unique under that comparison or
        // ToDictionary throws.
        var banks = book.Banks.ToDictionary(b => b.Bno, b => b, StringComparer.OrdinalIgnoreCase);
        var bankNames = book.Banks.Select(b => b.Name).ToList();
        // Holds the legacy ids seen at the duplicate check. A row rejected before that check
        // leaves no id behind, while one rejected after it still blocks a later row with the same
        // id.
        var bankRefs = new HashSet<string>(StringComparer.Ordinal);
        var blankBankAssigned = 0;          // counted once, reported once

        // These counters are turned into warnings once the loop ends.
        var moneyRounded = 0;
        var missingBankName = 0;

        // Takes a rejected row out of the plan, and says where it was (for the report only).
        string where(LegacyRow r) => r.Date.HasValue ? r.LegacyId : $"line {r.Line}";
        // A reject is located by its LegacyId when the row has a date, and by its file line when
        // it does not.
        void Reject(string reason, LegacyRow r) => plan.Rejects.Add(new LegacyReject(r.Line, where(r), reason));

        // Undated rows sort first, then R, P, D, W and T, then serial and file line. This order
        // decides which of two rows sharing a legacy id is kept: the first one in it.
        foreach (var row in book.Rows.OrderBy(r => r.Date ?? DateTime.MinValue).ThenBy(r => TypeOrder(r.Type)).ThenBy(r => r.Seq).ThenBy(r => r.Line).ToList())
        {
            // Checked first, so an unknown type is reported even when the date is also missing.
            if (row.Type is not ("R" or "P" or "D" or "W" or "T"))
            {
                Reject($"unknown type '{row.Type}'", row);
                continue;
            }
            if (row.Date is not { } date)
            {
                Reject("no date", row);
                continue;
            }
            if (date < yearStart.Date || date > yearEnd.Date)
            {
                Reject($"the date {date:yyyy-MM-dd} is outside the financial year {yearStart:yyyy-MM-dd} to {yearEnd:yyyy-MM-dd}", row);
                continue;
            }
            if (row.Seq <= 0)
            {
                Reject("no serial number for the day", row);
                continue;
            }
            if (row.Cash < 0 || row.Bank < 0)
            {
                Reject("a negative amount", row);
                continue;
            }
            // The same legacy id twice means the same type, date and serial appear twice.
            if (!bankRefs.Add(row.LegacyId))
            {
                Reject("the same type, date and serial appear twice in the file", row);
                continue;
            }
            if (row.AmountHadExtraDecimals) moneyRounded++;

            var narration = CleanNarration(row.Desc, bankNames);
            var reference = CleanReference(row.Vno, row.Fno);
            var lines = new List<PlannedLine>();

            PlannedLine h(PlannedRefKind kind, string code, decimal debit, decimal credit) =>
                new(kind, code, debit, credit);
            // Given a row's bank id: returns the bank to post to, or says why it cannot be determined
            // (out param). A blank id goes to the book's only bank, if it has just one.
            string? Bank(string bno, out string problem)
            {
                // The out value means something only when null is returned.
                problem = null!;
                if (bno.Length > 0)
                {
                    if (banks.TryGetValue(bno, out var b))
                    {
                        return b.Bno;
                    }
                    problem = $"the bank id '{bno}' is not in the bank list";
                    return null;
                }
                // Only a blank id falls back to the book's single bank. An id that is given but
                // unknown is rejected even when the book has just one bank.
                if (book.Banks.Count == 1)
                {
                    // Counted each time the fallback is used, so the warning reports a number of
                    // rows.
                    blankBankAssigned++;
                    return book.Banks[0].Bno;
                }
                problem = $"a bank amount with no bank id, and the book has {(book.Banks.Count == 0 ? "no bank" : "several banks")}";
                return null;
            }

            if (row.Type is "R" or "P")
            {
                // A receipt or payment must move some money, though either half may be zero on its
                // own.
                if (row.Cash == 0 && row.Bank == 0)
                {
                    Reject("both amounts are zero", row);
                    continue;
                }
                var key = HeadKey(row.SlNo, row.SuNo);
                // An empty SlNo is tested on its own so the reason says "no account head" instead
                // of quoting a half-empty key.
                if (row.SlNo.Length == 0 || !heads.Contains(key))
                {
                    Reject(row.SlNo.Length == 0 ? "no account head" : $"the account head {row.SlNo}.{row.SuNo} is not in the book's heads", row);
                    continue;
                }
                // When an SlNo has sub entries, only the subs take postings; SuNo "0" is the
                // heading itself.
                if (row.SuNo == "0" && headings.Contains(row.SlNo))
                {
                    Reject($"posted to the heading of account {row.SlNo}, which has sub-accounts", row);
                    continue;
                }

                string? contraBank = null;
                // A bank is resolved only when the bank half is positive. A cash-only row that
                // carries a bank id falls to the branch below.
                if (row.Bank > 0)
                {
                    contraBank = Bank(row.Bno, out var problem);
                    if (contraBank is null)
                    {
                        Reject(problem!, row);
                        continue;
                    }
                }
                else if (row.Bno.Length > 0)
                {
                    missingBankName++;      // a bank id with no bank amount: the old program's later edit; ignored
                }

                // The head side carries the whole amount. Cash 100 and bank 250 give one head line
                // of 350 against money lines of 100 and 250, so debits equal credits.
                var total = row.Cash + row.Bank;
                var type = row.Type == "R" ? VoucherType.Receipt : VoucherType.Payment;

                // A receipt: the money goes into cash and the bank, and the head is credited.
                // A payment, the reverse.
                if (row.Type == "R")
                {
                    if (row.Cash > 0)
                    {
                        lines.Add(h(PlannedRefKind.Cash, string.Empty, row.Cash, 0));
                    }
                    if (row.Bank > 0)
                    {
                        lines.Add(h(PlannedRefKind.Bank, contraBank!, row.Bank, 0));
                    }
                    lines.Add(h(PlannedRefKind.Head, key, 0, total));
                }
                else
                {
                    // A payment: the head first, the cash and bank halves after.
                    lines.Add(h(PlannedRefKind.Head, key, total, 0));
                    if (row.Cash > 0)
                    {
                        lines.Add(h(PlannedRefKind.Cash, string.Empty, 0, row.Cash));
                    }
                    if (row.Bank > 0)
                    {
                        lines.Add(h(PlannedRefKind.Bank, contraBank!, 0, row.Bank));
                    }
                }

                plan.Vouchers.Add(new PlannedVoucher(row, type, date, row.LegacyId, narration, reference, lines, total));
            }
            else if (row.Type == "D")
            {
                // Cash paid into the bank.
                if (row.Bank <= 0)
                {
                    // A deposit reads its amount from the bank field, and the cash half mirrors
                    // it.
                    Reject("a deposit with no amount", row);
                    continue;
                }
                var bank = Bank(row.Bno, out var problem);
                if (bank is null)
                {
                    Reject(problem!, row);
                    continue;
                }
                // The bank is debited and cash credited by the same amount.
                lines.Add(h(PlannedRefKind.Bank, bank, row.Bank, 0));
                lines.Add(h(PlannedRefKind.Cash, string.Empty, 0, row.Bank));
                plan.Vouchers.Add(new PlannedVoucher(row, VoucherType.Contra, date, row.LegacyId, narration, reference, lines, row.Bank));
            }
            else if (row.Type == "W")
            {
                // A withdrawal reads its amount from the cash field, the reverse of a deposit.
                if (row.Cash <= 0)
                {
                    Reject("a withdrawal with no amount", row);
                    continue;
                }
                var bank = Bank(row.Bno, out var problem);
                if (bank is null)
                {
                    Reject(problem!, row);
                    continue;
                }
                // Cash is debited and the bank credited by the same amount.
                lines.Add(h(PlannedRefKind.Cash, string.Empty, row.Cash, 0));
                lines.Add(h(PlannedRefKind.Bank, bank, 0, row.Cash));
                plan.Vouchers.Add(new PlannedVoucher(row, VoucherType.Contra, date, row.LegacyId, narration, reference, lines, row.Cash));
            }
            else
            {
                // A transfer reads its amount from the bank field.
                if (row.Bank <= 0)
                {
                    Reject("a transfer with no amount", row);
                    continue;
                }
                var from = Bank(row.Bno, out var p1);
                // The destination must be given and known. Unlike the source, a blank destination
                // is never given the book's only bank.
                var to = row.Tno.Length > 0 && banks.ContainsKey(row.Tno) ? banks[row.Tno].Bno : null;
                // Compared ignoring case, the same way the bank dictionary matched the ids.
                if (from is null || to is null || string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                {
                    // An unresolved source reports its own reason. A missing or unknown
                    // destination, or the same bank on both sides, all share one message.
                    Reject(from is null ? p1! : "a transfer needs two different banks", row);
                    continue;
                }
                // The receiving bank is debited and the paying bank credited.
                lines.Add(h(PlannedRefKind.Bank, to, row.Bank, 0));
                lines.Add(h(PlannedRefKind.Bank, from, 0, row.Bank));
                plan.Vouchers.Add(new PlannedVoucher(row, VoucherType.Contra, date, row.LegacyId, narration, reference, lines, row.Bank));
            }
        }

        // This counter rises only when the book has exactly one bank, so Banks[0] exists here.
        if (blankBankAssigned > 0)
        {
            plan.Warnings.Add($"{blankBankAssigned} row(s) have a bank amount but no bank id; they were assigned to the book's only bank ({book.Banks[0].Name}).");
        }
        if (missingBankName > 0)
        {
            plan.Warnings.Add($"{missingBankName} row(s) name a bank but carry no bank amount (a later edit in the old program); the bank id was ignored and they are cash entries.");
        }
        if (moneyRounded > 0)
        {
            plan.Warnings.Add($"{moneyRounded} row(s) had amounts with more than two decimals; they were rounded to paise.");
        }

        // Receipt and payment rows that repeat another's head, date, words and amounts are reported for
        // the clerk's look; they are all imported, nothing is silently dropped.
        var duplicateGroups = book.Rows.Where(r => r.Type is "R" or "P")
            .GroupBy(r => (r.SlNo, r.SuNo, r.Date, r.Desc.Trim(), r.Vno, r.Cash, r.Bank, Extra: (r.Bno, r.Type)))
            .Where(g => g.Count() > 1).Sum(g => g.Count() - 1);
        // Counted over all R and P rows, accepted or rejected. Each group of n alike rows adds
        // n-1, so three identical rows count 2.
        if (duplicateGroups > 0)
        {
            plan.Warnings.Add($"{duplicateGroups} row(s) look like duplicates of another (same head, date, words, amounts). They are all imported - check them in the Day Book.");
        }

        // A null narration comes from CleanNarration when nothing is left after trimming and
        // removing the marker.
        var unnarrated = plan.Vouchers.Count(v => v.Narration is null);
        if (unnarrated > 0)
        {
            plan.Warnings.Add($"{unnarrated} voucher(s) have no narration (the old program let it be left blank).");
        }

        var unused = plan.Heads.Count(h => h.Unused);
        if (unused > 0)
        {
            plan.Warnings.Add($"{unused} account head(s) are not used by any entry this year; they are imported and marked unused.");
        }

        return plan;
    }

    /// <summary>
    /// On the same date, rows of an unknown type sort after the five known types.
    /// </summary>
    private static int TypeOrder(string type) => type switch
    {
        "R" => 1, "P" => 2, "D" => 3, "W" => 4, "T" => 5, _ => 9,
    };

    // A bank's or the cash's opening balance is its credit amount less its debit amount.
    public static decimal OpeningNet(decimal debit, decimal credit) => credit - debit;

    /// <summary>
    /// Starts from the cash record's opening net, or zero if there is none, and the opening nets of
    /// all banks summed. It then adds debit minus credit for every cash and bank line and ignores
    /// head lines. For example, a cash opening of credit 1000 and debit 0 gives 1000, and a receipt
    /// of 200 in cash raises it to 1200.
    /// </summary>
    public static (decimal Cash, decimal Bank) LegacyClosing(LegacyBook book, IEnumerable<PlannedVoucher> vouchers)
    {
        var cash = book.Cash is { } c ? OpeningNet(c.Debit, c.Credit) : 0m;
        // All banks are pooled into one figure, so a transfer between two of them leaves the total
        // unchanged.
        var bank = book.Banks.Sum(b => OpeningNet(b.Debit, b.Credit));
        foreach (var v in vouchers)
        {
            foreach (var line in v.Lines)
            {
                var net = line.Debit - line.Credit;
                if (line.Kind == PlannedRefKind.Cash)
                {
                    cash += net;
                }
                else if (line.Kind == PlannedRefKind.Bank)
                {
                    bank += net;
                }
            }
        }
        return (cash, bank);
    }
}
