/*
 * Keeps a half-filled form as a JSON copy of its entity in the FormDrafts table, one row per
 * draft, filtered by user name and a per-form key. SaveDraftAsync writes or rewrites the row named
 * by LoadedDraftId, and LoadDraftAsync puts a draft back into the form. The discard and clear
 * methods delete rows. Each of these ends by refreshing DraftItems through LoadDraftsAsync on the
 * same context. LoadedDraftId ties the current form to its draft row, so a second save updates
 * that row rather than adding another.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Best.Controls;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Entry;

// Drafts: the form's record kept half-filled in the module context's FormDrafts, per user and form, to
// be finished later. A draft of an opened record opens that record again with the draft's values.
public abstract partial class EntryPage<TEntity, TContext>
{
    /// <summary>
    /// IgnoreCycles lets an entity whose navigation properties point back to it serialize instead
    /// of throwing; named literals let NaN or Infinity values round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions DraftJson = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public IReadOnlyList<DraftItem> DraftItems { get; private set; } = [];

    public int? LoadedDraftId { get; private set; }

    /// <summary>Which form a draft belongs to.</summary>
    private string DraftKey
    {
        get
        {
            // The class name plus SequenceKey, cut to 100 characters; a 130-character key keeps
            // only its first 100.
            var key = GetType().Name + ":" + SequenceKey;
            return key.Length > 100 ? key[..100] : key;
        }
    }

    public async Task SaveDraftAsync(bool notify)
    {
        if (UserName is null) { ShowError("Sign in again to keep drafts."); return; }
        await using var context = await DbFactory.CreateDbContextAsync();
        // Looking up by id and user name means a draft deleted meanwhile, or one belonging to
        // another user, yields null, and a fresh row is added instead.
        var draft = LoadedDraftId is int id ? await context.FormDrafts.FirstOrDefaultAsync(d => d.Id == id && d.UserName == UserName) : null;
        if (draft is null)
        {
            draft = new FormDraft { UserName = UserName, FormKey = DraftKey };
            context.FormDrafts.Add(draft);
        }
        var name = DisplayName(Entity);
        // With no display name, an edited record is labelled by its serial number and a new one as
        // "New " plus EntityLabel.
        var label = string.IsNullOrWhiteSpace(name) ? (IsEditing ? Entity.SerialNumber : "New " + EntityLabel) : name;
        draft.Label = label.Length > 200 ? label[..200] : label;
        draft.Json = JsonSerializer.Serialize(Entity, DraftJson);
        draft.SavedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        // Read after SaveChangesAsync, which fills in the key of a newly added row.
        LoadedDraftId = draft.Id;
        await LoadDraftsAsync(context);
        if (notify) ShowSuccess($"Draft \"{draft.Label}\" saved - pick it from Drafts to go on with it.");
        StateHasChanged();
    }

    public async Task LoadDraftAsync(int id)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        var draft = await context.FormDrafts.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id && d.UserName == UserName);
        var restored = draft is null ? null : JsonSerializer.Deserialize<TEntity>(draft.Json, DraftJson);
        if (restored is null)
        {
            ShowError("That draft is no longer there.");
            await LoadDraftsAsync(context);
            StateHasChanged();
            return;
        }
        // A draft of a stored record opens that record, so Undo and the unsaved-changes check compare
        // against what is stored.
        var key = IdOf(restored);
        // An id of 0 marks an entity never stored, so no query is made for it.
        var stored = key == 0 ? null : await Query(context).AsNoTracking().FirstOrDefaultAsync(e => EF.Property<int>(e, "Id") == key);
        if (stored is not null)
        {
            LoadForEdit(stored);
            Entity = restored;
        }
        else
        {
            // The record the draft came from is gone or was never saved, so the draft opens as a
            // new entry with its serial number and id cleared, and saving it creates a new record.
            StartNew();
            restored.SerialNumber = string.Empty;
            IdProperty?.SetValue(restored, 0);
            Entity = restored;
            OnEntityLoaded();
        }
        LoadedDraftId = id;
        StateHasChanged();
    }

    public async Task DiscardDraftAsync(int id)
    {
        await RemoveDraftAsync(id);
        ShowInfo("Draft discarded.");
        StateHasChanged();
    }

    public async Task ClearAllDraftsAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // ExecuteDeleteAsync removes the rows in one database command without loading them; only
        // this user's drafts of this form are deleted.
        await context.FormDrafts.Where(d => d.UserName == UserName && d.FormKey == DraftKey).ExecuteDeleteAsync();
        LoadedDraftId = null;
        await LoadDraftsAsync(context);
        StateHasChanged();
    }

    private async Task RemoveDraftAsync(int id)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        // The user name filter makes an id that belongs to someone else delete nothing.
        await context.FormDrafts.Where(d => d.Id == id && d.UserName == UserName).ExecuteDeleteAsync();
        if (LoadedDraftId == id) LoadedDraftId = null;
        await LoadDraftsAsync(context);
    }

    private async Task LoadDraftsAsync(TContext context)
    {
        if (UserName is null) { DraftItems = []; return; }
        // Newest first; only id, label and time are fetched, so the stored JSON is not read just
        // to build the list.
        var drafts = await context.FormDrafts.AsNoTracking()
            .Where(d => d.UserName == UserName && d.FormKey == DraftKey)
            .OrderByDescending(d => d.SavedUtc)
            .Select(d => new { d.Id, d.Label, d.SavedUtc })
            .ToListAsync();
        DraftItems = drafts.Select(d => new DraftItem(d.Id, $"{d.Label} ({d.SavedUtc.ToClient():dd-MMM HH:mm})")).ToList();
    }
}
