using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Mobile.Core;

/// <summary>A module as the shell's menu shows it, with the entities it offers.</summary>
public interface IMobileModule
{
    string Key { get; }
    string Title { get; }
    string Description { get; }
    string Icon { get; }
    int SortOrder { get; }
    IReadOnlyList<EntityDef> Entities { get; }

    /// <summary>
    /// This is how the shell opens the module, using the navigation stack and session it passes in.
    /// </summary>
    Task OpenAsync(INavigation navigation, SessionService session);
}
