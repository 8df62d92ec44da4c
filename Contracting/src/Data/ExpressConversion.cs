using System.Linq.Expressions;
using Best.Core.Entry;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data;

/// <summary>
/// Turning an express estimate into a job. For a small office
/// that only ever does quick estimates this is normally the whole life it
/// has. On success the customer, a
/// project and the receipts already on the estimate all live, and the
/// estimate now marks the project it became. The printed form the customer
/// signed does not change.
///
/// On failure the estimate is untouched, so the operator
/// can look at what went wrong and press again.
/// </summary>
public static class ExpressConversion
{
    /// <summary>
    /// Express estimates still waiting to become a job - what the project
    /// list's convert action lists, so nothing sits forgotten.
    /// </summary>
    public static async Task<List<ExpressProposalRow>> ListUnconvertedAsync(ContractingDbContext context)
    {
        var rows = await context.Proposals.AsNoTracking()
            .Where(p => p.IsExpress && p.ProjectId == null)
            .Select(p => new
            {
                p.Id, p.SerialNumber, p.ProposalDate, p.ProspectName,
                p.ProspectPhone, p.ProspectLocation, p.Total, p.Status
            })
            .ToListAsync();

        // Sorted in memory after the query, oldest estimate first, with Id breaking ties on the
        // same date.
        return rows.OrderBy(p => p.ProposalDate)
            .ThenBy(p => p.Id)
            .Select(p => new ExpressProposalRow(p.Id, p.SerialNumber, p.ProposalDate,
                p.ProspectName ?? string.Empty, p.ProspectPhone, p.ProspectLocation,
                p.Total, p.Status))
            .ToList();
    }

    /// <summary>Convert, creating a context of its own (the screens'
    /// factories).</summary>
    public static async Task<ExpressConversionResult> ConvertAsync(
        IDbContextFactory<ContractingDbContext> factory, ExpressConversionRequest request,
        string? user = null, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(request.ProjectName))
            return ExpressConversionResult.Fail("Give the project a name.");
        // Rejects casts of undefined numbers into the category enum, not just the default value.
        if (request.Category == ProjectCategory.None || !Enum.IsDefined(request.Category))
            return ExpressConversionResult.Fail("Pick the project's category (Construction, Interior or Exterior).");

        // The serial counters shared with the original entry screens
        // can lose a race. Each attempt gets its own context, so
        // a clash means a freshly minted serial - retry a few times before
        // giving up.
        for (var attempt = 1; ; attempt++)
        {
            // Disposed at the end of each loop pass, so a failed attempt's tracked customer,
            // project and serials are dropped, and the next pass re-reads the estimate from
            // scratch.
            await using var context = await factory.CreateDbContextAsync();

            // One timestamp, read once.
            var now = nowUtc ?? DateTime.UtcNow;

            var proposal = await context.Proposals.FirstOrDefaultAsync(p => p.Id == request.ProposalId);
            if (proposal is null)
                return ExpressConversionResult.Fail("That proposal no longer exists.");
            // Either not an express estimate or already linked; the project serial is looked up
            // only to tell the two cases apart in the message.
            if (!proposal.IsExpress || proposal.ProjectId is not null)
            {
                var existingProject = proposal.ProjectId is null ? null
                    : await context.Projects.AsNoTracking()
                        .Where(p => p.Id == proposal.ProjectId).Select(p => p.SerialNumber).FirstOrDefaultAsync();
                return ExpressConversionResult.Fail(existingProject is null
                    ? $"Proposal {proposal.SerialNumber} is not an express estimate."
                    : $"Proposal {proposal.SerialNumber} has already been converted - it is on project {existingProject}.");
            }

            // ---- The customer ---------------------------------------------------

            Customer customer;
            var createdCustomer = false;
            // Only a positive id picks an existing customer; null, zero or negative falls through
            // to creating one from the request or prospect details.
            if (request.ExistingCustomerId is { } customerId and > 0)
            {
                var existing = await context.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
                if (existing is null)
                    return ExpressConversionResult.Fail("The customer you picked no longer exists.");
                customer = existing;
            }
            else
            {
                // A name given on the request wins over the prospect name, even when it trims to
                // blank; in that case the conversion fails rather than using the prospect name.
                var name = (request.CustomerName ?? proposal.ProspectName)?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    return ExpressConversionResult.Fail("The customer needs a name.");
                customer = new Customer
                {
                    Name = name,
                    Phone = Clean(request.CustomerPhone ?? proposal.ProspectPhone),
                    Location = Clean(request.CustomerLocation ?? proposal.ProspectLocation),
                    IsActive = true,
                    CreatedUtc = now,
                    CreatedDate = now
                };
                customer.SerialNumber = await SerialNumbers.NextAsync(context, nameof(Customer), "C");
                context.Customers.Add(customer);
                createdCustomer = true;
            }

            // ---- The project ----------------------------------------------------

            var project = new Project
            {
                Customer = customer,
                Name = request.ProjectName.Trim(),
                Category = request.Category,
                SiteAddress = Clean(request.SiteAddress ?? proposal.ProspectLocation),
                ExpectedStartDate = (request.ExpectedStart?.Date) ?? DateTime.Today,
                Status = ProjectStatus.Active,
                CreatedUtc = now,
                CreatedDate = now
            };
            project.SerialNumber = await SerialNumbers.NextAsync(context, nameof(Project), "P");
            context.Projects.Add(project);

            // ---- Flag everything already on the estimate ------------------------

            proposal.Project = project;
            // Clearing the flag, together with the project link, takes the estimate off the
            // unconverted list.
            proposal.IsExpress = false;
            proposal.UpdatedUtc = now;

            // Only receipts not yet on any project are moved; a receipt already linked elsewhere
            // keeps its project and is not counted.
            var receipts = await context.Receipts
                .Where(r => r.ProposalId == proposal.Id && r.ProjectId == null)
                .ToListAsync();
            foreach (var receipt in receipts)
            {
                receipt.Project = project;
                receipt.UpdatedUtc = now;
            }

            try
            {
                // One SaveChanges writes the customer, project, estimate and receipts together, so
                // any failure leaves the estimate as it was. On the fifth attempt a concurrency
                // clash is no longer caught above; being a DbUpdateException, it lands in the
                // catch below and becomes a failure.
                await context.SaveChangesAsync();
                return new ExpressConversionResult(true, null, project.Id, project.SerialNumber,
                    customer.Id, customer.SerialNumber, createdCustomer, receipts.Count);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 5)
            {
                // Nothing reached the database - try again with fresh numbers.
            }
            catch (DbUpdateException ex)
            {
                return ExpressConversionResult.Fail(
                    "The conversion could not be saved and nothing was changed: " + ex.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Blank or whitespace-only input is stored as null, so " " never becomes a phone, location or
    /// address.
    /// </summary>
    private static string? Clean(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
