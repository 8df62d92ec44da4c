using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Model;

/// <summary>What an entity's rules and actions can do with the form they run on: read and set its
/// fields and lines, lock fields, ask the person, tell them, and reach the server and the records
/// kept on the device.</summary>
public abstract class FormContext
{
    /// <summary>The field whose change ran the rules; empty when a record was loaded, null on a blank form
    /// or for an action.</summary>
    public abstract string? Changed { get; }
    /// <summary>The record being edited, or null for a new one.</summary>
    public abstract int? RecordId { get; }
    public bool Editing => RecordId is not null;
    /// <summary>The record as it was loaded.</summary>
    public abstract JsonObject? Loaded { get; }

    /// <summary>A field's value on the form, or the loaded record's when the form does not show it.</summary>
    public abstract JsonNode? Get(string name);
    public abstract void Set(string name, JsonNode? value);
    public abstract void Enable(string name, bool enabled);

    public string Text(string name) => Values.TextOf(Get(name));
    public decimal Number(string name) => Values.NumberOf(Get(name)) ?? 0m;
    /// <summary>A lookup's picked id.</summary>
    public int? Id(string name) => Values.IntOf(Get(name));
    public bool IsOn(string name) => Get(name) is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    public abstract JsonArray GetLines();
    public abstract void SetLines(JsonArray lines);

    /// <summary>Turns the form into a new record holding these values and lines.</summary>
    public abstract void StartNew(JsonObject values, JsonArray? lines);
    /// <summary>Opens another screen's form, by its route, with these values in it.</summary>
    public abstract void Open(string route, JsonObject values);

    /// <summary>A banner on the form.</summary>
    public abstract void Say(string text, bool error);
    /// <summary>Reports a finished action the way a save is reported.</summary>
    public abstract void Done(string message);
    public abstract Task<string?> Prompt(string title, string text, string? initial);
    public abstract Task<bool> Ask(string title, string text, string yes, string no);
    /// <summary>The option picked, or null when none was.</summary>
    public abstract Task<string?> Choose(string title, IReadOnlyList<string> options);

    public abstract Task<IReadOnlyList<JsonObject>> All(string resource);
    public abstract Task<JsonObject?> Record(string resource, int id);
    /// <summary>The company's settings, or null when they cannot be had.</summary>
    public abstract Task<JsonObject?> Company();
    public abstract Task<JsonNode?> GetJson(string path);
    /// <summary>Posts and reads the answer as one record.</summary>
    public abstract Task<JsonObject> Post(string path, JsonObject body);
    public abstract Task<JsonNode?> PostJson(string path, JsonNode body);
}
