namespace Best.Api;

/// <summary>
/// Caller identity and authorization context of a request.
/// </summary>
public sealed record CollabCaller(
    string UserId,
    bool IsSuperAdmin,
    bool IsSupport,
    string BaseUrl);
