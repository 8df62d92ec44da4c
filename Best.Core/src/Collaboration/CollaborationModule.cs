/*
 * Registers the collaboration area with the application: its key, caption, route, icon and place
 * in the menu. It also registers three pages, each with search words and allowed roles, and the
 * scoped services behind them. The home page gets no sections, and the module adds no context
 * types of its own.
 */
using Best.Core.Modules;
using Best.Core.Support;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Core.Collaboration;

/// <summary>Chat, meetings and support tickets between the application's users; its tables are in the core database.</summary>
public sealed class CollaborationModule : IAppModule
{
    /// <summary>
    /// Comma-separated role names. All three pages get this same list.
    /// </summary>
    private const string Everyone = "SuperAdmin,Admin,SalesRepresentative,Cashier,Support";

    public string Key => "Collaboration";
    public string Caption => "Collaboration";
    public string Description => "Chat, meetings and support tickets.";
    public string Route => "/chat";
    public string Icon => "chat";
    public int SortOrder => 90;

    public IReadOnlyList<ModulePage> Pages { get; } =
    [
        new("Chat", "Messages to everyone, to one person or to a group.", "/chat", "chat", Everyone, search: "chat message talk"),
        new("Meetings", "Meetings on the calendar, with a room to join.", "/meetings", "calendar", Everyone, search: "meeting calendar schedule call"),
        new("Support Tickets", "Ask the support team for help and follow the answer.", "/support/tickets", "support", Everyone, search: "ticket support help problem"),
    ];

    public IReadOnlyList<HomeSection> HomeSections { get; } = [];

    public IReadOnlyList<Type> DbContextTypes { get; } = [];

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Scoped, so each scope gets its own instance. Creating ChatService also needs an
        // IDbContextFactory<CoreDbContext> and a TimeProvider in the container.
        services.AddScoped<ChatService>();
        services.AddScoped<MeetingService>();
        services.AddScoped<TicketService>();
        services.AddScoped<PresenceService>();
    }
}
