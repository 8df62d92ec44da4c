namespace Accounting.Services;

/// <summary>The cost centre the screen is restricted to, held for the session. Null means every
/// cost centre.</summary>
public sealed class CostCentreSelection
{
    public int? Id { get; private set; }
    public string? Name { get; private set; }

    public string Label => Name ?? "All departments";

    public event Action? Changed;

    /// <summary>
    /// A repeat of the current selection raises no event.
    /// </summary>
    public void Select(int? id, string? name)
    {
        if (id == Id && name == Name)
            return;
        Id = id;
        // With no Id the name is dropped, so Label falls back to "All departments".
        Name = id is null ? null : name;
        Changed?.Invoke();
    }

    /// <summary>Back to "every department".</summary>
    public void Forget() => Select(null, null);
}
