namespace Best.Mobile.Core.Pages;

/// <summary>Edits one entity and its ordered items through a form that is loaded the first time the page
/// appears.</summary>
public sealed class EntityEditPage : PageBase
{
    readonly EntityForm form;
    bool loaded;

    /// <summary>The record with <paramref name="id"/>, or a new one for null; a save goes back to the
    /// page before and tells it through <paramref name="saved"/>.</summary>
    public EntityEditPage(Services.SessionService session, Model.EntityDef def, int? id, Action<string> saved)
        : base(session, $"{def.Module}  >  {def.Plural}  >  {(id is null ? "New" : def.Title)}", true, false)
    {
        form = new EntityForm(session, def, id);
        form.Saved += async message => { saved(message); await Navigation.PopAsync(); };
        SetBody(form);
    }

    /// <summary>
    /// Being async void, any exception from loading is not caught here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The flag is set before the await, so if the page appears again while loading is still
        // running, loading does not start a second time.
        if (!loaded)
        {
            loaded = true;
            await form.EnsureLoadedAsync();
        }
    }
}
