/*
 * Tests the server's versioned HTTP API through a signed-in client: records are created by POST,
 * counted through paged lists, read, updated with the version taken from an earlier read, and
 * refused with status codes or per-field validation errors. Every test in the "server" collection
 * shares one server, so the assertions hold even when other tests have added rows: lists are
 * checked for a total above zero, or filtered by a search term or a code of the test's own.
 * ContractingAsync is public and static, so it can build the same customer, project and paperwork
 * for any signed-in client.
 */
namespace Server.Tests;

/// <summary>
/// xUnit gives every class in this collection the same ServerFixture and does not run those classes
/// in parallel with each other.
/// </summary>
[Collection("server")]
public sealed class ResourceTests(ServerFixture fixture)
{
    private Server Server => fixture.Server;

    /// <summary>
    /// A single non-header line of 10 sqft at 100, shared by proposals and invoices; the invoice
    /// test below shows an invoice without lines is refused.
    /// </summary>
    private static readonly object[] Lines = [new { sortOrder = 1, isSectionHeader = false, description = "Plastering", quantity = 10m, unit = "sqft", rate = 100m }];

    /// <summary>A customer, its project and the project's paperwork: each created, listed, read and changed.</summary>
    public static async Task<(int Customer, int Project, int Supplier, int Proposal, int Invoice, int Bill)> ContractingAsync(HttpClient client)
    {
        // Records are created in dependency order: the customer before the project that names it,
        // the supplier and project before the bill, and the invoice before the receipt that points
        // at it.
        var customer = await client.CreateAsync("/api/v1/customers", new { name = "Acme Homes", location = "Chennai" });
        var supplier = await client.CreateAsync("/api/v1/suppliers", new { name = "Steel Traders" });
        var project = await client.CreateAsync("/api/v1/projects", new { customerId = customer.Id(), name = "Villa" });
        var proposal = await client.CreateAsync("/api/v1/proposals", new
        {
            projectId = project.Id(), isExpress = false, status = "Draft", advancePercent = 30m, progressPercent = 40m,
            completionPercent = 30m, showBankDetails = true, lines = Lines,
        });
        var invoice = await client.CreateAsync("/api/v1/invoices", new
        {
            projectId = project.Id(), includesGst = true, cgstPercent = 9m, sgstPercent = 9m, showBankDetails = true, lines = Lines,
        });
        await client.CreateAsync("/api/v1/receipts", new { projectId = project.Id(), invoiceId = invoice.Id(), amount = 500m, paymentMethod = "Cash" });
        await client.CreateAsync("/api/v1/expenses", new
        {
            projectId = project.Id(), category = "Labor", description = "Masons", amount = 300m, paidTo = "Crew", paymentMethod = "Cash", refNo = "",
        });
        var bill = await client.CreateAsync("/api/v1/purchase-bills", new
        {
            projectId = project.Id(), supplierId = supplier.Id(), billNumber = "SB-1", basicAmount = 1000m, discount = 0m, cgstRate = 9m,
            sgstRate = 9m, igstRate = 0m, otherChargesLabel = "", otherChargesAmount = 0m, description = "Rods",
        });
        // The receipt and expense ids are not returned; they are only counted through their lists.
        return (customer.Id(), project.Id(), supplier.Id(), proposal.Id(), invoice.Id(), bill.Id());
    }

    [Fact]
    public async Task Contracting_resources_are_listed_read_created_and_updated()
    {
        var client = await Server.SignedInAsync();
        var made = await ContractingAsync(client);
        // The resource name is the assertion message, so a failure names the empty list.
        foreach (var resource in new[] { "customers", "suppliers", "projects", "proposals", "invoices", "receipts", "expenses", "purchase-bills" })
            Assert.True((int)(await client.GetJsonAsync($"/api/v1/{resource}"))["total"]! > 0, resource);

        // The project is read first because the update must carry the version taken from that
        // read.
        var project = await client.GetJsonAsync($"/api/v1/projects/{made.Project}");
        var changed = await (await client.UpdateAsync($"/api/v1/projects/{made.Project}",
            new { customerId = made.Customer, name = "Villa, phase 2" }, Api.Version(project))).JsonAsync();
        Assert.Equal("Villa, phase 2", (string)changed["name"]!);
        // Id 99999 is expected not to exist on the shared server.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/invoices/99999")).StatusCode);
    }

    [Fact]
    public async Task An_invoice_changed_with_several_gst_rates_and_no_lines_is_refused_as_invalid()
    {
        var client = await Server.SignedInAsync();
        var customer = await client.CreateAsync("/api/v1/customers", new { name = "Ravi Builders" });
        var project = await client.CreateAsync("/api/v1/projects", new { customerId = customer.Id(), name = "Warehouse" });
        // The invoice is created with several GST rates and a line, so it is only the later update
        // that drops the lines.
        var invoice = await client.CreateAsync("/api/v1/invoices", new { projectId = project.Id(), includesGst = true, severalRates = true, lines = Lines });

        var response = await client.UpdateAsync($"/api/v1/invoices/{invoice.Id()}",
            new { projectId = project.Id(), includesGst = true, severalRates = true }, Api.Version(invoice));
        var problem = await response.JsonAsync(HttpStatusCode.BadRequest);
        // The refusal has an errors object keyed by field; the "lines" entry is an array of
        // messages.
        Assert.Contains("Add at least one line to the invoice.", problem["errors"]!["lines"]!.AsArray().Select(e => (string)e!));
    }

    [Fact]
    public async Task Human_resource_resources_are_listed_read_created_and_updated()
    {
        var client = await Server.SignedInAsync();
        var department = await client.CreateAsync("/api/v1/departments", new { code = "SITE", name = "Site" });
        var employee = await client.CreateAsync("/api/v1/employees", new { name = "R. Kumar", departmentId = department.Id(), payRate = 20000m });
        await client.CreateAsync("/api/v1/attendance", new { employeeId = employee.Id(), date = DateTime.Today.AddDays(-3), status = "Present" });
        await client.CreateAsync("/api/v1/leave", new { employeeId = employee.Id(), fromDate = DateTime.Today.AddDays(5), toDate = DateTime.Today.AddDays(5) });
        await client.CreateAsync("/api/v1/salary-payments", new { employeeId = employee.Id(), kind = "Advance", amount = 2000m });
        foreach (var resource in new[] { "departments", "employees", "attendance", "leave", "salary-payments" })
            Assert.True((int)(await client.GetJsonAsync($"/api/v1/{resource}"))["total"]! > 0, resource);

        var read = await client.GetJsonAsync($"/api/v1/employees/{employee.Id()}");
        var changed = await (await client.UpdateAsync($"/api/v1/employees/{employee.Id()}",
            new { name = "R. Kumar", departmentId = department.Id(), designation = "Supervisor", payRate = 21000m }, Api.Version(read))).JsonAsync();
        Assert.Equal("Supervisor", (string)changed["designation"]!);
    }

    [Fact]
    public async Task An_approved_leave_re_saved_shorter_or_rejected_keeps_only_the_days_it_still_holds_on_attendance()
    {
        var client = await Server.SignedInAsync();
        var employee = await client.CreateAsync("/api/v1/employees", new { name = "M. Leela", payRate = 18000m });
        // A fixed date keeps the leave away from today. Leave(3, ...) spans 7 to 9 January
        // inclusive, because toDate is fromDate plus days minus one.
        var monday = new DateTime(2030, 1, 7);
        object Leave(int days, string status) => new { employeeId = employee.Id(), fromDate = monday, toDate = monday.AddDays(days - 1), status };
        // Counts this employee's OnLeave attendance rows found by a name search. A page size of
        // 100 is enough for these few days.
        async Task<int> DaysOnLeave() => (await client.GetJsonAsync("/api/v1/attendance?pageSize=100&search=M. Leela"))["items"]!.AsArray()
            .Count(a => (string)a!["status"]! == "OnLeave");

        var leave = await client.CreateAsync("/api/v1/leave", Leave(3, "Approved"));
        Assert.Equal(3, await DaysOnLeave());
        // The update passes no version. The same 7 January start with one day should leave one
        // OnLeave row, and rejecting the leave then leaves none.
        await (await client.UpdateAsync($"/api/v1/leave/{leave.Id()}", Leave(1, "Approved"), null)).JsonAsync();
        Assert.Equal(1, await DaysOnLeave());
        await (await client.UpdateAsync($"/api/v1/leave/{leave.Id()}", Leave(1, "Rejected"), null)).JsonAsync();
        Assert.Equal(0, await DaysOnLeave());
    }

    [Fact]
    public async Task Accounting_masters_and_vouchers_are_kept_and_a_voucher_is_reversed()
    {
        var client = await Server.SignedInAsync();
        // 100 is the largest page size the lists allow (see the paging test), so the whole seeded
        // group list is read in one call.
        var groups = (await client.GetJsonAsync("/api/v1/accounting/account-groups?pageSize=100"))["items"]!.AsArray();
        var incomeGroup = groups.First(g => (string)g!["accountType"]! == "Income")!.Id();
        var income = await client.CreateAsync("/api/v1/accounting/accounts", new { code = "4901", name = "Consulting income", accountGroupId = incomeGroup });
        await client.CreateAsync("/api/v1/accounting/cost-centres", new { code = "SITE", name = "Site" });
        // The settlement head is whichever existing account is marked as cash.
        var cash = (await client.GetJsonAsync("/api/v1/accounting/accounts?pageSize=100"))["items"]!.AsArray()
            .First(h => (string)h!["cashBankKind"]! == "Cash")!.Id();

        // The single line equals the voucher amount: 1500 settled in cash against 1500 of income.
        var voucher = await client.CreateAsync("/api/v1/accounting/receipts", new
        {
            date = DateTime.Today, settlementHeadId = cash, amount = 1500m, narration = "Fee",
            lines = new[] { new { accountHeadId = income.Id(), amount = 1500m } },
        });
        // The update sends only the narration and expects the rest of the voucher to stay valid.
        var reworded = await (await client.UpdateAsync($"/api/v1/accounting/receipts/{voucher.Id()}",
            new { narration = "Consulting fee" }, Api.Version(voucher))).JsonAsync();
        Assert.Equal("Consulting fee", (string)reworded["narration"]!);

        // Reversing creates a new voucher, answered 201 with isReversal set; the original then
        // reads as Reversed.
        var reversal = await (await client.PostAsJsonAsync($"/api/v1/accounting/receipts/{voucher.Id()}/reverse",
            new { reason = "Entered twice" })).JsonAsync(HttpStatusCode.Created);
        Assert.True((bool)reversal["isReversal"]!);
        Assert.Equal("Reversed", (string)(await client.GetJsonAsync($"/api/v1/accounting/receipts/{voucher.Id()}"))["status"]!);
    }

    [Fact]
    public async Task A_voucher_is_reached_only_under_its_own_kind_of_route()
    {
        var client = await Server.SignedInAsync();
        // The account list is read before Rent is added; it is used only to find the existing head
        // with code 3001.
        var heads = (await client.GetJsonAsync("/api/v1/accounting/accounts?pageSize=100"))["items"]!.AsArray();
        var expenseGroup = (await client.GetJsonAsync("/api/v1/accounting/account-groups?pageSize=100"))["items"]!.AsArray()
            .First(g => (string)g!["accountType"]! == "Expense")!.Id();
        var rent = await client.CreateAsync("/api/v1/accounting/accounts", new { code = "5911", name = "Rent", accountGroupId = expenseGroup });
        // The journal balances: 700 debit to Rent against 700 credit to head 3001.
        var journal = await client.CreateAsync("/api/v1/accounting/journal", new
        {
            narration = "Rent provision",
            lines = new object[]
            {
                new { accountHeadId = rent.Id(), debit = 700m, credit = 0m },
                new { accountHeadId = heads.First(h => (string)h!["code"]! == "3001")!.Id(), debit = 0m, credit = 700m },
            },
        });

        // A journal id sent to a receipt route is refused with 400 when reversing, and with 404
        // when updated under payments or read under receipts.
        var reverse = await client.PostAsJsonAsync($"/api/v1/accounting/receipts/{journal.Id()}/reverse", new { reason = "Wrong book" });
        Assert.Equal(HttpStatusCode.BadRequest, reverse.StatusCode);
        var update = await client.UpdateAsync($"/api/v1/accounting/payments/{journal.Id()}", new { narration = "Wrong book" }, null);
        Assert.Equal(HttpStatusCode.NotFound, update.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v1/accounting/receipts/{journal.Id()}")).StatusCode);
        // None of the refused calls changed the journal: it is still Posted with its first
        // narration.
        var kept = await client.GetJsonAsync($"/api/v1/accounting/journal/{journal.Id()}");
        Assert.Equal(("Posted", "Rent provision"), ((string)kept["status"]!, (string)kept["narration"]!));
    }

    [Fact]
    public async Task A_group_cannot_be_put_inside_its_own_sub_group()
    {
        var client = await Server.SignedInAsync();
        var outer = await client.CreateAsync("/api/v1/accounting/account-groups", new { code = "9801", name = "Outer" });
        var inner = await client.CreateAsync("/api/v1/accounting/account-groups", new { code = "9802", name = "Inner", parentGroupId = outer.Id() });
        // Inner's parent is outer, so making inner the parent of outer would close a loop.
        var refused = await (await client.UpdateAsync($"/api/v1/accounting/account-groups/{outer.Id()}",
            new { code = "9801", name = "Outer", parentGroupId = inner.Id() }, null)).JsonAsync(HttpStatusCode.BadRequest);
        Assert.NotNull(refused["errors"]!["parentGroupId"]);
        // After the refusal, outer still has no parent.
        Assert.Null((await client.GetJsonAsync($"/api/v1/accounting/account-groups/{outer.Id()}"))["parentGroupId"]);
    }

    [Fact]
    public async Task Lists_page_with_a_capped_page_size()
    {
        var client = await Server.SignedInAsync();
        // Three suppliers share the search term "Paged". Page 2 of size 2 holds only the third,
        // while the total still counts all three.
        for (var i = 0; i < 3; i++) await client.CreateAsync("/api/v1/suppliers", new { name = $"Paged {i}" });
        var page = await client.GetJsonAsync("/api/v1/suppliers?search=Paged&page=2&pageSize=2");
        Assert.Equal(3, (int)page["total"]!);
        Assert.Single(page["items"]!.AsArray());
        // A page size of 500 is answered with 100.
        Assert.Equal(100, (int)(await client.GetJsonAsync("/api/v1/suppliers?pageSize=500"))["pageSize"]!);
    }

    [Fact]
    public async Task A_repeated_create_with_the_same_idempotency_key_makes_one_record()
    {
        var client = await Server.SignedInAsync();
        var first = await client.CreateAsync("/api/v1/customers", new { name = "Once Only" }, key: "create-once");
        // This request is built by hand with the same Idempotency-Key header the first create
        // used.
        var again = new HttpRequestMessage(HttpMethod.Post, "/api/v1/customers") { Content = JsonContent.Create(new { name = "Once Only" }) };
        again.Headers.Add("Idempotency-Key", "create-once");
        // The repeat returns the first record's id, and the search still finds one customer.
        Assert.Equal(first.Id(), (await (await client.SendAsync(again)).JsonAsync()).Id());
        Assert.Equal(1, (int)(await client.GetJsonAsync("/api/v1/customers?search=Once Only"))["total"]!);
    }

    [Fact]
    public async Task An_update_from_a_stale_version_is_refused_with_the_current_record()
    {
        var client = await Server.SignedInAsync();
        var supplier = await client.CreateAsync("/api/v1/suppliers", new { name = "Versioned" });
        // The version is taken before the first update, so it is stale once that update is saved.
        var version = Api.Version(supplier);
        await (await client.UpdateAsync($"/api/v1/suppliers/{supplier.Id()}", new { name = "Versioned 2" }, version)).JsonAsync();
        // The stale update is answered 412, and its body is the record as it now stands, with the
        // name from the first update.
        var stale = await (await client.UpdateAsync($"/api/v1/suppliers/{supplier.Id()}", new { name = "Versioned 3" }, version))
            .JsonAsync(HttpStatusCode.PreconditionFailed);
        Assert.Equal("Versioned 2", (string)stale["name"]!);
    }
}
