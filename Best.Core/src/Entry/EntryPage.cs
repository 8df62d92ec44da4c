using System.Reflection;
using System.Security.Claims;
using Best.Controls;
using Best.Core.Data;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Best.Core.Entry;

/// <summary>
/// The base of every master and transaction screen: one form over <see cref="Entity"/> above a paged
/// list of the records <see cref="Query"/> gives. A record clicked in the list (or whose serial is typed
/// into the serial box) opens in the form; Save numbers a new record through <see cref="SerialNumbers"/>
/// and stores it, or stores the changes of an opened one. The page also keeps the user's half-filled
/// drafts in the module context's FormDrafts, exports the list to CSV, imports a CSV where the page
/// supports it, and warns before unsaved changes are left. <see cref="EntryScreen"/> draws all of it.
/// </summary>
public abstract partial class EntryPage<TEntity, TContext> : ComponentBase, IEntryScreen
    where TEntity : class, ISerialNumbered, new()
    where TContext : DbContext, IEntryDbContext
{
    /// <summary>One column of the CSV export: its heading and the value it takes from a record.</summary>
    public sealed record ExportColumn(string Caption, Func<TEntity, object?> Value);

    private static readonly PropertyInfo? IdProperty = typeof(TEntity).GetProperty("Id");

    private TEntity entity = new();
    private string? cleanFingerprint;
    private bool saving;
    private bool focusPending;

    protected EntryPage() => EditContext = Watch(new EditContext(entity));

    [Inject] protected IDbContextFactory<TContext> DbFactory { get; set; } = default!;
    [Inject] protected IToastNotificationService ToastService { get; set; } = default!;
    [Inject] protected IDialogService DialogService { get; set; } = default!;
    [Inject] protected IJSRuntime JS { get; set; } = default!;
    [Inject] private UserGridSettings GridSettings { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ILoggerFactory LoggerFactory { get; set; } = default!;

    [CascadingParameter] protected Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>The page a transaction screen was opened from (?returnUrl=), for its way back.</summary>
    [SupplyParameterFromQuery(Name = "returnUrl")] protected string? ReturnUrl { get; set; }

    /// <summary>What that page is called (?returnCaption=).</summary>
    [SupplyParameterFromQuery(Name = "returnCaption")] protected string? ReturnCaption { get; set; }

    // --- What a page says about its records ---------------------------------------------------

    /// <summary>The key of the record's number counter in the context's NumberSequences.</summary>
    protected abstract string SequenceKey { get; }

    /// <summary>The letters before the running number: "C" gives C0001.</summary>
    protected abstract string SerialPrefix { get; }

    /// <summary>What one record is called in messages, in lower case: "customer".</summary>
    protected abstract string EntityLabel { get; }

    /// <summary>The columns of the CSV export.</summary>
    protected virtual IReadOnlyList<ExportColumn> ExportColumns { get; } = [];

    /// <summary>A column of the CSV export.</summary>
    protected static ExportColumn Col(string caption, Func<TEntity, object?> value) => new(caption, value);

    /// <summary>The name messages give the record beside its serial; none by default.</summary>
    protected virtual string? DisplayName(TEntity entity) => null;

    /// <summary>The records of the list, in list order.</summary>
    protected virtual IQueryable<TEntity> Query(TContext context) =>
        context.Set<TEntity>().OrderByDescending(e => EF.Property<int>(e, "Id"));

    /// <summary>The list narrowed by the search text; by default the serial number holds it.</summary>
    protected virtual IQueryable<TEntity> ApplySearch(IQueryable<TEntity> query, string text) =>
        query.Where(e => EF.Functions.Like(e.SerialNumber, "%" + text + "%"));

    /// <summary>A new record, as the form starts it.</summary>
    protected virtual TEntity CreateNew() => new();

    /// <summary>A copy the form can change without touching the list's record (by default its plain values).</summary>
    protected virtual TEntity Clone(TEntity source)
    {
        var copy = new TEntity();
        foreach (var property in PlainProperties) property.SetValue(copy, property.GetValue(source));
        return copy;
    }

    /// <summary>The record's editable values as one text; a change to it is an unsaved change.</summary>
    protected virtual string? Fingerprint(TEntity entity) =>
        string.Join("|", PlainProperties.Select(p => p.GetValue(entity)));

    /// <summary>Loads what the form offers to pick from (and anything else the page needs), at start and on every reload.</summary>
    protected virtual Task OnLoadedAsync(TContext context) => Task.CompletedTask;

    /// <summary>A record was opened in the form.</summary>
    protected virtual void OnEntityLoaded() { }

    /// <summary>The page's own checks before anything is saved; false stops the save.</summary>
    protected virtual Task<bool> ValidateBeforeSaveAsync() => Task.FromResult(true);

    /// <summary>Last changes to a record before it is stored (who made or changed it).</summary>
    protected virtual void PrepareForSave(TEntity entity) { }

    /// <summary>
    /// Numbers and stores a new record in one transaction: a serial typed into the form is kept when
    /// it is free, otherwise the record takes the next number of <see cref="SequenceKey"/>.
    /// </summary>
    protected virtual async Task SaveNewAsync(TEntity entity)
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync();
            entity.SerialNumber = await SerialForAsync(context, entity.SerialNumber);
            context.Add(entity);
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
        });
    }

    /// <summary>Stages the changes of an opened record in the context; the save then stores them.</summary>
    protected virtual Task UpdateAsync(TContext context, TEntity entity)
    {
        context.Update(entity);
        return Task.CompletedTask;
    }

    /// <summary>After a record was stored (a new one has its id and serial by now).</summary>
    protected virtual Task AfterSavedAsync(TEntity entity, bool wasEditing) => Task.CompletedTask;

    // --- The form -----------------------------------------------------------------------------

    /// <summary>The record in the form. Setting it starts a fresh validation state for it.</summary>
    protected TEntity Entity
    {
        get => entity;
        set
        {
            entity = value;
            EditContext = Watch(new EditContext(value));
        }
    }

    /// <summary>The opened record as it was loaded; null for a new one.</summary>
    protected TEntity? Original { get; set; }

    /// <summary>True while a stored record is open in the form (one with an <see cref="Original"/>).</summary>
    protected bool IsEditing => Original is not null;

    /// <summary>True until the list has first loaded.</summary>
    protected bool IsLoading { get; set; } = true;

    public EditContext EditContext { get; private set; }

    /// <summary>The id of the form's serial box, which opens the record typed into it.</summary>
    public virtual string SerialInputId => "entrySerialInput";

    /// <summary>The id of the screen's root element.</summary>
    public string RootId => "entry" + new string(SequenceKey.Where(char.IsLetterOrDigit).ToArray());

    public string NewEntryTitle => "New " + EntityLabel;

    public bool EditPaneCollapsed { get; set; }

    public bool GridPaneCollapsed { get; set; }

    public string SubmitText => IsEditing ? "Update" : "Save";

    public string SaveTooltip => (IsEditing ? "Store the changes" : "Save the new " + EntityLabel) + " (Ctrl+S)";

    public string ResetText => FormButtons.TextFor(IsEditing);

    public string ResetTooltip => FormButtons.TipFor(IsEditing, HasUnsavedChanges(), "Esc");

    public bool ResetEnabled => HasUnsavedChanges();

    /// <summary>True when the form holds changes not stored yet.</summary>
    public bool HasUnsavedChanges() =>
        !IsLoading && Fingerprint(Entity) != (Original is not null ? Fingerprint(Original) : cleanFingerprint);

    /// <summary>A new, empty record in the form.</summary>
    public void StartNew()
    {
        Entity = CreateNew();
        Original = null;
        LoadedDraftId = null;
        EditPaneCollapsed = false;
        MarkClean();
        focusPending = true;
    }

    /// <summary>Opens a stored record in the form.</summary>
    protected void LoadForEdit(TEntity stored)
    {
        Original = Clone(stored);
        Entity = Clone(stored);
        LoadedDraftId = null;
        EditPaneCollapsed = false;
        MarkClean();
        OnEntityLoaded();
    }

    /// <summary>Undo: an opened record goes back to how it was loaded, a new one starts again.</summary>
    public void ResetForm()
    {
        if (IsEditing && Original is not null) LoadForEdit(Original);
        else StartNew();
    }

    /// <summary>Opens the record with the serial typed in (in its stored form: "c1" is C0001).</summary>
    protected async Task OnSerialEntered(string? serial)
    {
        var wanted = SerialNumbers.Normalize(serial, SerialPrefix) ?? serial?.Trim();
        if (string.IsNullOrEmpty(wanted) || (IsEditing && Original?.SerialNumber == wanted)) return;
        await using var context = await DbFactory.CreateDbContextAsync();
        var found = await Query(context).AsNoTracking().FirstOrDefaultAsync(e => e.SerialNumber == wanted);
        if (found is not null)
        {
            LoadForEdit(found);
            await LoadItemsAsync(context);
        }
        else if (IsEditing)
        {
            Entity.SerialNumber = Original?.SerialNumber ?? string.Empty;
            ShowWarning($"No {EntityLabel} {wanted}.");
        }
        else
        {
            Entity.SerialNumber = wanted;
            ShowInfo($"No {EntityLabel} {wanted} yet - this new {EntityLabel} is saved under that number.");
        }
        StateHasChanged();
    }

    /// <summary>Checks the form, then numbers and stores a new record or stores the opened one's changes.</summary>
    public async Task SaveAsync()
    {
        if (saving) return;
        if (!EditContext.Validate())
        {
            ShowError("Correct the marked fields first.");
            return;
        }
        saving = true;
        try
        {
            if (!await ValidateBeforeSaveAsync()) return;
            var saved = Entity;
            var wasEditing = IsEditing;
            if (saved is SerialEntity stamped)
            {
                if (wasEditing) stamped.UpdatedUtc = DateTime.UtcNow;
                else stamped.CreatedUtc = DateTime.UtcNow;
            }
            PrepareForSave(saved);
            if (wasEditing)
            {
                await using var context = await DbFactory.CreateDbContextAsync();
                await UpdateAsync(context, saved);
                await context.SaveChangesAsync();
            }
            else
            {
                await SaveNewAsync(saved);
            }
            var draft = LoadedDraftId;
            await AfterSavedAsync(saved, wasEditing);
            if (draft is int id) await RemoveDraftAsync(id);
            var name = DisplayName(saved);
            ShowSuccess($"{Capital(EntityLabel)} {saved.SerialNumber}{(string.IsNullOrWhiteSpace(name) ? "" : $" \"{name}\"")} {(wasEditing ? "updated" : "saved")}.");
            if (wasEditing) LoadForEdit(saved);
            else StartNew();
            await ReloadAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            ShowError($"This {EntityLabel} was changed or removed by someone else meanwhile - open it again.");
        }
        catch (Exception exception)
        {
            LoggerFactory.CreateLogger(GetType()).LogError(exception, "Saving the {Label} failed", EntityLabel);
            ShowError($"The {EntityLabel} could not be saved: {exception.GetBaseException().Message}");
        }
        finally
        {
            saving = false;
        }
    }

    // --- The list -----------------------------------------------------------------------------

    /// <summary>The records on the list's current page.</summary>
    protected IReadOnlyList<TEntity> Items { get; private set; } = [];

    object IEntryScreen.GridItems => Items;

    public int PageSize { get; private set; } = UserGridSettings.DefaultPageSize;

    public int PageIndex { get; private set; }

    public int ItemCount { get; private set; }

    public int PageCount => Math.Max(1, (ItemCount + PageSize - 1) / Math.Max(1, PageSize));

    public bool ShowSearch { get; private set; }

    public string SearchText { get; private set; } = string.Empty;

    public async Task ToggleSearchAsync()
    {
        ShowSearch = !ShowSearch;
        if (!ShowSearch && SearchText.Length > 0) await SearchAsync(string.Empty);
        else StateHasChanged();
    }

    public async Task SearchAsync(string text)
    {
        SearchText = text?.Trim() ?? string.Empty;
        ShowSearch = ShowSearch || SearchText.Length > 0;
        PageIndex = 0;
        await RefreshAsync();
    }

    public async Task GoToPageAsync(int index)
    {
        PageIndex = Math.Max(0, index);
        await RefreshAsync();
    }

    public async Task SetPageSizeAsync(int size)
    {
        if (size < 1) return;
        PageSize = size;
        PageIndex = 0;
        await GridSettings.SetPageSizeAsync(UserId, size);
        await RefreshAsync();
    }

    /// <summary>Loads the list again, keeping the search and the page.</summary>
    public async Task RefreshAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        await LoadItemsAsync(context);
        StateHasChanged();
    }

    /// <summary>Loads the lookups (<see cref="OnLoadedAsync"/>) and the list again.</summary>
    protected async Task ReloadAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        await OnLoadedAsync(context);
        await LoadItemsAsync(context);
        StateHasChanged();
    }

    /// <summary>Loads the lookups again, after something was added to them (a quick-add).</summary>
    protected async Task ReloadLookupsAsync()
    {
        await using var context = await DbFactory.CreateDbContextAsync();
        await OnLoadedAsync(context);
        StateHasChanged();
    }

    public async Task OnGridRowClick(GridRowClickEventArgs e)
    {
        if (e.Grid.GetDataItem(e.VisibleIndex) is not TEntity clicked) return;
        if (HasUnsavedChanges() && !ReferenceEquals(clicked, Original))
            ShowWarning($"The changes to the {EntityLabel} in the form were left unsaved.");
        LoadForEdit(clicked);
        await Task.CompletedTask;
    }

    /// <summary>Marks the list's row of the record open in the form.</summary>
    public void OnCustomizeElement(GridCustomizeElementEventArgs e)
    {
        if (IsEditing && e.ElementType == GridElementType.DataRow && e.Grid.GetDataItem(e.VisibleIndex) is TEntity row
            && IdOf(row) == IdOf(Entity))
            e.CssClass = ((e.CssClass ?? string.Empty) + " table-active entry-row-open").Trim();
    }

    private async Task LoadItemsAsync(TContext context)
    {
        var all = Query(context).AsNoTracking();
        var shown = SearchText.Length > 0 ? ApplySearch(all, SearchText) : all;
        ItemCount = await shown.CountAsync();
        ExportAllCount = SearchText.Length > 0 ? await all.CountAsync() : ItemCount;
        PageIndex = Math.Clamp(PageIndex, 0, PageCount - 1);
        Items = await shown.Skip(PageIndex * PageSize).Take(PageSize).ToListAsync();
    }

    // --- Start --------------------------------------------------------------------------------

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        if (AuthenticationStateTask is not null)
        {
            var user = (await AuthenticationStateTask).User;
            UserId = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            UserName = user.Identity?.Name;
        }
        PageSize = await GridSettings.GetPageSizeAsync(UserId);
        Entity = CreateNew();
        await using (var context = await DbFactory.CreateDbContextAsync())
        {
            await OnLoadedAsync(context);
            await LoadItemsAsync(context);
            await LoadDraftsAsync(context);
        }
        IsLoading = false;
        MarkClean();
        // A screen opened with ?open=C0001 (the way back from a transaction page) opens that record.
        var query = QueryHelpers.ParseQuery(new Uri(Navigation.Uri).Query);
        if (query.TryGetValue("open", out var open) && !string.IsNullOrWhiteSpace(open))
            await OnSerialEntered(open.ToString());
    }

    /// <summary>The signed-in user's id and name, for their drafts and page size.</summary>
    protected string? UserId { get; private set; }

    protected string? UserName { get; private set; }

    bool IEntryScreen.TakeFocusRequest()
    {
        var pending = focusPending;
        focusPending = false;
        return pending;
    }

    IHandleEvent IEntryScreen.Receiver => this;

    string IEntryScreen.EntityLabel => EntityLabel;

    bool IEntryScreen.IsLoading => IsLoading;

    bool IEntryScreen.IsEditing => IsEditing;

    // --- Messages -----------------------------------------------------------------------------

    protected void ShowSuccess(string text) => Show(text, ToastRenderStyle.Success);

    protected void ShowInfo(string text) => Show(text, ToastRenderStyle.Info);

    protected void ShowWarning(string text) => Show(text, ToastRenderStyle.Warning);

    protected void ShowError(string text) => Show(text, ToastRenderStyle.Danger);

    private void Show(string text, ToastRenderStyle style) =>
        ToastService.ShowToast(new ToastOptions
        {
            Text = text,
            RenderStyle = style,
            ShowCloseButton = true,
            DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Danger ? 10 : 5)
        });

    // --- Helpers ------------------------------------------------------------------------------

    private void MarkClean() => cleanFingerprint = Fingerprint(Entity);

    /// <summary>A serial typed into the serial box opens that record.</summary>
    private EditContext Watch(EditContext context)
    {
        context.OnFieldChanged += (_, e) =>
        {
            if (e.FieldIdentifier.Model == entity && e.FieldIdentifier.FieldName == nameof(ISerialNumbered.SerialNumber))
                _ = InvokeAsync(() => OnSerialEntered(entity.SerialNumber));
        };
        return context;
    }

    /// <summary>
    /// The serial a new record is stored under: the typed one, in its stored form, when no record has
    /// it; with none typed, the next number no record has yet.
    /// </summary>
    private async Task<string> SerialForAsync(TContext context, string? typed)
    {
        if (!string.IsNullOrWhiteSpace(typed))
        {
            var wanted = SerialNumbers.Normalize(typed, SerialPrefix)
                ?? throw new InvalidOperationException($"\"{typed}\" is not a {EntityLabel} number - leave the box blank to number it on save.");
            if (await SerialTakenAsync(context, wanted))
                throw new InvalidOperationException($"{wanted} is another {EntityLabel}'s number - leave the box blank to number it on save.");
            return wanted;
        }
        while (true)
        {
            var next = await context.NextAsync(SequenceKey, SerialPrefix);
            if (!await SerialTakenAsync(context, next)) return next;
        }
    }

    private static Task<bool> SerialTakenAsync(TContext context, string serial) =>
        context.Set<TEntity>().AnyAsync(e => e.SerialNumber == serial);

    private static int IdOf(TEntity e) => IdProperty?.GetValue(e) is int id ? id : 0;

    private static IEnumerable<PropertyInfo> PlainProperties =>
        typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)));

    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
