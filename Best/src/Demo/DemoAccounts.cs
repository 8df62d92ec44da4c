using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Core.Models;
using Contracting.Data;
using HumanResource.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Best.Demo;

/// <summary>
/// Moves the demo's sign-on names off the seed's @best.local / @taltanex.local
/// addresses.  Login takes an e-mail address as written, so the accounts, the
/// 'by' stamps and the Users ledger are rewritten to match.
/// </summary>
public sealed class DemoAccounts(IServiceProvider services,
                                 ILogger<DemoAccounts> logger)
{
    /// <summary>Domains the seed wrote.</summary>
    public static IReadOnlyList<string> OldDomains { get; } = ["best.local", "taltanex.local"];

    /// <summary>Runs the rename and the rewrites when <c>Demo:SeedOnStart</c> is
    /// set.</summary>
    public async Task RunIfDemoAsync(IConfiguration configuration,
                                     CancellationToken cancellationToken = default)
    {
        if (!configuration.GetValue<bool>("Demo:SeedOnStart"))
        {
            return;
        }

        // The rename runs first, but the stamp rewrite does not depend on its result. Stamps are
        // rewritten even for accounts whose rename was skipped or failed.
        await RenameAccountsAsync(cancellationToken);
        await RewriteStampsAsync(cancellationToken);
    }

    /// <summary>Renames every account on an old domain to "@rennedor.example".
    /// A rename that lands on an address another account already holds is
    /// skipped; a failed Identity update is logged, never thrown.</summary>
    /// <returns>The number of renames that succeeded.</returns>
    public async Task<int> RenameAccountsAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = services.CreateAsyncScope();
        var users = scope.ServiceProvider.GetService<UserManager<ApplicationUser>>();
        // Without Identity registered there is nothing to rename.
        if (users is null)
        {
            return 0;
        }

        var renamed = 0;
        foreach (var domain in OldDomains)
        {
            // The suffix goes through the same normalizer as NormalizedEmail, so the EndsWith
            // compares like with like, whatever case the seed used.
            var suffix = users.NormalizeEmail('@' + domain);
            var accounts = await users.Users
                .Where(u => u.NormalizedEmail != null && u.NormalizedEmail.EndsWith(suffix))
                .ToListAsync(cancellationToken);
            foreach (var user in accounts.OrderBy(u => u.Email, StringComparer.OrdinalIgnoreCase))
            {
                var oldEmail = user.Email!;
                var newEmail = oldEmail[..oldEmail.LastIndexOf('@')] + "@rennedor.example";
                // The target is checked both as an e-mail and as a user name, because a user name
                // may equal an address.
                if (await users.FindByEmailAsync(newEmail) is not null
                    || await users.FindByNameAsync(newEmail) is not null)
                {
                    continue;
                }

                user.Email = newEmail;
                // The user name follows only when it was the old address, so user names chosen
                // separately are left as they are.
                if (string.Equals(user.UserName, oldEmail, StringComparison.OrdinalIgnoreCase))
                {
                    user.UserName = newEmail;
                }

                // A failed update leaves this account on its old address and the loop moves on to
                // the next one.
                var result = await users.UpdateAsync(user);
                if (result.Succeeded)
                {
                    renamed++;
                    logger.LogInformation("Demo: account {Old} renamed to {New}.", oldEmail, newEmail);
                }
                else
                {
                    logger.LogWarning("Demo: account {Old} could not be renamed: {Errors}",
                        oldEmail, string.Join(", ", result.Errors.Select(e => e.Description)));
                }
            }
        }

        return renamed;
    }

    /// <summary>Rewrites every 'by' / UserName stamp carrying an old domain to
    /// "@rennedor.example" in the core, Contracting, Human Resource and
    /// Accounting registry databases and in every financial year's books.
    /// A database that cannot be rewritten is logged and skipped.</summary>
    public async Task<int> RewriteStampsAsync(CancellationToken cancellationToken = default)
    {
        var total = 0;

        // Each database is rewritten in its own context, and a failure returns 0 for it, so the
        // later databases still run.
        total += await RewriteAsync<Best.Core.Data.CoreDbContext>("core", cancellationToken);
        total += await RewriteAsync<ContractingDbContext>("Contracting", cancellationToken);
        total += await RewriteAsync<HumanResourceDbContext>("Human Resource", cancellationToken);
        total += await RewriteAsync<AccountingRegistryDbContext>("Accounting registry", cancellationToken);

        // Each year's books.  A failure stays in its year's pass, so the other
        // years' stamps are still rewritten.
        var accountingYears = services.GetService<FinancialYearService>();
        if (accountingYears is not null)
        {
            var yearContext = services.GetService<IFinancialYearContext>();
            if (yearContext is not null)
            {
                foreach (var year in await accountingYears.ListAsync(true, cancellationToken))
                {
                    try
                    {
                        await using var books = await yearContext.CreateDbContextForAsync(year, cancellationToken);
                        total += await RewriteStampsAsync(books, logger, cancellationToken);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        logger.LogWarning(exception, "Demo: the {Year} books' stamps were not rewritten.", year.Name);
                    }
                }
            }
        }

        // The summary is logged only when some row changed, so a repeat run with nothing left to
        // rewrite stays quiet.
        if (total > 0)
        {
            logger.LogInformation("Demo: {Rows} 'by' stamps rewritten to @{Domain}.", total, "rennedor.example");
        }

        return total;
    }

    private async Task<int> RewriteAsync<TContext>(string name, CancellationToken cancellationToken)
        where TContext : DbContext
    {
        var factory = services.GetService<IDbContextFactory<TContext>>();
        if (factory is null)
        {
            return 0;
        }

        try
        {
            await using var context = await factory.CreateDbContextAsync(cancellationToken);
            return await RewriteStampsAsync(context, logger, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Demo: the {Database} database's stamps were not rewritten.", name);
            return 0;
        }
    }

    /// <summary>The string columns of the model's tables (AspNet* tables
    /// excepted) whose name ends in "By" or is "UserName".</summary>
    public static IReadOnlyList<(string Schema, string Table, string Column)> StampColumns(DbContext context)
        => [.. context.Model.GetRelationalModel().Tables
                .Where(table => !table.Name.StartsWith("AspNet", StringComparison.Ordinal))
                .SelectMany(table => table.Columns
                    .Where(column => column.ProviderClrType == typeof(string)
                        && (column.Name.EndsWith("By", StringComparison.Ordinal) || column.Name == "UserName"))
                    .Select(column => (table.Schema, table.Name, column.Name)))
                .Distinct()];

    /// <summary>Issues one statement per stamp column, with the identifiers
    /// delimited by the provider; a statement that fails is skipped.</summary>
    public static async Task<int> RewriteStampsAsync(DbContext context, ILogger logger,
                                                     CancellationToken cancellationToken = default)
    {
        // Providers that are not relational cannot run SQL, so they report no changes.
        if (!context.Database.IsRelational())
        {
            return 0;
        }

        var sql = context.GetService<ISqlGenerationHelper>();
        const string target = "@rennedor.example";
        var changed = 0;

        foreach (var (schema, table, column) in StampColumns(context))
        {
            var identifier = sql.DelimitIdentifier(table, schema);
            var column_ = sql.DelimitIdentifier(column);
            var statement =
                $"UPDATE {identifier} SET {column_} = REPLACE(REPLACE({column_}, {{0}}, {{2}}), {{1}}, {{2}}) " +
                $"WHERE {column_} LIKE {{3}} OR {column_} LIKE {{4}}";

            try
            {
                // The domains and the target are passed as parameters {0} to {4}; only the
                // identifiers are spliced into the text. The result is the provider's count of
                // affected rows.
                changed += await context.Database.ExecuteSqlRawAsync(statement,
                    ["@" + OldDomains[0], "@" + OldDomains[1], target, "%@" + OldDomains[0], "%@" + OldDomains[1]],
                    cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failing column is skipped so the remaining columns of this database are still
                // rewritten.
                logger.LogDebug(exception, "Demo: {Table}.{Column} skipped.", identifier, column_);
            }
        }

        return changed;
    }
}
