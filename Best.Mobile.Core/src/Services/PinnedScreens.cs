namespace Best.Mobile.Core.Services;

/// <summary>The screens a person pinned to the top bar, at most nine (one per digit), kept on this
/// device for the account that pinned them.</summary>
public sealed class PinnedScreens(SessionService session)
{
    public const int Most = 9;

    private string Key => "pins|" + session.LastEmail.Trim().ToLowerInvariant();

    /// <summary>The pinned screens' ids, in the order they were pinned.</summary>
    public IReadOnlyList<string> All => Preferences.Get(Key, string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries);

    public event EventHandler? Changed;

    public bool IsPinned(string id) => All.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Pins a screen, or unpins a pinned one; false when nine are pinned already.</summary>
    public bool Toggle(string id)
    {
        var all = All.ToList();
        if (all.RemoveAll(p => string.Equals(p, id, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            if (all.Count >= Most) return false;
            all.Add(id);
        }
        Preferences.Set(Key, string.Join('|', all));
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
