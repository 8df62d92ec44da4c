using System.Security.Claims;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.EntityFrameworkCore;

namespace HumanResource.Services.Development;

/// <summary>
/// Which trainees a user may see, in the one place the whole module asks.
///
/// A user sees the trainees they are supervisor, coach, LD officer or HR officer
/// on, their own trainee record, and anyone delegated to them for today.
/// Super administrators and administrators are not scoped.
/// </summary>
public sealed class TraineeScope
{
    readonly IDbContextFactory<HumanResourceDbContext> _factory;
    readonly TimeProvider _time;
    HashSet<int>? _cached;
    /// <summary>
    /// The cache holds one user at a time; a different name replaces it.
    /// </summary>
    string? _cachedFor;

    public TraineeScope(IDbContextFactory<HumanResourceDbContext> factory, TimeProvider? time = null)
    {
        _factory = factory;
        _time = time ?? TimeProvider.System;
    }

    public static bool SeesEveryone(ClaimsPrincipal user) =>
        user.IsInRole("SuperAdmin") || user.IsInRole("Admin");

    /// <summary>
    /// The visible trainee ids, or <c>null</c> when the user sees everyone.
    /// Worked out once per user and kept for the lifetime of this instance.
    /// </summary>
    public async Task<HashSet<int>?> IdsForAsync(ClaimsPrincipal user)
    {
        // Admins are checked before the cache, so they always get null and never fill it.
        if (SeesEveryone(user)) return null;

        var email = user.Identity?.Name ?? string.Empty;
        // A repeated call for the same user skips the database, so delegations starting after the
        // first call are not seen by this instance.
        if (_cached is not null && _cachedFor == email) return _cached;

        await using var context = await _factory.CreateDbContextAsync();

        // This user's own employee records - a user is not guaranteed to have one.
        var me = await context.Employees.AsNoTracking()
            .Where(e => e.Email != null && e.Email == email)
            .Select(e => e.Id).ToListAsync();

        // Local date, so delegation validity follows the server's calendar day rather than UTC.
        var today = _time.GetLocalNow().Date;

        var own = await context.Trainees.AsNoTracking()
            .Where(t => (t.SupervisorId != null && me.Contains(t.SupervisorId.Value)) ||
                (t.CoachId != null && me.Contains(t.CoachId.Value)) ||
                (t.LdOfficerId != null && me.Contains(t.LdOfficerId.Value)) ||
                (t.HrDevelopmentId != null && me.Contains(t.HrDevelopmentId.Value)) ||
                (t.HrAdminId != null && me.Contains(t.HrAdminId.Value)) ||
                // ...and the trainee's own employee record, so a trainee sees themselves.
                me.Contains(t.EmployeeId))
            .Select(t => t.Id).ToListAsync();

        // ...and the trainees delegated to them for today.
        var delegated = await context.Delegations.AsNoTracking()
            .Where(g => me.Contains(g.ToEmployeeId) && g.DateFrom <= today && g.DateTo >= today)
            .SelectMany(g => g.Lines.Select(l => l.TraineeId))
            .ToListAsync();

        // Duplicates from several roles or delegations collapse in the set.
        _cached = [.. own, .. delegated];
        _cachedFor = email;
        return _cached;
    }

    /// <summary>
    /// Narrow a query to the visible trainees. Returns the query unchanged when
    /// this user sees everyone.
    /// </summary>
    public static IQueryable<T> Filter<T>(IQueryable<T> query, HashSet<int>? visible,
        System.Linq.Expressions.Expression<Func<T, int>> traineeId)
    {
        if (visible is null) return query;

        // Copied to a list so the query translates to an IN over constants.
        var ids = visible.ToList();
        var contains = System.Linq.Expressions.Expression.Call(
            typeof(Enumerable), nameof(Enumerable.Contains), [typeof(int)],
            System.Linq.Expressions.Expression.Constant(ids), traineeId.Body);

        return query.Where(System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(
            contains, traineeId.Parameters[0]));
    }
}
