using System.Globalization;
using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Services;

/// <summary>A form kept unfinished: what it is called, the record it edits (null for a new one) and the
/// values typed.</summary>
public sealed record FormDraftItem(string Id, string Label, int? RecordId, JsonObject Values);

/// <summary>Drafts kept on this device per screen, for the signed-in account, newest first, until
/// they are saved or discarded.</summary>
public sealed class DraftStore(SessionService session)
{
    private string Key(string entity) => "drafts|" + session.LastEmail.Trim().ToLowerInvariant() + "|" + entity;

    private JsonArray Read(string entity)
    {
        try { return JsonNode.Parse(Preferences.Get(Key(entity), "[]")) as JsonArray ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    private void Write(string entity, JsonArray drafts) => Preferences.Set(Key(entity), drafts.ToJsonString());

    public IReadOnlyList<FormDraftItem> List(string entity) =>
        Read(entity).OfType<JsonObject>().Select(d => new FormDraftItem(
            Model.Values.Text(d, "id"),
            Model.Values.Join("  ·  ", Model.Values.Text(d, "title"),
                Model.Values.Date(d, "savedUtc")?.ToLocalTime().ToString(AppFormats.DateTimePattern, CultureInfo.InvariantCulture)),
            Model.Values.Int(d, "recordId"),
            d["values"] as JsonObject ?? [])).ToList();

    /// <summary>Keeps a draft, over the one with <paramref name="id"/> when it is still there; gives its id.</summary>
    public string Save(string entity, string? id, string title, int? recordId, JsonObject values)
    {
        var drafts = Read(entity);
        if (id is not null && drafts.OfType<JsonObject>().FirstOrDefault(d => Model.Values.Text(d, "id") == id) is { } old)
            drafts.Remove(old);
        id ??= Guid.NewGuid().ToString("N");
        drafts.Insert(0, new JsonObject
        {
            ["id"] = id,
            ["title"] = title,
            ["recordId"] = recordId,
            ["savedUtc"] = DateTime.UtcNow,
            ["values"] = values.DeepClone(),
        });
        Write(entity, drafts);
        return id;
    }

    public void Delete(string entity, string id)
    {
        var drafts = Read(entity);
        foreach (var draft in drafts.OfType<JsonObject>().Where(d => Model.Values.Text(d, "id") == id).ToList())
            drafts.Remove(draft);
        Write(entity, drafts);
    }

    public void Clear(string entity) => Preferences.Remove(Key(entity));
}
