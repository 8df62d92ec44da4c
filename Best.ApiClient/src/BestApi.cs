using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

using Best.Api.Contracts;

namespace Best.ApiClient;

/// <summary>
/// The client of the Best API: one HttpClient holding the cookie session that
/// <see cref="LoginAsync"/> starts, JSON both ways, and paths relative to the server root
/// (<c>api/v1/...</c>). An answer other than 2xx raises <see cref="ApiException"/> with the
/// server's message, field errors and body; a server that cannot be reached raises one whose
/// <see cref="ApiException.IsOffline"/> is true.
/// </summary>
public sealed class BestApi
{
    /// <summary>The API's JSON: camelCase names, read case-insensitively.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>For the calls made before anyone signs in: no cookies kept.</summary>
    private static readonly HttpClient Anonymous = NewClient(new HttpClientHandler { UseCookies = false });

    private readonly HttpClient http;
    private string? root;

    public BestApi() => http = NewClient(new HttpClientHandler { CookieContainer = Cookies, UseCookies = true });

    /// <summary>The session cookies, shared with web views that show server pages.</summary>
    public CookieContainer Cookies { get; } = new();

    /// <summary>Who signed in, or null before sign-in and after sign-out.</summary>
    public SessionDto? Session { get; private set; }

    private static HttpClient NewClient(HttpMessageHandler handler)
    {
        var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Marks the calls as script calls, so the server's cookie sign-in answers 401/403
        // instead of redirecting to its sign-in page.
        client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        return client;
    }

    /// <summary>
    /// The server root for what was typed: an address with a scheme is kept; a bare name goes
    /// over https, except a local one (a port, a name without dots, an IP address), which goes
    /// over http. A trailing slash is dropped.
    /// </summary>
    public static string ServerUrl(string typed)
    {
        var text = (typed ?? string.Empty).Trim().TrimEnd('/');
        if (text.Length == 0 || text.Contains("://", StringComparison.Ordinal))
            return text;
        var host = text.Split('/')[0];
        var local = host.Contains(':') || !host.Contains('.') || IPAddress.TryParse(host, out _);
        return (local ? "http://" : "https://") + text;
    }

    /// <summary>Points the client at a server; an address that is no server's is refused at the first call.</summary>
    public void SetServer(string server) => root = server;

    private static Uri RootOf(string? server) =>
        Uri.TryCreate(ServerUrl(server ?? string.Empty) + "/", UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? uri
            : throw new ApiException(HttpStatusCode.BadRequest, string.IsNullOrWhiteSpace(server) ? "No server address is set." : $"\"{server}\" is not a server address.");

    // ---- the calls -------------------------------------------------------

    private static async Task<T> CallAsync<T>(HttpClient client, string? root, HttpMethod method, string path, HttpContent? content,
        IEnumerable<KeyValuePair<string, string>>? headers, Func<HttpResponseMessage, Task<T>> read, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(RootOf(root), path)) { Content = content };
        foreach (var (name, value) in headers ?? [])
            request.Headers.TryAddWithoutValidation(name, value);
        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw Failure(response.StatusCode, response.ReasonPhrase, await response.Content.ReadAsStringAsync(cancellationToken));
            return await read(response);
        }
        // No answer at all, or one cut off: the server is out of reach.
        catch (HttpRequestException e)
        {
            throw new ApiException(HttpStatusCode.ServiceUnavailable, "The server cannot be reached: " + e.Message);
        }
        catch (IOException e)
        {
            throw new ApiException(HttpStatusCode.ServiceUnavailable, "The server cannot be reached: " + e.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException(HttpStatusCode.RequestTimeout, "The server did not answer in time.");
        }
    }

    /// <summary>The server's problem text (detail, else title) and its field errors; the body is kept whole.</summary>
    private static ApiException Failure(HttpStatusCode status, string? reason, string body)
    {
        string? message = null;
        Dictionary<string, string[]>? errors = null;
        try
        {
            if (JsonNode.Parse(body) is JsonObject problem)
            {
                message = (problem["detail"] ?? problem["title"]) is JsonValue text && text.TryGetValue<string>(out var s) ? s : null;
                errors = problem["errors"]?.Deserialize<Dictionary<string, string[]>>(Json);
            }
        }
        catch (JsonException) { }
        return new ApiException(status, message ?? $"{(int)status} {reason}".Trim(), errors, body);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<T>(Json))!;

    private static async Task<JsonNode?> ReadNodeAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    private static Task<bool> NothingAsync(HttpResponseMessage response) => Task.FromResult(true);

    private static async Task<(byte[] Bytes, string FileName)> FileAsync(HttpResponseMessage response, string fallback)
    {
        var disposition = response.Content.Headers.ContentDisposition;
        var name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        return (await response.Content.ReadAsByteArrayAsync(), string.IsNullOrWhiteSpace(name) ? fallback : name);
    }

    private static JsonContent Body<T>(T body) => JsonContent.Create(body, options: Json);

    public Task<T> GetAsync<T>(string path, CancellationToken cancellationToken = default) =>
        CallAsync(http, root, HttpMethod.Get, path, null, null, ReadAsync<T>, cancellationToken);

    public Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string path, TRequest body,
        CancellationToken cancellationToken = default, IEnumerable<KeyValuePair<string, string>>? headers = null) =>
        CallAsync(http, root, method, path, Body(body), headers, ReadAsync<TResponse>, cancellationToken);

    private Task SendAsync<TRequest>(HttpMethod method, string path, TRequest body) =>
        CallAsync(http, root, method, path, body is null ? null : Body(body), null, NothingAsync, default);

    /// <summary>A file the server sends, under the name it gives (else <paramref name="fallback"/>).</summary>
    public Task<(byte[] Bytes, string FileName)> DownloadAsync(string path, string fallback) =>
        CallAsync(http, root, HttpMethod.Get, path, null, null, r => FileAsync(r, fallback), default);

    /// <summary>A form post (multipart): the fields and, when given, a file under the field name <c>file</c>.</summary>
    public Task<JsonNode?> PostFormAsync(string path, IEnumerable<KeyValuePair<string, string>> fields, (byte[] Bytes, string FileName)? file)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        if (file is { } f)
            form.Add(new ByteArrayContent(f.Bytes), "file", f.FileName);
        return CallAsync(http, root, HttpMethod.Post, path, form, null, ReadNodeAsync, default);
    }

    /// <summary>A read of any JSON answer, or null for an empty one.</summary>
    public Task<JsonNode?> GetJsonAsync(string path) =>
        CallAsync(http, root, HttpMethod.Get, path, null, null, ReadNodeAsync, default);

    public Task<JsonNode?> PostJsonAsync(string path, JsonNode body) =>
        CallAsync(http, root, HttpMethod.Post, path, Body(body), null, ReadNodeAsync, default);

    public Task<JsonNode?> PutJsonAsync(string path, JsonNode body) =>
        CallAsync(http, root, HttpMethod.Put, path, Body(body), null, ReadNodeAsync, default);

    /// <summary>The figures the server works out for an unsaved form.</summary>
    public async Task<JsonObject> PreviewAsync(string path, JsonObject body) =>
        await PostJsonAsync(path, body) as JsonObject ?? [];

    // ---- before sign-in: asked of any server ------------------------------

    private static Task<T> AskAsync<T>(string server, string path) =>
        CallAsync(Anonymous, server, HttpMethod.Get, path, null, null, ReadAsync<T>, default);

    /// <summary>The server's account domain, or null when it has none or cannot be asked.</summary>
    public static async Task<string?> GetAccountDomainAsync(string server)
    {
        try { return (await AskAsync<AccountDomainDto>(server, "api/v1/auth/domain")).AccountDomain; }
        catch (ApiException) { return null; }
    }

    public static Task<LicenseInfoDto?> GetLicenseAsync(string server) =>
        AskAsync<LicenseInfoDto?>(server, "api/v1/auth/license");

    /// <summary>The server's name, version and credit, or null when it cannot be asked.</summary>
    public static async Task<AboutDto?> GetAboutAsync(string server)
    {
        try { return await AskAsync<AboutDto>(server, "api/v1/auth/about"); }
        catch (ApiException) { return null; }
    }

    // ---- session and account ---------------------------------------------

    public async Task<SessionDto> LoginAsync(string email, string password, bool rememberMe)
    {
        Session = await SendAsync<LoginRequest, SessionDto>(HttpMethod.Post, "api/v1/auth/login", new LoginRequest(email, password, rememberMe));
        return Session;
    }

    /// <summary>Ends the session here even when the server cannot be told.</summary>
    public async Task LogoutAsync()
    {
        try { await SendAsync<object?>(HttpMethod.Post, "api/v1/auth/logout", null); }
        finally { Session = null; }
    }

    public Task<FormatSettingsDto> GetFormatsAsync() => GetAsync<FormatSettingsDto>("api/v1/auth/formats");

    public Task<IReadOnlyList<string>> GetAllowedPagesAsync() => GetAsync<IReadOnlyList<string>>("api/v1/auth/pages");

    public Task<IReadOnlyList<MenuModuleDto>> GetMenuAsync() => GetAsync<IReadOnlyList<MenuModuleDto>>("api/v1/auth/menu");

    public Task<IReadOnlyList<ServerNoticeDto>> GetNoticesAsync() => GetAsync<IReadOnlyList<ServerNoticeDto>>("api/v1/auth/notices");

    public Task<AboutDto> GetAboutAsync() => GetAsync<AboutDto>("api/v1/auth/about");

    public Task ChangePasswordAsync(string currentPassword, string newPassword) =>
        SendAsync(HttpMethod.Post, "api/v1/auth/change-password", new ChangePasswordRequest(currentPassword, newPassword));

    // ---- company, printing, reports --------------------------------------

    public Task<CompanyDto> GetCompanyAsync() => GetAsync<CompanyDto>("api/v1/company");

    public Task<CompanyDto> SaveCompanyAsync(CompanyDto company) =>
        SendAsync<CompanyDto, CompanyDto>(HttpMethod.Put, "api/v1/company", company);

    public Task<IReadOnlyList<string>> GetPrintersAsync() => GetAsync<IReadOnlyList<string>>("api/v1/documents/printers");

    /// <summary>A test page on the named printer; empty means the system default.</summary>
    public Task<DirectPrintResultDto> TestPrintAsync(string printer) =>
        SendAsync<PrintSettingsDto, DirectPrintResultDto>(HttpMethod.Post, "api/v1/documents/test-print", new PrintSettingsDto(false, printer));

    public Task<PrintSettingsDto> GetPrintSettingsAsync() => GetAsync<PrintSettingsDto>("api/v1/documents/print-settings");

    public Task<DirectPrintResultDto> PrintDocumentAsync(string kind, int id) =>
        CallAsync(http, root, HttpMethod.Post, $"api/v1/documents/{kind}/{id}/print", null, null, ReadAsync<DirectPrintResultDto>, default);

    /// <summary>A proposal, invoice or receipt as a PDF, under the name the server gives it.</summary>
    public Task<(byte[] Bytes, string FileName)> GetDocumentFileAsync(string kind, int id) =>
        DownloadAsync($"api/v1/documents/{kind}/{id}/pdf", $"{kind}-{id}.pdf");

    private static string Period(DateTime? from, DateTime? to) =>
        string.Join("&", new[] { ("from", from), ("to", to) }.Where(p => p.Item2 is not null)
            .Select(p => p.Item1 + "=" + p.Item2!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

    /// <summary>A report (<c>day-book</c>, <c>project-profit</c>, <c>auditor-extract</c>); a missing date is left to the server.</summary>
    public Task<ReportDto> GetReportAsync(string report, DateTime? from, DateTime? to) =>
        GetAsync<ReportDto>($"api/v1/reports/{report}?{Period(from, to)}");

    /// <summary>The Auditor Extract workbook: all sheets, or the one named by <paramref name="tab"/>.</summary>
    public Task<(byte[] Bytes, string FileName)> GetAuditorWorkbookAsync(DateTime from, DateTime to, string? tab = null) =>
        DownloadAsync($"api/v1/reports/auditor-extract/workbook?{Period(from, to)}"
            + (string.IsNullOrWhiteSpace(tab) ? string.Empty : "&tab=" + Uri.EscapeDataString(tab)), "auditor-extract.xlsx");

    public Task<(byte[] Bytes, string FileName)> GetAuditorScansAsync(DateTime from, DateTime to) =>
        DownloadAsync($"api/v1/reports/auditor-extract/scans?{Period(from, to)}", "purchase-bill-scans.zip");

    public Task<HomeDashboardDto> GetHomeDashboardAsync() => GetAsync<HomeDashboardDto>("api/v1/dashboard/home");

    public Task<AccountingYearDto> GetAccountingYearAsync() => GetAsync<AccountingYearDto>("api/v1/accounting/year");

    public Task<HelpInfoDto> HelpInfoAsync() => GetAsync<HelpInfoDto>("api/v1/help");

    public Task<HelpAnswerDto> AskHelpAsync(string question) =>
        SendAsync<HelpQuestionRequest, HelpAnswerDto>(HttpMethod.Post, "api/v1/help/ask", new HelpQuestionRequest(question));

    // ---- collaboration ---------------------------------------------------

    private const string Chat = "api/v1/collaboration/chat";
    private const string Meetings = "api/v1/collaboration/meetings";
    private const string Tickets = "api/v1/collaboration/tickets";

    public Task<IReadOnlyList<PersonDto>> ChatPeopleAsync() => GetAsync<IReadOnlyList<PersonDto>>($"{Chat}/people");

    public Task<IReadOnlyList<ChatChannelDto>> ChatChannelsAsync() => GetAsync<IReadOnlyList<ChatChannelDto>>($"{Chat}/channels");

    /// <summary>A channel's messages, only those after <paramref name="afterId"/> when it is above zero.</summary>
    public Task<IReadOnlyList<ChatMessageDto>> ChatMessagesAsync(int channelId, int afterId = 0) =>
        GetAsync<IReadOnlyList<ChatMessageDto>>($"{Chat}/channels/{channelId}/messages" + (afterId > 0 ? $"?after={afterId}" : string.Empty));

    public Task<ChatOpenedDto> ChatMarkReadAsync(int channelId) =>
        CallAsync(http, root, HttpMethod.Post, $"{Chat}/channels/{channelId}/read", null, null, ReadAsync<ChatOpenedDto>, default);

    public Task<ChatMessageDto> ChatSendAsync(int channelId, string text) =>
        SendAsync<ChatSendRequest, ChatMessageDto>(HttpMethod.Post, $"{Chat}/channels/{channelId}/messages", new ChatSendRequest(text));

    public Task<ChatOpenedDto> ChatOpenDirectAsync(string personId) =>
        SendAsync<DirectChatRequest, ChatOpenedDto>(HttpMethod.Post, $"{Chat}/direct", new DirectChatRequest(personId));

    public Task<ChatOpenedDto> ChatCreateGroupAsync(string name, IEnumerable<string> memberIds) =>
        SendAsync<ChatGroupRequest, ChatOpenedDto>(HttpMethod.Post, $"{Chat}/groups", new ChatGroupRequest(name, [.. memberIds]));

    /// <summary>The meetings in the server's default window.</summary>
    public Task<IReadOnlyList<MeetingDto>> MeetingsAsync() => GetAsync<IReadOnlyList<MeetingDto>>(Meetings);

    public Task<IReadOnlyList<MeetingLinkDto>> MeetingLinksAsync() => GetAsync<IReadOnlyList<MeetingLinkDto>>($"{Meetings}/links");

    /// <summary>Id 0 schedules a new meeting; any other id changes that one.</summary>
    public Task<MeetingSavedDto> SaveMeetingAsync(int id, MeetingRequest request) => id == 0
        ? SendAsync<MeetingRequest, MeetingSavedDto>(HttpMethod.Post, Meetings, request)
        : SendAsync<MeetingRequest, MeetingSavedDto>(HttpMethod.Put, $"{Meetings}/{id}", request);

    public Task<MeetingDto> RespondToMeetingAsync(int id, string status) =>
        SendAsync<MeetingResponseRequest, MeetingDto>(HttpMethod.Post, $"{Meetings}/{id}/respond", new MeetingResponseRequest(status));

    public Task<MeetingSavedDto> CancelMeetingAsync(int id) =>
        CallAsync(http, root, HttpMethod.Delete, $"{Meetings}/{id}", null, null, ReadAsync<MeetingSavedDto>, default);

    public Task<JoinUrlDto> InstantMeetingAsync() =>
        CallAsync(http, root, HttpMethod.Post, $"{Meetings}/instant", null, null, ReadAsync<JoinUrlDto>, default);

    public Task<TicketAccessDto> TicketAccessAsync() => GetAsync<TicketAccessDto>($"{Tickets}/access");

    /// <summary>The tickets of one list: <c>queue</c>, <c>mine</c> or <c>closed</c>.</summary>
    public Task<IReadOnlyList<TicketDto>> TicketsAsync(string view) =>
        GetAsync<IReadOnlyList<TicketDto>>($"{Tickets}?view={Uri.EscapeDataString(view)}");

    public Task<IReadOnlyList<TicketFeedbackDto>> TicketFeedbackAsync() => GetAsync<IReadOnlyList<TicketFeedbackDto>>($"{Tickets}/feedback");

    public Task<TicketDetailDto> TicketAsync(int id) => GetAsync<TicketDetailDto>($"{Tickets}/{id}");

    public Task<TicketDetailDto> RaiseTicketAsync(TicketRequest request) =>
        SendAsync<TicketRequest, TicketDetailDto>(HttpMethod.Post, Tickets, request);

    /// <summary>One step on a ticket (<c>comments</c>, <c>take</c>, <c>assign</c>, <c>waiting</c>, <c>resolve</c>, <c>accept</c>, <c>reopen</c>, <c>close</c>).</summary>
    public Task<TicketDetailDto> TicketActionAsync<TBody>(int id, string action, TBody body) =>
        SendAsync<TBody, TicketDetailDto>(HttpMethod.Post, $"{Tickets}/{id}/{action}", body);

    // ---- the synced resources --------------------------------------------

    public ResourceClient<SupplierRequest, SupplierDto> Suppliers => new(this, "api/v1/suppliers");
    public ResourceClient<CustomerRequest, CustomerDto> Customers => new(this, "api/v1/customers");
    public ResourceClient<ProjectRequest, ProjectDto> Projects => new(this, "api/v1/projects");
    public ResourceClient<ProposalRequest, ProposalDto> Proposals => new(this, "api/v1/proposals");
    public ResourceClient<InvoiceRequest, InvoiceDto> Invoices => new(this, "api/v1/invoices");
    public ResourceClient<ReceiptRequest, ReceiptDto> Receipts => new(this, "api/v1/receipts");
    public ResourceClient<ExpenseRequest, ExpenseDto> Expenses => new(this, "api/v1/expenses");
    public ResourceClient<PurchaseBillRequest, PurchaseBillDto> PurchaseBills => new(this, "api/v1/purchase-bills");
    public ResourceClient<DepartmentRequest, DepartmentDto> Departments => new(this, "api/v1/departments");
    public ResourceClient<EmployeeRequest, EmployeeDto> Employees => new(this, "api/v1/employees");
    public ResourceClient<AttendanceRequest, AttendanceDto> Attendance => new(this, "api/v1/attendance");
    public ResourceClient<LeaveRequestRequest, LeaveRequestDto> Leave => new(this, "api/v1/leave");
    public ResourceClient<SalaryPaymentRequest, SalaryPaymentDto> SalaryPayments => new(this, "api/v1/salary-payments");
    public ResourceClient<AccountGroupRequest, AccountGroupDto> AccountGroups => new(this, "api/v1/accounting/account-groups");
    public ResourceClient<AccountHeadRequest, AccountHeadDto> AccountHeads => new(this, "api/v1/accounting/accounts");
    public ResourceClient<BankAccountRequest, BankAccountDto> BankAccounts => new(this, "api/v1/accounting/bank-accounts");
    public ResourceClient<CostCentreRequest, CostCentreDto> CostCentres => new(this, "api/v1/accounting/cost-centres");
    public ResourceClient<VoucherRequestDto, VoucherDto> ReceiptVouchers => new(this, "api/v1/accounting/receipts");
    public ResourceClient<VoucherRequestDto, VoucherDto> PaymentVouchers => new(this, "api/v1/accounting/payments");
    public ResourceClient<VoucherRequestDto, VoucherDto> ContraVouchers => new(this, "api/v1/accounting/contra");
    public ResourceClient<VoucherRequestDto, VoucherDto> JournalVouchers => new(this, "api/v1/accounting/journal");
}
