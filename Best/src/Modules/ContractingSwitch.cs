using System;
using System.Linq;
using System.Threading.Tasks;
using Contracting.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Modules;

/// <summary>
/// Turns contracting off: a visit to a contracting page is sent to the not-found page, and the contracting APIs
/// answer 404.
/// </summary>
public static class ContractingSwitch
{
    /// <summary>Where a visit to a switched-off page is sent - the site's own not-found page.</summary>
    public const string NotFoundPath = "/not-found";

    /// <summary>A request path's contracting - a page or an API; company setup is contracting's own switch, kept on.</summary>
    public static bool IsContractingPath(string? path)
    {
        // A null, empty or blank path is never contracting's, so the root page and bare requests
        // pass through.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Trimming slashes and putting one back makes "api/v1/x/" and "/api/v1/x" compare alike;
        // "/contracting//" becomes "/contracting".
        path = "/" + path.Trim('/');
        // Company setup is tested before the /contracting root, since that root would otherwise
        // swallow it.
        if (Under(path, "/contracting/company-setup"))
        {
            return false;
        }

        if (Under(path, "/contracting") || OtherRoots.Any(root => Under(path, root)))
        {
            return true;
        }

        // The rest of /api/v1 is contracting's, bar the auth, company and rules routes.
        return Under(path, "/api/v1")
            && !Under(path, "/api/v1/auth")
            && !Under(path, "/api/v1/company")
            && !Under(path, "/api/v1/rules")
            && !path.Equals("/api/v1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The trailing slash keeps "/contractingx" from counting as under "/contracting"; the
    /// comparison ignores case.
    /// </summary>
    private static bool Under(string path, string root)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

    // The contracting pages that live outside /contracting/.
    private static readonly string[] OtherRoots = { "/reports/day-book", "/reports/project-profit" };

    /// <summary>
    /// Sends a browser visit to a switched-off page to the not-found page, rather than answering 404. An API visit,
    /// or any request that is not a GET asking for HTML, gets the 404.
    /// </summary>
    public static IApplicationBuilder UseContractingSwitchedOff(this IApplicationBuilder app)
        => app.Use(async (HttpContext context, RequestDelegate next) =>
        {
            // Requests off contracting's paths go on down the pipeline untouched.
            if (!IsContractingPath(context.Request.Path.Value))
            {
                await next(context);
                return;
            }

            // Only a GET that is not under /api and whose Accept header names text/html is
            // redirected; a fetch or form post gets the bare 404 instead.
            if (HttpMethods.IsGet(context.Request.Method) && !context.Request.Path.StartsWithSegments("/api")
                && context.Request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase))
            {
                // Redirect sets 302, so the browser lands on the site's own not-found page.
                context.Response.Redirect(NotFoundPath);
                return;
            }

            // Nothing calls next here, so the contracting endpoint never runs and the response
            // ends with an empty 404.
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        });

    /// <summary>
    /// Migrates the contracting database to its latest migration, so the tables its pages read exist.
    /// </summary>
    public static async Task MigrateCompanyDatabaseAsync(IServiceProvider services)
    {
        // The context comes from the registered factory, so this throws if no contracting factory
        // was registered.
        await using ContractingDbContext context = await services.GetRequiredService<IDbContextFactory<ContractingDbContext>>()
            .CreateDbContextAsync();
        // This applies any pending migrations, creating the database first if it is missing; with
        // none pending it changes nothing.
        await context.Database.MigrateAsync();
    }
}
