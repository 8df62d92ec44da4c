using Best.Core.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Data;

/// <summary>
/// The core tables every application shares: the sign-in users and their roles, the installed
/// modules and each user's preferences. An application's own context derives from it.
/// </summary>
public class CoreDbContext : IdentityDbContext<ApplicationUser>
{
    protected CoreDbContext(DbContextOptions options) : base(options) { }

    /// <summary>The core tables on their own, for an application that adds none.</summary>
    public CoreDbContext(DbContextOptions<CoreDbContext> options) : base(options) { }

    public DbSet<Module> Modules => Set<Module>();

    public DbSet<UserPreference> UserPreferences => Set<UserPreference>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A tenant's copy of the core tables is in the tenant's own schema.
        modelBuilder.ApplyModuleSchema(this);
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<Module>().HasIndex(m => m.Key).IsUnique();
        modelBuilder.Entity<AppSetting>();
        modelBuilder.Entity<PageGrant>().HasIndex(g => new { g.Route, g.Role }).IsUnique();
        modelBuilder.Entity<CampaignOffer>();
        modelBuilder.Entity<BusinessRuleSet>().HasIndex(r => r.Name).IsUnique();
        modelBuilder.Entity<DemoRequest>();
        modelBuilder.Entity<Meeting>().HasIndex(m => m.StartUtc);
        modelBuilder.Entity<MeetingAttendee>().HasIndex(a => new { a.MeetingId, a.UserId }).IsUnique();
        modelBuilder.Entity<ChatChannel>().HasIndex(c => c.DirectKey);
        modelBuilder.Entity<ChatMember>().HasIndex(m => new { m.ChannelId, m.UserId }).IsUnique();
        modelBuilder.Entity<ChatPost>().HasIndex(p => p.ChannelId);
        modelBuilder.Entity<Ticket>().HasIndex(t => t.Status);
        modelBuilder.Entity<TicketComment>().HasIndex(c => c.TicketId);
    }
}

/// <summary>Design-time: the core migrations are made against the stand-in server.</summary>
internal sealed class CoreDesignTimeFactory : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<CoreDbContext>
{
    public CoreDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<CoreDbContext>().UseSqlServer("Server=.;Database=best_core;Trusted_Connection=True").Options);
}
