namespace Best.Core.Tenancy;

/// <summary>A tenant: one organisation with its own copy of the modules.</summary>
public sealed record TenantInfo(string Code, string Name);

/// <summary>The tenant the current request or start-up step works for; flows with async calls.</summary>
public static class TenantContext
{
    private static readonly AsyncLocal<TenantInfo?> current = new();

    /// <summary>The tenant now in use; null outside tenancy.</summary>
    public static TenantInfo? Current => current.Value;

    /// <summary>Works for <paramref name="tenant"/> until the result is disposed, then for the one before.</summary>
    public static IDisposable Use(TenantInfo? tenant)
    {
        var before = current.Value;
        current.Value = tenant;
        return new Restore(before);
    }

    /// <summary>The current tenant's code; throws where no tenant is set.</summary>
    public static string RequireCode() =>
        Current?.Code ?? throw new InvalidOperationException("No tenant is set for this work.");

    private sealed class Restore(TenantInfo? before) : IDisposable
    {
        public void Dispose() => current.Value = before;
    }
}

/// <summary>Names kept apart per tenant.</summary>
public static class TenantNames
{
    /// <summary>The schema that holds <paramref name="tenantCode"/>'s copy of <paramref name="name"/>: "demo_acct".</summary>
    public static string Schema(string tenantCode, string name) =>
        $"{tenantCode}_{name}".ToLowerInvariant();
}

/// <summary>Cache keys kept apart per tenant.</summary>
public static class TenantCache
{
    /// <summary>The key for the current tenant; the key itself outside tenancy.</summary>
    public static string Key(string key) =>
        TenantContext.Current is { } tenant ? $"{tenant.Code}:{key}" : key;
}
