/*
 * Runs an entity's form rules and enforces the read-only state of a saved record for EntityForm.
 * RunRulesAsync wraps the form in a fresh Context for each run, and rule code reaches back into
 * the form only through that adapter, so fields, lines, dialogs and server calls all act on the
 * live form. Server refusals surface in the banner. LockForEditing uses the entity definition's
 * EditableAfterSave list together with the form's id to decide which editors stay enabled, and
 * adds the definition's locked note.
 */
using Best.ApiClient;
using Best.Mobile.Core.Model;
using System.Text.Json.Nodes;

namespace Best.Mobile.Core.Pages;

/// <summary>The form's rules and actions, and the lock on a saved record.</summary>
public sealed partial class EntityForm
{
    /// <summary>Runs an entity's rules or an action's work against the form; what the server refuses
    /// shows in the banner.</summary>
    private async Task RunRulesAsync(string? changed, Func<FormContext, Task>? rules)
    {
        // A missing rules delegate is a no-op, so entities without rules cost nothing.
        if (rules is null) return;
        // Each run gets its own Context carrying the name of the changed field, or null when the
        // run was not triggered by a field. A refused call that is not a sign-out shows its full
        // message as an error banner. A sign-out ApiException is swallowed without a banner. Any
        // other exception type is not caught here and reaches the caller.
        try { await rules(new Context(this, changed)); }
        catch (ApiException ex) when (!ex.IsSignedOut) { ShowBanner(ex.FullMessage, error: true); }
        catch (ApiException) { }
    }

    /// <summary>A saved record of an entity that is fixed once saved can only have the fields it names
    /// changed; a new record is open again.</summary>
    private void LockForEditing(bool saved)
    {
        // Entities without an EditableAfterSave list are never locked, and this method then
        // changes nothing.
        if (def.EditableAfterSave is not { } open) return;
        // Both conditions must hold; for example, saved true with id still null leaves every
        // editor enabled.
        var locked = saved && id is not null;
        // Info fields are skipped and keep whatever enabled state they already had; every other
        // editor stays enabled only when the record is unlocked or its field name is in the open
        // list.
        foreach (var editor in editors.Where(e => e.Field.Kind != FieldKind.Info))
            editor.View.IsEnabled = !locked || open.Contains(editor.Field.Name);
        // The line editor has no per-field exception and is disabled as a whole while locked.
        if (lines is not null) ((View)lines).IsEnabled = !locked;
        if (locked && def.LockedNote is { } why)
        {
            // If the note already shows text, the reason is appended on a new line instead of
            // replacing what is there.
            note.Text = note.IsVisible ? note.Text + Environment.NewLine + why : why;
            note.IsVisible = true;
        }
    }

    /// <summary>
    /// Adapter that exposes the form's private members to rule code through FormContext, each
    /// member forwarding one call. RecordId is null until the record has an id. Post routes to
    /// PreviewAsync, while PostJson routes to PostAsync.
    /// </summary>
    private sealed class Context(EntityForm form, string? changed) : FormContext
    {
        public override string? Changed => changed;
        public override int? RecordId => form.id;
        public override JsonObject? Loaded => form.current;
        public override JsonNode? Get(string name) => form.Field(name);
        public override void Set(string name, JsonNode? value) => form.SetField(name, value);
        public override void Enable(string name, bool enabled) => form.Enable(name, enabled);
        public override JsonArray GetLines() => form.SourceLines();
        public override void SetLines(JsonArray lines) => form.ApplyLines(lines);
        public override void StartNew(JsonObject values, JsonArray? lines) => form.SplitInto(values, lines);
        public override void Open(string route, JsonObject values) => form.OpenForm(route, values);
        public override void Say(string text, bool error) => form.Banner(text, error);
        public override void Done(string message) => form.Completed(message);
        public override Task<string?> Prompt(string title, string text, string? initial) => form.AskAsync(title, text, initial);
        public override Task<bool> Ask(string title, string text, string yes, string no) => form.AskYesNoAsync(title, text, yes, no);
        public override Task<string?> Choose(string title, IReadOnlyList<string> options) => form.ChooseAsync(title, options);
        public override Task<IReadOnlyList<JsonObject>> All(string resource) => form.ReadAll(resource);
        public override Task<JsonObject?> Record(string resource, int id) => form.ReadOne(resource, id);
        public override Task<JsonObject?> Company() => form.session.CompanyAsync();
        public override Task<JsonNode?> GetJson(string path) => form.FetchAsync(path);
        public override Task<JsonObject> Post(string path, JsonObject body) => form.PreviewAsync(path, body);
        public override Task<JsonNode?> PostJson(string path, JsonNode body) => form.PostAsync(path, body);
    }
}
