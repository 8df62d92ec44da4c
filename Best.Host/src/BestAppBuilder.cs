using Microsoft.AspNetCore.Hosting;
using Best.Core.Branding;
using Best.Core.Campaigns;
using Best.Core.Collaboration;
using Best.Core.Data;
using Best.Core.DemoRequests;
using Best.Core.Help;
using Best.Core.Models;
using Best.Core.Modules;
using Best.Core.Security;
using Best.Core.Tenancy;
using Best.Core.BusinessRules;
using Best.Host;
using Best.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Best.Core.Hosting;

/// <summary>
/// Puts an application built on Best together: its core database and sign-in, licensing, modules
/// and the rest, then <see cref="Build{TRoot}"/> registers what the start-up and the pages use and
/// builds the web application. It sits beside the host (not in Best.Core) because it registers the
/// host's own <see cref="HostState"/> and core-context factory.
/// </summary>
public sealed class BestAppBuilder(WebApplicationBuilder builder, AppBranding branding)
{
    public WebApplicationBuilder Builder { get; } = builder;

    public AppBranding Branding { get; } = branding;

    public SqlServerRewrite SqlServer { get; init; } = SqlServerRewrite.None;

    public DatabaseNameFallback DatabaseNames { get; init; } = DatabaseNameFallback.None;

    private readonly List<IAppModule> modules = [];
    private readonly List<AdminLink> adminLinks = [];
    private readonly HashSet<string> excluded = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<System.Reflection.Assembly> pageAssemblies = [];

    private IServiceCollection Services => Builder.Services;

    /// <summary>
    /// The application's core context (<typeparamref name="TDb"/>, on DefaultConnection; each tenant's
    /// "core" schema under tenancy), served also as <see cref="CoreDbContext"/>, with the sign-in
    /// accounts kept in it: three wrong passwords lock an account for five minutes.
    /// </summary>
    public BestAppBuilder UseCoreDbContext<TDb>() where TDb : CoreDbContext
    {
        var connection = Builder.Configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection is not set.");
        if (TenancyOptions.From(Builder.Configuration).Enabled)
            Services.AddSingleton<IDbContextFactory<TDb>>(new TenantDbContextFactory<TDb>("core",
                schema => TenantDbOptions.InSchema<TDb>(connection, schema),
                options => (TDb)Activator.CreateInstance(typeof(TDb), options)!));
        else
            Services.AddDbContextFactory<TDb>(options => options.UseSqlServer(connection));
        Services.TryAddScoped(sp => sp.GetRequiredService<IDbContextFactory<TDb>>().CreateDbContext());
        if (typeof(TDb) != typeof(CoreDbContext))
            Services.AddSingleton<IDbContextFactory<CoreDbContext>, DerivedCoreDbContextFactory<TDb>>();

        Services.AddIdentity<ApplicationUser, IdentityRole>(options =>
            {
                options.Lockout.MaxFailedAccessAttempts = 3;
                options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(5);
                options.User.RequireUniqueEmail = true;
            })
            .AddEntityFrameworkStores<TDb>()
            .AddDefaultTokenProviders();
        Services.ConfigureApplicationCookie(options =>
        {
            options.LoginPath = "/account/login";
            options.AccessDeniedPath = "/account/access-denied";
            // The API answers 401/403 rather than sending a caller to the sign-in page.
            options.Events.OnRedirectToLogin = context => Answer(context, StatusCodes.Status401Unauthorized);
            options.Events.OnRedirectToAccessDenied = context => Answer(context, StatusCodes.Status403Forbidden);
        });
        return this;
    }

    private static Task Answer(Microsoft.AspNetCore.Authentication.RedirectContext<Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationOptions> context, int status)
    {
        if (context.Request.Path.StartsWithSegments("/api")) context.Response.StatusCode = status;
        else context.Response.Redirect(context.RedirectUri);
        return Task.CompletedTask;
    }

    /// <summary>The licence check: keys verified against the product's public key, and the trial counted on the given entities.</summary>
    public BestAppBuilder UseLicensing(string productCode, string publicKey, IReadOnlyList<Type> trialCountedEntities)
    {
        Services.AddSingleton(new LicenseService(productCode, publicKey, trialCountedEntities, AppDataPaths.Root(Branding.DataFolderName)));
        return this;
    }

    /// <summary>Looks for newer versions on the update feed the settings name.</summary>
    public BestAppBuilder UseOnlineUpdates()
    {
        Services.AddHttpClient();
        Services.AddHostedService<OnlineUpdates>();
        return this;
    }

    public BestAppBuilder AddAdminLink(AdminLink link)
    {
        adminLinks.Add(link);
        return this;
    }

    /// <summary>Syncs these module databases with head office (the local safety steps are registered beside it).</summary>
    public BestAppBuilder UseServerSync(IReadOnlyList<SyncSource> sources)
    {
        Services.AddSingleton(sp => new ServerSyncClient(sources, sp.GetRequiredService<ISyncLocalSafety>()));
        Services.AddSingleton<ServerSyncApplier>();
        return this;
    }

    public BestAppBuilder AddModule<TModule>() where TModule : IAppModule, new() => AddModule(new TModule());

    public BestAppBuilder AddModule(IAppModule module)
    {
        modules.Add(module);
        return this;
    }

    /// <summary>Leaves the module out of this build, whatever the Modules table holds for it.</summary>
    public BestAppBuilder ExcludeModule(string key)
    {
        excluded.Add(key);
        return this;
    }

    public BestAppBuilder AddCollaboration() => AddModule(new CollaborationModule());

    /// <summary>The demo request form, on the Administration menu (its page is in Best.Core).</summary>
    public BestAppBuilder AddDemoRequests()
    {
        Services.AddScoped<DemoRequestService>();
        adminLinks.Add(DemoRequestService.Link);
        pageAssemblies.Add(typeof(DemoRequestService).Assembly);
        return this;
    }

    public BestAppBuilder AddHelpAssistant(HelpAssistantOptions options)
    {
        Services.AddHelpAssistant(options);
        return this;
    }

    /// <summary>
    /// Configures the modules, registers what the start-up and the pages resolve, builds the web
    /// application and maps its pipeline: tenant, static files, sign-in, the modules' endpoints and
    /// the Razor components of <typeparamref name="TRoot"/> (interactive on the server).
    /// </summary>
    public WebApplication Build<TRoot>()
    {
        var configuration = Builder.Configuration;
        var kept = modules.Where(m => !excluded.Contains(m.Key)).ToList();
        foreach (var module in kept) module.ConfigureServices(Services, configuration);

        var tenancy = TenancyOptions.From(configuration);
        Services.AddSingleton(new ModuleRegistry(kept, adminLinks));
        Services.AddSingleton(Branding);
        Services.AddSingleton(new HostState(Branding) { SqlServer = SqlServer, DatabaseNames = DatabaseNames });
        Services.AddSingleton(tenancy);
        Services.TryAddSingleton(TimeProvider.System);
        if (tenancy.Enabled)
        {
            Services.AddSingleton<TenantDirectory>();
            Services.AddSingleton<TenantSchemaPreparer>();
            Services.AddSingleton<TenantProvisioningService>();
        }
        Services.AddSingleton<PageAccessService>();
        Services.AddSingleton<ModuleCache>();
        Services.AddSingleton<ServiceNotices>();
        Services.AddSingleton<CampaignOfferService>();
        Services.AddSingleton<SignInAddressGuard>();
        Services.AddSingleton<UserPreferencesCache>();
        Services.AddSingleton<UserGridSettings>();
        Services.AddSingleton<BusinessRuleService>();
        Services.AddScoped<AppFormatSettingsService>();
        Services.AddScoped<UserPasswordResetService>();

        Services.AddSingleton<IAuthorizationHandler, PageAccessHandler>();
        Services.AddAuthorizationBuilder()
            .AddPolicy(PageAccessService.PolicyName, policy => policy.RequireAuthenticatedUser().AddRequirements(new PageAccessRequirement()));
        Services.AddCascadingAuthenticationState();
        Services.AddRazorComponents().AddInteractiveServerComponents();
        Services.AddResponseCompression();
        Services.AddDataProtection()
            .SetApplicationName(Branding.KeyRingName ?? Branding.Name)
            .PersistKeysToFileSystem(new DirectoryInfo(AppDataPaths.Combine(Branding.DataFolderName, "keys")));
        Builder.Host.UseWindowsService(options => options.ServiceName = Branding.ServiceName ?? Branding.Name);

        // Run from a build (not a published folder), the pages' files stay where the build's manifest
        // names them: wwwroot, the libraries' _content and the framework's script.
        Builder.WebHost.UseStaticWebAssets();
        var app = Builder.Build();
        if (tenancy.Enabled) app.UseTenantResolution();
        app.UseWhen(context => StaticAssets.IsCompressible(context.Request.Path), branch => branch.UseResponseCompression());
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = file =>
            {
                if (StaticAssets.CacheFor(file.Context.Request.Path) is { } age)
                    file.Context.Response.Headers.CacheControl = $"public,max-age={(int)age.TotalSeconds}";
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        foreach (var module in kept) module.MapEndpoints(app);
        // Best.Core is routed for Collaboration and for the demo request form: each one's pages match only when it is added.
        var off = new List<string?>();
        if (!kept.Any(m => m is CollaborationModule)) off.Add(typeof(Best.Core.Components.Pages.Collaboration.Chat).Namespace);
        if (!adminLinks.Contains(DemoRequestService.Link)) off.Add(typeof(DemoRequestService).Namespace);
        app.MapRazorComponents<TRoot>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(kept.Select(m => m.GetType().Assembly).Concat(pageAssemblies).Where(a => a != typeof(TRoot).Assembly).Distinct().ToArray())
            .Add(page => { if (page.Metadata.OfType<Microsoft.AspNetCore.Components.Endpoints.ComponentTypeMetadata>().Any(c => off.Contains(c.Type.Namespace))) page.Metadata.Add(new Microsoft.AspNetCore.Routing.SuppressMatchingMetadata()); });
        return app;
    }
}
