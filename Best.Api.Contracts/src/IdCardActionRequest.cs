using System;

namespace Best.Api.Contracts;

/// <summary>
/// Payload for an action on an ID card. Every field is optional.
/// </summary>
public sealed record IdCardActionRequest(
    string?   Number   = null,
    DateTime? Date     = null,
    DateTime? ReturnBy = null,
    decimal?  Fee      = null,
    string?   Reason   = null,
    string?   Note     = null,
    int?      CardId   = null);
