using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services;

public partial class IdCardService
{
    IDbContextFactory<HumanResourceDbContext> factory;

    /// <summary>The present moment and day come from here.</summary>
    readonly TimeProvider clock;

    public IdCardService(IDbContextFactory<HumanResourceDbContext> factory, TimeProvider? time = null)
    {
        this.factory = factory;
        // With no TimeProvider passed, the system clock is used. Tests can pass their own to fix
        // Now and Today.
        this.clock = time ?? TimeProvider.System;
    }

    /// <summary>Now is UTC, for timestamps; Today is the local date, against which dates entered by users are judged.</summary>
    DateTime Now => clock.GetUtcNow().UtcDateTime;
    /// <summary>
    /// Local date, so a date typed as "today" by a user ahead of UTC is not refused as being in the
    /// future.
    /// </summary>
    DateTime Today => clock.GetLocalNow().Date;

    /// <summary>The printed number. Letters, digits and - / . _ only, up to the column's 30 characters.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Z0-9][A-Z0-9\-/._]{0,29}$")]
    private static partial System.Text.RegularExpressions.Regex CardNumberPattern();

    /// <summary>Trimmed and upper-cased - " abc-7 " typed as "ABC-7" must not slip past the duplicate check.</summary>
    public static string NormalizeNumber(string number)
    {
        // A null number is treated as empty, so it gets the "Enter the card number" message rather
        // than a null reference error.
        var clean = (number ?? string.Empty).Trim().ToUpperInvariant();
        if (clean.Length == 0)
            throw new IdCardException("Enter the card number.");
        if (!CardNumberPattern().IsMatch(clean))
            throw new IdCardException("A card number can have letters, digits and - / . _ only, up to 30 characters, with no spaces.");
        return clean;
    }

    /// <summary>A permanent card is owed and fees for it are deducted, so it goes in with its fee recorded.</summary>
    public async Task<IdCard> IssueCardAsync(int employeeId, string number, DateTime issueDate, decimal? fee = null, string? userName = null, CancellationToken cancellationToken = default)
    {
        var cardNumber = NormalizeNumber(number);
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        // Loading the employee first gives a clear message for an unknown id before any card
        // checks run.
        var employee = await LoadEmployeeAsync(context, employeeId, cancellationToken);
        var cardFee = CheckFee(fee);

        // One active card per employee. A new permanent card has to come through Replace card, or
        // through the main-card-received path after a loss.
        var active = await ActiveCardAsync(context, employeeId, cancellationToken);
        if (active is not null)
            throw new IdCardException(
                $"{employee.Name} already has an active card ({active.CardNumber}). Deactivate it first, or use Replace card.");

        // A plain permanent issue sets no ReplacesCardId. If it went ahead here, the lost card
        // would stay pending behind a new active card.
        var lost = await PendingLostAsync(context, employeeId, cancellationToken);
        if (lost is not null)
            throw new IdCardException(
                $"Card {lost.CardNumber} was reported lost and is waiting for its replacement - issue a temporary card or record that the main card was received.");

        await EnsureNumberFreeAsync(context, cardNumber, cancellationToken);
        CheckNotFuture(issueDate, "The issue date");
        // Stored with the fee already checked and rounded. A null fee means nothing is to be
        // recovered through payroll.
        var card = NewCard(employeeId, cardNumber, IdCardType.Permanent, issueDate, userName);
        card.ReplacementFee = cardFee;
        context.IdCards.Add(card);
        await SaveAsync(context, cancellationToken);
        return card;
    }

    /// <summary>Report the main card lost. Then issue a temporary card - or record that the main card came through.</summary>
    public async Task<IdCard> ReportLostAsync(int employeeId, DateTime lostDate, string? note, string? userName = null, CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var employee = await LoadEmployeeAsync(context, employeeId, cancellationToken);
        var card = await ActiveCardAsync(context, employeeId, cancellationToken)
                   ?? throw new IdCardException($"{employee.Name} has no active card to report lost.");
        if (card.CardType == IdCardType.Temporary)
            // A temporary card being lost does not touch the main card, which stays reported lost
            // and waiting for its replacement.
            throw new IdCardException(
                $"The active card {card.CardNumber} is a temporary card. Use Deactivate and pick the reason Lost for it - the main card stays reported lost.");

        CheckNotFuture(lostDate, "The date lost");
        // Compared by date only, so a card can be reported lost on the same day it was issued.
        if (lostDate.Date < card.IssueDate.Date)
            throw new IdCardException($"The card was issued on {card.IssueDate:d} - it cannot be lost before that.");

        // Only the main card changes here. The card stays Lost until MainCardReceivedAsync links a
        // replacement to it.
        card.Status = IdCardStatus.Lost;
        card.DeactivationReason = IdCardDeactivationReason.Lost;
        card.DeactivatedDate = lostDate.Date;
        card.ReasonNote = Clean(note, 300);
        Touch(card, userName);
        await SaveAsync(context, cancellationToken);
        return card;
    }

    /// <summary>The main card is lost: give the employee a temporary one, valid until their new main card arrives.</summary>
    public async Task<IdCard> IssueTemporaryAsync(
        int employeeId, string number, DateTime issueDate, DateTime? expiryDate,
        string? userName = null, CancellationToken cancellationToken = default)
    {
        var cardNumber = NormalizeNumber(number);
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var employee = await LoadEmployeeAsync(context, employeeId, cancellationToken);

        // An active card of either kind blocks a temporary card, so an employee never holds two
        // active cards.
        var active = await ActiveCardAsync(context, employeeId, cancellationToken);
        if (active is not null)
            throw new IdCardException(
                $"{employee.Name} already has an active card ({active.CardNumber}) - a temporary card is only for a lost main card.");

        var lost = await PendingLostAsync(context, employeeId, cancellationToken)
                   ?? throw new IdCardException(
                       $"{employee.Name} has no lost card waiting for a replacement - report the main card lost first.");

        await EnsureNumberFreeAsync(context, cardNumber, cancellationToken);
        CheckNotFuture(issueDate, "The issue date");
        // A lost card with no DeactivatedDate skips this check, so any past issue date is
        // accepted.
        if (lost.DeactivatedDate is { } lossDate && issueDate.Date < lossDate.Date)
            throw new IdCardException($"The main card was lost on {lossDate:d} - a temporary card cannot be issued before that.");
        // An expiry on the issue day itself is allowed. A missing expiry leaves the card off the
        // overdue list.
        if (expiryDate is { } expiry && expiry.Date < issueDate.Date)
            throw new IdCardException("The temporary card's expiry date cannot be before its issue date.");

        var card = NewCard(employeeId, cardNumber, IdCardType.Temporary, issueDate, userName);
        // Ties the temporary card to the lost card it stands in for. HistoryAsync loads this as
        // CoversCard.
        card.CoversCardId = lost.Id;
        card.TemporaryExpiryDate = expiryDate?.Date;
        context.IdCards.Add(card);
        await SaveAsync(context, cancellationToken);
        return card;
    }

    /// <summary>
    /// The main card for a card reported lost has come through: the temporary card goes back and the
    /// new permanent card carries the employee from now on, tied to the lost one for replacement fees.
    /// </summary>
    public async Task<IdCard> MainCardReceivedAsync(
        int employeeId, string newNumber, DateTime receivedDate, decimal? fee = null,
        string? userName = null, CancellationToken cancellationToken = default)
    {
        var cardNumber = NormalizeNumber(newNumber);
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var employee = await LoadEmployeeAsync(context, employeeId, cancellationToken);
        var cardFee = CheckFee(fee);

        var lost = await PendingLostAsync(context, employeeId, cancellationToken)
                   ?? throw new IdCardException($"{employee.Name} has no lost card waiting for a replacement.");
        var active = await ActiveCardAsync(context, employeeId, cancellationToken);
        // An active temporary card is expected here and gets returned below. Only an active
        // permanent card blocks the new one.
        if (active is not null && active.CardType != IdCardType.Temporary)
            throw new IdCardException(
                $"{employee.Name} already has an active permanent card ({active.CardNumber}).");

        await EnsureNumberFreeAsync(context, cardNumber, cancellationToken);
        CheckNotFuture(receivedDate, "The date received");
        if (lost.DeactivatedDate is { } lossDate && receivedDate.Date < lossDate.Date)
            throw new IdCardException($"The main card was lost on {lossDate:d} - its replacement cannot arrive before that.");

        // Retiring the temporary card and adding the permanent one commit together, so a failure
        // never leaves the employee with neither card active or with two.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            if (active is not null)
            {
                active.Status = IdCardStatus.Returned;
                active.DeactivatedDate = receivedDate.Date;
                active.ReasonNote = $"Returned when the main card {cardNumber} was received.";
                Touch(active, userName);
                // Saved before the new card goes in: a unique filtered index on Active cards is
                // enforced per statement, not deferred to commit - adding the new Active row first
                // trips it even though the transaction would leave just one Active card.
                await SaveAsync(context, cancellationToken);
            }

            var card = NewCard(employeeId, cardNumber, IdCardType.Permanent, receivedDate, userName);
            // Linking the new card to the lost one is what takes the lost card out of
            // PendingLostAsync. Without this link it would stay "waiting for replacement" for
            // good.
            card.ReplacesCardId = lost.Id;
            card.ReplacementFee = cardFee;
            context.IdCards.Add(card);
            await SaveAsync(context, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return card;
        }
        catch
        {
            // CancellationToken.None, so a cancelled request still rolls back instead of leaving
            // the transaction open until the context is disposed.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Replace the active card with a new one in a single step - for a card that is given up for a
    /// reason other than being lost.
    /// </summary>
    public async Task<IdCard> ReplaceCardAsync(
        int employeeId, string newNumber, DateTime date, IdCardDeactivationReason reason, string? note,
        decimal? fee = null, string? userName = null, CancellationToken cancellationToken = default)
    {
        var cardNumber = NormalizeNumber(newNumber);
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var employee = await LoadEmployeeAsync(context, employeeId, cancellationToken);
        var cardFee = CheckFee(fee);
        var old = await ActiveCardAsync(context, employeeId, cancellationToken)
                  ?? throw new IdCardException($"{employee.Name} has no active card to replace.");
        // A temporary card is only replaced by recording that the main card was received, so the
        // lost card gets its ReplacesCardId link.
        if (old.CardType == IdCardType.Temporary)
            throw new IdCardException("The active card is a temporary one - record that the main card was received instead.");
        if (reason == IdCardDeactivationReason.Lost)
            throw new IdCardException("For a lost card use Report lost - then issue a temporary card or record the main card.");
        RequireNoteForOther(reason, note);

        await EnsureNumberFreeAsync(context, cardNumber, cancellationToken);
        CheckNotFuture(date, "The date");
        if (date.Date < old.IssueDate.Date)
            throw new IdCardException($"The card was issued on {old.IssueDate:d} - it cannot be replaced before that.");

        // Both saves share one transaction: the old card is marked Replaced and saved first to
        // clear the unique Active index, and the new card follows. If the second save fails, the
        // old card goes back to Active.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            old.Status = IdCardStatus.Replaced;
            old.DeactivationReason = reason;
            old.ReasonNote = Clean(note, 300);
            old.DeactivatedDate = date.Date;
            Touch(old, userName);
            // Saved before the new card is added, for the same per-statement Active-card index as
            // in MainCardReceivedAsync.
            await SaveAsync(context, cancellationToken);

            var card = NewCard(employeeId, cardNumber, IdCardType.Permanent, date, userName);
            card.ReplacesCardId = old.Id;
            card.ReplacementFee = cardFee;
            context.IdCards.Add(card);
            await SaveAsync(context, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return card;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>Deactivate the active card without issuing a new one - the employee resigned or was suspended.</summary>
    public async Task<IdCard> DeactivateAsync(
        int cardId, IdCardDeactivationReason reason, string? note, DateTime date,
        string? userName = null, CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var card = await context.IdCards.FirstOrDefaultAsync(c => c.Id == cardId, cancellationToken)
                   ?? throw new IdCardException("The card does not exist.");
        // Only an Active card can be deactivated, so a Lost, Returned, Replaced or Inactive card
        // keeps its first deactivation date and reason.
        if (card.Status != IdCardStatus.Active)
            throw new IdCardException($"Card {card.CardNumber} is not active (it is {card.Status}).");
        RequireNoteForOther(reason, note);
        CheckNotFuture(date, "The date");
        if (date.Date < card.IssueDate.Date)
            throw new IdCardException($"The card was issued on {card.IssueDate:d} - it cannot be deactivated before that.");

        // Lost maps to Lost, Resigned to Returned, and every other reason to Inactive. A temporary
        // card deactivated as Lost leaves the main card's pending state untouched.
        card.Status = reason switch
        {
            IdCardDeactivationReason.Lost => IdCardStatus.Lost,
            IdCardDeactivationReason.Resigned => IdCardStatus.Returned,
            _ => IdCardStatus.Inactive,
        };
        card.DeactivationReason = reason;
        card.ReasonNote = Clean(note, 300);
        card.DeactivatedDate = date.Date;
        Touch(card, userName);
        await SaveAsync(context, cancellationToken);
        return card;
    }

    public async Task<List<IdCard>> HistoryAsync(int employeeId, CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        var cards = await context.IdCards.AsNoTracking()
            .Include(c => c.CoversCard).Include(c => c.ReplacesCard)
            .Where(c => c.EmployeeId == employeeId)
            .ToListAsync(cancellationToken);
        // Sorted after loading: newest issue date first, and the higher Id first when two cards
        // share a date.
        return cards.OrderByDescending(c => c.IssueDate).ThenByDescending(c => c.Id).ToList();
    }

    /// <summary>The lost card, if any, that is still waiting for its replacement.</summary>
    public async Task<IdCard?> PendingLostCardAsync(int employeeId, CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        return await PendingLostAsync(context, employeeId, cancellationToken, false);
    }

    /// <summary>Temporary cards past their boundary date that have been neither renewed nor replaced.</summary>
    public async Task<List<IdCard>> OverdueTemporaryCardsAsync(CancellationToken cancellationToken = default)
    {
        // Today is read once before the query, so every card is judged against the same local
        // date. A card whose expiry is today is not yet overdue. Cards with no expiry date are
        // never listed.
        var today = Today;
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        return await context.IdCards.AsNoTracking().Include(c => c.Employee)
            .Where(c => c.CardType == IdCardType.Temporary && c.Status == IdCardStatus.Active
                        && c.TemporaryExpiryDate != null && c.TemporaryExpiryDate < today)
            .OrderBy(c => c.TemporaryExpiryDate)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Cards with a replacement fee recorded that no payroll adjustment has drawn yet, oldest first.
    /// Every card counts - one issued long ago and never deducted is still owed - but a card is
    /// drawn only once. A run that draws this card can be passed to leave its own deduction out.
    /// </summary>
    public async Task<List<IdCard>> UnrecoveredFeesAsync(int employeeId, CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        // A null run id means adjustments in every run count, including runs not yet finished.
        return await UnrecoveredFeesAsync(context, employeeId, null, cancellationToken);
    }

    internal static async Task<List<IdCard>> UnrecoveredFeesAsync(
        HumanResourceDbContext context, int employeeId, int? excludeRunId, CancellationToken cancellationToken)
    {
        var withFee = await context.IdCards.AsNoTracking()
            .Where(c => c.EmployeeId == employeeId && c.ReplacementFee != null)
            .ToListAsync(cancellationToken);
        // Null fees are filtered in SQL. Zero and negative fees are dropped here, so only a
        // positive amount counts as owed.
        withFee = withFee.Where(c => (c.ReplacementFee ?? 0) > 0).ToList();
        if (withFee.Count == 0)
            return withFee;

        var ids = withFee.Select(c => c.Id).ToList();
        var used = await context.PayrollAdjustments.AsNoTracking()
            .Where(a => a.IdCardId != null && ids.Contains(a.IdCardId.Value)
                        // The run being processed is the one that draws this fee - its own lines
                        // are not counted against it, whatever their saved state.
                        && (excludeRunId == null || a.PayrollLine.PayrollRunId != excludeRunId))
            .Select(a => a.IdCardId!.Value)
            .ToListAsync(cancellationToken);

        // A card drawn by any adjustment outside the excluded run is left out. The rest are listed
        // by issue date, oldest first.
        return withFee.Where(c => !used.Contains(c.Id)).OrderBy(c => c.IssueDate).ToList();
    }

    /// <summary>
    /// Read without tracking, because only the employee's name is used in messages and the row is
    /// never changed.
    /// </summary>
    static async Task<Employee> LoadEmployeeAsync(
        HumanResourceDbContext context, int employeeId, CancellationToken cancellationToken) =>
        await context.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == employeeId, cancellationToken)
        ?? throw new IdCardException("The employee does not exist.");

    static Task<IdCard?> ActiveCardAsync(
        HumanResourceDbContext context, int employeeId, CancellationToken cancellationToken) =>
        context.IdCards.FirstOrDefaultAsync(
            c => c.EmployeeId == employeeId && c.Status == IdCardStatus.Active, cancellationToken);

    /// <summary>
    /// The lost card, if any, that no other card ties itself to as its replacement. Read over the
    /// small result, not the employee's whole card history held in memory.
    /// </summary>
    static async Task<IdCard?> PendingLostAsync(
        HumanResourceDbContext context, int employeeId, CancellationToken cancellationToken, bool tracking = true)
    {
        // Tracked by default, so callers in a write path get an entity from their own context.
        // PendingLostCardAsync passes false because its context is disposed straight after the
        // read.
        var lost = await (tracking ? context.IdCards.AsQueryable() : context.IdCards.AsNoTracking())
            .Where(c => c.EmployeeId == employeeId
                        && c.CardType == IdCardType.Permanent
                        && c.Status == IdCardStatus.Lost)
            .ToListAsync(cancellationToken);
        if (lost.Count == 0)
            return null;

        var ids = lost.Select(c => c.Id).ToList();
        var replaced = await context.IdCards.AsNoTracking()
            .Where(c => c.ReplacesCardId != null && ids.Contains(c.ReplacesCardId.Value))
            .Select(c => c.ReplacesCardId!.Value)
            .ToListAsync(cancellationToken);

        // If several lost permanent cards are unreplaced, the most recently issued wins, and Id
        // breaks ties on the same issue date.
        return lost.Where(c => !replaced.Contains(c.Id))
                   .OrderByDescending(c => c.IssueDate).ThenByDescending(c => c.Id)
                   .FirstOrDefault();
    }

    /// <summary>
    /// Every new card starts Active, with its issue date stripped to the day and its creation stamp
    /// in UTC.
    /// </summary>
    IdCard NewCard(int employeeId, string number, IdCardType type, DateTime issueDate, string? userName) => new()
    {
        EmployeeId = employeeId,
        CardNumber = number,
        CardType = type,
        IssueDate = issueDate.Date,
        Status = IdCardStatus.Active,
        CreatedUtc = Now,
        CreatedBy = userName,
    };

    /// <summary>
    /// Records who changed the card and when, in UTC. It is called on every status change before
    /// saving.
    /// </summary>
    void Touch(IdCard card, string? userName)
    {
        card.UpdatedUtc = Now;
        card.UpdatedBy = userName;
    }

    void CheckNotFuture(DateTime date, string what)
    {
        if (date.Date > Today)
            throw new IdCardException($"{what} cannot be in the future.");
    }

    static decimal? CheckFee(decimal? fee)
    {
        // A zero fee is stored as no fee, so it never shows up in UnrecoveredFeesAsync.
        if (fee is null || fee == 0)
            return null;
        if (fee < 0 || fee > 9_999_999_999_999m)
            throw new IdCardException("The replacement fee cannot be negative.");
        // Rounded to cents with midpoints away from zero. For example, 12.345 becomes 12.35 and
        // 12.344 becomes 12.34.
        return Math.Round(fee.Value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The Other reason needs a written note. Other reasons may be saved without one.
    /// </summary>
    static void RequireNoteForOther(IdCardDeactivationReason reason, string? note)
    {
        if (reason == IdCardDeactivationReason.Other && string.IsNullOrWhiteSpace(note))
            throw new IdCardException("Write the reason in the note when the reason is Other.");
    }

    static string? Clean(string? text, int max)
    {
        var value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Text longer than max is cut, not refused. A 350-character note keeps its first 300
        // characters. Whitespace-only text becomes null.
        return value is { Length: > 0 } && value.Length > max ? value[..max] : value;
    }

    /// <summary>
    /// A card number can never be used twice. The unique index is the real guarantee; this check
    /// turns a duplicate into a message naming who holds the number.
    /// </summary>
    static async Task EnsureNumberFreeAsync(HumanResourceDbContext context, string cardNumber, CancellationToken cancellationToken)
    {
        // The lookup covers every card whatever its status, so a number on a Returned or Lost card
        // still blocks reuse.
        var existing = await context.IdCards.AsNoTracking()
            .Where(c => c.CardNumber == cardNumber)
            .Select(c => new { c.Employee.SerialNumber, c.Employee.Name, c.Status })
            .FirstOrDefaultAsync(cancellationToken);
        if (existing is not null)
            throw new IdCardException(
                $"Card number {cardNumber} has already been used (employee {existing.SerialNumber} {existing.Name}, now {existing.Status}). A card number can never be used again - enter a new one.");
    }

    static async Task SaveAsync(HumanResourceDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // The tracker still holds the failed batch - cleared so it is not replayed on a later save.
            context.ChangeTracker.Clear();
            throw new IdCardException(
                "That card number is already used, or the employee already has an active card - someone else may have just saved it. Refresh and check the card history.");
        }
    }

    static bool IsUniqueViolation(DbUpdateException ex)
    {
        // The base exception holds the provider's own message. Matching on text means any error
        // mentioning UNIQUE or duplicate is reported as a card-number or active-card clash.
        var message = ex.GetBaseException().Message;
        return message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
               || message.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
    }
}
