using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Components.Pages.ContractingModule;
using Best.Controls;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Contracting;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// The voucher console. The <see cref="Type" /> parameter turns one core page
/// into the four vouchers - receipt, payment, contra and journal - because the
/// shape of the lines and the settlement fields belong to the type, not to
/// the page.
/// </summary>
public partial class VoucherEntry : AccountingEntryPage<Voucher>
{
    /// <summary>Which of the four vouchers this console serves.</summary>
    [Parameter, EditorRequired]
    public VoucherType Type { get; set; }

    /// <summary>The service that acts on vouchers - resolved per use, not injected.</summary>
    private PostingService Posting => Services.GetRequiredService<PostingService>();

    /// <summary>The working selection of cost centres - resolved per use, not injected.</summary>
    private CostCentreSelection Selection => Services.GetRequiredService<CostCentreSelection>();

    private List<AccountHead> allHeads = [];
    private IReadOnlyDictionary<int, AccountHead> headIndex = new Dictionary<int, AccountHead>();
    private List<CostCentre> centres = [];
    private IReadOnlyDictionary<int, CostCentre> centreIndex = new Dictionary<int, CostCentre>();

    /// <summary>The centres a new voucher may book to - a retired one is no longer offered, but one already on a voucher stays visible.</summary>
    private IEnumerable<CostCentre> ActiveCentres => centres.Where(c => c.IsActive);

    /// <summary>The problems the last save refused over, as (field, message) pairs, for the summary box.</summary>
    private IReadOnlyList<(string Field, string Message)> saveProblems;

    /// <summary>The fields this form's refusals talk about, in form order.</summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        (nameof(Voucher.Date), "#voucherDateInput"),
        (nameof(Voucher.SettlementHeadId), "#voucherSettlementInput, #voucherFromInput"),
        (nameof(Voucher.CounterHeadId), "#voucherToInput"),
        (nameof(Voucher.Amount), "#voucherAmountInput"),
        ("Lines", ".voucher-line-account input"),
        (nameof(Voucher.ReferenceNo), "#voucherReferenceInput"),
        (nameof(Voucher.Narration), "#voucherNarrationInput"),
    ];

    private string Title => Type switch
    {
        VoucherType.Receipt => "Receipt Voucher",
        VoucherType.Payment => "Payment Voucher",
        VoucherType.Contra => "Contra Voucher",
        _ => "Journal Voucher",
    };

    /// <inheritdoc />
    protected override string SequenceKey => AccountingSerials.For(Type).Key;

    /// <inheritdoc />
    protected override string SerialPrefix => AccountingSerials.For(Type).Prefix;

    /// <inheritdoc />
    protected override string EntityLabel => Title.ToLowerInvariant();

    /// <inheritdoc />
    protected override Task LoadLookupsAsync(AccountingDbContext context) => LoadHeadsAsync(context);

    private async Task LoadHeadsAsync(AccountingDbContext context)
    {
        // The lookups are read without tracking, because they are only displayed and indexed here
        // and never saved.
        allHeads = await context.AccountHeads.AsNoTracking().OrderBy(h => h.Code).ToListAsync();
        // ToDictionary throws on a duplicate id, so the index only holds when head ids are unique.
        headIndex = allHeads.ToDictionary(h => h.Id);

        centres = await context.CostCentres.AsNoTracking().OrderBy(c => c.Code).ToListAsync();
        centreIndex = centres.ToDictionary(c => c.Id);

        // A centre retired since the last sweep must not ride onto the next voucher, and
        // must not leave a combo that shows a name the list no longer holds.
        if (Selection.Id is int chosen && (!centreIndex.TryGetValue(chosen, out var selected) || !selected.IsActive))
        {
            Selection.Forget();

            foreach (var line in Entity.Lines.Where(l => l.CostCentreId == chosen))
            {
                line.CostCentreId = null;
            }
        }
    }

    /// <summary>Moves the header combo: the selection keeps it, and every line still agreeing with the header follows it - that is the "applies to all lines" default.</summary>
    private void OnCentrePicked(int? id)
    {
        var previous = Selection.Id;

        // The selection is updated first and the lines after, using the id captured above. Any
        // line that still carried the old header centre moves to the new one, while a line given
        // its own centre keeps it. A loaded voucher's lines are never touched, because they are
        // read-only.
        Selection.Select(id, id is int chosen && centreIndex.TryGetValue(chosen, out var centre) ? centre.Name : null);

        if (!IsEditing)
        {
            // A line left on "All departments" matches when the previous selection was null, so
            // choosing a centre from "All departments" moves every such line with it.
            foreach (var line in Entity.Lines.Where(l => l.CostCentreId == previous))
            {
                line.CostCentreId = id;
            }
        }
    }

    private void OnDateOutOfRange(string message) => ShowError(message);

    /// <summary>A saved voucher's header can change, within the posting lock's rules - the accounts never can.</summary>
    private bool CanChangePosted => IsEditing && YearInfo is not null && VoucherRules.EditProblem(Entity, YearInfo) is null;

    /// <summary>Reversal needs a saved, posted, non-reversal voucher with room in the year to post the mirror into.</summary>
    private bool CanReverse => CanChangePosted && Entity.Status == VoucherStatus.Posted && !Entity.IsReversal
        && (YearEnd is not { } ceiling || ReversalMin <= ceiling);

    private bool reversalOpen;
    private bool reverseAndCorrect;
    private DateTime reversalDate = DateTime.Today;
    private string? reversalReason;

    /// <summary>A saved voucher is centre-uniform, so the grid shows its one centre as text; a legacy voucher that is genuinely split says so rather than blanking out.</summary>
    private string LoadedCentreText
    {
        get
        {
            var names = Entity.Lines
                .Where(l => l.CostCentreId is not null)
                .Select(l => centreIndex.TryGetValue(l.CostCentreId!.Value, out var centre) ? centre.Name : "?")
                .Distinct()
                .Order()
                .ToList();

            // Any line without a centre makes the voucher split, even when every other line shares
            // one centre.
            var mixed = Entity.Lines.Any(l => l.CostCentreId is null);

            // For example, lines on "Works", "Works" and none read as "Split: Works, none".
            return names.Count switch
            {
                0 => "All departments",
                1 when !mixed => names[0],
                _ => "Split: " + string.Join(", ", names) + (mixed ? ", none" : string.Empty),
            };
        }
    }

    private string SettlementCaption => Type switch
    {
        VoucherType.Receipt when Entity.IsReversal => "Cash / Bank (paid back)",
        VoucherType.Receipt => "Received In",
        _ when Entity.IsReversal => "Cash / Bank (received back)",
        _ => "Paid From",
    };

    private IEnumerable<AccountHead> CashBankChoices =>
        allHeads.Where(h => h.IsCashOrBank && h.IsActive);

    private IEnumerable<AccountHead> LineHeads =>
        allHeads.Where(h => !h.IsCashOrBank && h.IsActive);

    /// <inheritdoc />
    protected override Voucher CreateNew()
    {
        var voucher = new Voucher
        {
            VoucherType = Type,
            Date = DefaultDate(),
        };

        // A contra books through its header fields and so starts with no lines. A journal needs at
        // least one debit and one credit, so it starts with two lines.
        var lines = Type switch
        {
            VoucherType.Contra => 0,
            VoucherType.Journal => 2,
            _ => 1,
        };

        for (var i = 1; i <= lines; i++)
        {
            voucher.Lines.Add(new VoucherLine { LineNo = i, CostCentreId = Selection.Id });
        }

        return voucher;
    }

    /// <inheritdoc />
    protected override string DisplayName(Voucher voucher)
    {
        var amount = AmountOf(voucher);
        // A voucher with no amount is named by its narration, and one with neither is named by its
        // serial number.
        var text = amount != 0 ? IndianCurrency.Format(amount) : voucher.Narration;

        return string.IsNullOrWhiteSpace(text) ? voucher.SerialNumber : text;
    }

    /// <summary>
    /// A stored total is used when present. An unsaved voucher has none, so its amount is derived
    /// from the fields its type actually fills.
    /// </summary>
    private decimal AmountOf(Voucher voucher) => voucher.TotalAmount != 0 ? voucher.TotalAmount : Type switch
    {
        VoucherType.Contra => voucher.Amount,
        VoucherType.Journal => voucher.Lines.Sum(l => l.Debit),
        _ => voucher.Lines.Sum(l => l.Amount),
    };

    /// <inheritdoc />
    protected override Voucher Clone(Voucher source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        VoucherType = source.VoucherType,
        ContraKind = source.ContraKind,
        Date = source.Date,
        Narration = source.Narration,
        ReferenceNo = source.ReferenceNo,
        Source = source.Source,
        SourceRef = source.SourceRef,
        Status = source.Status,
        ReversalOfId = source.ReversalOfId,
        TotalAmount = source.TotalAmount,
        LegacyId = source.LegacyId,
        SettlementHeadId = source.SettlementHeadId,
        CounterHeadId = source.CounterHeadId,
        Amount = source.Amount != 0 ? source.Amount : source.TotalAmount,
        Lines = source.Lines.Select(l => new VoucherLine
        {
            Id = l.Id,
            VoucherId = l.VoucherId,
            LineNo = l.LineNo,
            AccountHeadId = l.AccountHeadId,
            Debit = l.Debit,
            Credit = l.Credit,
            Narration = l.Narration,
            Amount = l.Amount,
            CostCentreId = l.CostCentreId,
        }).ToList(),
    };

    /// <summary>
    /// The storable fields of a voucher, as one line of text - the header's keys, amount and texts
    /// and each line's, never a timestamp.
    /// </summary>
    protected override string Fingerprint(Voucher e)
    {
        // The date is formatted to the day, so a time-of-day difference does not count as a
        // change. Nothing in this text depends on timestamps or audit fields.
        const string sep = "|";

        return string.Join(sep,
            e.Date.ToString("yyyyMMdd"),
            e.ReferenceNo,
            e.Narration,
            e.SettlementHeadId,
            e.CounterHeadId,
            e.Amount,
            string.Join(";", e.Lines.Select(l => $"{l.AccountHeadId}/{l.Amount}/{l.Debit}/{l.Credit}/{l.Narration}/{l.CostCentreId}")));
    }

    /// <summary>
    /// A row is counted as used once it has an account or any amount. A row with only a narration
    /// is dropped, just like a blank row.
    /// </summary>
    private List<VoucherLine> UsedLines() => Entity.Lines
        .Where(l => l.AccountHeadId != 0 || l.Amount != 0 || l.Debit != 0 || l.Credit != 0)
        .ToList();

    private VoucherRequest BuildRequest()
    {
        var lines = UsedLines();
        var narration = string.IsNullOrWhiteSpace(Entity.Narration) ? null : Entity.Narration.Trim();
        var reference = string.IsNullOrWhiteSpace(Entity.ReferenceNo) ? null : Entity.ReferenceNo.Trim();
        var costCentre = Selection.Id;

        return Type switch
        {
            VoucherType.Receipt => VoucherBuilder.Receipt(Entity.Date, Entity.SettlementHeadId,
                lines.Select(l => (l.AccountHeadId, l.Amount, l.Narration, l.CostCentreId)), narration, reference, costCentre),
            VoucherType.Payment => VoucherBuilder.Payment(Entity.Date, Entity.SettlementHeadId,
                lines.Select(l => (l.AccountHeadId, l.Amount, l.Narration, l.CostCentreId)), narration, reference, costCentre),
            VoucherType.Contra => VoucherBuilder.Contra(Entity.Date, Entity.SettlementHeadId, Entity.CounterHeadId,
                Entity.Amount, narration, reference, costCentre),
            _ => VoucherBuilder.Journal(Entity.Date,
                lines.Select(l => new VoucherLineRequest(l.AccountHeadId, l.Debit, l.Credit, l.Narration, l.CostCentreId)), narration, reference, costCentre),
        };
    }

    /// <summary>Every shape problem with the voucher being entered, as (field, message) pairs - the form's rules up front, the service's own rules after them.</summary>
    protected override Task<bool> ValidateEntityAsync()
    {
        saveProblems = [];

        // A saved voucher's lines are read-only, so only the lock rule applies here and the line
        // rules below are skipped.
        if (IsEditing)
        {
            if (YearInfo is not null && VoucherRules.EditProblem(Entity, YearInfo) is { } rule)
            {
                ShowError(rule);

                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        var problems = new List<(string Field, string Message)>();

        if (Type is VoucherType.Receipt or VoucherType.Payment && Entity.SettlementHeadId == 0)
        {
            problems.Add((nameof(Voucher.SettlementHeadId), Type == VoucherType.Receipt
                ? "Pick the cash or bank account the money was received into."
                : "Pick the cash or bank account it was paid from."));
        }

        if (Type == VoucherType.Contra)
        {
            if (Entity.SettlementHeadId == 0 || Entity.CounterHeadId == 0)
            {
                problems.Add((Entity.SettlementHeadId == 0 ? nameof(Voucher.SettlementHeadId) : nameof(Voucher.CounterHeadId),
                    "Pick the account the money leaves and the one it arrives in."));
            }

            if (Entity.Amount <= 0)
            {
                problems.Add((nameof(Voucher.Amount), "Enter the amount."));
            }
        }

        if (Type is VoucherType.Receipt or VoucherType.Payment)
        {
            var lines = UsedLines();

            if (lines.Count == 0)
            {
                problems.Add(("Lines", Type == VoucherType.Receipt
                    ? "Add the account the money came from."
                    : "Add the account the money was spent on."));
            }

            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].AccountHeadId == 0)
                {
                    problems.Add(("Lines", $"Line {i + 1}: pick the account."));
                }

                if (lines[i].Amount <= 0)
                {
                    problems.Add(("Lines", $"Line {i + 1}: enter the amount."));
                }
                else if (decimal.Round(lines[i].Amount, 2) != lines[i].Amount)
                {
                    problems.Add(("Lines", $"Line {i + 1}: amounts have at most two decimal places."));
                }
            }
        }

        // The lock rule runs only when the date lies inside the year, so one bad date gives a
        // single message rather than two.
        if (AppDateEdit<DateTime>.RangeProblem(Entity.Date, YearStart, YearEnd) is { } dateProblem)
        {
            problems.Add((nameof(Voucher.Date), dateProblem));
        }
        else if (YearInfo is not null && VoucherRules.DateProblem(Entity.Date, YearInfo) is { } lockProblem)
        {
            problems.Add((nameof(Voucher.Date), lockProblem));
        }

        // The service would find these, but only after the serial number is reserved - the form says them up front.
        if (problems.Count == 0)
        {
            var request = BuildRequest();

            problems.AddRange(VoucherRules.ShapeProblems(request.Lines).Select(m => ("Lines", m)));

            if (problems.Count == 0)
            {
                problems.AddRange(VoucherRules.HeadProblems(Type, request.Lines, headIndex, true).Select(m => ("Lines", m)));
            }
        }

        // Refuse always returns false, so this returns true only when the list is empty.
        return Task.FromResult(problems.Count == 0 || Refuse(problems));
    }

    private bool Refuse(List<(string Field, string Message)> problems)
    {
        saveProblems = problems;
        // The message line shows at most the first three problems; the summary box gets all of
        // them.
        ShowError(string.Join(" ", problems.Select(p => p.Message).Take(3)));

        return false;
    }

    /// <inheritdoc />
    protected override async Task SaveNewAsync(Voucher entity)
    {
        var result = await Posting.PostAsync(BuildRequest(), SignedInUser);

        entity.SerialNumber = result.VoucherNumber;
        entity.Id = result.VoucherId;
    }

    /// <inheritdoc />
    protected override async Task UpdateAsync(AccountingDbContext context, Voucher entity)
    {
        var stored = await context.Vouchers.FirstOrDefaultAsync(v => v.Id == entity.Id)
            ?? throw new DbUpdateConcurrencyException("The voucher no longer exists.");

        var year = await context.FiscalYear.AsNoTracking().SingleAsync();

        // The lock is checked again against the row read from the database and the year as stored,
        // not the form's copy. A lock moved since the page loaded is therefore still honoured.
        if (VoucherRules.EditProblem(stored, year) is { } problem)
        {
            throw new PostingException(problem);
        }

        // Only narration and reference ever reach the stored row; the accounts, amounts and date
        // of a saved voucher are left as they were. Blank or whitespace-only text is stored as
        // null.
        stored.Narration = string.IsNullOrWhiteSpace(entity.Narration) ? null : entity.Narration.Trim();
        stored.ReferenceNo = string.IsNullOrWhiteSpace(entity.ReferenceNo) ? null : entity.ReferenceNo.Trim();
    }

    /// <summary>The earliest a reversal may be dated - not before the voucher, the year's start, or the day after the locked period.</summary>
    private DateTime ReversalMin
    {
        get
        {
            var min = Entity.Date;

            if (YearStart is { } start && start > min)
            {
                min = start;
            }

            // The reversal may not fall inside the locked period. For example, with the lock
            // through 31 May on a voucher dated 10 May, the earliest allowed date is 1 June.
            if (YearInfo?.PostingLockedThrough is { } lockedThrough && lockedThrough.AddDays(1) > min)
            {
                min = lockedThrough.AddDays(1);
            }

            return min;
        }
    }

    private void OpenReversal(bool andCorrect)
    {
        reverseAndCorrect = andCorrect;
        reversalReason = null;

        var today = DefaultDate();

        // The default date is clamped up to the earliest allowed date, so the dialog never opens
        // on a date it would refuse.
        reversalDate = today < ReversalMin ? ReversalMin : today;
        reversalOpen = true;
    }

    private async Task ReverseAsync()
    {
        try
        {
            var original = Entity;

            // If this throws a PostingException, the dialog stays open and no copy is made, so the
            // user can change the date or reason and try again.
            var result = await Posting.ReverseAsync(original.Id, reversalDate, reversalReason, SignedInUser);

            reversalOpen = false;
            ShowSuccess($"Voucher {original.SerialNumber} reversed by {result.VoucherNumber}.");

            // The copy is taken from the captured voucher before StartNew runs, and it is put in
            // place only after StartNew. Swapping the order would start a blank voucher in its
            // place.
            var copy = reverseAndCorrect ? CopyOf(original) : null;

            StartNew();

            if (copy is not null)
            {
                Entity = copy;
            }

            await RefreshAsync();
        }
        catch (PostingException exception)
        {
            ShowError(exception.Message);
        }
    }

    private void CopyAsNew()
    {
        var copy = CopyOf(Entity);

        StartNew();
        Entity = copy;
    }

    /// <summary>
    /// A new voucher of the same type carrying a voucher's accounts and amounts - a contra reads its
    /// credit line as the account the money leaves and its debit line as the one it arrives in, a
    /// receipt or payment splits its cash or bank side from the detail lines, a journal copies the
    /// lines as they came. The date is the new voucher's default.
    /// </summary>
    private Voucher CopyOf(Voucher source)
    {
        var copy = CreateNew();

        copy.Narration = source.Narration;
        copy.ReferenceNo = source.ReferenceNo;

        var moneyParts = source.Lines.Where(l => l.Debit > 0).OrderBy(l => l.LineNo).ToList();
        var counterParts = source.Lines.Where(l => l.Credit > 0).OrderBy(l => l.LineNo).ToList();

        copy.Lines.Clear();

        switch (Type)
        {
            case VoucherType.Contra:
                // The money leaves the credit side, so the credit account becomes "From" and the
                // debit account becomes "To". If a side is missing, it is left as 0, which the
                // form then refuses.
                copy.SettlementHeadId = counterParts.FirstOrDefault()?.AccountHeadId ?? 0;
                copy.CounterHeadId = moneyParts.FirstOrDefault()?.AccountHeadId ?? 0;
                copy.Amount = source.TotalAmount;
                break;

            case VoucherType.Receipt:
            case VoucherType.Payment:
                // The cash or bank side is the settlement, so a corrected receipt keeps its bank
                // field to keep being a receipt; everything else is a details line.
                copy.SettlementHeadId = source.Lines.OrderByDescending(l => l.Debit + l.Credit)
                    .FirstOrDefault(l => IsCashOrBank(l.AccountHeadId))?.AccountHeadId ?? 0;

                copy.Lines.AddRange(source.Lines
                    .Where(l => !IsCashOrBank(l.AccountHeadId))
                    .OrderBy(l => l.LineNo)
                    .Select((l, i) => new VoucherLine
                    {
                        LineNo = i + 1,
                        AccountHeadId = l.AccountHeadId,
                        Amount = l.Debit + l.Credit,
                        Narration = l.Narration,
                        CostCentreId = l.CostCentreId,
                    }));
                break;

            default:
                copy.Lines.AddRange(source.Lines.OrderBy(l => l.LineNo).Select((l, i) => new VoucherLine
                {
                    LineNo = i + 1,
                    AccountHeadId = l.AccountHeadId,
                    Debit = l.Debit,
                    Credit = l.Credit,
                    Narration = l.Narration,
                    CostCentreId = l.CostCentreId,
                }));
                break;
        }

        // A receipt or payment keeps one empty row, so the lines editor always has a line to type
        // into.
        if (Type is VoucherType.Receipt or VoucherType.Payment && copy.Lines.Count == 0)
        {
            copy.Lines.Add(new VoucherLine { LineNo = 1 });
        }

        return copy;
    }

    private void CustomizeRow(GridCustomizeElementEventArgs e)
    {
        OnCustomizeElement(e);

        if (e.ElementType == GridElementType.DataRow && e.Grid.GetDataItem(e.VisibleIndex) is Voucher voucher
            && voucher.Status == VoucherStatus.Reversed)
        {
            // The class is appended to whatever OnCustomizeElement set, not written over it.
            e.CssClass = ((e.CssClass ?? string.Empty) + " text-muted").Trim();
        }
    }

    private string NamesOf(IEnumerable<VoucherLine> lines) => string.Join(", ",
        lines.OrderBy(l => l.LineNo).Select(l => headIndex.TryGetValue(l.AccountHeadId, out var head) ? head.Name : "?"));

    private string AccountsText(Voucher voucher)
    {
        var debits = voucher.Lines.Where(l => l.Debit > 0);
        var credits = voucher.Lines.Where(l => l.Credit > 0);

        // A reversal swaps the sides, so it is shown as a journal, with Dr and Cr, rather than by
        // its type's usual reading. A receipt names where the money came from, which is its credit
        // lines, and a payment names what it was spent on, which is its debit lines.
        return voucher.IsReversal || voucher.VoucherType == VoucherType.Journal
            ? "Dr " + NamesOf(debits) + "; Cr " + NamesOf(credits)
            : voucher.VoucherType == VoucherType.Receipt
                ? NamesOf(credits)
                : voucher.VoucherType == VoucherType.Payment ? NamesOf(debits) : NamesOf(credits) + " to " + NamesOf(debits);
    }

    private static string StatusText(Voucher voucher) => voucher.Status == VoucherStatus.Reversed ? "Reversed" : voucher.IsReversal ? "Reversal" : "Posted";

    private bool IsCashOrBank(int headId) => headIndex.TryGetValue(headId, out var head) && head.IsCashOrBank;

    private string SettlementText(Voucher voucher) => NamesOf(voucher.Lines.Where(l => IsCashOrBank(l.AccountHeadId)));

    private string ContraText(Voucher voucher, bool credit) =>
        NamesOf(voucher.Lines.Where(l => credit ? l.Credit > 0 : l.Debit > 0));

    /// <inheritdoc />
    protected override IQueryable<Voucher> ApplySearch(IQueryable<Voucher> query, string text)
    {
        var pattern = LikePattern(text);

        // A null reference or narration matches nothing under LIKE, so those vouchers can still be
        // found by serial number or account.
        return query.Where(v =>
            EF.Functions.Like(v.SerialNumber, pattern) ||
            EF.Functions.Like(v.ReferenceNo!, pattern) ||
            EF.Functions.Like(v.Narration!, pattern) ||
            v.Lines.Any(l => EF.Functions.Like(l.AccountHead.Name, pattern) || EF.Functions.Like(l.AccountHead.Code, pattern)));
    }

    /// <inheritdoc />
    protected override IQueryable<Voucher> Query(AccountingDbContext context) => context.Vouchers
        .Include(v => v.Lines)
        .Where(v => v.VoucherType == Type)
        .OrderByDescending(v => v.CreatedUtc)
        .ThenByDescending(v => v.Id);

    /// <inheritdoc />
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Voucher No", e => e.SerialNumber),
        Col("Date", e => e.Date),
        Col("Type", e => e.VoucherType.ToString()),
        Col("Reference No", e => e.ReferenceNo),
        Col("Amount", e => e.TotalAmount),
        Col("Narration", e => e.Narration),
        Col("Status", e => StatusText(e)),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];
}
