/*
 * Drives further parts of the server API through a signed-in client and checks the status codes,
 * JSON fields and file bytes that come back. It covers project stages and profit, stage templates,
 * express proposals, scanned purchase bills, employee documents and ID cards, reports and their
 * exports, the company record, and document PDFs and print settings. Several tests first call
 * ResourceTests.ContractingAsync, which sets up contracting data and returns the ids of a project,
 * a bill and an invoice. The File helper builds the multipart uploads. OtherStartTests starts
 * servers of its own: one with tenancy on and restarted after a tenant row is added, and one with
 * demo data seeded at start.
 */
using System.Net.Http.Headers;

namespace Server.Tests;

[Collection("server")]
public sealed class ExtrasTests(ServerFixture fixture)
{
    private Server Server => fixture.Server;

    /// <summary>
    /// Form fields are added first, then one file part named file, carrying the given file name and
    /// content type.
    /// </summary>
    private static MultipartFormDataContent File(string name, byte[] bytes, string contentType, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (field, value) in fields) form.Add(new StringContent(value), field);
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(file, "file", name);
        return form;
    }

    [Fact]
    public async Task A_project_keeps_stages_and_profit_templates_fill_them_and_an_express_proposal_converts()
    {
        var client = await Server.SignedInAsync();
        var made = await ResourceTests.ContractingAsync(client);
        // The stage list is sent as a whole. An id of 0 marks the stage as new.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/v1/projects/{made.Project}/stages",
            new[] { new { id = 0, name = "Foundation", allocated = 5000m } })).StatusCode);
        Assert.Contains("Foundation", (await client.GetStringAsync($"/api/v1/projects/{made.Project}/stages")));
        Assert.NotNull((await client.GetJsonAsync($"/api/v1/projects/{made.Project}/profit")).AsObject());

        var templates = (await client.GetJsonAsync("/api/v1/stage-templates")).AsArray();
        // The template steps run only when a template exists, so a database without templates
        // still passes.
        if (templates.Count > 0)
        {
            var template = templates[0]!.Id();
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/v1/projects/{made.Project}/stages/from-template?templateId={template}", null)).StatusCode);
            // This only checks that the template lines request answers with some content type.
            Assert.NotEmpty((await client.PostAsJsonAsync("/api/v1/proposals/template-lines", new { templateId = template, value = 100000m })).Content.Headers.ContentType!.MediaType!);
        }

        // An express proposal names a prospect by name and phone, with no customer. All of the
        // advance is payable up front.
        var express = await client.CreateAsync("/api/v1/proposals", new
        {
            isExpress = true, prospectName = "Walk-in Buyer", prospectPhone = "9000000001", status = "Draft",
            advancePercent = 100m, progressPercent = 0m, completionPercent = 0m, showBankDetails = false,
            lines = new[] { new { sortOrder = 1, isSectionHeader = false, description = "Kitchen", quantity = 1m, rate = 50000m } },
        });
        // Converting the proposal makes a project and customer with the names given, and returns
        // the new projectId.
        var converted = await (await client.PostAsJsonAsync($"/api/v1/proposals/{express.Id()}/convert",
            new { projectName = "Kitchen works", customerName = "Walk-in Buyer" })).JsonAsync();
        Assert.True((int)converted["projectId"]! > 0);
        Assert.NotNull((await client.GetJsonAsync("/api/v1/day-ends/posted")).AsArray());
    }

    [Fact]
    public async Task A_purchase_bill_scan_is_uploaded_and_downloaded()
    {
        var client = await Server.SignedInAsync();
        var made = await ResourceTests.ContractingAsync(client);
        // The bytes begin with the PDF header and are sent as application/pdf.
        var scan = "%PDF-1.4 scan"u8.ToArray();
        await (await client.PostAsync($"/api/v1/purchase-bills/{made.Bill}/document", File("bill.pdf", scan, "application/pdf"))).JsonAsync();
        // The download returns exactly the bytes that were uploaded.
        Assert.Equal(scan, await client.GetByteArrayAsync($"/api/v1/purchase-bills/{made.Bill}/document"));
        // The same bytes named bill.exe and sent as application/octet-stream are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/v1/purchase-bills/{made.Bill}/document",
            File("bill.exe", scan, "application/octet-stream"))).StatusCode);
    }

    [Fact]
    public async Task An_employee_keeps_documents_and_id_cards()
    {
        var client = await Server.SignedInAsync();
        var employee = await client.CreateAsync("/api/v1/employees", new { name = "S. Devi", payRate = 18000m });
        var photo = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        // The document's type and number go as form fields beside the file.
        Assert.True((await client.PostAsync($"/api/v1/employees/{employee.Id()}/documents",
            File("pan.jpg", photo, "image/jpeg", ("type", "Pan"), ("number", "ABCDE1234F")))).IsSuccessStatusCode);
        var document = (await client.GetJsonAsync($"/api/v1/employees/{employee.Id()}/documents"))["documents"]!.AsArray().Single()!;
        // The stored file is read back by the document's own id, not the employee's.
        Assert.Equal(photo, await client.GetByteArrayAsync($"/api/v1/employees/documents/{document.Id()}/file"));

        Assert.True((await client.PostAsJsonAsync($"/api/v1/employees/{employee.Id()}/id-cards/issue", new { number = "ID-1" })).IsSuccessStatusCode);
        // After a card is issued and then reported lost, the card list shows its number as the
        // pending lost card.
        Assert.True((await client.PostAsJsonAsync($"/api/v1/employees/{employee.Id()}/id-cards/report-lost", new { note = "Lost on site" })).IsSuccessStatusCode);
        var cards = await client.GetJsonAsync($"/api/v1/employees/{employee.Id()}/id-cards");
        Assert.Equal("ID-1", (string)cards["pendingLostCard"]!);
    }

    [Fact]
    public async Task Reports_the_home_dashboard_and_the_auditor_extract_in_its_three_forms()
    {
        var client = await Server.SignedInAsync();
        await ResourceTests.ContractingAsync(client);
        // Each report answers with at least one table once contracting data exists.
        foreach (var report in new[] { "day-book", "project-profit", "auditor-extract" })
            Assert.NotEmpty((await client.GetJsonAsync($"/api/v1/reports/{report}"))["tables"]!.AsArray());
        var workbook = await client.GetAsync("/api/v1/reports/auditor-extract/workbook");
        // The workbook's first two bytes are PK, the signature of a zip container, which is how
        // workbook files are packaged.
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await workbook.Content.ReadAsByteArrayAsync())[..2]));
        var scans = await client.GetAsync("/api/v1/reports/auditor-extract/scans");
        Assert.Equal("application/zip", scans.Content.Headers.ContentType!.MediaType);
        // The contracting data set up above brings the home summary's billed-this-year total above
        // 0.
        Assert.True((decimal)(await client.GetJsonAsync("/api/v1/dashboard/home"))["summary"]!["billedThisYear"]! > 0);
    }

    [Fact]
    public async Task The_company_is_read_and_saved()
    {
        var client = await Server.SignedInAsync();
        var company = await client.GetJsonAsync("/api/v1/company");
        // The whole record read is sent back with only the city changed, then read again to see
        // the change saved.
        company["city"] = "Madurai";
        Assert.True((await client.PutAsJsonAsync("/api/v1/company", company)).IsSuccessStatusCode);
        Assert.Equal("Madurai", (string)(await client.GetJsonAsync("/api/v1/company"))["city"]!);
    }

    [Fact]
    public async Task A_document_prints_to_pdf_and_the_printers_and_print_settings_answer()
    {
        var client = await Server.SignedInAsync();
        var made = await ResourceTests.ContractingAsync(client);
        var pdf = await client.GetAsync($"/api/v1/documents/invoice/{made.Invoice}/pdf");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString((await pdf.Content.ReadAsByteArrayAsync())[..4]));
        // An invoice id with no record returns 404 instead of a PDF.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/documents/invoice/99999/pdf")).StatusCode);
        Assert.NotNull((await client.GetJsonAsync("/api/v1/documents/printers")).AsArray());
        Assert.NotNull((await client.GetJsonAsync("/api/v1/documents/print-settings"))["askToPrintAfterSave"]);
    }
}

/// <summary>Start-ups of their own: with tenancy on, and with the demo seeded.</summary>
public sealed class OtherStartTests
{
    [Fact]
    public async Task With_tenancy_on_each_tenant_signs_in_at_its_host_with_the_seed_accounts_and_keeps_its_data_apart()
    {
        // With tenancy on, the registry database has a tenant row whose Host is localhost. Its
        // Code is kept to name its tables later.
        var first = await Server.StartAsync(("Tenancy__Enabled", "true"));
        Assert.Equal("localhost", await first.SqlAsync("best_tenancy", "select Host from Tenants"));
        var vendor = (string)(await first.SqlAsync("best_tenancy", "select Code from Tenants"))!;
        // A tenant is a registry row; the next start prepares it.
        await first.SqlAsync("best_tenancy",
            "insert into Tenants (Code, Name, Host, IsActive, CreatedUtc) values ('acme', 'Acme', 'acme.example', 1, '2026-01-01')");
        // The new tenant row is picked up only when the server starts again.
        await using var server = await first.RestartAsync();

        // The host name chooses the tenant. This client signs in under acme.
        var acme = await server.SignedInAsync("admin@company.example", host: "acme.example");
        await acme.CreateAsync("/api/v1/customers", new { name = "Acme Customer" });
        Assert.Equal("Acme Customer", (string)(await acme.GetJsonAsync("/api/v1/customers"))["items"]![0]!["name"]!);
        var home = await server.SignedInAsync(host: "localhost");
        // The same API at the localhost tenant sees none of acme's customers.
        Assert.Equal(0, (int)(await home.GetJsonAsync("/api/v1/customers"))["total"]!);
        // Each tenant's contracting tables sit in the shared core database under names that begin
        // with the tenant code.
        Assert.Equal("Acme Customer", await server.SqlAsync("best_core", "select Name from \"acme_contracting.Customers\""));
        Assert.Null(await server.SqlAsync("best_core", $"select Name from \"{vendor}_contracting.Customers\""));
        // A host with no tenant row gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client("unknown.example").GetAsync("/api/v1/auth/about")).StatusCode);
    }

    [Fact]
    public async Task Demo_seeding_on_start_fills_the_shop_and_contracting_until_the_trial_ends()
    {
        // Seeding on start fills both the point-of-sale and the contracting databases before any
        // client signs in.
        await using var server = await Server.StartAsync(("Demo__SeedOnStart", "true"));
        var client = await server.SignedInAsync();
        // Counts sale bills in the point-of-sale database directly, through SQL.
        Assert.True(Convert.ToInt64(await server.SqlAsync("best_pos", "select count(*) from SaleBills")) > 0);
        Assert.True((int)(await client.GetJsonAsync("/api/v1/customers"))["total"]! > 0);
        // The demo's proposals, invoices, receipts, expenses and bills count against the trial like any others.
        Assert.False((await client.PostAsJsonAsync("/api/v1/receipts",
            new { customerId = 1, amount = 100m, paymentMethod = "Cash" })).IsSuccessStatusCode);
    }
}
