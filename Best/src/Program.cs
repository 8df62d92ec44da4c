/*
 * Starts the web application: it loads the brand overlay, moves data from the older folders, reads
 * the installer details, and builds the host with its branding, database, licensing and update
 * features. Edition checks on the configuration then decide, module by module, whether the module
 * is added or excluded. An excluded module still gets its disabled services or data registrations.
 * After Build, it ties company-settings refreshes to the sync events and maps Swagger and the
 * download endpoints. It then hands its start-up work to RunBestAsync: company defaults, a
 * financial year, demo seeding, key activation and the monthly backup.
 */
using Best;
using Best.Core.Hosting;
using Best.Core.Branding;
using Best.Core.Modules;
using Best.Core.Tenancy;
using Best.Data;
using Best.Licensing;
using Best.Modules;
using Best.Host;
using Contracting.Data;
using Contracting.Models;
using Contracting.Reports;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public class Program
{
    /// <summary>
    /// The order matters. Legacy data is moved before the install details are read from the same
    /// "Best" data folder, and the overlay is read before those details change it.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Brand and module colours, before the app is built.
        var overlay = BrandingOverlay.LoadDefault();

        // Brings data kept by older builds into this build's own folders.
        LegacyDataMigration.Run(
            dataFolder: "Best",
            legacyFolder: "TaltaNex");

        // The installer's details, read before the app is built.
        var installDetails = InstallDetails.LoadDefault(
            dataFolder: "Best");

        // Taken before the install details are applied, so the API keeps the
        // name of the brand this build was made under.
        var baseName = overlay.Name;
        // Like the base name, the domain is taken from the overlay before the install details are
        // applied, and every seed account e-mail below is built on it.
        var domain = SeedAccounts.Domain(overlay);
        // A blank or whitespace name gives "Best API"; a brand named Acme gives "Acme API". The
        // title names the Swagger document, and with " v1" added it labels the Swagger UI
        // endpoint.
        var apiTitle = string.IsNullOrWhiteSpace(baseName)
            ? "Best API"
            : baseName + " API";

        // From here on the install-adjusted overlay is used: by the report band, by WithOverlay,
        // by the warning check after Build, and by the client company defaults at start-up.
        overlay = installDetails.Apply(overlay);

        // Every report prints the client's banner image, with the brand colour
        // behind it.
        ClientBrand.BandImagePath = overlay.FilePath("brandband.png");
        // These are static settings, so they are set once, before the app exists, and every report
        // printed later reads the same values.
        ClientBrand.BandColor = overlay.BrandColor;

        // The fixed product settings are combined with the loaded overlay by WithOverlay. The
        // chain then adds the core database context, licensing (a product name, a fixed key string
        // and the entities that trial limits count), online updates and the Backup or Restore
        // admin link for SuperAdmin.
        var app = BestApp.Create(args, new AppBranding
        {
            Name = "Best",
            HelpUrl = BestEdition.HelpPageForThisBuild,
            DocumentsUrl = "documents",
            Tagline = "Project Management Consultancy System",
            LogoUrl = "images/brands/best/logo.svg",
            MarkUrl = "images/brands/best/mark.svg",
            Developer = "Jordan Miles",
            SupportPhone = "(00) 55501 23456",
            // Where this product keeps its data.
            DataFolder = "Best",
            LegacyDataFolder = "TaltaNex",
            DatabasePrefix = "best_",
            LegacyDatabasePrefix = "taltanex_",
            KeyRingName = "TaltaNex",
            ServiceName = "Best",
            HttpsCertificateSubject = "CN=best.local",
            // The roles this edition's staff get beyond SuperAdmin and Admin.
            ExtraRoles = !BestEdition.IsCollaborationEdition
                ? new[] { "SalesRepresentative", "Cashier" }
                : new[] { "SalesRepresentative", "Cashier", "Support" },
            // One account per edition role, on the product's own domain.
            SeedUsers = new[]
            {
                new SeedUser($"superadmin@{domain}", "SuperAdmin"),
                new SeedUser($"admin@{domain}", "Admin"),
                new SeedUser($"sales@{domain}", "SalesRepresentative"),
                new SeedUser($"cashier@{domain}", "Cashier")
            },
            OpenBrowserOnStart = true
        }.WithOverlay(overlay))
            .UseCoreDbContext<AppDbContext>()
            .UseLicensing("TaltaNex", "MFkwEwNNGrSLxs0FORWXLlHXtp4YPSnJKaBUAS+874rwROjveCtOZbj62vvIEoMfKnsJt1jSAmfz55TmsNQveHup/Nn9PAvTcMS8XfdF/IUjsuUrjsuhMMEvNc==", BestLicense.TrialCountedEntities)
            .UseOnlineUpdates()

            // Administration > Backup or Restore.
            .AddAdminLink(new AdminLink(
                "Backup or Restore", "database", "folder",
                "SuperAdmin", null));

        // Everything registered on this builder's services before Build is placed in the one
        // container the built app resolves from.
        var builder = app.Builder;
        // A server install syncs its local copy to head office; registered only
        // when the settings switch it on.
        if (BestEdition.HasServerBackup(builder.Configuration)
            && !BestDatabase.IsTenancy(builder.Configuration)
            && !BestDatabase.IsSingle(builder.Configuration))
        {
            // Only modules this edition keeps are synced.
            var syncSources = new List<Best.Core.Tenancy.SyncSource>();
            // A sync source is built only for a module this edition has, each with its own
            // connection name and database name.
            if (BestEdition.HasContracting(builder.Configuration))
                syncSources.Add(new Best.Core.Tenancy.SyncSource(
                    "contracting",
                    BestDatabase.Connection(builder.Configuration, "ContractingConnection", "Contracting")));
            if (BestEdition.HasHumanResource(builder.Configuration))
                syncSources.Add(new Best.Core.Tenancy.SyncSource(
                    "hr",
                    BestDatabase.Connection(builder.Configuration, "HumanResourceConnection", "HumanResource")));

            // With server backup on but neither module present, nothing is synced and no
            // local-safety service is registered.
            if (syncSources.Count > 0)
            {
                app.UseServerSync(syncSources);

                // The local-safety service exists only together with server sync.
                builder.Services.AddSingleton<Best.Core.Tenancy.ISyncLocalSafety, ServerSyncLocalSafety>();
            }
        }
        // The flag is read once and reused below: for the module choice, the accounting module,
        // the API mapping and the start-up step that migrates the company database.
        var hasContracting = BestEdition.HasContracting(builder.Configuration);
        // The feature flag is registered in both cases, so consumers can resolve it and check
        // whether the module is on.
        builder.Services.AddSingleton(new Contracting.ContractingFeature(hasContracting));
        if (hasContracting)
            app.AddModule<ContractingModule>();
        else
        {
            // Without the module, its data registrations are still made and the module itself is
            // excluded.
            ContractingModule.RegisterData(builder.Services, builder.Configuration);
            app.ExcludeModule("Contracting");
            // The company profile page stays available without the module.
            app.AddAdminLink(ContractingModule.CompanySetupAdminLink);
        }
        // The HR module is told whether accounting is present; Point of Sale and Education are
        // told about accounting and HR in the same way.
        if (BestEdition.HasHumanResource(builder.Configuration))
            app.AddModule(new HumanResourceModule(BestEdition.HasAccounting(builder.Configuration)));
        else
        {
            HumanResource.HumanResourceServices.AddHumanResourceDisabled(builder.Services);
            app.ExcludeModule("HumanResource");
        }
        if (BestEdition.HasPointOfSale(builder.Configuration))
            app.AddModule(new PointOfSaleModule(
                BestEdition.HasAccounting(builder.Configuration),
                BestEdition.HasHumanResource(builder.Configuration)));
        else
        {
            PointOfSaleServices.AddPointOfSaleDisabled(builder.Services);
            app.ExcludeModule("PointOfSale");
        }
        // The receivables home card is registered in every build.
        builder.Services.AddScoped<Best.Receivables.ReceivablesOverview>();

        if (BestEdition.HasEducation(builder.Configuration))
            app.AddModule(new EducationModule(
                BestEdition.HasAccounting(builder.Configuration),
                BestEdition.HasHumanResource(builder.Configuration)));
        else
        {
            EducationServices.AddEducationDisabled(builder.Services);
            app.ExcludeModule("Education");
        }
        // The accounting module receives the contracting flag, and the Financial Years link is
        // added only when the books are present.
        if (BestEdition.HasAccounting(builder.Configuration))
        {
            app.AddModule(new AccountingModule(hasContracting));
            // The financial years console comes only with the books.
            app.AddAdminLink(new AdminLink("Financial Years", "manage-financial-years", "report",
                "SuperAdmin",
                "The years the books are kept in: create one, pick the current year, close it, lock a period, carry balances forward."));
        }
        else
        {
            Accounting.AccountingServices.AddAccountingDisabled(builder.Services);
            app.ExcludeModule("Accounting");
        }
        // Collaboration brings its API service and a meeting-link source; otherwise the module is
        // excluded and its API endpoints are not mapped, since the same flag goes to MapBestApi.
        var hasCollaboration = BestEdition.HasCollaboration(builder.Configuration);
        if (hasCollaboration)
        {
            app.AddCollaboration();
            builder.Services.AddScoped<Best.Api.CollaborationApiService>();
            builder.Services.AddSingleton<Best.Core.Collaboration.IMeetingLinkSource, ProjectMeetingLinkSource>();
        }
        else
        {
            app.ExcludeModule("Collaboration");
        }
        // Demo requests have no excluded branch; when they are off, nothing is registered for
        // them.
        if (BestEdition.OffersDemoRequests(builder.Configuration))
        {
            app.AddDemoRequests();
            // A signed-in customer's company fills in their own request.
            builder.Services.AddSingleton<Best.Core.DemoRequests.IDemoRequestPrefill, CompanyDemoRequestPrefill>();
        }
        builder.Services.AddDevExpressServerSideBlazorReportViewer();
        // This service is used both by the backup download endpoint and by the monthly backup at
        // start-up.
        builder.Services.AddScoped<DatabaseBackupService>();
        // Identity's e-mail (the password reset link): the mail stand-in writes each message to the data folder's Mail.
        builder.Services.AddSingleton<IEmailSender<Best.Core.Models.ApplicationUser>>(
            new Best.Email.MailFolderSender<Best.Core.Models.ApplicationUser>(AppDataPaths.Combine("Best", "Mail")));
        Best.Printing.PrintingServices.AddDirectPrinting(builder.Services);
        // The HTTP API, described by Swagger.
        builder.Services.AddEndpointsApiExplorer();
        // The Swagger document describes cookie sign-in: the scheme is defined here and then
        // required on every operation.
        builder.Services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
            {
                Title = apiTitle,
                Version = "v1",
                Description =
                    "Contracting data over HTTP: suppliers, customers, projects, "
                    + "proposals, invoices, receipts, expenses and purchase bills. "
                    + "Sign in with POST /api/v1/auth/login (a cookie session, like "
                    + "the web pages) and send the cookie with every call. Business "
                    + "endpoints need the Super Admin or Admin role."
            });
            // The cookie name is the default ASP.NET Core Identity application cookie, which the
            // login endpoint sets.
            options.AddSecurityDefinition("cookie", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
            {
                Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                In = Microsoft.OpenApi.Models.ParameterLocation.Cookie,
                Name = ".AspNetCore.Identity.Application",
                Description = "The sign-in cookie, set by POST /api/v1/auth/login."
            });
            // The requirement refers to the scheme by the Id "cookie", which must match the name
            // given to AddSecurityDefinition above, or it points at no scheme.
            options.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
            {
                {
                    new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                    {
                        // An empty scope list is given because a cookie scheme carries no scopes.
                        Reference = new Microsoft.OpenApi.Models.OpenApiReference
                        {
                            Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                            Id = "cookie"
                        }
                    },
                    Array.Empty<string>()
                }
            });
        });
        // The contracting API service is always registered. The HR and accounting services are
        // registered only with their modules, and the same flags are passed to MapBestApi.
        builder.Services.AddScoped<Best.Api.ApiCallContext>();
        builder.Services.AddScoped<Best.Api.ContractingApiService>();
        var hasHumanResource = BestEdition.HasHumanResource(builder.Configuration);
        if (hasHumanResource)
            builder.Services.AddScoped<Best.Api.HumanResourceApiService>();
        var hasAccounting = BestEdition.HasAccounting(builder.Configuration);
        if (hasAccounting)
            builder.Services.AddScoped<Best.Api.AccountingApiService>();

        // The help assistant answers from the documents the Documents page
        // lists; SuperAdmin-only documents stay with that role.
        app.AddHelpAssistant(new Best.Core.Help.HelpAssistantOptions
        {
            DocumentsFolder = Best.Components.Pages.DocumentsPage.Folder,
            Documents = Best.Components.Pages.DocumentsPage.ForModules(BestEdition.IsContractingOnly(builder.Configuration))
                .Select(d => new Best.Core.Help.HelpDocument(
                    d.File, d.Title, d.SuperAdminOnly ? "SuperAdmin" : null))
                .ToList(),
            SuggestedQuestions = BestEdition.HelpQuestions(builder.Configuration),
        });

        // The app is built with App as its root component; after this, services can be resolved
        // but no more can be registered.
        var webapp = app.Build<Best.Components.App>();

        // GetService returns null when server sync is not registered, so the pattern match skips
        // the hook. When it is registered, each applied sync, and each restored copy, clears the
        // cached company settings.
        if (webapp.Services.GetService<ServerSyncApplier>() is { } serverApplier)
            serverApplier.Applied += CompanySettings.Invalidate;

        // Once a copy has been restored, the company details are read again.
        if (webapp.Services.GetService<ServerSyncClient>() is { } clientConnection)
            clientConnection.Restored += CompanySettings.Invalidate;

        // Problems found while loading the overlay and the install details are reported here,
        // because the app's logger exists only after Build.
        if (overlay.Problem != null)
            webapp.Logger.LogWarning("Ignoring the customer branding file: {Problem}", overlay.Problem);
        if (installDetails.Problem != null)
            webapp.Logger.LogWarning("Ignoring the installer details file: {Problem}", installDetails.Problem);

        // Report templates get their user copies before the app runs, logging under the
        // "ReportTemplates" category.
        ReportTemplates.EnsureUserCopies(webapp.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ReportTemplates"));

        // The Swagger JSON and UI are served in every environment except the one named "Hosting".
        if (!webapp.Environment.IsEnvironment("Hosting"))
        {
            webapp.UseSwagger();
            webapp.UseSwaggerUI(options =>
                options.SwaggerEndpoint("/swagger/v1/swagger.json", apiTitle + " v1"));
        }

        Best.Api.ContractingApiEndpoints.MapBestApi(
            webapp, hasContracting, hasHumanResource, hasAccounting, hasCollaboration);

        // With contracting off, the switched-off handling is attached to the pipeline instead of
        // the contracting endpoints.
        if (!hasContracting)
            Best.Modules.ContractingSwitch.UseContractingSwitchedOff(webapp);

        // The from and to dates come from the query string. The file name formats both as
        // yyyy-MM-dd, so a request gives "auditor-extract-<from>-to-<to>.xlsx".
        if (hasContracting)
        {
            // The auditor extract workbook for the chosen dates. Super Admin or
            // Admin only.
            webapp.MapGet("/contracting/auditor-extract/workbook",
                async (DateTime from, DateTime to, IDbContextFactory<ContractingDbContext> dbFactory) =>
                {
                    // Each request creates its own context from the factory, and the context is
                    // disposed when the handler ends.
                    await using var context = await dbFactory.CreateDbContextAsync();
                    var data = await AuditorExtract.LoadAsync(context, from, to);
                    var workbook = AuditorWorkbook.Build(data);
                    var fileName = $"auditor-extract-{from:yyyy-MM-dd}-to-{to:yyyy-MM-dd}.xlsx";
                    const string contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    return Results.File(workbook, contentType, fileName);
                }).RequireAuthorization(policy => policy.RequireRole("SuperAdmin", "Admin"));

            // The same window's purchase-bill scans, as one .zip.
            webapp.MapGet("/contracting/auditor-extract/scans",
                async (DateTime from, DateTime to, IDbContextFactory<ContractingDbContext> dbFactory, Best.Data.PurchaseBillDocumentStore store) =>
                {
                    await using var context = await dbFactory.CreateDbContextAsync();
                    var data = await AuditorExtract.LoadAsync(context, from, to);
                    // The scans endpoint loads the same extract as the workbook for the same
                    // window, then zips the bill scans it refers to.
                    var archive = await AuditorScans.BuildZipAsync(data, store);
                    var fileName = $"purchase-bill-scans-{from:yyyy-MM-dd}-to-{to:yyyy-MM-dd}.zip";
                    const string contentType = "application/zip";
                    return Results.File(archive, contentType, fileName);
                }).RequireAuthorization(policy => policy.RequireRole("SuperAdmin", "Admin"));

            // Serves one stored purchase-bill document inline.
            webapp.MapGet("/contracting/purchase-bills/{id:int}/document",
                async (int id, IDbContextFactory<ContractingDbContext> dbFactory, Best.Data.PurchaseBillDocumentStore store) =>
                {
                    await using var context = await dbFactory.CreateDbContextAsync();
                    var bill = await context.PurchaseBills
                        .AsNoTracking()
                        .FirstOrDefaultAsync(b => b.Id == id);

                    // An unknown id, or a bill without a stored document, gives 404.
                    if (bill?.HasDocument != true)
                        return Results.NotFound();

                    // A bill marked as having a document can still give 404 when the store returns
                    // no stream.
                    var stream = store.Open(bill);
                    if (stream == null)
                        return Results.NotFound();

                    // No download name is passed, so the file is served inline; a missing content
                    // type falls back to application/octet-stream.
                    return Results.File(stream, bill.DocumentContentType ?? "application/octet-stream");
                }).RequireAuthorization(policy => policy.RequireRole("SuperAdmin", "Admin"));
        }

        // Super Admin only: downloads a prepared database backup.
        webapp.MapGet("/api/database-backups/{fileName}",
            async (string fileName, DatabaseBackupService backupService) =>
            {
                // The download name is only the last path segment of the route value.
                var (content, contentType) = await backupService.ReadBackupFileAsync(fileName);
                return Results.File(content, contentType, System.IO.Path.GetFileName(fileName));
            }).RequireAuthorization(policy => policy.RequireRole("SuperAdmin"));

        // Tenancy decides which start-up steps run: client defaults versus a tenant seed reset,
        // the demo tenant check, and key activation with the monthly backup.
        var tenancyOn = BestDatabase.IsTenancy(builder.Configuration);
        // RunBestAsync is given a callback that receives the app's services. The steps in it run
        // in order: company database migration, financial year, company details, demo seeding,
        // then the license key and the monthly backup.
        await webapp.RunBestAsync(async services =>
        {
            if (!hasContracting)
                await ContractingSwitch.MigrateCompanyDatabaseAsync(services);

            if (BestEdition.HasAccounting(builder.Configuration))
            {
                // Makes sure there is a financial year to work in.
                await services.GetRequiredService<Accounting.Services.DefaultYearBootstrap>().EnsureAsync();
            }

            // This client's own company details, or in tenancy the seeded
            // profile cleared for the current tenant.
            if (!tenancyOn)
                await CompanySettings.ApplyClientDefaultsAsync(
                    services.GetRequiredService<IDbContextFactory<ContractingDbContext>>(), overlay.Company);
            else if (TenantContext.Current is { } tenant)
                await CompanySettings.ClearSeedForTenantAsync(
                    services.GetRequiredService<IDbContextFactory<ContractingDbContext>>(), tenant);

            // Demo seeding: only when asked for.
            if (builder.Configuration.GetValue<bool>("Demo:SeedOnStart"))
            {
                // Outside tenancy, seeding runs whenever Demo:SeedOnStart is true; in tenancy it
                // runs only for the tenant whose code is "demo".
                if (!tenancyOn || TenantContext.Current?.Code == "demo")
                {
                    // Each demo step has its own try, so a failure moving the accounts still lets
                    // data seeding run. Either failure is logged under "Demo" and start-up goes
                    // on.
                    try
                    {
                        await ActivatorUtilities.CreateInstance<Best.Demo.DemoAccounts>(services)
                            .RunIfDemoAsync(builder.Configuration);
                    }
                    catch (Exception exception)
                    {
                        services.GetRequiredService<ILoggerFactory>()
                            .CreateLogger("Demo")
                            .LogError(exception, "Moving the demo accounts to the Best domain failed");
                    }
                    try
                    {
                        await ActivatorUtilities.CreateInstance<Best.Demo.DemoDataSeeder>(services)
                            .SeedIfEmptyAsync();
                    }
                    catch (Exception exception)
                    {
                        services.GetRequiredService<ILoggerFactory>()
                            .CreateLogger("Demo")
                            .LogError(exception, "Seeding the demo data failed");
                    }
                }
            }

            // A single-company install activates its product key and keeps its
            // monthly backup.
            if (!tenancyOn)
            {
                // GetService may return null here, and the result is passed to ActivateKeyAsync as
                // it is.
                var licenseService = services.GetService<LicenseService>();

                await installDetails.ActivateKeyAsync(
                    licenseService,
                    services.GetRequiredService<ILoggerFactory>().CreateLogger("InstallDetails"));

                // The monthly backup runs after key activation, and only for a single-company
                // install.
                await services.GetRequiredService<DatabaseBackupService>().EnsureMonthlyBackupAsync();
            }
        });
    }
}
