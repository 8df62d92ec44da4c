namespace Best.Api;

/// <summary>List-endpoint kullanıcı arama/yenileme parametreleri.</summary>
public sealed record ListQuery(int? Page = null, int? PageSize = null, string? Search = null, string? Serial = null, DateTime? UpdatedSince = null);
