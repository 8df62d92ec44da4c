/*
 * Describes a failed API call by HTTP status, optional per-key error messages and raw body, and
 * sorts the status into sign-out, forbidden, conflict, offline and validation cases.
 */
using System.Linq;

namespace Best.ApiClient;

public sealed class ApiException(System.Net.HttpStatusCode status, string message, System.Collections.Generic.IReadOnlyDictionary<string, string[]> errors = null, string body = null) : System.Exception(message)
{
    public System.Net.HttpStatusCode Status { get; } = status;
    /// <summary>
    /// Null errors become an empty dictionary, so the Count checks never see null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string[]> Errors { get; } = errors ?? new System.Collections.Generic.Dictionary<string, string[]>();
    public bool IsSignedOut => Status == System.Net.HttpStatusCode.Unauthorized;
    public bool IsForbidden => Status == System.Net.HttpStatusCode.Forbidden;
    public bool IsConflict => Status == System.Net.HttpStatusCode.PreconditionFailed;
    public bool IsOffline => Status is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.ServiceUnavailable;
    public string Body { get; } = body;

    public bool IsValidation => Status == System.Net.HttpStatusCode.BadRequest && Errors.Count > 0;
    /// <summary>
    /// Joins every key's messages one per line, dropping the keys; with no errors, uses the
    /// exception message.
    /// </summary>
    public string FullMessage => Errors.Count > 0 ? string.Join(System.Environment.NewLine, Errors.SelectMany(e => e.Value)) : Message;
}
