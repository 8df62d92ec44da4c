using System.Collections.Concurrent;
using System.Security.Claims;
using Best.Core.Models;
using Best.Core.Tenancy;

namespace Best.Core.Data;

/// <summary>
/// The notices the server shows its signed-in users: published while the server runs, kept per
/// tenant, and shown for <see cref="ShownFor"/> after they are published.
/// </summary>
public sealed class ServiceNotices(TimeProvider clock)
{
    public static readonly TimeSpan ShownFor = TimeSpan.FromDays(30);

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, ServiceNotice>> notices = new();

    private ConcurrentDictionary<Guid, ServiceNotice> Current => notices.GetOrAdd(TenantCache.Key("notices"), _ => new());

    /// <summary>Publishes a notice, or replaces the one with the same id.</summary>
    public void Publish(ServiceNotice notice) => Current[notice.Id] = notice;

    public void Withdraw(Guid id) => Current.TryRemove(id, out _);

    /// <summary>The recent notices for the user's roles, newest first.</summary>
    public IEnumerable<ServiceNotice> RecentFor(ClaimsPrincipal user)
    {
        var since = clock.GetUtcNow() - ShownFor;
        return Current.Values
            .Where(n => n.At >= since && (n.Role is null || user.IsInRole(n.Role)))
            .OrderByDescending(n => n.At)
            .ToList();
    }
}
