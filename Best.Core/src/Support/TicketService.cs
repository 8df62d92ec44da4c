using Best.Core.Collaboration;
using Best.Core.Data;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Support;

public enum TicketPriority { Low, Normal, High, Urgent }

/// <summary>
/// Where a ticket stands: Open (in the queue, nobody on it), InProgress (an engineer has it),
/// WaitingForUser (for the requester's reply), Resolved (for the requester to accept or reopen), Closed.
/// </summary>
public enum TicketStatus { Open, InProgress, WaitingForUser, Resolved, Closed }

public sealed record TicketRow(Ticket Ticket, string Number, string RequesterName, string AssigneeName);

public sealed record TicketCommentView(int Id, string AuthorName, bool IsSupport, string Text, bool IsInternal, DateTime CreatedUtc);

/// <summary>A ticket with its replies and, while it waits in the queue, its place there (1 is next).</summary>
public sealed record TicketDetail(TicketRow Row, IReadOnlyList<TicketCommentView> Comments, int QueuePosition);

public sealed record TicketFeedbackLine(string EngineerName, int Closed, double AverageRating);

/// <summary>
/// Support tickets: users raise them; the support team takes, assigns, answers and resolves them;
/// the requester accepts (with a rating) or reopens a resolved one.
/// </summary>
public sealed class TicketService(IDbContextFactory<CoreDbContext> factory, TimeProvider clock)
{
    private static readonly TicketStatus[] Queued = [TicketStatus.Open, TicketStatus.InProgress, TicketStatus.WaitingForUser];

    public static string Number(int id) => $"T{id:00000}";

    public Task<IReadOnlyList<TicketRow>> ListMineAsync(string userId) =>
        RowsAsync(q => q.Where(t => t.RequesterId == userId).OrderByDescending(t => t.UpdatedUtc));

    public Task<IReadOnlyList<TicketRow>> ListQueueAsync() =>
        RowsAsync(q => q.Where(t => Queued.Contains(t.Status)).OrderByDescending(t => t.Priority).ThenBy(t => t.CreatedUtc));

    public Task<IReadOnlyList<TicketRow>> ListClosedAsync(int max) =>
        RowsAsync(q => q.Where(t => t.Status == TicketStatus.Closed).OrderByDescending(t => t.UpdatedUtc).Take(max));

    /// <summary>Per engineer: the closed tickets they had and the average rating given.</summary>
    public async Task<IReadOnlyList<TicketFeedbackLine>> FeedbackSummaryAsync()
    {
        await using var context = await factory.CreateDbContextAsync();
        var people = await People.AllAsync(context);
        var closed = await context.Set<Ticket>().AsNoTracking()
            .Where(t => t.Status == TicketStatus.Closed && t.AssigneeId != null).ToListAsync();
        return closed.GroupBy(t => t.AssigneeId!)
            .Select(g => new TicketFeedbackLine(people.NameOf(g.Key), g.Count(),
                g.Where(t => t.Rating != null).Select(t => (double)t.Rating!.Value).DefaultIfEmpty().Average()))
            .OrderBy(l => l.EngineerName).ToList();
    }

    /// <summary>The ticket for the user: support sees every ticket and internal replies, others only their own.</summary>
    public async Task<TicketDetail?> GetAsync(int id, string userId, bool isSupport)
    {
        await using var context = await factory.CreateDbContextAsync();
        var ticket = await context.Set<Ticket>().AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
        if (ticket is null || (!isSupport && ticket.RequesterId != userId)) return null;
        var people = await People.AllAsync(context);
        var comments = await context.Set<TicketComment>().AsNoTracking()
            .Where(c => c.TicketId == id && (isSupport || !c.IsInternal)).OrderBy(c => c.Id).ToListAsync();
        var position = 0;
        if (Queued.Contains(ticket.Status))
        {
            var queue = await context.Set<Ticket>().AsNoTracking().Where(t => Queued.Contains(t.Status))
                .OrderByDescending(t => t.Priority).ThenBy(t => t.CreatedUtc).Select(t => t.Id).ToListAsync();
            position = queue.IndexOf(id) + 1;
        }
        return new TicketDetail(Row(ticket, people),
            comments.Select(c => new TicketCommentView(c.Id, people.NameOf(c.AuthorId), c.IsSupport, c.Text, c.IsInternal, c.CreatedUtc)).ToList(),
            position);
    }

    public async Task<Ticket> CreateAsync(string userId, string subject, string? description, TicketPriority priority)
    {
        await using var context = await factory.CreateDbContextAsync();
        var now = clock.GetUtcNow().UtcDateTime;
        var ticket = new Ticket
        {
            Subject = subject.Trim(), Description = description?.Trim() ?? string.Empty, Priority = priority,
            RequesterId = userId, CreatedUtc = now, UpdatedUtc = now
        };
        context.Add(ticket);
        await context.SaveChangesAsync();
        return ticket;
    }

    /// <summary>Adds a reply; a closed ticket takes none. A requester's reply to a waiting ticket puts it back to work.</summary>
    public Task<bool> AddCommentAsync(int id, string userId, bool isSupport, string text, bool isInternal) =>
        ChangeAsync(id, (context, t, now) =>
        {
            if (t.Status == TicketStatus.Closed) return false;
            context.Add(new TicketComment { TicketId = id, AuthorId = userId, IsSupport = isSupport, Text = text.Trim(), IsInternal = isSupport && isInternal, CreatedUtc = now });
            if (t.Status == TicketStatus.WaitingForUser && t.RequesterId == userId) t.Status = TicketStatus.InProgress;
            return true;
        });

    public Task<bool> TakeAsync(int id, string userId) => AssignAsync(id, userId, userId);

    public Task<bool> AssignAsync(int id, string assigneeId, string byUserId) =>
        ChangeAsync(id, (_, t, _) =>
        {
            if (t.Status is TicketStatus.Resolved or TicketStatus.Closed) return false;
            t.AssigneeId = assigneeId;
            if (t.Status == TicketStatus.Open) t.Status = TicketStatus.InProgress;
            return true;
        });

    /// <summary>Sets a ticket being worked on to wait for the requester, or back.</summary>
    public Task<bool> SetWaitingAsync(int id, bool waiting) =>
        ChangeAsync(id, (_, t, _) =>
        {
            if (t.Status != (waiting ? TicketStatus.InProgress : TicketStatus.WaitingForUser)) return false;
            t.Status = waiting ? TicketStatus.WaitingForUser : TicketStatus.InProgress;
            return true;
        });

    public Task<bool> ResolveAsync(int id, string userId, string note) =>
        ChangeAsync(id, (_, t, _) =>
        {
            if (t.Status is TicketStatus.Resolved or TicketStatus.Closed) return false;
            t.Status = TicketStatus.Resolved;
            t.ResolutionNote = note.Trim();
            t.AssigneeId ??= userId;
            return true;
        });

    /// <summary>The requester accepts the resolution, which closes the ticket with their rating.</summary>
    public Task<bool> AcceptAsync(int id, string userId, int rating, string? feedback) =>
        ChangeAsync(id, (_, t, _) =>
        {
            if (t.RequesterId != userId || t.Status != TicketStatus.Resolved) return false;
            t.Status = TicketStatus.Closed;
            t.Rating = rating;
            t.Feedback = string.IsNullOrWhiteSpace(feedback) ? null : feedback.Trim();
            return true;
        });

    /// <summary>The requester sends a resolved ticket back, saying what is still not solved.</summary>
    public Task<bool> ReopenAsync(int id, string userId, string note) =>
        ChangeAsync(id, (context, t, now) =>
        {
            if (t.RequesterId != userId || t.Status != TicketStatus.Resolved) return false;
            t.Status = t.AssigneeId is null ? TicketStatus.Open : TicketStatus.InProgress;
            t.ReopenCount++;
            context.Add(new TicketComment { TicketId = id, AuthorId = userId, Text = note.Trim(), CreatedUtc = now });
            return true;
        });

    public Task<bool> ForceCloseAsync(int id) =>
        ChangeAsync(id, (_, t, _) =>
        {
            if (t.Status == TicketStatus.Closed) return false;
            t.Status = TicketStatus.Closed;
            return true;
        });

    private async Task<bool> ChangeAsync(int id, Func<CoreDbContext, Ticket, DateTime, bool> change)
    {
        await using var context = await factory.CreateDbContextAsync();
        var ticket = await context.Set<Ticket>().FirstOrDefaultAsync(t => t.Id == id);
        var now = clock.GetUtcNow().UtcDateTime;
        if (ticket is null || !change(context, ticket, now)) return false;
        ticket.UpdatedUtc = now;
        await context.SaveChangesAsync();
        return true;
    }

    private async Task<IReadOnlyList<TicketRow>> RowsAsync(Func<IQueryable<Ticket>, IQueryable<Ticket>> query)
    {
        await using var context = await factory.CreateDbContextAsync();
        var people = await People.AllAsync(context);
        return (await query(context.Set<Ticket>().AsNoTracking()).ToListAsync()).Select(t => Row(t, people)).ToList();
    }

    private static TicketRow Row(Ticket t, Dictionary<string, Person> people) =>
        new(t, Number(t.Id), people.NameOf(t.RequesterId), people.NameOf(t.AssigneeId));
}

/// <summary>Who is on the support team, to assign tickets to: the users in the Support or SuperAdmin role.</summary>
public sealed class PresenceService(IDbContextFactory<CoreDbContext> factory)
{
    public sealed record Engineer(string UserId, string Name);

    public async Task<IReadOnlyList<Engineer>> ListEngineersAsync()
    {
        await using var context = await factory.CreateDbContextAsync();
        var ids = await (from ur in context.UserRoles
                         join r in context.Roles on ur.RoleId equals r.Id
                         where r.Name == "Support" || r.Name == "SuperAdmin"
                         select ur.UserId).Distinct().ToListAsync();
        var people = await People.AllAsync(context);
        return ids.Select(id => new Engineer(id, people.NameOf(id))).OrderBy(e => e.Name).ToList();
    }
}
