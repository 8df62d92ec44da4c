/*
 * Maps the /api/v1 HTTP interface onto ASP.NET Core minimal-API routes and hands all record work
 * to ContractingApiService. MapBestApi first maps the cookie sign-in routes under /api/v1/auth,
 * then a route group at BasePath that only Admin or SuperAdmin users may call, with a filter that
 * fills the request's ApiCallContext before any handler in the group runs. Optional modules join
 * that group according to the flags and registered services. The contracting record routes are
 * added only when contracting is true. List handlers build their paging and filters with ToQuery,
 * create handlers pass an Idempotency-Key header, and update handlers pass the If-Match header as
 * a RecordVersion. Single-record results go through Respond, which turns an ApiOutcome into the
 * HTTP status.
 */
using System.Globalization;
using System.Security.Claims;
using Best.Api.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Best.Core.Data;
using Best.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Best.Licensing;
using Best.Core.Help;
using Best.Core.Branding;
using Best.Core.Security;

namespace Best.Api;

/// <summary>
/// The interactive API (<c>/api/v1</c>): may add, change and list, never remove.
/// </summary>
public static class ContractingApiEndpoints
{
	/// <summary>
	/// Prefix of the role-restricted group and of every Location header built after a create. The
	/// auth group at /api/v1/auth spells its path out, so changing this value does not move the
	/// sign-in routes.
	/// </summary>
	public const string BasePath = "/api/v1";

	/// <summary>
	/// Only Ok, Created, NotFound and Conflict have their own branch; every other status falls
	/// through to a 400 validation problem whose keys and messages come from outcome.Errors.
	/// Conflict becomes 412 Precondition Failed with outcome.Value as the JSON body. For Created,
	/// the location function receives the new value: a supplier with Id 42 gets Location
	/// /api/v1/suppliers/42. With no function passed, the response has no Location.
	/// </summary>
	private static IResult Respond<T>(ApiOutcome<T> outcome, Func<T, string>? location = null) => outcome.Status switch
	{
		ApiStatus.Ok => Results.Ok(outcome.Value),
		ApiStatus.Created => Results.Created(location?.Invoke(outcome.Value!), outcome.Value),
		ApiStatus.NotFound => Results.NotFound(),
		ApiStatus.Conflict => Results.Json(outcome.Value, statusCode: StatusCodes.Status412PreconditionFailed),
		_ => Results.ValidationProblem(outcome.Errors.ToDictionary(e => e.Key, e => e.Value)),
	};

	/// <summary>Builds the <see cref="ListQuery" /> of a list call.</summary>
	private static ListQuery ToQuery(int? page, int? pageSize, string? search, string? serial,
		string? updatedSince = null)
	{
		// Receives the parsed updatedSince value; it is read only when TryParse succeeds.
		DateTime since;

		// A missing or unparsable updatedSince becomes a null filter rather than an error.
		// AssumeUniversal makes a time without an offset count as UTC, and AdjustToUniversal
		// converts a time with one, so a +05:30 value ends up five and a half hours earlier, in
		// UTC.
		return new(page, pageSize, search, serial,
			DateTime.TryParse(updatedSince, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since)
				? since
				: null);
	}

	/// <summary>Adds the cookie log-in (<c>/api/v1/auth</c>) and the routes at <see cref="BasePath" />.</summary>
	public static IEndpointRouteBuilder MapBestApi(this IEndpointRouteBuilder app, bool contracting = true, bool humanResource = false, bool accounting = false, bool collaboration = false)
	{
		// Auth routes are mapped on the app itself, outside the group below, so the role
		// requirement and call filter do not apply to them and each sets its own authorization.
		MapAuth(app);

		// RequireRole with two names admits a user in either role. The filter wraps every endpoint
		// in this group, including those added by the other modules' Map calls, so they all see a
		// filled ApiCallContext.
		var api = app.MapGroup(BasePath).RequireAuthorization(static policy => policy.RequireRole("SuperAdmin", "Admin")).AddEndpointFilter(async (context, next) =>
			{
				// GetRequiredService throws when ApiCallContext is not registered, which would
				// make every call in the group fail.
				var calls = context.HttpContext.RequestServices.GetRequiredService<ApiCallContext>();
				// RemoteIpAddress can be null, for example behind some test hosts, in which case
				// ClientAddress is left null.
				calls.ClientAddress = context.HttpContext.Connection.RemoteIpAddress?.ToString();
				calls.UserName = context.HttpContext.User.Identity?.Name;

				return await next(context);
			});

		// Always mapped, even when contracting is false; the flag is passed on for that module to
		// use.
		ExtraApiEndpoints.Map(api, contracting);
		if (humanResource) HumanResourceApiEndpoints.Map(api);
		if (accounting) AccountingApiEndpoints.Map(api);
		if (collaboration) CollaborationApiEndpoints.Map(api);
		// Business rules are mapped for every configuration, ahead of the contracting check below.
		BusinessRulesApiEndpoints.Map(api);
		// Checked once at start-up through the app's root provider: help routes exist only when
		// HelpAssistantOptions was registered.
		if (app.ServiceProvider.GetService<HelpAssistantOptions>() != null) HelpApiEndpoints.Map(api);
		// Without contracting, the lookups, the record routes and the project module are never
		// mapped.
		if (!contracting) return app;

		MapLookups(api);

		MapSuppliers(api);
		MapCustomers(api);
		MapProjects(api);
		MapProposals(api);
		MapInvoices(api);
		MapReceipts(api);
		MapExpenses(api);
		MapPurchaseBills(api);
		// Mapped after MapProjects into the same group.
		ProjectApiEndpoints.Map(api);

		return app;
	}

	private static void MapAuth(IEndpointRouteBuilder app)
	{
		// Group tag for the generated API description; the path is literal and does not follow
		// BasePath.
		var auth = app.MapGroup("/api/v1/auth").WithTags("Sign-in");

		auth.MapPost("/login", static async (LoginRequest request, HttpContext http, SignInManager<ApplicationUser> signInManager, UserManager<ApplicationUser> userManager, ILoggerFactory loggerFactory) =>
			{
				// The address guard is optional. Without it, only Identity's per-account lockout
				// limits repeated failures.
				var guard = http.RequestServices.GetService<SignInAddressGuard>();
				// A non-null value means this address is currently blocked, with the time left
				// before it may try again.
				var blockedFor = guard?.BlockedFor(http.Connection.RemoteIpAddress);

				if (blockedFor is not null)
				{
					// Retry-After is rounded up to whole seconds, so 90.2 seconds left becomes 91.
					http.Response.Headers.RetryAfter = ((int)Math.Ceiling(blockedFor.Value.TotalSeconds)).ToString();
					return Results.Problem("Too many failed sign-ins from this address - try again in a few minutes.", statusCode: 429);
				}

				// The sign-in name is completed the same way as on the website's sign-in.
				var signIn = http.RequestServices.GetService<AppBranding>()?.CompleteSignInName(request.Email) ?? (request.Email ?? string.Empty).Trim();
				// Replacing Email means the completed name is the one used for the password check,
				// the log entry, the guard and the user lookup below.
				request = request with { Email = signIn };

				// A null email or password becomes an empty string rather than an exception.
				// lockoutOnFailure counts this failure toward the account's Identity lockout.
				var result = await signInManager.PasswordSignInAsync(request.Email ?? string.Empty, request.Password ?? string.Empty,
					request.RememberMe, lockoutOnFailure: true);

				if (!result.Succeeded)
				{
					// Logs the completed name, whether the account is locked out or the
					// credentials were wrong, and the address.
					loggerFactory.CreateLogger("SignIn").LogWarning("API sign-in failed for {Email} ({Reason}) from {Address}", request.Email, result.IsLockedOut ? "account locked out" : "wrong email or password", http.Connection.RemoteIpAddress);

					// Failed returns true when this failure puts the address into a block; the
					// caller then gets 429 at once, before the lockout and credential answers.
					if (guard?.Failed(http.Connection.RemoteIpAddress, request.Email) == true)
					{
						// Unlike the check at the top, this Retry-After is the guard's whole block
						// length, truncated to whole seconds.
						http.Response.Headers.RetryAfter = ((int)guard.Block.TotalSeconds).ToString();
						return Results.Problem("Too many failed sign-ins from this address - try again in a few minutes.", statusCode: 429);
					}

					// A locked-out account gets 423 and any other failure gets 401, so the client
					// can tell the two apart.
					return result.IsLockedOut
						? Results.Problem("Too many failed attempts - the account is locked for a few minutes.", statusCode: StatusCodes.Status423Locked)
						: Results.Problem("Invalid email or password.", statusCode: StatusCodes.Status401Unauthorized);
				}

				// The guard hears of the success only after the password check, and only for the
				// address, not the name.
				guard?.Succeeded(http.Connection.RemoteIpAddress);

				// The completed sign-in name is looked up first as a user name and then as an
				// email. The user can still be null, which later code tolerates.
				var user = await userManager.FindByNameAsync(request.Email!) ?? await userManager.FindByEmailAsync(request.Email!);

				if (user?.MustChangePassword == true)
				{
					// PasswordSignInAsync has already issued the cookie, so signing out here keeps
					// a user whose password must change from holding a working API session.
					await signInManager.SignOutAsync();
					return Results.Problem("Your password was reset by an administrator. Sign in on the website once to choose a new one, then use it here.", statusCode: StatusCodes.Status403Forbidden);
				}

				// With no user found, the session carries an empty role list.
				var roles = user is null ? Array.Empty<string>() : (await userManager.GetRolesAsync(user)).ToArray();

				// The email falls back to the completed sign-in name when no user was found or the
				// user has no email.
				return Results.Ok(new SessionDto(user?.Email ?? request.Email!, roles));
			})
			.AllowAnonymous()
			.WithName("Login")
			.WithSummary("Sign in")
			.WithDescription("Starts a cookie session (the same as the web sign-in). Keep the cookie the response sets and send it with every later call. Three wrong passwords lock the account for five minutes (423). A password an administrator reset must first be changed on the website (403).")
			.Produces<SessionDto>()
			.ProducesProblem(StatusCodes.Status401Unauthorized)
			.ProducesProblem(StatusCodes.Status403Forbidden)
			.ProducesProblem(StatusCodes.Status423Locked);

		// The account domain of the branding, if any.
		auth.MapGet("/domain", static (HttpContext http) => Results.Ok(new AccountDomainDto(http.RequestServices.GetService<AppBranding>()?.AccountDomain)))
			.AllowAnonymous();

		// Does the app have a licence? Open, so it can be asked before signing in.
		auth.MapGet("/license", static async (HttpContext http) =>
			{
				// With no LicenseService registered, the answer is "not licensed" instead of an
				// error.
				var licensing = http.RequestServices.GetService<LicenseService>();
				bool licensed = licensing is not null;

				if (licensed) licensed = (await licensing!.GetStateAsync()).IsLicensed;

				return Results.Ok(new LicenseInfoDto(licensed));
			})
			.AllowAnonymous();

		// The recent service notices for the signed-in user.
		auth.MapGet("/notices", static (HttpContext http) =>
			{
				// Any signed-in user may call this, whatever their role. Without a ServiceNotices
				// service the list is empty.
				var notices = http.RequestServices.GetService<ServiceNotices>();

				return Results.Ok((notices?.RecentFor(http.User) ?? Array.Empty<ServiceNotice>())
					.Select(static n => new ServerNoticeDto(n.Id, n.Title, n.Text, n.At, n.Link)).ToList());
			})
			.RequireAuthorization();

		// About: the app's name, version and developer credit - open, so the sign-in page can offer it too.
		auth.MapGet("/about", static (HttpContext http) =>
			{
				var branding = http.RequestServices.GetService<AppBranding>();
				// The version comes from this assembly's metadata; with none, an empty string is
				// sent.
				var version = typeof(ContractingApiEndpoints).Assembly.GetName().Version?.ToString() ?? string.Empty;

				// The name falls back to "Best" when no branding is registered.
				return Results.Ok(new AboutDto(branding?.Name ?? "Best", version, branding?.DeveloperCredit));
			})
			.AllowAnonymous();

		// Clears the cookie session and answers 204 with no body.
		auth.MapPost("/logout", static async (SignInManager<ApplicationUser> signInManager) =>
			{
				await signInManager.SignOutAsync();
				return Results.NoContent();
			})
			.RequireAuthorization()
			.WithName("Logout")
			.WithSummary("Sign out")
			.Produces(StatusCodes.Status204NoContent);

		// Extra account routes join the same auth group and its tag; they set their own
		// authorization.
		ExtraApiEndpoints.MapAccount(auth);

		// Reads the name and roles from the claims of the current cookie, not from the database,
		// so a role change shows only after signing in again.
		auth.MapGet("/me", static (ClaimsPrincipal user) => Results.Ok(new SessionDto(
				user.Identity?.Name ?? string.Empty,
				user.FindAll(ClaimTypes.Role).Select(static c => c.Value).ToArray())))
			.RequireAuthorization()
			.WithName("Me")
			.WithSummary("Who is signed in")
			.Produces<SessionDto>();
	}

	private static void MapLookups(RouteGroupBuilder api)
	{
		// Inside the role-restricted group, so drop-down data is for Admin and SuperAdmin users
		// only.
		var lookups = api.MapGroup("/lookups").WithTags("Lookups");

		lookups.MapGet("/customers", static async (string? search, ContractingApiService service) =>
			{
				var items = await service.LookupCustomersAsync(search);

				return Results.Ok(items);
			})
			.WithName("LookupCustomers")
			.WithSummary("Active customers for a drop-down")
			.Produces<IReadOnlyList<LookupItem>>();

		lookups.MapGet("/suppliers", static async (string? search, ContractingApiService service) =>
			{
				var items = await service.LookupSuppliersAsync(search);

				return Results.Ok(items);
			})
			.WithName("LookupSuppliers")
			.WithSummary("Active suppliers for a drop-down")
			.Produces<IReadOnlyList<LookupItem>>();

		// customerId is optional; without it the search runs over projects of every customer.
		lookups.MapGet("/projects", static async (string? search, int? customerId, ContractingApiService service) =>
			{
				var items = await service.LookupProjectsAsync(search, customerId);

				return Results.Ok(items);
			})
			.WithName("LookupProjects")
			.WithSummary("Projects for a drop-down, optionally of one customer")
			.Produces<IReadOnlyList<LookupItem>>();

		// projectId is optional; the service receives null when it is absent.
		lookups.MapGet("/invoices", static async (int? projectId, ContractingApiService service) =>
			{
				var items = await service.LookupInvoicesAsync(projectId);

				return Results.Ok(items);
			})
			.WithName("LookupInvoices")
			.WithSummary("Invoices for a drop-down, optionally of one project")
			.Produces<IReadOnlyList<LookupItem>>();

		// A fixed list built from ApiChoices on each call; the camelCase keys are what clients
		// read, so renaming one breaks them.
		lookups.MapGet("/choices", static () => Results.Ok(new Dictionary<string, string[]>
			{
				["projectCategories"] = ApiChoices.ProjectCategories,
				["projectStatuses"] = ApiChoices.ProjectStatuses,
				["durationUnits"] = ApiChoices.DurationUnits,
				["proposalStatuses"] = ApiChoices.ProposalStatuses,
				["paymentMethods"] = ApiChoices.PaymentMethods,
				["expenseCategories"] = ApiChoices.ExpenseCategories,
			}))
			.WithName("Choices")
			.WithSummary("The allowed values of every choice field")
			.Produces<Dictionary<string, string[]>>();
	}

	private static void MapSuppliers(RouteGroupBuilder api)
	{
		// The supplier routes set the pattern the other record groups repeat: list, get by id,
		// create and update, with no delete route.
		var suppliers = api.MapGroup("/suppliers").WithTags("Suppliers");

		// The active filter is passed next to the ListQuery; null leaves it to the service.
		suppliers.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, bool? active, ContractingApiService service) =>
			{
				var result = await service.ListSuppliersAsync(ToQuery(page, pageSize, search, serial, updatedSince), active);

				return Results.Ok(result);
			})
			.WithName("ListSuppliers")
			.WithSummary("List suppliers (newest first)")
			.WithDescription("page (1-based), pageSize (1-100, default 25), search (name, phone or GSTIN), serial (S0001 or just 1), active.")
			.Produces<PagedResult<SupplierDto>>();

		// The :int route constraint means a non-numeric id matches no route and gets 404 before
		// reaching the handler.
		suppliers.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetSupplierAsync(id);

				return Respond(outcome);
			})
			.WithName("GetSupplier")
			.WithSummary("One supplier")
			.Produces<SupplierDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		// The Idempotency-Key header is optional and passed through untouched; any replay handling
		// is the service's.
		suppliers.MapPost("/", async (SupplierRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreateSupplierAsync(request, idempotencyKey);

				// Respond calls this function only for a Created outcome, and d is the new
				// supplier.
				return Respond(outcome, d => $"{BasePath}/suppliers/{d.Id}");
			})
			.WithName("CreateSupplier")
			.WithSummary("Add a supplier (the S-serial is assigned)")
			.Produces<SupplierDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		// A stale version comes back as a Conflict outcome, which Respond turns into 412.
		suppliers.MapPut("/{id:int}", async (int id, SupplierRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				// The raw If-Match text goes to RecordVersion.Parse even when the header is
				// missing.
				var outcome = await service.UpdateSupplierAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateSupplier")
			.WithSummary("Change a supplier")
			.Produces<SupplierDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapCustomers(RouteGroupBuilder api)
	{
		var customers = api.MapGroup("/customers").WithTags("Customers");

		// Same list shape as suppliers, with the active filter outside the ListQuery.
		customers.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, bool? active, ContractingApiService service) =>
			{
				var result = await service.ListCustomersAsync(ToQuery(page, pageSize, search, serial, updatedSince), active);

				return Results.Ok(result);
			})
			.WithName("ListCustomers")
			.WithSummary("List customers (newest first)")
			.WithDescription("page (1-based), pageSize (1-100, default 25), search (name, location, phone or GSTIN), serial (C0001 or just 1), active.")
			.Produces<PagedResult<CustomerDto>>();

		customers.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetCustomerAsync(id);

				return Respond(outcome);
			})
			.WithName("GetCustomer")
			.WithSummary("One customer")
			.Produces<CustomerDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		customers.MapPost("/", async (CustomerRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreateCustomerAsync(request, idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/customers/{d.Id}");
			})
			.WithName("CreateCustomer")
			.WithSummary("Add a customer (the C-serial is assigned)")
			.Produces<CustomerDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		// As with suppliers, a version mismatch ends in 412 through Respond.
		customers.MapPut("/{id:int}", async (int id, CustomerRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				var outcome = await service.UpdateCustomerAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateCustomer")
			.WithSummary("Change a customer")
			.Produces<CustomerDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapProjects(RouteGroupBuilder api)
	{
		var projects = api.MapGroup("/projects").WithTags("Projects");

		// customerId and status are passed as sent; status is a plain string here and is not
		// checked against ApiChoices in this handler.
		projects.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, int? customerId, string? status, ContractingApiService service) =>
			{
				var result = await service.ListProjectsAsync(ToQuery(page, pageSize, search, serial, updatedSince), customerId, status);

				return Results.Ok(result);
			})
			.WithName("ListProjects")
			.WithSummary("List projects (newest first)")
			.WithDescription("Filters: search (name, site or customer), serial (P0001), customerId, status (Active, OnHold, Completed, Cancelled).")
			.Produces<PagedResult<ProjectDto>>();

		projects.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetProjectAsync(id);

				return Respond(outcome);
			})
			.WithName("GetProject")
			.WithSummary("One project")
			.Produces<ProjectDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		// Whether the caller is a SuperAdmin is worked out here from the role claims and passed as
		// a flag. The service uses it to decide whether the cost and area fields are taken.
		projects.MapPost("/", async (ProjectRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ClaimsPrincipal user, ContractingApiService service) =>
			{
				var outcome = await service.CreateProjectAsync(request, user.IsInRole("SuperAdmin"), idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/projects/{d.Id}");
			})
			.WithName("CreateProject")
			.WithSummary("Add a project (the P-serial is assigned)")
			.WithDescription("costPerSquareFoot and areaSquareFeet are taken from a Super Admin only; for anyone else they are ignored, as on the Projects screen.")
			.Produces<ProjectDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		// The update passes the same SuperAdmin flag as create, so an Admin's update follows the
		// same rule for those fields.
		projects.MapPut("/{id:int}", async (int id, ProjectRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ClaimsPrincipal user, ContractingApiService service) =>
			{
				var outcome = await service.UpdateProjectAsync(id, request, user.IsInRole("SuperAdmin"), RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateProject")
			.WithSummary("Change a project")
			.Produces<ProjectDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapProposals(RouteGroupBuilder api)
	{
		var proposals = api.MapGroup("/proposals").WithTags("Proposals");

		// Synchronous and never goes through Respond: whatever PreviewProposal returns is sent
		// with 200.
		proposals.MapPost("/preview", static (ProposalRequest request, ContractingApiService service) => Results.Ok(service.PreviewProposal(request)))
			.WithName("PreviewProposal")
			.WithSummary("The totals of a proposal as typed (nothing is saved)");

		// projectId and status narrow the list; lines are left out of list results.
		proposals.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, int? projectId, string? status, ContractingApiService service) =>
			{
				var result = await service.ListProposalsAsync(ToQuery(page, pageSize, search, serial, updatedSince), projectId, status);

				return Results.Ok(result);
			})
			.WithName("ListProposals")
			.WithSummary("List proposals (newest first; lines are returned by GET {id})")
			.Produces<PagedResult<ProposalDto>>();

		proposals.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetProposalAsync(id);

				return Respond(outcome);
			})
			.WithName("GetProposal")
			.WithSummary("One proposal with its lines")
			.Produces<ProposalDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		proposals.MapPost("/", async (ProposalRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreateProposalAsync(request, idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/proposals/{d.Id}");
			})
			.WithName("CreateProposal")
			.WithSummary("Add a proposal (the E-serial is assigned)")
			.WithDescription("Needs at least one non-heading line; the three payment percentages must add up to 100. For an express estimate set isExpress and prospectName instead of projectId. The total is worked out from the lines.")
			.Produces<ProposalDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		// The lines sent replace the stored lines, so a client must send every line it wants to
		// keep.
		proposals.MapPut("/{id:int}", async (int id, ProposalRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				var outcome = await service.UpdateProposalAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateProposal")
			.WithSummary("Change a proposal")
			.WithDescription("The lines sent replace the existing lines. To turn an express estimate into a normal one, send isExpress false and its projectId.")
			.Produces<ProposalDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapInvoices(RouteGroupBuilder api)
	{
		var invoices = api.MapGroup("/invoices").WithTags("Invoices");

		// customerId is non-nullable, so a call without it fails parameter binding with 400. A
		// missing invoiceId is passed as 0. The literal /advances segment does not clash with
		// /{id:int}, since "advances" is not an int.
		invoices.MapGet("/advances", async (int customerId, int? invoiceId, ContractingApiService service) =>
			{
				var advances = await service.AdvancesAsync(customerId, invoiceId ?? 0);

				return Results.Ok(advances);
			})
			.WithName("InvoiceAdvances")
			.WithSummary("The customer's receipts an invoice can adjust as advances");

		// Like the proposal preview, the result is returned with 200 as is.
		invoices.MapPost("/preview", static (InvoiceRequest request, ContractingApiService service) => Results.Ok(service.PreviewInvoice(request)))
			.WithName("PreviewInvoice")
			.WithSummary("The totals of an invoice as typed (nothing is saved)");

		// projectId and customerId filters are independent and both optional.
		invoices.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, int? projectId, int? customerId, ContractingApiService service) =>
			{
				var result = await service.ListInvoicesAsync(ToQuery(page, pageSize, search, serial, updatedSince), projectId, customerId);

				return Results.Ok(result);
			})
			.WithName("ListInvoices")
			.WithSummary("List invoices (newest first; lines are returned by GET {id})")
			.Produces<PagedResult<InvoiceDto>>();

		invoices.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetInvoiceAsync(id);

				return Respond(outcome);
			})
			.WithName("GetInvoice")
			.WithSummary("One invoice with its lines")
			.Produces<InvoiceDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		// The service derives the customer and the GST split; the request's figures are not taken
		// as the totals.
		invoices.MapPost("/", async (InvoiceRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreateInvoiceAsync(request, idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/invoices/{d.Id}");
			})
			.WithName("CreateInvoice")
			.WithSummary("Add an invoice (the I-serial is assigned)")
			.WithDescription("Needs at least one non-heading line. The customer comes from the project; customerGstin defaults to the customer's. Subtotal, CGST, SGST (or IGST when interState is true - then the CGST/SGST rates are 0) and the total are worked out from the lines.")
			.Produces<InvoiceDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		invoices.MapPut("/{id:int}", async (int id, InvoiceRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				var outcome = await service.UpdateInvoiceAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateInvoice")
			.WithSummary("Change an invoice")
			.WithDescription("The lines sent replace the existing lines; receipts against the invoice are untouched.")
			.Produces<InvoiceDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapReceipts(RouteGroupBuilder api)
	{
		var receipts = api.MapGroup("/receipts").WithTags("Receipts");

		// Receipts can be narrowed by project, invoice and customer at once; each filter is
		// optional.
		receipts.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, int? projectId, int? invoiceId, int? customerId, ContractingApiService service) =>
			{
				var result = await service.ListReceiptsAsync(ToQuery(page, pageSize, search, serial, updatedSince), projectId, invoiceId, customerId);

				return Results.Ok(result);
			})
			.WithName("ListReceipts")
			.WithSummary("List receipts (newest first)")
			.Produces<PagedResult<ReceiptDto>>();

		receipts.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetReceiptAsync(id);

				return Respond(outcome);
			})
			.WithName("GetReceipt")
			.WithSummary("One receipt")
			.Produces<ReceiptDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		// invoiceId may be left out for an advance; the same-project rule is enforced by the
		// service and reported through Respond.
		receipts.MapPost("/", async (ReceiptRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreateReceiptAsync(request, idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/receipts/{d.Id}");
			})
			.WithName("CreateReceipt")
			.WithSummary("Record a payment received (the R-serial is assigned)")
			.WithDescription("invoiceId is optional (an advance has none) and, when sent, must be an invoice of the same project.")
			.Produces<ReceiptDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		receipts.MapPut("/{id:int}", async (int id, ReceiptRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				var outcome = await service.UpdateReceiptAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateReceipt")
			.WithSummary("Change a receipt")
			.Produces<ReceiptDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapExpenses(RouteGroupBuilder api)
	{
		var expenses = api.MapGroup("/expenses").WithTags("Expenses");

		// category is passed as a plain string, like project status.
		expenses.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, int? projectId, string? category, ContractingApiService service) =>
			{
				var result = await service.ListExpensesAsync(ToQuery(page, pageSize, search, serial, updatedSince), projectId, category);

				return Results.Ok(result);
			})
			.WithName("ListExpenses")
			.WithSummary("List project expenses (newest first)")
			.Produces<PagedResult<ExpenseDto>>();

		expenses.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetExpenseAsync(id);

				return Respond(outcome);
			})
			.WithName("GetExpense")
			.WithSummary("One expense")
			.Produces<ExpenseDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		// Same create flow as the other records: optional Idempotency-Key, Location built from the
		// new Id.
		expenses.MapPost("/", async (ExpenseRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreateExpenseAsync(request, idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/expenses/{d.Id}");
			})
			.WithName("CreateExpense")
			.WithSummary("Add a project expense (the EX-serial is assigned)")
			.Produces<ExpenseDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		expenses.MapPut("/{id:int}", async (int id, ExpenseRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				var outcome = await service.UpdateExpenseAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdateExpense")
			.WithSummary("Change an expense")
			.Produces<ExpenseDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}

	private static void MapPurchaseBills(RouteGroupBuilder api)
	{
		var bills = api.MapGroup("/purchase-bills").WithTags("Purchase bills");

		// Unlike the proposal and invoice previews, this one is asynchronous. Its result still
		// goes straight to 200 without passing through Respond.
		bills.MapPost("/preview", static async (PurchaseBillRequest request, ContractingApiService service) =>
			{
				var outcome = await service.PreviewPurchaseBillAsync(request);

				return Results.Ok(outcome);
			})
			.WithName("PreviewPurchaseBill")
			.WithSummary("The taxes and total of a purchase bill as typed (nothing is saved)");

		// projectId and supplierId are optional filters.
		bills.MapGet("/", async (int? page, int? pageSize, string? search, string? serial, string? updatedSince, int? projectId, int? supplierId, ContractingApiService service) =>
			{
				var result = await service.ListPurchaseBillsAsync(ToQuery(page, pageSize, search, serial, updatedSince), projectId, supplierId);

				return Results.Ok(result);
			})
			.WithName("ListPurchaseBills")
			.WithSummary("List purchase bills (newest first)")
			.Produces<PagedResult<PurchaseBillDto>>();

		bills.MapGet("/{id:int}", async (int id, ContractingApiService service) =>
			{
				var outcome = await service.GetPurchaseBillAsync(id);

				return Respond(outcome);
			})
			.WithName("GetPurchaseBill")
			.WithSummary("One purchase bill")
			.Produces<PurchaseBillDto>()
			.ProducesProblem(StatusCodes.Status404NotFound);

		// The taxable amount, GST amounts and total are computed by the service. The Location uses
		// the hyphenated purchase-bills path, so it must match this group's route.
		bills.MapPost("/", async (PurchaseBillRequest request, [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ContractingApiService service) =>
			{
				var outcome = await service.CreatePurchaseBillAsync(request, idempotencyKey);

				return Respond(outcome, d => $"{BasePath}/purchase-bills/{d.Id}");
			})
			.WithName("CreatePurchaseBill")
			.WithSummary("Add a purchase bill (the PB-serial is assigned)")
			.WithDescription("Taxable amount, the three GST amounts and the total are worked out from the rates. The scanned copy is not part of this API; when the bill has one, documentUrl downloads it.")
			.Produces<PurchaseBillDto>(StatusCodes.Status201Created)
			.ProducesValidationProblem();

		// Same If-Match handling as the other updates: a stale version gives 412.
		bills.MapPut("/{id:int}", async (int id, PurchaseBillRequest request, [FromHeader(Name = "If-Match")] string? ifMatch, ContractingApiService service) =>
			{
				var outcome = await service.UpdatePurchaseBillAsync(id, request, RecordVersion.Parse(ifMatch));

				return Respond(outcome);
			})
			.WithName("UpdatePurchaseBill")
			.WithSummary("Change a purchase bill")
			.Produces<PurchaseBillDto>()
			.ProducesValidationProblem()
			.ProducesProblem(StatusCodes.Status404NotFound);
	}
}
