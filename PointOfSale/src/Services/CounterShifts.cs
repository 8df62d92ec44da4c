using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// The counter's shift: what the cashier's bills, refunds and collections add up to - the
/// till's own letter, which is what the bills are checked against; the cash counted at the
/// end of the shift; and the hand-over, which carries the counted cash into the next shift's
/// opening so there is one till, not one per shift.
/// </summary>
public static class CounterShifts
{
    /// <summary>
    /// Cash tendered on a bill may be more than the bill - the till only kept what the bill came to.
    /// </summary>
    public static decimal CashOf(SaleBill bill) =>
        bill.PaymentMode == PaymentMode.Cash
            ? Math.Max(0m, Math.Min(bill.AmountReceived, bill.TotalAmount))
            : 0m;

    /// <summary>What the cashier's bills, returns and collections added up to, and the cash they expect.</summary>
    public static ShiftTotals Totals(decimal openingCash,
        IEnumerable<SaleBill> bills, IEnumerable<SalesReturn> returns, IEnumerable<PosCollection> collections)
    {
        // The bills are read once into a list because they are enumerated several times below.
        var onBills = bills.ToList();
        // One line per payment mode, ordered by the mode's value, with the count and sum of bill
        // totals.
        var modes = onBills.GroupBy(b => b.PaymentMode).OrderBy(g => g.Key)
            .Select(g => new ShiftModeTotal(g.Key, g.Count(), g.Sum(b => b.TotalAmount))).ToList();

        return new ShiftTotals(
            onBills.Count,
            onBills.Sum(b => b.TotalAmount),
            modes,
            onBills.Sum(CashOf),
            collections.Where(c => c.PaymentMode == PaymentMode.Cash).Sum(c => c.Amount),
            returns.Where(r => r.RefundMode == PaymentMode.Cash).Sum(r => r.TotalAmount),
            openingCash);
    }

    public static async Task<ShiftTotals> TotalsAsync(PointOfSaleDbContext db, CounterShift shift)
    {
        // A shift not yet saved has no bills booked against it, so its totals are just its opening
        // cash; querying by Id 0 is skipped.
        if (shift.Id == 0) return Totals(shift.OpeningCash, [], [], []);

        var bills = await db.SaleBills.AsNoTracking().Where(b => b.CounterShiftId == shift.Id).ToListAsync();
        var returns = await db.SalesReturns.AsNoTracking().Where(r => r.CounterShiftId == shift.Id).ToListAsync();
        var collections = await db.Collections.AsNoTracking().Where(c => c.CounterShiftId == shift.Id).ToListAsync();

        return Totals(shift.OpeningCash, bills, returns, collections);
    }

    /// <summary>
    /// The notes and coins a count is made of, in the order a count is written.
    /// </summary>
    public static readonly decimal[] Denominations =
    [
        500m, 200m, 100m, 50m, 20m, 10m, 5m, 2m, 1m
    ];

    /// <summary>The count written on a shift ("500x2,50x1" - blanks and ones it does not know ignored).</summary>
    public static Dictionary<decimal, int> ParseCount(string? text)
    {
        var counts = new Dictionary<decimal, int>();
        // Entries are split on commas with blanks dropped and each trimmed; "500x2, ,50x1" gives
        // 500 -> 2 and 50 -> 1.
        foreach (var part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('x', StringSplitOptions.TrimEntries);
            // An entry is kept only when it has one 'x', a listed denomination and a positive
            // whole count; a repeated note keeps its last count, so "500x2,500x3" gives 500 -> 3.
            if (pair.Length == 2
                && decimal.TryParse(pair[0], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var note)
                && Denominations.Contains(note)
                && int.TryParse(pair[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var count)
                && count > 0)
                counts[note] = count;
        }
        return counts;
    }

    /// <summary>The count of a till, written the same way - note x count, in order.</summary>
    public static string? FormatCount(IReadOnlyDictionary<decimal, int> counts)
    {
        // Written largest note first, following Denominations, and notes with no count are left
        // out, so the same count always gives the same text.
        var parts = Denominations.Where(d => counts.GetValueOrDefault(d) > 0)
            .Select(d => $"{d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}x{counts[d].ToString(System.Globalization.CultureInfo.InvariantCulture)}").ToList();
        // An empty count is stored as null rather than an empty string.
        return parts.Count == 0 ? null : string.Join(",", parts);
    }

    /// <summary>
    /// Counted({500:2, 50:1}) is 1,050; counts of zero or below add nothing.
    /// </summary>
    public static decimal Counted(IReadOnlyDictionary<decimal, int> counts) =>
        counts.Where(c => c.Value > 0).Sum(c => c.Key * c.Value);

    /// <summary>How the count compares with what the till says there is - short, excess, or on.</summary>
    public static string DifferenceText(decimal difference) => difference switch
    {
        < 0 => $"Short by {-difference:N2}",
        > 0 => $"Excess {difference:N2}",
        _ => "Tallies",
    };

    /// <summary>Who accepted the shift, and how its difference stood then.</summary>
    public static string AcceptanceText(CounterShift shift) => shift.AcceptedBy is null
        ? shift.Status == ShiftStatus.HandedOver ? $"{DifferenceText(shift.Difference)} - waiting for {shift.HandedTo} to accept" : DifferenceText(shift.Difference)
        : $"{DifferenceText(shift.Difference)} accepted by {shift.AcceptedBy} on {shift.AcceptedAt:dd/MM/yyyy HH:mm}";

    /// <summary>"Accept ... short by 50.00" - the button, with the difference the taker is stepping into.</summary>
    public static string AcceptCaption(CounterShift shift, bool open) =>
        (open ? "Accept and open my shift" : "Accept")
        + (shift.Difference == 0m ? "" : " - " + DifferenceText(shift.Difference).ToLowerInvariant());

    /// <summary>
    /// An unknown status gives an empty label.
    /// </summary>
    public static string Label(ShiftStatus status) => status switch
    {
        ShiftStatus.Open => "Open",
        ShiftStatus.HandedOver => "Handed over - waiting",
        ShiftStatus.Accepted => "Accepted",
        _ => "",
    };

    public static string Label(HandoverRole role) => role switch
    {
        HandoverRole.NextCashier => "Next cashier",
        HandoverRole.Manager => "Manager",
        _ => "",
    };

    /// <summary>The counter node's shift discipline (Off when nothing has been set).</summary>
    public static CounterMode ModeOf(PosSettings settings) =>
        settings.CounterMode == default ? CounterMode.Off : settings.CounterMode;

    /// <summary>
    /// The mode is read from the settings each time, so a change applies to the next call.
    /// </summary>
    public static async Task<CounterMode> ModeAsync(PointOfSaleDbContext db) =>
        ModeOf(await PosBooks.SettingsAsync(db));

    public static string Label(CounterMode mode) => mode switch
    {
        CounterMode.SingleCounter => "Single counter",
        CounterMode.MultipleCounters => "Multiple counters",
        _ => "Off",
    };

    /// <summary>
    /// The counter at a godown (the active one first, else the first one - and one is made from
    /// the location when there is none, so no shift is ever stranded at a counter that was
    /// never set up). Counters are reached by location, not a guessed name.
    /// </summary>
    public static async Task<PosCounter?> CounterOfLocationAsync(PointOfSaleDbContext db, int locationId, string user)
    {
        // Active counters sort ahead of inactive ones, and among equals the lowest Id wins, so the
        // same counter is returned each time.
        var counter = await db.Counters
            .Where(c => c.LocationId == locationId).OrderByDescending(c => c.IsActive).ThenBy(c => c.Id)
            .FirstOrDefaultAsync();
        if (counter is not null) return counter;

        var location = await db.StockLocations.AsNoTracking().FirstOrDefaultAsync(l => l.Id == locationId);
        // An unknown location gives no counter, and nothing is created.
        if (location is null) return null;

        var code = location.Code;
        // Counter codes must not clash: a location coded "A" becomes "A", then "A2", "A3" and so
        // on until no counter already holds the code.
        for (var n = 2; await db.Counters.AnyAsync(c => c.Code == code); n++) code = $"{location.Code}{n}";
        var made = new PosCounter { Code = code, Name = location.Name + " counter", LocationId = location.Id, CreatedBy = user };
        // The serial is drawn before the counter is added and saved, so the counter is stored with
        // its number.
        made.SerialNumber = await SerialNumbers.NextAsync(db, "PosCounter", "CN");
        db.Counters.Add(made);
        await db.SaveChangesAsync();
        return made;
    }

    /// <summary>
    /// The open shift at a counter - under single-counter discipline the counter node's one
    /// and only till, whoever holds it (null when none is open there).
    /// </summary>
    public static Task<CounterShift?> OpenShiftAtAsync(PointOfSaleDbContext db, int locationId) =>
        db.CounterShifts.AsNoTracking().Include(s => s.Counter)
            .Where(s => s.Status == ShiftStatus.Open && s.Counter != null && s.Counter.LocationId == locationId)
            .OrderBy(s => s.OpenedAt).FirstOrDefaultAsync();

    /// <summary>
    /// The shift a counter bill goes on. Under single-counter discipline there is ONE till at
    /// the counter node, so any cashier's open shift there serves - the bill is the counter's
    /// selling (location-stamped at the app), and the shift is just the till letter it books
    /// against; under multiple-counter discipline the bill goes on the holder's own shift only
    /// (optionally checking it is at the bill's location).
    /// </summary>
    public static async Task<(CounterShift? Shift, string? Problem)> ShiftForAsync(
        PointOfSaleDbContext db, string? user, int? locationId, bool required)
    {
        var mode = await ModeAsync(db);
        // With shifts off, no bill needs a shift and none is attached.
        if (mode == CounterMode.Off) return (null, null);   // counter shifts off - nothing to check

        if (mode == CounterMode.SingleCounter)
        {
            // At the counter node the ONE till there is the shift - whoever holds it; without
            // the node, the user's own open shift, else the open shifts are served only when there is just one
            CounterShift? shift;
            // Only a positive location id picks the counter node's till; null or zero falls back
            // to the user's own shift.
            if (locationId is > 0)
                shift = await OpenShiftAtAsync(db, locationId.Value);
            else
            {
                // The caller must pass a user here; an empty or blank user gives no own shift.
                shift = await OpenShiftOfAsync(db, user!);
                if (shift is null)
                {
                    var open = await db.CounterShifts.AsNoTracking().Include(s => s.Counter)
                        .Where(s => s.Status == ShiftStatus.Open).Take(2).ToListAsync();
                    // Without a location, another cashier's shift is used only when exactly one
                    // shift is open anywhere; Take(2) is enough to tell one from many.
                    shift = open.Count == 1 ? open[0] : null;
                }
            }
            if (shift is null && required)
            {
                // The location's name goes into the message only when it is found; otherwise the
                // message names no counter.
                var at = locationId is { } id ? (await db.StockLocations.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id))?.Name : null;
                return (null, "Open the counter shift" + (at is null ? "" : " of " + at) + " first (Point Of Sale > Counter Shifts) - a counter bill goes on it.");
            }
            return (shift, null);
        }

        // Multiple counters: the cashier's own open shift
        var mine = await OpenShiftOfAsync(db, user!);
        if (mine is null)
            return (null, required ? "Open your counter shift first (Point Of Sale > Counter Shifts) - a counter bill goes on the cashier's open shift." : null);
        // A shift on a counter at another location is refused when a shift is required; otherwise
        // the bill goes on no shift.
        if (locationId is > 0 && mine.Counter is { } counter && counter.LocationId != locationId)
            return required
                ? (null, $"Your shift {mine.SerialNumber} is on {counter.Name}, at another location - bill at that counter's location.")
                : (null, null);
        return (mine, null);
    }

    /// <summary>The user's own open shift.</summary>
    public static Task<CounterShift?> OpenShiftOfAsync(PointOfSaleDbContext db, string user) =>
        string.IsNullOrWhiteSpace(user) ? Task.FromResult<CounterShift?>(null) :
        db.CounterShifts.AsNoTracking().Include(s => s.Counter)
            .Where(s => s.Cashier == user && s.Status == ShiftStatus.Open).FirstOrDefaultAsync();

    /// <summary>
    /// The shifts handed over waiting for this user to accept - theirs alone, so a counter
    /// cannot be taken over by someone it was not handed to.
    /// </summary>
    public static Task<List<CounterShift>> WaitingForAsync(PointOfSaleDbContext db, string user) =>
        string.IsNullOrWhiteSpace(user) ? Task.FromResult(new List<CounterShift>()) :
        db.CounterShifts.AsNoTracking().Include(s => s.Counter)
            .Where(s => s.HandedTo == user && s.Status == ShiftStatus.HandedOver)
            .OrderBy(s => s.ClosedAt).ToListAsync();

    /// <summary>
    /// The reasons a shift cannot be opened at the chosen counter. One shift open per cashier
    /// (a cashier does not split their hours), one open shift per counter (two till-keepers
    /// at one shelf make no sense) - and a counter that is waiting for THIS cashier to accept
    /// is theirs alone to open: another cashier cannot just start a fresh shift at it.
    /// </summary>
    public static async Task<List<string>> OpenProblemsAsync(PointOfSaleDbContext db, CounterShift shift, string user)
    {
        var problems = new List<string>();
        // Each guard that makes the checks below meaningless returns straight away; the others
        // collect so every problem shows at once.
        if (string.IsNullOrWhiteSpace(user)) { problems.Add("Sign in to open a shift."); return problems; }
        if (await ModeAsync(db) == CounterMode.Off) { problems.Add("Counter shifts are off - switch them on under POS Settings (single counter or multiple counters)."); return problems; }

        var counter = await db.Counters.AsNoTracking().FirstOrDefaultAsync(c => c.Id == shift.CounterId);
        if (counter is null) { problems.Add("Pick the counter."); return problems; }
        if (!counter.IsActive) problems.Add($"{counter.Name} is switched off (Counters).");
        if (shift.OpeningCash < 0) problems.Add("The opening cash cannot be below zero.");

        // The counter's own cash is guarded twice - the cashier and the shelf: a cashier with a
        // till open cannot just go and open another at whatever counter takes their fancy.
        var mine = await db.CounterShifts.AsNoTracking().FirstOrDefaultAsync(s =>
            s.Cashier == user && s.Status == ShiftStatus.Open && s.Id != shift.Id);
        if (mine is not null)
            problems.Add($"You already have shift {mine.SerialNumber} open - hand it over first.");

        var inUse = await db.CounterShifts.AsNoTracking().FirstOrDefaultAsync(s =>
            s.CounterId == counter.Id && s.Status == ShiftStatus.Open && s.Id != shift.Id);
        if (inUse is not null)
            problems.Add($"{counter.Name} is in use: {inUse.Cashier}'s shift {inUse.SerialNumber} is open.");

        // Only a hand-over to a next cashier holds the counter; a hand-over to a manager leaves it
        // free to open.
        var handed = await db.CounterShifts.AsNoTracking().FirstOrDefaultAsync(s =>
            s.CounterId == counter.Id && s.Status == ShiftStatus.HandedOver && s.HandoverRole == HandoverRole.NextCashier);
        if (handed is not null)
            problems.Add(handed.HandedTo == user
                ? $"{handed.Cashier} handed {counter.Name} to you ({handed.SerialNumber}) - accept it to open your shift with that cash."
                : $"{counter.Name} has been handed over to {handed.HandedTo} ({handed.SerialNumber}) - it is theirs to open.");
        return problems;
    }

    /// <summary>Opens the shift: the cashier and the stamp.</summary>
    public static void PrepareOpen(CounterShift shift, string user, DateTime now)
    {
        shift.Cashier = user;
        shift.OpenedAt = now;
        shift.Status = ShiftStatus.Open;
        // Clears any close stamp so a reopened shift does not show as closed.
        shift.ClosedAt = null;
    }

    /// <summary>The reasons the shift cannot be handed over. Only the cashier themselves may, unless a manager does it for them.</summary>
    public static List<string> CloseProblems(CounterShift shift, string user, bool isManager, IReadOnlyDictionary<decimal, int> counts)
    {
        var problems = new List<string>();
        // Once a shift is not open, the other checks are left out, since it cannot be handed over
        // anyway.
        if (shift.Id == 0 || shift.Status != ShiftStatus.Open) { problems.Add("Only an open shift can be handed over."); return problems; }
        if (!isManager && !string.Equals(shift.Cashier, user, StringComparison.OrdinalIgnoreCase))
            problems.Add($"This is {shift.Cashier}'s shift - only they (or a manager) can hand it over.");
        // An unset role is the enum's default value, so no role has been picked.
        if (shift.HandoverRole == default) problems.Add("Pick whom the cash is handed to: the next cashier or the manager.");
        if (string.IsNullOrWhiteSpace(shift.HandedTo)) problems.Add("Pick the person who takes the cash.");
        else if (string.Equals(shift.HandedTo, shift.Cashier, StringComparison.OrdinalIgnoreCase))
            problems.Add("The cash is handed to someone else - not to the cashier of this shift.");
        if (counts.Values.Any(c => c < 0)) problems.Add("A count cannot be below zero.");
        return problems;
    }

    /// <summary>Hands the shift over - the counted cash, and who it goes to - waiting for that person to accept it.</summary>
    public static void Close(CounterShift shift, ShiftTotals totals, IReadOnlyDictionary<decimal, int> counts, DateTime now)
    {
        // The totals are copied onto the shift so the handed-over figures stay fixed even if bills
        // are looked at differently later.
        shift.BillCount = totals.Bills;
        shift.SalesTotal = totals.Sales;
        // Cash sales are what the bills kept in cash (CashOf), not the sum of cash-mode bill
        // totals.
        shift.CashSales = totals.CashFromBills;
        shift.CardSales = totals.Of(PaymentMode.Card);
        shift.UpiSales = totals.Of(PaymentMode.Upi);
        // Cheque, demand draft and bank transfer bills are counted together as one total.
        shift.OtherSales = totals.Of(PaymentMode.Cheque, PaymentMode.DemandDraft, PaymentMode.BankTransfer);
        shift.CreditSales = totals.Of(PaymentMode.Credit);
        shift.SalarySales = totals.Of(PaymentMode.Salary);
        shift.CashCollections = totals.CashCollections;
        shift.CashRefunds = totals.CashRefunds;
        shift.ExpectedCash = totals.ExpectedCash;
        shift.CashCount = FormatCount(counts);
        shift.CountedCash = Counted(counts);
        // Counted minus expected, so a negative difference is cash short and a positive one is
        // excess; e.g. 4,950 counted against 5,000 expected gives -50, shown as "Short by 50.00".
        shift.Difference = shift.CountedCash - shift.ExpectedCash;
        shift.ClosedAt = now;
        shift.Status = ShiftStatus.HandedOver;
    }

    /// <summary>Why this shift cannot be accepted by this user - only the person it was handed to.</summary>
    public static List<string> AcceptProblems(CounterShift shift, string user)
    {
        var problems = new List<string>();
        // A shift already accepted gets its own message naming who accepted it; any other state is
        // not handed over yet.
        if (shift.Status != ShiftStatus.HandedOver)
            problems.Add(shift.Status == ShiftStatus.Accepted
                ? $"{shift.SerialNumber} has already been accepted by {shift.AcceptedBy}."
                : $"{shift.SerialNumber} has not been handed over yet.");
        else if (!string.Equals(shift.HandedTo, user, StringComparison.OrdinalIgnoreCase))
            problems.Add($"{shift.SerialNumber} was handed to {shift.HandedTo} - only they can accept it.");
        return problems;
    }

    /// <summary>Accepts a handed-over shift - the hand-over is complete and the shift settled.</summary>
    public static void Accept(CounterShift shift, string user, DateTime now)
    {
        // Status, acceptor and time are set together, so an accepted shift always shows who
        // accepted it and when.
        shift.Status = ShiftStatus.Accepted;
        shift.AcceptedBy = user;
        shift.AcceptedAt = now;
    }

    /// <summary>
    /// The next shift at the counter, opening with what the handed-over shift counted - the
    /// hand-over done, so counter cash and its letters do not reset between cashiers.
    /// </summary>
    public static CounterShift NextShift(CounterShift handedOver, string user, DateTime now)
    {
        // The next shift opens with the counted cash, not the expected cash, so any short or
        // excess carries into its letter; ReceivedFromShiftId links it back to the shift it came
        // from.
        var next = new CounterShift
        {
            CounterId = handedOver.CounterId,
            OpeningCash = handedOver.CountedCash,
            ReceivedFromShiftId = handedOver.Id,
            CreatedBy = user,
        };
        // The acceptor becomes the cashier, and the shift opens at the moment of acceptance.
        PrepareOpen(next, user, now);
        return next;
    }
}
