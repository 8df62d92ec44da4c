/*
 * Exposes accounting data over HTTP as minimal-API routes, each handler handing its work to
 * AccountingApiService and turning the returned ApiOutcome into an HTTP result through Respond.
 * Map is called with the parent API group and builds an /accounting subgroup, then one guarded
 * subgroup per resource beneath it. Guard adds an endpoint filter that looks up a screen in
 * ModuleRegistry and asks PageAccessService whether the caller may open it before any handler in
 * that group runs. List routes share ToQuery for paging and the updatedSince filter, creates pass
 * the optional Idempotency-Key header through, and updates pass a version parsed from If-Match.
 */
using Accounting.Models;
using Best.Api.Contracts;
using Best.Core.Modules;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Api;

// Documented /api/v1/accounting surface. The year and choice lists are open
// reads; account groups, heads, bank accounts, cost centres and every voucher
// endpoint run through the same registry and PageAccessService checks as the
// interactive screens. Validation errors are Problem Details.
public static class AccountingApiEndpoints
{
    /// <summary>
    /// Ok gives 200 with the value, Created gives 201 with a Location from the optional location
    /// function, NotFound gives an empty 404, and Conflict gives 412 with outcome.Value as the JSON
    /// body. Every other status falls to a validation problem built from outcome.Errors. A Created
    /// outcome with no location function gets a null Location.
    /// </summary>
    static IResult Respond<T>(ApiOutcome<T> outcome, Func<T, string>? location = null) =>
        outcome.Status switch
        {
            ApiStatus.Ok => Results.Ok(outcome.Value),
            ApiStatus.Created => Results.Created(location?.Invoke(outcome.Value), outcome.Value),
            ApiStatus.NotFound => Results.NotFound(),
            ApiStatus.Conflict => Results.Json(outcome.Value, statusCode: StatusCodes.Status412PreconditionFailed),
            _ => Results.ValidationProblem(outcome.Errors.ToDictionary(
                e => e.Key, e => e.Value)),
        };

    /// <summary>
    /// The fourth ListQuery argument is always null here. updatedSince is parsed with the invariant
    /// culture; a value with no offset is taken as UTC, and one with an offset is converted, so
    /// +02:00 comes back two hours earlier. A null, empty or unparseable value leaves the filter
    /// null and the list is returned without it.
    /// </summary>
    static ListQuery ToQuery(int? page, int? pageSize, string? search, string? updatedSince) =>
        new(page, pageSize, search, null,
            DateTime.TryParse(updatedSince,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var since) ? since : null);

    /// <summary>
    /// The generic constraint lets Guard sit on a route group, so one call covers every route
    /// mapped into that group.
    /// </summary>
    static TBuilder Guard<TBuilder>(this TBuilder builder, string screenRoute)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            var services = context.HttpContext.RequestServices;
            var registry = services.GetRequiredService<ModuleRegistry>();
            var access = services.GetRequiredService<PageAccessService>();
            // Access data has to be loaded before CanOpen is consulted, so this is awaited on
            // every request that passes through the filter.
            await access.EnsureLoadedAsync();
            // screenRoute names the interactive screen, not the API path, which is how the API
            // shares the screen's permission.
            var page = registry.FindPage(screenRoute);
            // The handler runs only when the page exists and the user may open it. An unknown
            // screen route is forbidden, not let through.
            return page is not null && access.CanOpen(context.HttpContext.User, page)
                ? await next(context)
                : Results.Forbid();
        });

    public static void Map(RouteGroupBuilder api)
    {
        // Used only to build Location headers. It is written out apart from the route prefixes, so
        // it has to be kept in step with the parent group's prefix and the /accounting segment.
        const string path = "/api/v1/accounting";
        var group = api.MapGroup("/accounting").WithTags("Accounting");

        group.MapGet("/year", async (AccountingApiService service) =>
            Respond(await service.GetYearAsync()))
            .WithName("AccountingYear");
        // The choice lists bypass the service and go out as a fixed two-key map of string arrays.
        group.MapGet("/choices", () => Results.Ok(new Dictionary<string, string[]>
        {
            ["accountTypes"] = AccountingChoices.AccountTypes,
            ["cashBankKinds"] = AccountingChoices.CashBankKinds,
        })).WithName("AccountingChoices");

        // Attaching Guard to the subgroup means the list, read, create and update routes below all
        // share the one account-groups screen check.
        var groups = group.MapGroup("/account-groups").Guard("/accounting/account-groups");
        // Lists go straight to Results.Ok rather than through Respond, so these routes never
        // produce a 404 or a validation problem themselves.
        groups.MapGet("/", async (int? page, int? pageSize, string? search,
                string? updatedSince, AccountingApiService s) =>
                Results.Ok(await s.ListGroupsAsync(ToQuery(page, pageSize, search,
                    updatedSince))))
            .WithName("ListAccountGroups");
        groups.MapGet("/{id:int}", async (int id, AccountingApiService s) =>
            Respond(await s.GetGroupAsync(id))).WithName("GetAccountGroup");
        // A missing Idempotency-Key arrives as null. The Location lambda reads the created
        // record's Id, so Id 42 gives /api/v1/accounting/account-groups/42.
        groups.MapPost("/", async (AccountGroupRequest r,
                [FromHeader(Name = "Idempotency-Key")] string? key,
                AccountingApiService s) =>
            Respond(await s.CreateGroupAsync(r, key), d => $"{path}/account-groups/{d.Id}"))
            .WithName("CreateAccountGroup");
        // A missing If-Match header is passed to RecordVersion.Parse as null. A Conflict outcome
        // is returned as 412 by Respond.
        groups.MapPut("/{id:int}", async (int id, AccountGroupRequest r,
                [FromHeader(Name = "If-Match")] string? ifMatch,
                AccountingApiService s) =>
            Respond(await s.UpdateGroupAsync(id, r, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateAccountGroup");

        // Account heads repeat the account-groups pattern under their own screen's permission.
        var heads = group.MapGroup("/accounts").Guard("/accounting/accounts");
        heads.MapGet("/", async (int? page, int? pageSize, string? search,
                string? updatedSince, AccountingApiService s) =>
                Results.Ok(await s.ListHeadsAsync(ToQuery(page, pageSize, search,
                    updatedSince))))
            .WithName("ListAccountHeads");
        heads.MapGet("/{id:int}", async (int id, AccountingApiService s) =>
            Respond(await s.GetHeadAsync(id))).WithName("GetAccountHead");
        heads.MapPost("/", async (AccountHeadRequest r,
                [FromHeader(Name = "Idempotency-Key")] string? key,
                AccountingApiService s) =>
            Respond(await s.CreateHeadAsync(r, key), d => $"{path}/accounts/{d.Id}"))
            .WithName("CreateAccountHead");
        heads.MapPut("/{id:int}", async (int id, AccountHeadRequest r,
                [FromHeader(Name = "If-Match")] string? ifMatch,
                AccountingApiService s) =>
            Respond(await s.UpdateHeadAsync(id, r, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateAccountHead");

        // Bank accounts follow the same pattern, with their own screen route and Location prefix.
        var banks = group.MapGroup("/bank-accounts").Guard("/accounting/bank-accounts");
        banks.MapGet("/", async (int? page, int? pageSize, string? search,
                string? updatedSince, AccountingApiService s) =>
                Results.Ok(await s.ListBanksAsync(ToQuery(page, pageSize, search,
                    updatedSince))))
            .WithName("ListBankAccounts");
        banks.MapGet("/{id:int}", async (int id, AccountingApiService s) =>
            Respond(await s.GetBankAsync(id))).WithName("GetBankAccount");
        banks.MapPost("/", async (BankAccountRequest r,
                [FromHeader(Name = "Idempotency-Key")] string? key,
                AccountingApiService s) =>
            Respond(await s.CreateBankAsync(r, key),
                d => $"{path}/bank-accounts/{d.Id}")).WithName("CreateBankAccount");
        banks.MapPut("/{id:int}", async (int id, BankAccountRequest r,
                [FromHeader(Name = "If-Match")] string? ifMatch,
                AccountingApiService s) =>
            Respond(await s.UpdateBankAsync(id, r, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateBankAccount");

        // Cost centres follow the same pattern, guarded by the cost-centres screen.
        var centres = group.MapGroup("/cost-centres").Guard("/accounting/cost-centres");
        centres.MapGet("/", async (int? page, int? pageSize, string? search,
                string? updatedSince, AccountingApiService s) =>
                Results.Ok(await s.ListCentresAsync(ToQuery(page, pageSize, search,
                    updatedSince))))
            .WithName("ListCostCentres");
        centres.MapGet("/{id:int}", async (int id, AccountingApiService s) =>
            Respond(await s.GetCentreAsync(id))).WithName("GetCostCentre");
        centres.MapPost("/", async (CostCentreRequest r,
                [FromHeader(Name = "Idempotency-Key")] string? key,
                AccountingApiService s) =>
            Respond(await s.CreateCentreAsync(r, key),
                d => $"{path}/cost-centres/{d.Id}")).WithName("CreateCostCentre");
        centres.MapPut("/{id:int}", async (int id, CostCentreRequest r,
                [FromHeader(Name = "If-Match")] string? ifMatch,
                AccountingApiService s) =>
            Respond(await s.UpdateCentreAsync(id, r, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateCostCentre");

        // All four voucher kinds get the same six-route surface; the type captured from each tuple
        // fixes which kind a list, post, read, update or reversal works on.
        foreach (var (route, type) in new[]
        {
            ("receipts", VoucherType.Receipt),
            ("payments", VoucherType.Payment),
            ("contra", VoucherType.Contra),
            ("journal", VoucherType.Journal)
        })
        {
            // Each voucher kind is guarded by its own screen route, so being able to open receipts
            // does not open payments.
            var vouchers = group.MapGroup("/" + route).Guard("/accounting/" + route);
            // Endpoint names come from the enum name. For Receipt this gives ListReceiptVouchers,
            // GetReceiptVoucher, PostReceiptVoucher, UpdateReceiptVoucherWords and
            // ReverseReceiptVoucher, which stay unique while the kinds' names differ.
            var name = type + "Voucher";
            // The foreach variables are fresh on each pass, so every lambda keeps the kind of its
            // own iteration.
            vouchers.MapGet("/", async (int? page, int? pageSize, string? search,
                    string? updatedSince, AccountingApiService s) =>
                    Results.Ok(await s.ListVouchersAsync(type, ToQuery(page, pageSize,
                        search, updatedSince))))
                .WithName("List" + name + "s");
            // A voucher of another kind than the route's is not found.
            vouchers.MapGet("/{id:int}", async (int id, AccountingApiService s) =>
                Respond(await s.GetVoucherAsync(id, type))).WithName("Get" + name);
            // The Location uses the route segment, not the enum name, so journal voucher 7 gives
            // /api/v1/accounting/journal/7.
            vouchers.MapPost("/", async (VoucherRequestDto r,
                    [FromHeader(Name = "Idempotency-Key")] string? key,
                    AccountingApiService s) =>
                Respond(await s.PostVoucherAsync(type, r, key),
                    v => $"{path}/{route}/{v.Id}"))
                .WithName("Post" + name);
            // If-Match is handled as for the master records, and a Conflict outcome comes back as
            // 412.
            vouchers.MapPut("/{id:int}", async (int id, VoucherRequestDto r,
                    [FromHeader(Name = "If-Match")] string? ifMatch,
                    AccountingApiService s) =>
                Respond(await s.UpdateVoucherWordsAsync(type, id, r, RecordVersion.Parse(ifMatch))))
                .WithName("Update" + name + "Words");
            // Reversal is a POST on a sub-path that takes neither If-Match nor Idempotency-Key.
            // Only the id, the body and the route's kind reach the service.
            vouchers.MapPost("/{id:int}/reverse",
                    async (int id, ReverseVoucherRequest r, AccountingApiService s) =>
                    Respond(await s.ReverseVoucherAsync(type, id, r))).WithName("Reverse"
                + name);
        }
    }
}
