using System.Text.Json.Nodes;

namespace Best.Mobile.Offline;

/// <param name="Record">The record as it now stands. <c>Queued</c> tells the screen whether
/// that is the saved copy or still only live in this phone.</param>
public sealed record SaveResult(JsonObject Record, bool Queued);
