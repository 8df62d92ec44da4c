/*
 * Registers minimal-API endpoints on the route groups the caller passes in. MapAccount adds the
 * signed-in user's page list, side menu, culture formats and own password change. Map always adds
 * Company Setup and, only when contracting is true, adds the reports, document PDF and printing
 * endpoints, and the home dashboard. Each database-backed handler opens its own
 * ContractingDbContext from the factory and disposes it when the request ends. The private helpers
 * at the end are shared by the handlers: Period supplies default report dates, Money, Date and
 * Table shape report cells, and ToDto and Apply copy the company profile to and from its DTO.
 */
using Best.Api.Contracts;
using Best.Core.Data;
using Best.Core.Modules;
using Best.Data;
using Best.Printing;
using Contracting.Data;
using Contracting.Models;
using HumanResource.Reports.Development;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging;
using Best.Components.Pages.ContractingModule;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
namespace Best.Api;

public static class ExtraApiEndpoints
{
    /// <summary>
    /// The signed-in account's own page, kept apart so the Admin-only Masters group
    /// doesn't switch it off for every normal user.
    /// </summary>
    public static void MapAccount(RouteGroupBuilder auth)
    {
        // Filters every page the registry knows, with no check of which modules are enabled,
        // unlike /menu below. The access rules are loaded first, and only the route strings of
        // pages passing CanOpen are returned.
        auth.MapGet("/pages", async (ClaimsPrincipal user, ModuleRegistry registry, PageAccessService access) =>
        {
            await access.EnsureLoadedAsync();
            return Results.Ok(registry.AllPages()
                .Where(x => access.CanOpen(user, x.Page))
                .Select(x => x.Page.Route)
                .ToArray());
        }).RequireAuthorization().WithSummary("The routes of the screens the signed-in role may open")
          .Produces<string[]>();

        auth.MapGet("/menu", async (ClaimsPrincipal user, [FromServices] ModuleRegistry registry, [FromServices] PageAccessService access, [FromServices] ModuleCache modules) =>
        {
            await access.EnsureLoadedAsync();

            var menu = new List<MenuModuleDto>();
            // Which modules are on is a master now — an unticked module's menu item is hidden
            // even from an Admin.
            var enabled = await modules.GetEnabledRegisteredAsync(registry);
            // Modules come out in SortOrder, while the pages inside a module keep the order that
            // PagesFor returns them in after Visible has filtered them.
            foreach (var module in enabled.OrderBy(m => m.SortOrder))
            {
                // The registered module supplies the icon, plus the description used when the
                // enabled module's own Description is null.
                var assembly = registry.Find(module.Key);
                var pages = new List<MenuPageDto>();
                // A header's "starts a new group" only carries onto the page that follows it,
                // so a visibility filter that drops the first page of a block can't wrongly force a new block.
                var newBlock = false;
                // The enclosing group, so a page knows which block it sits under. Carried through
                // the filter, because the absence of a divider is no evidence it has no group.
                string? block = null;
                // Trace of dividers and pages [group divider "A", P1, P2, group divider "B", P3]:
                // P1 gets newBlock false, because no page has been added yet, and block "A". P2
                // gets false and "A". P3 gets true and "B". A divider that is not a group sets
                // block to null. Of two dividers in a row, the later one wins.
                foreach (var page in access.Visible(user, registry.PagesFor(module.Key)))
                {
                    if (page.IsDivider)
                    {
                        // A divider placed before any visible page never marks the first page as a
                        // new block, because pages.Count is still zero.
                        newBlock = pages.Count > 0;
                        block = page.IsGroup ? page.Caption : null;
                    }
                    else
                    {
                        pages.Add(new MenuPageDto(page.Caption, page.Description, page.Route, page.Icon, newBlock, block));
                        // Reset after each page, so only the first page after a divider carries
                        // the flag.
                        newBlock = false;
                    }
                }

                // A module with no visible non-divider pages is left out of the menu entirely,
                // even though it is enabled.
                if (pages.Count > 0)
                {
                    menu.Add(new MenuModuleDto(module.Key, module.Caption, module.Description ?? assembly.Description, module.Route, assembly.Icon, pages));
                }
            }

            return Results.Ok(menu);
        }).RequireAuthorization().WithSummary("The web's side menu for the signed-in role: modules and the screens it may open")
          .Produces<List<MenuModuleDto>>();

        // Hands the web the date format and currency symbol so it can use the same culture
        // as the rest of the app (read from AppFormatSettingsService).
        auth.MapGet("/formats", () =>
        {
            // The culture comes from the static AppFormatSettingsService.Culture, not from the
            // request.
            var culture = AppFormatSettingsService.Culture;
            // In a .NET pattern "/" stands for the date separator, so it is replaced with the real
            // one. For example "dd/MM/yyyy" with a "-" separator is sent as "dd-MM-yyyy".
            var dateFormat = culture.DateTimeFormat.ShortDatePattern
                .Replace("/", culture.DateTimeFormat.DateSeparator);
            var currency = culture.NumberFormat.CurrencySymbol;
            return Results.Ok(new FormatSettingsDto(dateFormat, currency));
        }).RequireAuthorization().WithSummary("The date format and currency symbol chosen in Settings")
          .Produces<FormatSettingsDto>();

        auth.MapPost("/change-password", async (ChangePasswordRequest request, ClaimsPrincipal user, UserPasswordResetService passwords) =>
        {
            // The user id comes from the NameIdentifier claim. Without that claim the request is
            // answered 401 before the service is called.
            var id = user.FindFirstValue(ClaimTypes.NameIdentifier);
            if (id is null)
            {
                return Results.Unauthorized();
            }

            // Missing passwords are passed on as empty strings, so the service decides whether to
            // reject them. On failure, every error description is returned under the single
            // "password" key. Success returns 204 with no body.
            var result = await passwords.ChangeOwnPasswordAsync(id, request.CurrentPassword ?? string.Empty, request.NewPassword ?? string.Empty);
            return result.Succeeded
                ? Results.NoContent()
                : Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["password"] = result.Errors.Select(e => e.Description).ToArray()
                });
        }).RequireAuthorization().WithSummary("Change the signed-in user's own password")
          .Produces(StatusCodes.Status204NoContent);
    }

    /// <param name="contracting">
    /// Whether the Contracting module is on for this client — its reports and documents only
    /// map then, where the others open their own endpoints as they are enabled.
    /// </param>
    public static void Map(RouteGroupBuilder api, bool contracting = true)
    {
        // Company Setup is mapped whether or not the Contracting module is on. Everything after
        // the early return needs contracting.
        MapCompany(api);
        if (!contracting)
        {
            return;
        }
        var reports = api.MapGroup("/reports").WithTags("Reports");

        reports.MapGet("/day-book", async (DateTime? from, DateTime? to, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            // Missing dates fall back to the current financial year up to today (see Period).
            var (start, end) = Period(from, to);
            await using var context = await dbFactory.CreateDbContextAsync();
            var days = await DayBookReport.LoadAsync(context, start, end);
            // The total is computed once, for both the displayed figure and the negative flag
            // passed as its third argument.
            var net = days.Sum(r => r.NetCashFlow);
            return Results.Ok(new ReportDto(
                "Day Book",
                new[]
                {
                    new ReportFigure("Purchases", Money(days.Sum(r => r.PurchaseBills))),
                    new ReportFigure("Sales", Money(days.Sum(r => r.Sales))),
                    new ReportFigure("Received", Money(days.Sum(r => r.Receipts))),
                    new ReportFigure("Expenses", Money(days.Sum(r => r.Expenses))),
                    new ReportFigure("Net cash flow", Money(net), net < 0)
                },
                new[]
                {
                    Table("Days", new[] { "Date", "Purchases", "Sales", "Received", "Expenses", "Net cash flow" }, new[] { false, true, true, true, true, true },
                        days.Select(r => new[] { Date(r.Date), Money(r.PurchaseBills), Money(r.Sales), Money(r.Receipts), Money(r.Expenses), Money(r.NetCashFlow) }))
                }));
        }).WithSummary("Day Book for a period");

        reports.MapGet("/project-profit", async (DateTime? from, DateTime? to, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            // The nullable dates are passed on unchanged, unlike the other reports, so a missing
            // date is left to ProjectProfitReport.LoadAsync rather than defaulting to the
            // financial year.
            var projects = await ProjectProfitReport.LoadAsync(context, from, to);
            // The profit total also drives the negative flag on the Profit figure.
            var profit = projects.Sum(r => r.Profit);
            return Results.Ok(new ReportDto(
                "Project Profit / Loss",
                new[]
                {
                    new ReportFigure("Invoiced", Money(projects.Sum(r => r.Invoiced))),
                    new ReportFigure("Received", Money(projects.Sum(r => r.Received))),
                    new ReportFigure("Costs", Money(projects.Sum(r => r.TotalCost))),
                    new ReportFigure("Profit", Money(profit), profit < 0)
                },
                new[]
                {
                    Table("Projects", new[] { "Project No", "Project", "Customer", "Quoted", "Invoiced", "Received", "Costs", "Profit", "Outstanding", "Margin %", "Cash position" },
                        new[] { false, false, false, true, true, true, true, true, true, true, true },
                        projects.Select(r => new[]
                        {
                            r.ProjectNo, r.Project, r.Customer, Money(r.Quoted), Money(r.Invoiced), Money(r.Received), Money(r.TotalCost),
                            Money(r.Profit), Money(r.Outstanding), r.MarginPercent.ToString("0.0"), Money(r.CashPosition)
                        }))
                }));
        }).WithSummary("Project Profit / Loss, optionally for a period");

        // Table's boolean array holds one flag per column, true for the money and number columns.
        // It must stay aligned with the headers when a column is added.
        reports.MapGet("/auditor-extract/workbook", async (DateTime? from, DateTime? to, string? tab, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            var (start, end) = Period(from, to);
            await using var context = await dbFactory.CreateDbContextAsync();
            var extract = await AuditorExtract.LoadAsync(context, start, end);

            // A missing, empty or whitespace-only tab returns the whole workbook. Otherwise the
            // trimmed tab name selects a single sheet.
            if (string.IsNullOrWhiteSpace(tab))
            {
                // The workbook is built synchronously, so it runs on a thread-pool thread via
                // Task.Run instead of inside the request's own flow.
                var bytes = await Task.Run(() => AuditorWorkbook.Build(extract));
                return Results.File(bytes,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"auditor-extract-{start:yyyy-MM-dd}-to-{end:yyyy-MM-dd}.xlsx");
            }

            // The web's per-tab download — the same one-sheet book the desktop writes.
            var single = await Task.Run(() => AuditorWorkbook.BuildSheet(extract, tab.Trim()));
            // BuildSheet returning null, as for a tab name it does not know, becomes 404. The file
            // name starts with the trimmed tab name followed by the resolved period.
            return single is null
                ? Results.NotFound()
                : Results.File(single,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"{tab.Trim()}-{start:yyyy-MM-dd}-to-{end:yyyy-MM-dd}.xlsx");
        }).WithSummary("The Auditor Extract as an Excel workbook (all three sheets, or one tab's)");

        // These services are bound with [FromServices] explicitly, so neither is mistaken for a
        // request parameter.
        reports.MapGet("/auditor-extract/scans", async (
            DateTime? from, DateTime? to,
            [FromServices] IDbContextFactory<ContractingDbContext> dbFactory,
            [FromServices] PurchaseBillDocumentStore store) =>
        {
            var (start, end) = Period(from, to);
            await using var context = await dbFactory.CreateDbContextAsync();
            var extract = await AuditorExtract.LoadAsync(context, start, end);
            // Loads the same extract as the workbook and passes it, with the document store, to
            // build the zip of the period's scans.
            var zip = await AuditorScans.BuildZipAsync(extract, store);
            return Results.File(zip, "application/zip", $"purchase-bill-scans-{start:yyyy-MM-dd}-to-{end:yyyy-MM-dd}.zip");
        }).WithSummary("The period's purchase-bill scans as one zip");

        // The JSON form of the extract: four summary figures and one table each for invoices,
        // purchase bills and receipts. In the Receipts table only the Amount column is flagged for
        // right alignment.
        reports.MapGet("/auditor-extract", async (DateTime? from, DateTime? to, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            var (start, end) = Period(from, to);
            await using var context = await dbFactory.CreateDbContextAsync();
            var extract = await AuditorExtract.LoadAsync(context, start, end);
            return Results.Ok(new ReportDto(
                "Auditor Extract",
                new[]
                {
                    new ReportFigure("Invoices", Money(extract.InvoiceTotal)),
                    new ReportFigure("GST on invoices", Money(extract.InvoiceGst)),
                    new ReportFigure("Purchase bills", Money(extract.PurchaseTotal)),
                    new ReportFigure("Receipts", Money(extract.ReceiptTotal))
                },
                new[]
                {
                    Table("Invoices", new[] { "Invoice No", "Date", "Customer", "GSTIN", "Project", "Sub total", "CGST", "SGST", "IGST", "Total", "Received", "Balance" },
                        new[] { false, false, false, false, false, true, true, true, true, true, true, true },
                        extract.Invoices.Select(i => new[] { i.InvoiceNo, Date(i.Date), i.Customer, i.CustomerGstin, i.Project, Money(i.SubTotal), Money(i.Cgst), Money(i.Sgst), Money(i.Igst), Money(i.Total), Money(i.Received), Money(i.Balance) })),
                    Table("Purchase bills", new[] { "Entry No", "Bill date", "Supplier", "Bill no", "Project", "Basic", "Discount", "CGST", "SGST", "IGST", "Amount" },
                        new[] { false, false, false, false, false, true, true, true, true, true, true },
                        extract.PurchaseBills.Select(b => new[] { b.EntryNo, Date(b.BillDate), b.Supplier, b.SupplierBillNo, b.Project, Money(b.BasicAmount), Money(b.Discount), Money(b.Cgst), Money(b.Sgst), Money(b.Igst), Money(b.Amount) })),
                    Table("Receipts", new[] { "Receipt No", "Date", "Customer", "Project", "Against invoice", "Mode", "Ref no", "Towards", "Amount" },
                        new[] { false, false, false, false, false, false, false, false, true },
                        extract.Receipts.Select(r => new[] { r.ReceiptNo, Date(r.Date), r.Customer, r.Project, r.AgainstInvoice, r.PaymentMode, r.RefNo, r.Towards, Money(r.Amount) }))
                }));
        }).WithSummary("Auditor Extract for a period");

        // Documents and the dashboard are mapped only inside the contracting branch, after the
        // reports.
        MapDocuments(api);
        MapDashboard(api);
    }

    /// <summary>
    /// Home's single feed: the management summary and the ongoing projects, each behind its own
    /// role check so the page can take the manager part off someone who can't see it.
    /// </summary>
    private static void MapDashboard(RouteGroupBuilder api)
    {
        api.MapGet("/dashboard/home", async (ClaimsPrincipal user, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();

            // The role decides which parts are filled. SuperAdmin gets both the summary and the
            // ongoing projects, and Admin gets only the summary. Any other role still gets 200,
            // with both parts null.
            var superAdmin = user.IsInRole("SuperAdmin");
            ManagementSummaryDto? summary = null;

            if (superAdmin || user.IsInRole("Admin"))
            {
                // Loaded through ManagementSummary's cached loader with today as the as-on date.
                // YearStart is then derived from the returned AsOn rather than from today.
                var data = await ManagementSummary.LoadCachedAsync(context, DateTime.Today);

                // The expense breakdown by category is sent for this month only. Last month and
                // this year are sent as single totals.
                summary = new ManagementSummaryDto(
                    data.AsOn,
                    ManagementSummaryData.YearStart(data.AsOn),

                    data.ReceivableOutstanding,
                    data.ReceivableOver90,
                    data.CustomersOwing,
                    data.AdvancesHeld,
                    data.TopDebtors.Select(p => new PartyBalanceDto(p.Name, p.Amount, p.Count)).ToList(),

                    data.PayablePending,
                    data.PayableOver30,
                    data.BillsPending,
                    data.SuppliersOwed,
                    data.SupplierAdvances,
                    data.TopSuppliers.Select(p => new PartyBalanceDto(p.Name, p.Amount, p.Count)).ToList(),

                    data.IncomeThisMonth,
                    data.IncomeLastMonth,
                    data.IncomeThisYear,
                    data.BilledThisMonth,
                    data.BilledThisYear,

                    data.ExpensesThisMonth.Total,
                    data.ExpensesThisMonth.Project,
                    data.ExpensesThisMonth.Supplier,
                    data.ExpensesThisMonth.Direct,
                    data.ExpensesThisMonth.Administrative,
                    data.ExpensesThisMonth.Advertisement,
                    data.ExpensesLastMonth,
                    data.ExpensesThisYear,
                    data.NetThisMonth,
                    data.NetThisYear,

                    data.ActiveProjects,
                    data.QuotesAwaiting,
                    data.QuotesAwaitingValue
                );
            }

            OngoingProjectsDto? ongoing = null;

            if (superAdmin)
            {
                // Loads the ongoing projects as of today. The response carries the active count,
                // each listed project with its stages, the finished-outstanding figure and
                // data.Hidden.
                var data = await OngoingProjects.LoadAsync(context, DateTime.Today, 8);

                ongoing = new OngoingProjectsDto(
                    data.ActiveProjects,
                    data.Projects.Select(p => new OngoingProjectDto(
                        p.ProjectId,
                        p.ProjectNo,
                        p.Project,
                        p.Customer,
                        p.OverallPercent,
                        p.Stages.Select(s => new StageChipDto(s.Name, s.Status.ToString(), s.Percent, s.IsCurrent)).ToList(),
                        p.Allocated,
                        p.Spent,
                        p.IsOverBudget)).ToList(),
                    data.FinishedOutstanding,
                    data.Hidden);
            }

            return Results.Ok(new HomeDashboardDto(summary, ongoing));
        }).WithTags("Dashboard").WithSummary("Home's management summary and ongoing projects");
    }

    private static void MapCompany(RouteGroupBuilder api)
    {
        var company = api.MapGroup("/company").WithTags("Company");

        company.MapGet("/", async (IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            // Reads the profile through CompanySettings rather than straight from the context, the
            // same source the printing endpoints use.
            var profile = await CompanySettings.GetAsync(dbFactory);
            return Results.Ok(ToDto(profile));
        }).WithSummary("Company Setup");

        company.MapPut("/", async (CompanyDto request, IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            // A whitespace-only name counts as missing. The error is keyed "name" to match the
            // form field.
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["name"] = new[] { "Trade Name is required." }
                });
            }

            // The defaults seed every new invoice and bill, so keep them to a sane rate.
            if (new[] { request.DefaultCgstPercent, request.DefaultSgstPercent, request.DefaultIgstPercent }
                .Any(r => r is < 0 or > 100))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["defaultCgstPercent"] = new[] { "A GST rate must be between 0 and 100%." }
                });
            }

            await using var context = await dbFactory.CreateDbContextAsync();
            // One profile row is used. When there are several rows the lowest Id is chosen, and
            // when there are none a new profile is created and added.
            var profile = await context.CompanyProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync();

            if (profile is null)
            {
                profile = new CompanyProfile();
                context.CompanyProfiles.Add(profile);
            }

            // Apply, then save, then invalidate. If SaveChangesAsync throws, Invalidate is not
            // reached.
            Apply(profile, request);
            await context.SaveChangesAsync();
            CompanySettings.Invalidate();

            // The response is built from the entity just saved, so it shows the trimmed and
            // defaulted values that Apply stored.
            return Results.Ok(ToDto(profile));
        }).WithSummary("Save Company Setup");
    }

    private static void MapDocuments(RouteGroupBuilder api)
    {
        // The {id:int} constraint keeps a non-numeric id from matching this route at all. An
        // unknown kind and a document the builder cannot produce both return 404.
        api.MapGet("/documents/{kind}/{id:int}/pdf", async (string kind, int id, DocumentReportBuilder builder) =>
        {
            if (!PrintJob.TryParseKind(kind, out var documentKind))
            {
                return Results.NotFound();
            }

            var job = new PrintJob(documentKind, id);
            var built = await builder.BuildPdfAsync(job);
            // On success the response streams the built PDF bytes under the file name the builder
            // chose.
            return built is null
                ? Results.NotFound()
                : Results.File(built.Value.Pdf, "application/pdf", built.Value.FileName);
        }).WithTags("Documents")
          .WithSummary("A printed proposal, invoice or receipt as a PDF");

        api.MapPost("/documents/{kind}/{id:int}/print", async (
            string kind, int id,
            [FromServices] IDirectPrintService printer,
            IDbContextFactory<ContractingDbContext> dbFactory,
            ILoggerFactory logs) =>
        {
            // An unknown kind is rejected before the company settings are read or anything is sent
            // to the printer.
            if (!PrintJob.TryParseKind(kind, out var documentKind))
            {
                return Results.NotFound();
            }

            // No printer chosen → the system default.
            var company = await CompanySettings.GetAsync(dbFactory);

            PrintResult result;
            // Whether printing succeeds or fails, including after an exception, the endpoint
            // answers 200, and success or failure travels in the body's Success and Reason.
            try
            {
                result = await printer.PrintAsync(new PrintJob(documentKind, id), company.PrinterName);
            }
            catch (Exception ex)
            {
                // PrintAsync reports its own problems as a failed result; this only catches a
                // crash somewhere in building the job, which must not fail the save around it.
                logs.CreateLogger("DirectPrint").LogWarning(ex, "API direct print of {Kind} {Id} failed", documentKind, id);
                // The exception and the configured printer name are turned into a readable reason,
                // and a warning is logged under the "DirectPrint" category.
                result = PrintResult.Failed(PrintPreflight.ReasonFor(ex, company.PrinterName));
            }

            return Results.Ok(new DirectPrintResultDto(result.Success, result.PrinterUsed, result.Reason));
        }).WithTags("Documents")
          .WithSummary("Prints a proposal, invoice or receipt on the Best computer's printer");

        // Lists the printers the printing service reports. No database is involved.
        api.MapGet("/documents/printers", ([FromServices] IDirectPrintService printer) =>
                Results.Ok(printer.InstalledPrinters()))
            .WithTags("Documents")
            .WithSummary("The printers the Best computer can see");

        // The Company Setup > Printing "Print a test page" button. It prints PrintJob.TestPage
        // on the selected printer — no invoice opened, so it can't be mistaken for a real
        // document going out. Posted straight from the web's unsaved form, so the printer is
        // whatever is selected there, not what is saved.
        api.MapPost("/documents/test-print", async ([FromServices] IDirectPrintService printer, PrintSettingsDto settings) =>
        {
            // Only PrinterName is read from the posted settings, so AskToPrintAfterSave in the
            // body has no effect here.
            var result = await printer.PrintAsync(PrintJob.TestPage, settings.PrinterName);
            return Results.Ok(new DirectPrintResultDto(result.Success, result.PrinterUsed, result.Reason));
        }).WithTags("Documents")
          .WithSummary("Company Setup > Printing > Test print");

        // The direct-print preferences.
        api.MapGet("/documents/print-settings", async (IDbContextFactory<ContractingDbContext> dbFactory) =>
        {
            var company = await CompanySettings.GetAsync(dbFactory);
            // A null saved printer name is sent as an empty string, matching how ToDto reports it.
            return Results.Ok(new PrintSettingsDto(company.AskToPrintAfterSave, company.PrinterName ?? string.Empty));
        }).WithTags("Documents")
          .WithSummary("Company Setup > Printing");
    }

    /// <summary>
    /// Each missing end is filled on its own, and explicit dates pass through unchanged. For
    /// example, in February the default start is 1 April of the previous calendar year, while from
    /// April onwards it is 1 April of the current year. The end defaults to today at midnight.
    /// </summary>
    private static (DateTime From, DateTime To) Period(DateTime? from, DateTime? to)
    {
        // Without dates, the current financial year (from 1 April) up to today.
        var today = DateTime.Today;
        var defaultFrom = new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        return (from ?? defaultFrom, to ?? today);
    }

    /// <summary>
    /// Every money cell and figure in the reports goes through this one formatter, so all report
    /// amounts look the same.
    /// </summary>
    private static string Money(decimal value) => IndianCurrency.Format(value);

    /// <summary>
    /// The "d" format gives the short date pattern of the current culture in effect when the report
    /// runs.
    /// </summary>
    private static string Date(DateTime value) => value.ToString("d");

    /// <summary>
    /// Each string[] row is cast to IReadOnlyList&lt;string&gt;, and the rows are collected into a
    /// list. The report query projection is enumerated here, once.
    /// </summary>
    private static ReportTable Table(string title, string[] columns, bool[] right, IEnumerable<string[]> rows)
        => new(title, columns, right, rows.Select(r => (IReadOnlyList<string>)r).ToList());

    /// <summary>
    /// Field order must follow CompanyDto's constructor. PrinterName is the only field given a
    /// default (empty string) here.
    /// </summary>
    private static CompanyDto ToDto(CompanyProfile p) => new(
        p.Name,
        p.Tagline,
        p.AddressLine1,
        p.AddressLine2,
        p.City,
        p.Phone,
        p.Email,
        p.IsGstRegistered,
        p.Gstin,
        p.LegalName,
        p.Constitution,
        p.StateName,
        p.StateCode,
        p.GstRegistrationDate,
        p.GstRegistrationType,
        p.PrincipalPlaceOfBusiness,
        p.BankAccountName,
        p.BankName,
        p.BankBranch,
        p.BankAccountNumber,
        p.BankIfsc,
        p.UpiId,
        p.DefaultCgstPercent,
        p.DefaultSgstPercent,
        p.DefaultIgstPercent,
        p.PrinterName ?? string.Empty,
        p.AskToPrintAfterSave);

    /// <summary>
    /// Copies the request into the tracked entity. Name is trimmed, which relies on the earlier
    /// blank-name check, and other text fields turn null into empty strings. IsGstRegistered and
    /// GstRegistrationDate are copied as they are, so a null date clears the stored one.
    /// </summary>
    private static void Apply(CompanyProfile p, CompanyDto d)
    {
        p.Name = d.Name.Trim();
        p.Tagline = d.Tagline ?? string.Empty;
        p.AddressLine1 = d.AddressLine1 ?? string.Empty;
        p.AddressLine2 = d.AddressLine2 ?? string.Empty;
        p.City = d.City ?? string.Empty;
        p.Phone = d.Phone ?? string.Empty;
        p.Email = d.Email ?? string.Empty;
        p.IsGstRegistered = d.IsGstRegistered;
        p.Gstin = d.Gstin ?? string.Empty;
        p.LegalName = d.LegalName ?? string.Empty;
        p.Constitution = d.Constitution ?? string.Empty;
        p.StateName = d.StateName ?? string.Empty;
        p.StateCode = d.StateCode ?? string.Empty;
        p.GstRegistrationDate = d.GstRegistrationDate;
        p.GstRegistrationType = d.GstRegistrationType ?? string.Empty;
        p.PrincipalPlaceOfBusiness = d.PrincipalPlaceOfBusiness ?? string.Empty;
        p.BankAccountName = d.BankAccountName ?? string.Empty;
        p.BankName = d.BankName ?? string.Empty;
        p.BankBranch = d.BankBranch ?? string.Empty;
        p.BankAccountNumber = d.BankAccountNumber ?? string.Empty;
        p.BankIfsc = d.BankIfsc ?? string.Empty;
        p.UpiId = d.UpiId ?? string.Empty;
        // null here means the request came from a build that predates these settings — keep the row.
        if (d.DefaultCgstPercent is { } cgst) { p.DefaultCgstPercent = cgst; }
        if (d.DefaultSgstPercent is { } sgst) { p.DefaultSgstPercent = sgst; }
        if (d.DefaultIgstPercent is { } igst) { p.DefaultIgstPercent = igst; }
        // The printer name is trimmed, so a blank name is stored as an empty string, not null.
        if (d.PrinterName is { } printer) { p.PrinterName = printer.Trim(); }
        if (d.AskToPrintAfterSave is { } ask) { p.AskToPrintAfterSave = ask; }
    }
}
