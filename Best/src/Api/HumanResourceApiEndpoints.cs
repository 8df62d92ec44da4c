/*
 * Maps the HR HTTP API: lookup and choice lists, plus list, get, create and update routes for
 * departments, employees, attendance, leave and salary payments. Nearly every handler passes its
 * work to HumanResourceApiService and turns the returned ApiOutcome into a response through
 * Respond. List routes build their filter with ToQuery. Every route except the choices list runs
 * behind Guard, which lets a request through only when the caller may open the portal screen the
 * route belongs to. The leave preview is the one handler that skips the service and queries a
 * fresh database context directly.
 */
using Best.Api.Contracts;
using Best.Core.Modules;
using HumanResource.Data;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Api;

/// <summary>
/// Endpoint registration for the HR module; Map is the only public entry point and must be called
/// with the group all these routes hang from.
/// </summary>
public static class HumanResourceApiEndpoints
{
    /// <summary>
    /// Picks the HTTP result from the outcome status. Ok gives 200 with the value. Created gives
    /// 201, with a Location header only when a location callback was supplied. NotFound gives 404.
    /// Conflict gives 412 with the outcome's value as the JSON body. Any other status becomes a
    /// validation problem built from Errors.
    /// </summary>
    private static IResult Respond<T>(ApiOutcome<T> outcome, Func<T, string>? location = null) =>
        outcome.Status switch
        {
            ApiStatus.Ok => Results.Ok(outcome.Value),
            ApiStatus.Created => Results.Created(location is null ? null : location(outcome.Value!), outcome.Value),
            ApiStatus.NotFound => Results.NotFound(),
            ApiStatus.Conflict => Results.Json(outcome.Value, statusCode: StatusCodes.Status412PreconditionFailed),
            _ => Results.ValidationProblem(outcome.Errors.ToDictionary(e => e.Key, e => e.Value)),
        };

    /// <summary>
    /// updatedSince is parsed with the invariant culture. A value with no zone is taken as UTC, and
    /// one with an offset is converted, so 10:00+02:00 becomes 08:00 UTC. A missing or unparseable
    /// value becomes null, which drops the filter without returning an error.
    /// </summary>
    private static ListQuery ToQuery(int? page, int? pageSize, string? search, string? serial, string? updatedSince) =>
        new(
            page,
            pageSize,
            search,
            serial,
            DateTime.TryParse(updatedSince, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var u)
                ? u : null);

    /// <summary>Page-open role rule for HTTP (as opposed to the portal's UI-only chrome): an
    /// endpoint answers only when the caller may open the screen it belongs to.</summary>
    private static TBuilder Guard<TBuilder>(this TBuilder builder, string screenRoute) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            // Services are resolved from the request scope on each call because the filter is a
            // static lambda shared by every request.
            var services = context.HttpContext.RequestServices;
            var registry = services.GetRequiredService<ModuleRegistry>();
            var access = services.GetRequiredService<PageAccessService>();
            // Loading is awaited on every request, before the page lookup and the CanOpen check
            // run.
            await access.EnsureLoadedAsync();
            // If screenRoute is not registered in the module registry, page is null and the
            // endpoint answers 403 to every caller, so a mistyped route in Guard locks the
            // endpoint.
            var page = registry.FindPage(screenRoute);
            return page is not null && access.CanOpen(context.HttpContext.User, page)
                ? await next(context)
                : Results.Forbid();
        });

    /// <summary>
    /// Called once at startup with the API group. Filters added through Guard on a group apply to
    /// every route mapped into that group.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // Used only to build Location URLs for created records; it is not applied to any group. It
        // has to match the prefix the caller gave api for those URLs to resolve.
        const string path = "/api/v1";

        // The lookup group itself is unguarded; each lookup route is guarded by the screen of the
        // entity it lists.
        var lookups = api.MapGroup("/hr/lookups").WithTags("HR lookups");
        lookups.MapGet("/employees", async (string? search, HumanResourceApiService service) =>
            Results.Ok(await service.LookupEmployeesAsync(search)))
            .Guard("/human-resource/employees").WithName("LookupEmployees").Produces<IReadOnlyList<LookupItem>>();
        lookups.MapGet("/departments", async (HumanResourceApiService service) =>
            Results.Ok(await service.LookupDepartmentsAsync()))
            .Guard("/human-resource/departments").WithName("LookupDepartments").Produces<IReadOnlyList<LookupItem>>();

        // Closed value lists the wire stores as stable codes; clients render translated text.
        api.MapGet("/hr/choices", () => Results.Ok(new Dictionary<string, string[]>
        {
            ["employmentTypes"] = HrChoices.EmploymentTypes,
            ["payPeriods"] = HrChoices.PayPeriods,
            ["attendanceStatuses"] = HrChoices.AttendanceStatuses,
            ["leaveTypes"] = HrChoices.LeaveTypes,
            ["leaveStatuses"] = HrChoices.LeaveStatuses,
            ["salaryKinds"] = HrChoices.SalaryKinds,
            ["salaryPaymentMethods"] = HrChoices.SalaryPaymentMethods,
        })).WithTags("HR lookups").WithName("HrChoices");

        // Placing Guard on the group covers the list, get, create and update routes below it with
        // one filter.
        var departments = api.MapGroup("/departments").WithTags("Departments").Guard("/human-resource/departments");
        // List routes return 200 directly, with no outcome mapping, so an empty page is still 200.
        departments.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince,
                HumanResourceApiService service) =>
                Results.Ok(await service.ListDepartmentsAsync(ToQuery(page, pageSize, search, serial, updatedSince))))
            .WithName("ListDepartments").Produces<PagedResult<DepartmentDto>>();
        departments.MapGet("/{id:int}", async (int id, HumanResourceApiService service) =>
                Respond(await service.GetDepartmentAsync(id)))
            .WithName("GetDepartment");
        // The optional Idempotency-Key header is passed through unchanged. On Created, a
        // department with Id 7 gets Location /api/v1/departments/7.
        departments.MapPost("/", async (DepartmentRequest request, [FromHeader(Name = "Idempotency-Key")] string? key,
                HumanResourceApiService service) =>
                Respond(await service.CreateDepartmentAsync(request, key), d => $"{path}/departments/{d.Id}"))
            .WithName("CreateDepartment");
        // The raw If-Match header goes through RecordVersion.Parse before it reaches the service.
        // A Conflict outcome from the service reaches the client as 412 through Respond.
        departments.MapPut("/{id:int}", async (int id, DepartmentRequest request, [FromHeader(Name = "If-Match")] string? ifMatch,
                HumanResourceApiService service) =>
                Respond(await service.UpdateDepartmentAsync(id, request, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateDepartment");

        var employees = api.MapGroup("/employees").WithTags("Employees").Guard("/human-resource/employees");
        // Panel routes mapped into the employees group share its tag and its Guard filter for the
        // employees screen.
        EmployeePanelsEndpoints.Map(employees);
        // Same as the other list routes, plus an optional active flag passed next to the shared
        // query.
        employees.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince,
                bool? active, HumanResourceApiService service) =>
                Results.Ok(await service.ListEmployeesAsync(ToQuery(page, pageSize, search, serial, updatedSince), active)))
            .WithName("ListEmployees").Produces<PagedResult<EmployeeDto>>();
        employees.MapGet("/{id:int}", async (int id, HumanResourceApiService service) =>
                Respond(await service.GetEmployeeAsync(id)))
            .WithName("GetEmployee");
        employees.MapPost("/", async (EmployeeRequest request, [FromHeader(Name = "Idempotency-Key")] string? key,
                HumanResourceApiService service) =>
                Respond(await service.CreateEmployeeAsync(request, key), e => $"{path}/employees/{e.Id}"))
            .WithName("CreateEmployee");
        employees.MapPut("/{id:int}", async (int id, EmployeeRequest request, [FromHeader(Name = "If-Match")] string? ifMatch,
                HumanResourceApiService service) =>
                Respond(await service.UpdateEmployeeAsync(id, request, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateEmployee");

        // Attendance routes follow the same four-route pattern and are gated by the attendance
        // screen.
        var attendance = api.MapGroup("/attendance").WithTags("Attendance").Guard("/human-resource/attendance");
        attendance.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince,
                HumanResourceApiService service) =>
                Results.Ok(await service.ListAttendanceAsync(ToQuery(page, pageSize, search, serial, updatedSince))))
            .WithName("ListAttendance").Produces<PagedResult<AttendanceDto>>();
        attendance.MapGet("/{id:int}", async (int id, HumanResourceApiService service) =>
                Respond(await service.GetAttendanceAsync(id)))
            .WithName("GetAttendance");
        attendance.MapPost("/", async (AttendanceRequest request, [FromHeader(Name = "Idempotency-Key")] string? key,
                HumanResourceApiService service) =>
                Respond(await service.CreateAttendanceAsync(request, key), a => $"{path}/attendance/{a.Id}"))
            .WithName("CreateAttendance");
        attendance.MapPut("/{id:int}", async (int id, AttendanceRequest request, [FromHeader(Name = "If-Match")] string? ifMatch,
                HumanResourceApiService service) =>
                Respond(await service.UpdateAttendanceAsync(id, request, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateAttendance");

        // Every leave route, including the preview, is gated by the leave screen.
        var leave = api.MapGroup("/leave").WithTags("Leave").Guard("/human-resource/leave");
        // The preview is the one leave operation with no record: the days the requested range
        // would charge the employee right now.
        leave.MapPost("/preview", async (LeaveRequestRequest request, IDbContextFactory<HumanResourceDbContext> dbFactory) =>
        {
            // A missing FromDate falls back to today, and the time of day is dropped.
            var from = (request.FromDate ?? DateTime.Today).Date;
            // A missing ToDate falls back to FromDate, then to today. If only FromDate is given as
            // 09:30 on some day, both from and to become that same midnight.
            var to = (request.ToDate ?? request.FromDate ?? DateTime.Today).Date;
            // Each preview opens its own context and disposes it when the handler returns.
            await using var context = await dbFactory.CreateDbContextAsync();
            return Results.Ok(new Dictionary<string, decimal>
            {
                ["days"] = await LeaveRules.CountDaysAsync(context, from, to, request.HalfDay),
            });
        })
            .WithName("PreviewLeave");
        // The preview route above is not an id route, so it and this list route sit on separate
        // paths.
        leave.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince,
                HumanResourceApiService service) =>
                Results.Ok(await service.ListLeaveAsync(ToQuery(page, pageSize, search, serial, updatedSince))))
            .WithName("ListLeave").Produces<PagedResult<LeaveRequestDto>>();
        leave.MapGet("/{id:int}", async (int id, HumanResourceApiService service) =>
                Respond(await service.GetLeaveAsync(id)))
            .WithName("GetLeave");
        leave.MapPost("/", async (LeaveRequestRequest request, [FromHeader(Name = "Idempotency-Key")] string? key,
                HumanResourceApiService service) =>
                Respond(await service.CreateLeaveAsync(request, key), l => $"{path}/leave/{l.Id}"))
            .WithName("CreateLeave");
        leave.MapPut("/{id:int}", async (int id, LeaveRequestRequest request, [FromHeader(Name = "If-Match")] string? ifMatch,
                HumanResourceApiService service) =>
                Respond(await service.UpdateLeaveAsync(id, request, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateLeave");

        // Salary payments use the same pattern, gated by the salary-payments screen.
        var payments = api.MapGroup("/salary-payments").WithTags("Salary payments").Guard("/human-resource/salary-payments");
        payments.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince,
                HumanResourceApiService service) =>
                Results.Ok(await service.ListSalaryPaymentsAsync(ToQuery(page, pageSize, search, serial, updatedSince))))
            .WithName("ListSalaryPayments").Produces<PagedResult<SalaryPaymentDto>>();
        payments.MapGet("/{id:int}", async (int id, HumanResourceApiService service) =>
                Respond(await service.GetSalaryPaymentAsync(id)))
            .WithName("GetSalaryPayment");
        // Location is built from path, so it shares the prefix rule noted on the path constant.
        payments.MapPost("/", async (SalaryPaymentRequest request, [FromHeader(Name = "Idempotency-Key")] string? key,
                HumanResourceApiService service) =>
                Respond(await service.CreateSalaryPaymentAsync(request, key), p => $"{path}/salary-payments/{p.Id}"))
            .WithName("CreateSalaryPayment");
        // As with the other update routes, the stored version check is done by the service using
        // the parsed If-Match value.
        payments.MapPut("/{id:int}", async (int id, SalaryPaymentRequest request, [FromHeader(Name = "If-Match")] string? ifMatch,
                HumanResourceApiService service) =>
                Respond(await service.UpdateSalaryPaymentAsync(id, request, RecordVersion.Parse(ifMatch))))
            .WithName("UpdateSalaryPayment");
    }
}
