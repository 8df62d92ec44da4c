/*
 * Registers Collaboration as a module with a title, description, icon and sort position, but no
 * entity definitions, and its OpenAsync returns without navigating. UseBestCollaboration adds the
 * module to the app's services as a singleton IMobileModule.
 */
using Best.Mobile.Core;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Best.Desktop.Collaboration;

public sealed class CollaborationModule : IMobileModule
{
    public string Key => "Collaboration";
    public string Title => "Collaboration";
    public string Description => "Chat, meetings and video calls with your team.";
    public string Icon => "employee";
    public int SortOrder => 4;

    public IReadOnlyList<EntityDef> Entities { get; } = Array.Empty<EntityDef>();

    public Task OpenAsync(INavigation navigation, SessionService session) => Task.CompletedTask;
}

public static class CollaborationRegistration
{
    public static MauiAppBuilder UseBestCollaboration(this MauiAppBuilder builder)
    {
        builder.Services.AddSingleton<IMobileModule, CollaborationModule>();
        return builder;
    }
}
