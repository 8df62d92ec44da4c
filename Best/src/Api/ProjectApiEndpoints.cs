/*
 * Exposes the contracting module's project work over HTTP: stage lists, stage pricing from
 * templates, profit figures, purchase-bill scans, posted day-end dates, stage templates and
 * express proposal conversion. Each handler opens its own database context from the injected
 * factory and disposes it when the request ends. The handlers hand the business rules to
 * StageService, StageRules, ProjectProfitReport, PurchaseBillDocumentStore, StageTemplateService
 * and ExpressConversion, then map their results onto contract DTOs or validation problems. The
 * stage GET and PUT both build their stage view through StagesAsync, so a save answers with the
 * same shape the read returns.
 */
using Best.Api.Contracts;
using Best.Data;
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Best.Api;

/// <summary>
/// Projects (the contracting module's execution core): stages, profit, purchase-bill scans,
/// day-end extras, the stage-template library, and turning a proposal into a customer + project.
/// </summary>
public static class ProjectApiEndpoints
{
    /// <summary>
    /// Mounts every route under the given group. Project and purchase-bill routes sit in their own
    /// subgroups, while the day-end, stage-template and proposal routes hang directly off the
    /// group.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        var projects = api.MapGroup("/projects").WithTags("Projects");

        projects.MapGet("/{id:int}/stages", async (int id, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            // The project's existence is checked first, so an unknown id gives 404 rather than an
            // empty stage list.
            if (!await context.Projects.AnyAsync(p => p.Id == id)) return Results.NotFound();
            return Results.Ok(await StagesAsync(context, id));
        })
        .WithName("ProjectStages")
        .WithSummary("A project's stages, funds, allocation and spend");

        projects.MapPut("/{id:int}/stages", async (int id, IReadOnlyList<StageInput> stages, HttpContext http,
                IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            if (!await context.Projects.AnyAsync(p => p.Id == id)) return Results.NotFound();

            // The client's stage Id is passed through unchanged and a null name becomes an empty
            // string. Status and percent complete are never copied from the input, so this
            // endpoint cannot change them.
            var incoming = stages.Select(s => new ProjectStage
            {
                Id = s.Id,
                ProjectId = id,
                Name = s.Name ?? string.Empty,
                Description = s.Description,
                AllocatedAmount = s.Allocated,
                PlannedStart = s.PlannedStart,
                PlannedEnd = s.PlannedEnd,
            }).ToList();

            // The user name is null for an unauthenticated caller. The timestamp is taken in UTC.
            var save = await StageService.SaveAsync(context, id, incoming,
                http.User.Identity?.Name, DateTime.UtcNow);
            // A failed save becomes a validation problem under the "stages" key. It carries the
            // single error text, which the code assumes is set whenever Success is false.
            if (!save.Success)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["stages"] = [save.Error!],
                });
            }

            // The reply holds the save counts plus a fresh reload of the stages on the same
            // context, so it shows the stored state rather than the request.
            return Results.Ok(new StageSaveResultDto(save.Added, save.Updated, save.Removed, save.Untagged,
                await StagesAsync(context, id)));
        })
        .WithName("SaveProjectStages")
        .WithSummary("Save a project's stage list (status and percent stay the Stage Status screen's)");

        // templateId and existing are not in the route, so they bind from the query string. When
        // existing is absent, 0 is passed.
        projects.MapPost("/{id:int}/stages/from-template", async (int id, int templateId, int? existing,
                IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            var template = await context.StageTemplates.AsNoTracking().Include(t => t.Lines)
                .FirstOrDefaultAsync(t => t.Id == templateId);
            // A missing template and a missing project both give the same 404.
            if (template is null || !await context.Projects.AnyAsync(p => p.Id == id))
                return Results.NotFound();

            var budget = await StageService.BudgetAsync(context, id);
            var stages = StageRules.BuildFromTemplate(id, budget.Value, template.Lines,
                existing ?? 0, DateTime.UtcNow);

            // Each generated stage is returned with Id 0 and no planned dates, ready for the
            // client to edit and send back through the PUT.
            return Results.Ok(stages.Select(s => new StageInput(0, s.Name, s.Description, s.AllocatedAmount,
                null, null)).ToList());
        })
        .WithName("StagesFromTemplate")
        .WithSummary("A template's stages priced at their share of the project's funds (nothing is saved)");

        // ----- Profit & loss -------------------------------------------------

        projects.MapGet("/{id:int}/profit", async (int id, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            // The profit report is filtered to this one project. When no row comes back, the
            // handler answers 404.
            var rows = await ProjectProfitReport.LoadAsync(context, projectId: id);
            var row = rows.FirstOrDefault();
            return row is null
                ? Results.NotFound()
                : Results.Ok(new ProjectProfitDto(row.Quoted, row.QuotedConfirmed, row.Invoiced, row.Received,
                    row.Outstanding, row.Expenses, row.PurchaseBills, row.TotalCost, row.Profit,
                    row.MarginPercent, row.CashPosition));
        })
        .WithName("ProjectProfit")
        .WithSummary("A project's profit and loss");

        // ----- Purchase-bill scans -------------------------------------------

        var billFiles = api.MapGroup("/purchase-bills").WithTags("Purchase bills");

        billFiles.MapPost("/{id:int}/document",
                async (int id, IFormFile file, [FromServices] IDbContextFactory<ContractingDbContext> dbFactory,
                    [FromServices] PurchaseBillDocumentStore store) =>
                {
                    // Size is checked before any database work: an empty file and one over
                    // MaxBytes are both rejected.
                    if (file.Length == 0 || file.Length > PurchaseBillDocumentStore.MaxBytes)
                        return Results.ValidationProblem(new Dictionary<string, string[]>
                        {
                            ["file"] = ["The scan must be a PDF or picture of at most 10 MB."],
                        });
                    // ContentTypeFor returns null for a file name whose type it does not accept,
                    // and such an upload is refused before the bill is looked up.
                    if (PurchaseBillDocumentStore.ContentTypeFor(file.FileName) is null)
                        return Results.ValidationProblem(new Dictionary<string, string[]>
                        {
                            ["file"] = [$"\"{file.FileName}\" is not a PDF or image file."],
                        });

                    await using var context = await dbFactory.CreateDbContextAsync();
                    // This query is tracked, unlike the read below it. That lets SaveChangesAsync
                    // persist whatever AttachAsync sets on the bill.
                    var bill = await context.PurchaseBills.FirstOrDefaultAsync(b => b.Id == id);
                    if (bill is null) return Results.NotFound();

                    // The upload stream stays open only until the store has finished with it. The
                    // save runs after the attach, so the bill's document fields are written along
                    // with the file.
                    await using var content = file.OpenReadStream();
                    await store.AttachAsync(bill, content, file.FileName);
                    await context.SaveChangesAsync();
                    // The reply holds just the bill's id and the stored document file name.
                    return Results.Ok(new { bill.Id, bill.DocumentFileName });
                })
            .DisableAntiforgery()
            .WithName("AttachPurchaseBillScan")
            .WithSummary("Attach (or replace) a purchase bill's scanned copy");

        billFiles.MapGet("/{id:int}/document",
                async (int id, [FromServices] IDbContextFactory<ContractingDbContext> dbFactory,
                    [FromServices] PurchaseBillDocumentStore store) =>
                {
                    await using var context = await dbFactory.CreateDbContextAsync();
                    // Read only, so the entity is not tracked.
                    var bill = await context.PurchaseBills.AsNoTracking().FirstOrDefaultAsync(b => b.Id == id);
                    if (bill is null) return Results.NotFound();
                    // A null from the store means no scan is stored, and that also gives 404.
                    // Without a stored content type the file goes out as a generic binary
                    // download, named from the bill's serial number.
                    var content = store.Open(bill);
                    return content is null
                        ? Results.NotFound()
                        : Results.File(content, bill.DocumentContentType ?? "application/octet-stream",
                            bill.DocumentFileName ?? $"{bill.SerialNumber}-scan");
                })
            .WithName("PurchaseBillScan")
            .WithSummary("A purchase bill's scanned copy");

        // ----- Day end extras -----------------------------------------------

        api.MapGet("/day-ends/posted", async ([FromServices] IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            // Only posted day-ends are read, and only their dates are selected.
            var days = await context.DayEnds.AsNoTracking().Where(d => d.Status == DayEndStatus.Posted)
                .Select(d => d.Date).ToListAsync();
            // Taking .Date drops any time part, and Distinct collapses several posted day-ends on
            // one day. With a fixed-width year-month-day format, sorting the strings sorts them by
            // date.
            return Results.Ok(days.Select(d => d.Date.ToString("yyyy-MM-dd")).Distinct().OrderBy(d => d).ToList());
        })
        .WithTags("Day end")
        .WithName("PostedDays")
        .WithSummary("The days posted to Accounting (their receipts and expenses are locked)");

        // ----- Stage templates + express proposals --------------------------

        api.MapGet("/stage-templates", async (string? category, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            // The service takes the factory itself rather than a context.
            var templates = await StageTemplateService.ListAsync(dbFactory);
            // A null or unparseable category leaves the full template list. Enum.TryParse also
            // accepts a numeric string.
            if (Enum.TryParse<ProjectCategory>(category, ignoreCase: true, out var cat))
                templates = StageTemplateService.For(templates, cat);
            // Template lines are ordered by Sequence before they are mapped, whatever order they
            // were loaded in.
            return Results.Ok(templates.Select(t => new StageTemplateDto(t.Id, t.Name, t.CategoryText,
                t.Lines.OrderBy(l => l.Sequence)
                    .Select(l => new StageTemplateLineDto(l.Name, l.Description, l.Percent)).ToList())).ToList());
        })
        .WithTags("Projects")
        .WithName("StageTemplates")
        .WithSummary("The stage templates (for a category: those that fit it)");

        api.MapPost("/proposals/template-lines", async (ProposalTemplateLinesRequest request,
                IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            var template = await context.StageTemplates.AsNoTracking().Include(t => t.Lines)
                .FirstOrDefaultAsync(t => t.Id == request.TemplateId);
            if (template is null) return Results.NotFound();

            // The template's lines are priced against the requested value, and their sort order is
            // numbered from StartSortOrder.
            var lines = StageRules.BuildProposalLines(template, request.Value, request.StartSortOrder);
            // The last argument is passed as 0 for every generated line.
            return Results.Ok(lines.Select(l => new DocumentLineRequest(l.SortOrder, l.IsSectionHeader,
                l.Description, l.Quantity, l.Unit, l.Rate, 0)).ToList());
        })
        .WithTags("Proposals")
        .WithName("ProposalTemplateLines")
        .WithSummary("A stage template as proposal lines (nothing is saved)");

        api.MapPost("/proposals/{id:int}/convert", async (int id, ExpressConvertRequest request, HttpContext http,
                IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            // An unrecognised or absent category falls back to exterior work (aluminium and steel)
            // rather than failing the conversion.
            var category = Enum.TryParse<ProjectCategory>(request.Category, ignoreCase: true, out var parsed)
                ? parsed
                : ProjectCategory.Exterior;

            // A null project name becomes empty after Trim. An ExistingCustomerId of zero or less
            // is sent as null, so such a value counts the same as no existing customer.
            var result = await ExpressConversion.ConvertAsync(dbFactory, new ExpressConversionRequest(
                id,
                (request.ProjectName ?? string.Empty).Trim(),
                request.ExistingCustomerId is > 0 ? request.ExistingCustomerId : null,
                request.CustomerName,
                request.CustomerPhone,
                request.CustomerLocation,
                request.SiteAddress,
                category,
                request.ExpectedStart),
                user: http.User.Identity?.Name);

            // A failure without an error text still gets a generic message under the "proposal"
            // key.
            return result.Success
                ? Results.Ok(new ExpressConvertResultDto(result.ProjectId, result.ProjectSerial,
                    result.CustomerId, result.CustomerSerial, result.CustomerCreated, result.ReceiptsLinked))
                : Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["proposal"] = [result.Error ?? "The proposal could not be converted."],
                });
        })
        .WithTags("Proposals")
        .WithName("ConvertExpressProposal")
        .WithSummary("Turn an express proposal into a customer and a project");
    }

    /// <summary>A project's stages with what each has cost, and the money not yet put on a stage.</summary>
    public static async Task<ProjectStagesDto> StagesAsync(ContractingDbContext context, int projectId)
    {
        // The stages, the project's funds and the spend breakdown are loaded one after another on
        // the same context.
        var stages = await StageService.LoadAsync(context, projectId);
        var budget = await StageService.BudgetAsync(context, projectId);
        var spend = await StageService.SpendAsync(context, projectId);
        // Compares the project's funds with the stages' allocations. The result supplies the
        // allocated total, its state and the difference.
        var allocation = StageRules.CheckAllocation(budget.Value, stages);
        // Each stage's spend row is indexed by stage id for lookup below.
        var byStage = spend.Stages.ToDictionary(s => s.StageId);

        return new ProjectStagesDto(budget.Value, budget.Basis, allocation.Allocated, allocation.State.ToString(),
            allocation.Difference, StageRules.WeightedPercent(stages),
            stages.Select(s =>
            {
                // A stage with no spend row gets null here. It then shows zero expenses, bills and
                // spent, and its whole allocation as remaining. The overspent flag needs a spend
                // row, a positive allocation and spend above it: allocated 1000 with 1200 spent
                // gives true, while allocated 0 with 50 spent gives false.
                var got = byStage.GetValueOrDefault(s.Id);
                return new StageDto(s.Id, s.Sequence, s.Name, s.Description, s.AllocatedAmount, s.PlannedStart,
                    s.PlannedEnd, s.Status.ToString(), s.PercentComplete, got?.Expenses ?? 0, got?.Bills ?? 0,
                    got?.Spent ?? 0, got?.Remaining ?? s.AllocatedAmount, got is not null && s.AllocatedAmount > 0 && got.Spent > s.AllocatedAmount);
            }).ToList(), spend.UnassignedExpenses, spend.UnassignedBills);
    }
}
