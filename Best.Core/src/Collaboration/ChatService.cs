/*
 * Keeps users' chat in three tables: channels, one member row per user and channel holding the
 * last post id that user read, and posts. Every public method opens its own short-lived context
 * from the factory, so calls share no tracked state. Unread counts compare post ids with the
 * member's read marker, which SendAsync and MarkReadAsync move forward through SetReadAsync and
 * never back. The everyone channel needs no member rows for access. ListChannelsAsync creates it
 * on first use, and a user gets a member row there only once they read or send.
 */
using Best.Core.Data;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Collaboration;

/// <summary>A channel as a user sees it in their list.</summary>
public sealed record ChatChannelView(int Id, string Name, bool IsDirect, bool IsEveryone, int Unread, DateTime LastMessageUtc);

/// <summary>
/// SenderName is looked up in the people dictionary each time a view is built, so it is not stored
/// with the post.
/// </summary>
public sealed record ChatMessageView(int Id, int ChannelId, string SenderId, string SenderName, string Text, DateTime SentUtc);

/// <summary>
/// Chat between the application's users: the everyone channel all users are in, direct chats
/// between two users and named groups. Each member's last read message gives their unread count.
/// </summary>
public sealed class ChatService(IDbContextFactory<CoreDbContext> factory, TimeProvider clock)
{
    /// <summary>
    /// Longest text a post keeps. SendAsync cuts longer text to this, which matches the
    /// 2000-character Text column of ChatPost.
    /// </summary>
    public const int MaxText = 2000;

    public async Task<IReadOnlyList<Person>> ListPeopleAsync()
    {
        await using var context = await factory.CreateDbContextAsync();
        // Sorted by name ignoring case, so "anna" and "Anna" sort together instead of all capitals
        // first.
        return (await People.AllAsync(context)).Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<ChatChannelView>> ListChannelsAsync(string userId)
    {
        await using var context = await factory.CreateDbContextAsync();
        // Runs before the channel query, so even a fresh database lists the everyone channel.
        await EnsureEveryoneAsync(context);
        var people = await People.AllAsync(context);
        // Left as an unexecuted query: it is composed into the channel filter below and run again
        // on its own for the read markers.
        var memberOf = context.Set<ChatMember>().Where(m => m.UserId == userId);
        var channels = await context.Set<ChatChannel>().AsNoTracking()
            .Where(c => c.IsEveryone || memberOf.Any(m => m.ChannelId == c.Id)).ToListAsync();
        // One entry per channel, which holds because member rows are unique on channel and user. A
        // channel with no row for this user, such as the everyone channel before they read it, is
        // simply absent.
        var read = await memberOf.AsNoTracking().ToDictionaryAsync(m => m.ChannelId, m => m.LastReadPostId);

        var views = new List<ChatChannelView>();
        foreach (var channel in channels)
        {
            // Absent means 0, so every post by others counts as unread. Example: marker 40 and
            // posts 41 to 45, with 43 sent by this user, give unread 4, since the user's own posts
            // are never counted.
            var lastRead = read.GetValueOrDefault(channel.Id);
            var posts = context.Set<ChatPost>().Where(p => p.ChannelId == channel.Id);
            var unread = await posts.CountAsync(p => p.Id > lastRead && p.SenderId != userId);
            // A channel with no posts falls back to its creation time for sorting.
            var last = await posts.MaxAsync(p => (DateTime?)p.SentUtc) ?? channel.CreatedUtc;
            // A direct channel has no name of its own and is shown under the name of the member
            // who is not this user.
            var name = channel.IsDirect
                ? people.NameOf(await context.Set<ChatMember>().Where(m => m.ChannelId == channel.Id && m.UserId != userId)
                    .Select(m => m.UserId).FirstOrDefaultAsync())
                : channel.Name;
            views.Add(new ChatChannelView(channel.Id, name, channel.IsDirect, channel.IsEveryone, unread, last));
        }
        // The everyone channel comes first, because true sorts ahead when descending. The rest
        // follow by their latest post or creation time, newest first.
        return views.OrderByDescending(v => v.IsEveryone).ThenByDescending(v => v.LastMessageUtc).ToList();
    }

    /// <summary>
    /// False both when the channel does not exist and when the user has no member row. The everyone
    /// channel admits every user without one.
    /// </summary>
    public async Task<bool> IsMemberAsync(int channelId, string userId)
    {
        await using var context = await factory.CreateDbContextAsync();
        return await context.Set<ChatChannel>().AnyAsync(c => c.Id == channelId
            && (c.IsEveryone || context.Set<ChatMember>().Any(m => m.ChannelId == c.Id && m.UserId == userId)));
    }

    /// <summary>The channel's members by name: every user for the everyone channel.</summary>
    public async Task<IReadOnlyList<Person>> MembersAsync(int channelId)
    {
        await using var context = await factory.CreateDbContextAsync();
        var people = await People.AllAsync(context);
        // For the everyone channel every known person counts. Any other channel takes its ids from
        // its member rows.
        var ids = await context.Set<ChatChannel>().AnyAsync(c => c.Id == channelId && c.IsEveryone)
            ? people.Keys.ToList()
            : await context.Set<ChatMember>().Where(m => m.ChannelId == channelId).Select(m => m.UserId).ToListAsync();
        // Ids with no matching person are dropped, so such members are simply not listed.
        return ids.Where(people.ContainsKey).Select(id => people[id]).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The channel's latest <paramref name="max"/> messages, oldest first.</summary>
    public async Task<IReadOnlyList<ChatMessageView>> GetMessagesAsync(int channelId, string userId, int max)
    {
        await using var context = await factory.CreateDbContextAsync();
        var people = await People.AllAsync(context);
        // Takes the newest posts by id, and the next line turns them to oldest first. A max of 0
        // gives an empty list.
        var posts = await context.Set<ChatPost>().AsNoTracking().Where(p => p.ChannelId == channelId)
            .OrderByDescending(p => p.Id).Take(max).ToListAsync();
        return posts.OrderBy(p => p.Id).Select(p => View(p, people)).ToList();
    }

    public async Task MarkReadAsync(int channelId, string userId)
    {
        await using var context = await factory.CreateDbContextAsync();
        // Moves the marker to the channel's newest post. An empty channel gives 0, which leaves an
        // existing marker unchanged because SetReadAsync never lowers it.
        var last = await context.Set<ChatPost>().Where(p => p.ChannelId == channelId).MaxAsync(p => (int?)p.Id) ?? 0;
        await SetReadAsync(context, channelId, userId, last);
        await context.SaveChangesAsync();
    }

    /// <summary>Sends the text to the channel; null when there is nothing to send.</summary>
    public async Task<ChatMessageView?> SendAsync(int channelId, string userId, string text)
    {
        text = text.Trim();
        // Whitespace-only text returns null before any context is opened, so nothing is stored.
        if (text.Length == 0) return null;
        await using var context = await factory.CreateDbContextAsync();
        // Overlong text is cut, not refused: 2500 characters keep the first 2000.
        var post = new ChatPost { ChannelId = channelId, SenderId = userId, Text = text[..Math.Min(MaxText, text.Length)], SentUtc = clock.GetUtcNow().UtcDateTime };
        context.Add(post);
        // This first save makes the database assign post.Id, which the read marker below needs.
        await context.SaveChangesAsync();
        // The sender's marker moves to their new post, so everything before it also counts as read
        // for them.
        await SetReadAsync(context, channelId, userId, post.Id);
        await context.SaveChangesAsync();
        return View(post, await People.AllAsync(context));
    }

    /// <summary>The direct chat between the two users, opened on first use.</summary>
    public async Task<int> OpenDirectAsync(string userId, string otherId)
    {
        // Sorting the ids ordinally makes the key independent of who opens the chat: ("b", "a")
        // and ("a", "b") both give "a|b".
        var key = string.Join("|", new[] { userId, otherId }.Order(StringComparer.Ordinal));
        await using var context = await factory.CreateDbContextAsync();
        // An existing channel for the key is reused, so only the first call creates one.
        if (await context.Set<ChatChannel>().FirstOrDefaultAsync(c => c.IsDirect && c.DirectKey == key) is { } found) return found.Id;
        return await CreateAsync(context, new ChatChannel { IsDirect = true, DirectKey = key }, [userId, otherId]);
    }

    public async Task<int> CreateGroupAsync(string userId, string name, IEnumerable<string> members)
    {
        await using var context = await factory.CreateDbContextAsync();
        // The creator is appended and Distinct drops repeats, so naming the creator among the
        // members still gives a single row.
        return await CreateAsync(context, new ChatChannel { Name = name.Trim() }, members.Append(userId).Distinct());
    }

    /// <summary>
    /// Saves the channel first so its database Id exists, then adds one member row per user id
    /// pointing at it, saves again and returns that Id.
    /// </summary>
    private async Task<int> CreateAsync(CoreDbContext context, ChatChannel channel, IEnumerable<string> members)
    {
        channel.CreatedUtc = clock.GetUtcNow().UtcDateTime;
        context.Add(channel);
        await context.SaveChangesAsync();
        context.AddRange(members.Select(m => new ChatMember { ChannelId = channel.Id, UserId = m }));
        await context.SaveChangesAsync();
        return channel.Id;
    }

    private async Task EnsureEveryoneAsync(CoreDbContext context)
    {
        // Adds the everyone channel only when no channel is marked IsEveryone.
        if (await context.Set<ChatChannel>().AnyAsync(c => c.IsEveryone)) return;
        context.Add(new ChatChannel { Name = "Everyone", IsEveryone = true, CreatedUtc = clock.GetUtcNow().UtcDateTime });
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Changes only tracked state, so the caller must save. Math.Max keeps the marker from moving
    /// back: a marker at 50 given postId 30 stays 50.
    /// </summary>
    private static async Task SetReadAsync(CoreDbContext context, int channelId, string userId, int postId)
    {
        var member = await context.Set<ChatMember>().FirstOrDefaultAsync(m => m.ChannelId == channelId && m.UserId == userId);
        if (member is null) context.Add(new ChatMember { ChannelId = channelId, UserId = userId, LastReadPostId = postId });
        else member.LastReadPostId = Math.Max(member.LastReadPostId, postId);
    }

    private static ChatMessageView View(ChatPost post, Dictionary<string, Person> people) =>
        new(post.Id, post.ChannelId, post.SenderId, people.NameOf(post.SenderId), post.Text, post.SentUtc);
}
