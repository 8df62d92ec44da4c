/*
 * Registers two endpoints under /rules. A GET lists only the enabled rule sets, by name and
 * description. A POST evaluates one named rule set against a JSON body through BusinessRuleService
 * and maps its errors to HTTP results.
 */
namespace Best.Api;

using System;
using System.Linq;
using System.Text.Json;
using Best.Core.BusinessRules;
using Best.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

public static class BusinessRulesApiEndpoints
{
    public static void Map(Microsoft.AspNetCore.Routing.RouteGroupBuilder api)
    {
        var rules = api.MapGroup("/rules").WithTags("Business rules");

        rules.MapGet("/", async ([FromServices] BusinessRuleService service) =>
        {
            var all = await service.ListAsync();
            var visible = all.Where(r => r.Enabled).Select(r => new RuleSetDto(r.Name, r.Description)).ToList();
            return Results.Ok(visible);
        }).WithName("BusinessRuleSets");

        // Request bodies above 32 KiB (32768 bytes) are refused by the size limit attached below.
        rules.MapPost("/{name}/evaluate", async (
            string name,
            JsonElement input,
            [FromServices] BusinessRuleService service) =>
        {
            try
            {
                var result = await service.EvaluateAsync(name, input, false);
                return Results.Ok(result);
            }
            catch (BusinessRuleException ex) when (ex.Message.StartsWith("There is no rule set", StringComparison.Ordinal))
            {
                // Not-found is detected only by this ordinal message prefix; every other
                // BusinessRuleException falls to the 422 branch.
                return Results.NotFound(new { error = ex.Message });
            }
            catch (BusinessRuleException ex)
            {
                return Results.UnprocessableEntity(new { error = ex.Message });
            }
        })
        .WithName("BusinessRuleEvaluate")
        .WithMetadata(
            new RequestSizeLimitAttribute(32 * 1024));
    }

    public sealed record RuleSetDto(string Name, string Description);
}
