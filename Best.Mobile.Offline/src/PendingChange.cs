/*
 * Defines the record for one queued offline change, holding its target, client key, JSON payload,
 * optional base version, status, attempt count and last error or conflict details.
 */
using System.Text.Json.Nodes;

namespace Best.Mobile.Offline;

/// <summary>One queued offline change, in the on-device outbox (<c>PendingChanges</c>).</summary>
public sealed record PendingChange(
    long Seq,
    string Resource,
    string Op,
    int RecordId,
    string ClientKey,
    JsonObject Payload,
    long? BaseVersion,
    string Status,
    int Attempts,
    string? LastError,
    string? ConflictJson,
    DateTime CreatedUtc)
{
    /// <summary>
    /// These are plain string constants; Op and Status are ordinary strings, so this record does
    /// not limit them to these values.
    /// </summary>
    public const string Create = "create";
    public const string Update = "update";
    public const string Pending = "pending";
    public const string Failed = "failed";
    public const string Conflict = "conflict";
}
