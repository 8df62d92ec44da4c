/*
 * Serves the Contracting module's API. It lists, fetches, creates, updates and previews suppliers,
 * customers, projects, proposals, invoices, receipts, expenses and purchase bills, and it also
 * feeds the pickers. Methods that touch the database open their own context from the factory. They
 * map request fields onto an entity, collect problems in an ApiErrors before deciding, and return
 * an ApiOutcome or PagedResult built from DTOs. Creates first replay any earlier result for the
 * same idempotency key, then save through AddAsync with a new serial number. Updates load a
 * tracked entity, compare an optional version to report a conflict, and save only when no errors
 * were found.
 */
using System.ComponentModel.DataAnnotations;
using Best.Api.Contracts;
using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Api;

/// <summary>
/// The API's data and rules for the Contracting module.
/// </summary>
public sealed class ContractingApiService
{
    /// <summary>
    /// Rows per page when a list query names no page size.
    /// </summary>
    public const int DefaultPageSize = 25;
    /// <summary>
    /// Upper bound that Clamp puts on any requested page size, so a request for 500 rows returns at
    /// most 100.
    /// </summary>
    public const int MaxPageSize = 100;

    /// <summary>
    /// Longest idempotency key that AddAsync accepts, counted after trimming; a longer key is
    /// rejected as invalid before anything is saved.
    /// </summary>
    private const int MaxKeyLength = 64;
    /// <summary>
    /// Cap on the rows each picker lookup returns; lookups have no paging, so matches beyond this
    /// are not returned.
    /// </summary>
    private const int LookupLimit = 200;

    /// <summary>
    /// Source of a fresh ContractingDbContext for each operation; no context is kept on the
    /// service, and every method disposes the context it opens.
    /// </summary>
    private readonly IDbContextFactory<ContractingDbContext> factory;
    /// <summary>
    /// Optional per-call details. Only the client address is read, and it is stored on the
    /// idempotency record written during creation; when this is null, that address is null.
    /// </summary>
    private readonly ApiCallContext? callContext;

    public ContractingApiService(IDbContextFactory<ContractingDbContext> dbFactory,
        ApiCallContext? call = null)
    {
        // Both values are kept as given, and a null call context is allowed.
        factory = dbFactory;
        callContext = call;
    }

    /// <summary>
    /// The API's wire format is UTC, so stored times are marked as UTC on the way out.
    /// </summary>
    private static DateTime AsUtc(DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc);
    /// <summary>
    /// Nullable form of AsUtc: null stays null, and any other value is re-marked as UTC without
    /// shifting its clock time.
    /// </summary>
    private static DateTime? AsUtc(DateTime? value) =>
        value is { } v ? AsUtc(v) : null;
    /// <summary>
    /// Null becomes the server's local date for today; a given value loses its time of day, so
    /// 14:30 on a date becomes midnight of that date.
    /// </summary>
    private static DateTime DateOrToday(DateTime? value) =>
        (value ?? DateTime.Today).Date;

    /// <summary>
    /// Returns (page, pageSize), with page at least 1 and the size held between 1 and MaxPageSize.
    /// Page 0 with PageSize 500 yields (1, 100); both null yields (1, 25).
    /// </summary>
    private static (int, int) Clamp(ListQuery query) =>
        (Math.Max(1, query.Page ?? 1), Math.Clamp(query.PageSize ?? DefaultPageSize, 1, MaxPageSize));

    /// <summary>
    /// Blank or whitespace-only text becomes null, so optional fields are stored as absent; other
    /// text is trimmed, so ' Pune ' becomes 'Pune'.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Runs the DataAnnotations attributes on all properties of the entity rather than the request,
    /// so it sees the trimmed and defaulted values. It only adds to errors and does not stop at the
    /// first failure.
    /// </summary>
    private static void Validate(object model, ApiErrors errors)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        // A result without member names is filed under the empty key so it is still reported; a
        // result naming two members is reported under each of them.
        foreach (var result in results)
            foreach (var member in result.MemberNames.DefaultIfEmpty(string.Empty))
                errors.Add(member, result.ErrorMessage ?? "The value is not valid.");
    }

    /// <summary>
    /// Reads an enum from text without ending the request early: the caller gets a value either
    /// way, and any problem is recorded in errors.
    /// </summary>
    private static TEnum ParseChoice<TEnum>(string? value, string field, ApiErrors errors, TEnum fallback)
        where TEnum : struct, Enum
    {
        // A missing or blank value is not an error; the supplied fallback is used silently.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Matching ignores case. IsDefined rejects numbers that parse but name no member, so '99'
        // fails while the number of an existing member would pass.
        if (Enum.TryParse<TEnum>(value.Trim(), true, out var parsed) && Enum.IsDefined(parsed))
            return parsed;
        // The message lists every member name, so a client can see what was allowed. The fallback
        // is still returned so that later checks can run.
        errors.Add(field, $"'{value}' is not one of: {string.Join(", ", Enum.GetNames<TEnum>())}.");
        return fallback;
    }

    /// <summary>
    /// Invalid and NotFound carry no value; Invalid turns the collected errors into the outcome's
    /// dictionary.
    /// </summary>
    private static ApiOutcome<T> Invalid<T>(ApiErrors errors) =>
        new ApiOutcome<T>(default!, ApiStatus.Invalid, errors.ToDictionary());
    private static ApiOutcome<T> NotFound<T>() => new ApiOutcome<T>(default!, ApiStatus.NotFound, null);
    private static ApiOutcome<T> Ok<T>(T value) => new ApiOutcome<T>(value, ApiStatus.Ok, null);
    private static ApiOutcome<T> Created<T>(T value) => new ApiOutcome<T>(value, ApiStatus.Created, null);
    /// <summary>
    /// Keeps the value of the outcome it is given, so a version clash returns the record as it
    /// stands now; callers pass in the result of the matching Get method.
    /// </summary>
    private static ApiOutcome<T> Conflict<T>(ApiOutcome<T> current) =>
        new ApiOutcome<T>(current.Value, ApiStatus.Conflict, null);

    /// <summary>
    /// The version that If-Match values are compared against, derived by RecordVersion from the
    /// created and updated stamps; each update sets UpdatedUtc and so changes this value.
    /// </summary>
    private static long VersionOf(SerialEntity entity) => RecordVersion.Of(entity.CreatedUtc, entity.UpdatedUtc);

    /// <summary>
    /// When the idempotency key was already used for this resource, the record it created.
    /// </summary>
    private async Task<ApiOutcome<TDto>?> ReplayAsync<TEntity, TDto>(string? key, string resource,
        Func<int, Task<ApiOutcome<TDto>>> get) where TEntity : SerialEntity
    {
        // With no key there is nothing to replay, and the create goes ahead normally.
        if (string.IsNullOrWhiteSpace(key)) return null;
        await using var context = await NewContextAsync();
        // Keys are trimmed here and in AddAsync, so ' abc ' and 'abc' name the same earlier
        // creation.
        var trimmed = key.Trim();
        // A key counts only together with its resource, so the same key used for a supplier and
        // for a customer leads to two separate records.
        var serial = await context.ApiCreations.Where(c => c.Key == trimmed && c.Resource == resource)
            .Select(c => c.SerialNumber).FirstOrDefaultAsync();
        if (serial == null) return null;
        // The creation row holds a serial number rather than an id, so the entity is found by
        // serial; an id of 0 means no entity with that serial exists.
        int id = await context.Set<TEntity>().Where(e => e.SerialNumber == serial)
            .Select(e => e.Id).FirstOrDefaultAsync();
        if (id == 0) return null;
        // The earlier record comes back through the resource's own Get method, with that method's
        // status.
        return await get(id);
    }

    /// <summary>
    /// Saves a new entity with a fresh serial number through SerialNumbers.AddAsync, then returns
    /// it as Created, read back through get.
    /// </summary>
    private async Task<ApiOutcome<TDto>> AddAsync<TEntity, TDto>(TEntity entity, string sequenceKey, string prefix,
        string? idempotencyKey, string resource, Func<int, Task<ApiOutcome<TDto>>> get) where TEntity : SerialEntity
    {
        // Blank keys are treated as no key at all.
        string? key = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim();
        if (key != null && key.Length > MaxKeyLength)
        {
            var errors = new ApiErrors();
            errors.Add("idempotencyKey", $"The Idempotency-Key can be at most {MaxKeyLength} characters.");
            return Invalid<TDto>(errors);
        }
        try
        {
            // The setter lambda gives the entity its serial. When a key is present, the second
            // lambda adds an ApiCreation row to the context it is handed, linking the key,
            // resource and assigned serial; with no key it is null and no row is written.
            await SerialNumbers.AddAsync<ContractingDbContext, TEntity>(factory, entity, sequenceKey, prefix,
                (e, serial) => e.SerialNumber = serial,
                key == null
                    ? null
                    : (Action<ContractingDbContext, TEntity>)((context, saved) => context.ApiCreations.Add(new ApiCreation
                    {
                        Key = key,
                        Resource = resource,
                        SerialNumber = saved.SerialNumber,
                        CreatedUtc = DateTime.UtcNow,
                        ClientAddress = callContext?.ClientAddress
                    })));
        }
        catch (DbUpdateException) when (key != null)
        {
            // A failed save with a key may mean the key was already recorded. If an earlier record
            // for this key and resource can now be found, it is returned instead of the error.
            if (await ReplayAsync<TEntity, TDto>(key, resource, get) is { } earlier)
                return earlier;
            // Without such a record, the original exception propagates unchanged.
            throw;
        }
        // Relies on entity.Id having been filled in by the save. The Get method re-reads the
        // record so the response includes navigations such as customer names.
        return Created((await get(entity.Id)).Value);
    }

    /// <summary>
    /// Shared list paging for every resource: an optional changed-since filter, a total count, then
    /// one page with the newest id first.
    /// </summary>
    private static async Task<PagedResult<TDto>> PageAsync<TEntity, TDto>(IQueryable<TEntity> query, ListQuery paging,
        Func<TEntity, TDto> map) where TEntity : SerialEntity
    {
        var (page, pageSize) = Clamp(paging);
        // A row counts as changed since the given time when it was created, or last updated, at or
        // after that time.
        if (paging.UpdatedSince is { } since)
            query = query.Where(e => e.CreatedUtc >= since || (e.UpdatedUtc != null && e.UpdatedUtc >= since));
        // Taken before the count and the read, and returned with the page. A client can pass it
        // back as UpdatedSince, and a row saved while the queries run carries a stamp at or after
        // it.
        var stampedAtUtc = DateTime.UtcNow;
        // The total counts every matching row, not just this page, and it comes from a separate
        // query from the page read.
        int total = await query.CountAsync();
        // For page 3 with 25 rows per page, this skips 50 rows and takes the next 25. A page past
        // the end gives an empty list along with the full total.
        var rows = await query.OrderByDescending(e => e.Id)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
        return new PagedResult<TDto>(rows.Select(map).ToList(), page, pageSize, total, stampedAtUtc);
    }

    /// <summary>
    /// Filters by serial only when SerialNumbers.Normalize, given the resource's prefix, returns a
    /// value; otherwise the query is left unfiltered. The match is exact against the normalized
    /// form.
    /// </summary>
    private static IQueryable<T> BySerial<T>(IQueryable<T> query, string? serial, string prefix)
        where T : SerialEntity
    {
        var normalized = SerialNumbers.Normalize(serial, prefix);
        if (normalized != null)
            return query.Where(e => e.SerialNumber == normalized);
        return query;
    }

    /// <summary>
    /// Each call creates a new context, which the caller owns and disposes with await using.
    /// </summary>
    private async Task<ContractingDbContext> NewContextAsync() => await factory.CreateDbContextAsync();

    // ---------------- shared by both document kinds ----------------

    private static DocumentLineDto ToDto(DocumentLine line)
    {
        // Only invoice lines carry a GST rate; proposal lines report 0.
        decimal gst = line is InvoiceLine invoice ? invoice.GstPercent : 0m;
        return new DocumentLineDto(line.Id, line.SortOrder, line.IsSectionHeader, line.Description,
            line.Quantity, line.Unit, line.Rate, line.Amount, gst);
    }

    /// <summary>
    /// Adds errors under the single key 'lines', with at most one message per rule however many
    /// lines break it.
    /// </summary>
    private static void CheckLines(IReadOnlyList<DocumentLineRequest>? lines, string what, ApiErrors errors)
    {
        // Section headers alone do not count. A list of only headers, an empty list or null gets
        // one error, and the remaining checks are skipped.
        if (lines is null || !lines.Any(l => !l.IsSectionHeader))
        {
            errors.Add("lines", $"Add at least one line to the {what}.");
            return;
        }
        // Headers need a description too, because this check does not exclude them.
        if (lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
            errors.Add("lines", "Every line needs a description.");
        // Header quantity and rate are not checked, because BuildLines sets them to zero.
        if (lines.Any(l => !l.IsSectionHeader && (l.Quantity < 0 || l.Rate < 0)))
            errors.Add("lines", "A line's quantity and rate cannot be negative.");
        // Lengths are measured after trimming, matching what BuildLines stores, so 300 characters
        // followed by spaces still passes.
        if (lines.Any(l => (l.Description?.Trim().Length ?? 0) > 300))
            errors.Add("lines", "A line's description can be at most 300 characters.");
        if (lines.Any(l => (l.Unit?.Trim().Length ?? 0) > 20))
            errors.Add("lines", "A line's unit can be at most 20 characters.");
    }

    /// <summary>
    /// Turns request lines into entity lines in the caller's SortOrder, renumbered 1, 2, 3 so that
    /// gaps and repeats are closed. Sort orders 10, 5, 5 become 3, 1, 2; the two fives keep their
    /// input order because OrderBy is stable.
    /// </summary>
    private static List<TLine> BuildLines<TLine>(IReadOnlyList<DocumentLineRequest> lines)
        where TLine : DocumentLine, new()
    {
        // The counter advances inside Select, which works because ToList runs the projection once,
        // in sorted order. Headers keep only their description: quantity and rate become 0 and the
        // unit becomes null.
        int order = 1;
        return lines.OrderBy(l => l.SortOrder).Select(l => new TLine
        {
            SortOrder = order++,
            IsSectionHeader = l.IsSectionHeader,
            Description = (l.Description ?? string.Empty).Trim(),
            Quantity = l.IsSectionHeader ? 0m : l.Quantity,
            Unit = l.IsSectionHeader ? null : Clean(l.Unit),
            Rate = l.IsSectionHeader ? 0m : l.Rate,
        }).ToList();
    }

    // ---------------- lookups ----------------

    /// <summary>Customer picker: active customers, matched by name or serial.</summary>
    public async Task<IReadOnlyList<LookupItem>> LookupCustomersAsync(string? search)
    {
        // Only active customers are offered. The text matches the name or serial, and results come
        // back in name order, at most LookupLimit of them.
        await using var context = await NewContextAsync();
        var query = context.Customers.AsNoTracking().Where(c => c.IsActive);
        var text = Clean(search);
        // The Contains filters run in the database, so whether matching ignores case depends on
        // the database collation.
        if (text != null) query = query.Where(c => c.Name.Contains(text) || c.SerialNumber.Contains(text));
        return (await query.OrderBy(c => c.Name).Take(LookupLimit).ToListAsync())
            .Select(c => new LookupItem(c.Id, c.SerialNumber, c.Display)).ToList();
    }

    /// <summary>Supplier picker: active suppliers, matched by name or serial.</summary>
    public async Task<IReadOnlyList<LookupItem>> LookupSuppliersAsync(string? search)
    {
        // Same shape as the customer lookup, over active suppliers.
        await using var context = await NewContextAsync();
        var query = context.Suppliers.AsNoTracking().Where(s => s.IsActive);
        var text = Clean(search);
        if (text != null) query = query.Where(s => s.Name.Contains(text) || s.SerialNumber.Contains(text));
        return (await query.OrderBy(s => s.Name).Take(LookupLimit).ToListAsync())
            .Select(s => new LookupItem(s.Id, s.SerialNumber, s.Display)).ToList();
    }

    /// <summary>
    /// Project picker, narrowable by customer; the search also matches the serial and the
    /// customer's name.
    /// </summary>
    public async Task<IReadOnlyList<LookupItem>> LookupProjectsAsync(string? search, int? customerId)
    {
        await using var context = await NewContextAsync();
        // Unlike the customer and supplier pickers, projects are not filtered by an active flag or
        // a status. The customer is included so the search can match its name.
        var query = context.Projects.AsNoTracking().Include(p => p.Customer).AsQueryable();
        // A customer id of zero or less, or none at all, means projects of every customer.
        if (customerId is > 0) query = query.Where(p => p.CustomerId == customerId);
        var text = Clean(search);
        if (text != null)
            query = query.Where(p => p.Name.Contains(text) || p.SerialNumber.Contains(text)
                                     || p.Customer.Name.Contains(text));
        return (await query.OrderBy(p => p.Name).Take(LookupLimit).ToListAsync())
            .Select(p => new LookupItem(p.Id, p.SerialNumber, p.Display)).ToList();
    }

    /// <summary>Invoice picker, newest serial first, optionally for one project.</summary>
    public async Task<IReadOnlyList<LookupItem>> LookupInvoicesAsync(int? projectId)
    {
        await using var context = await NewContextAsync();
        var query = context.Invoices.AsNoTracking().AsQueryable();
        if (projectId is > 0) query = query.Where(i => i.ProjectId == projectId);
        // Serial length is compared before the text. For serials such as X10 and X9, this puts the
        // longer one first, where plain descending text order would put X9 ahead. The id breaks
        // any remaining tie.
        var rows = await query
            .OrderByDescending(i => i.SerialNumber.Length).ThenByDescending(i => i.SerialNumber)
            .ThenByDescending(i => i.Id).Take(LookupLimit).ToListAsync();
        return rows.Select(i => new LookupItem(i.Id, i.SerialNumber, i.Display)).ToList();
    }

    // ---------------- supplier ----------------

    private static SupplierDto ToDto(Supplier s) => new(s.Id, s.SerialNumber, s.Name,
        s.Phone, s.Email, s.Gstin, s.Address, s.IsActive, AsUtc(s.CreatedUtc), AsUtc(s.UpdatedUtc));

    /// <summary>
    /// Copies request fields onto the entity: the name is trimmed, with null becoming empty, and
    /// blank optional fields become null.
    /// </summary>
    private static void Apply(SupplierRequest r, Supplier s)
    {
        s.Name = (r.Name ?? string.Empty).Trim();
        s.Phone = Clean(r.Phone);
        s.Email = Clean(r.Email);
        s.Gstin = Clean(r.Gstin);
        s.Address = Clean(r.Address);
        s.IsActive = r.IsActive;
    }

    /// <summary>
    /// An active value of null lists both active and inactive suppliers. The text search covers the
    /// name, phone and GSTIN.
    /// </summary>
    public async Task<PagedResult<SupplierDto>> ListSuppliersAsync(ListQuery query, bool? active = null)
    {
        await using var context = await NewContextAsync();
        // The serial filter comes first, using the supplier prefix 'S'.
        var rows = BySerial(context.Suppliers.AsNoTracking(), query.Serial, "S");
        if (active is not null) rows = rows.Where(s => s.IsActive == active);
        var text = Clean(query.Search);
        if (text != null)
            rows = rows.Where(s => s.Name.Contains(text) || s.Phone.Contains(text) || s.Gstin.Contains(text));
        return await PageAsync(rows, query, ToDto);
    }

    public async Task<ApiOutcome<SupplierDto>> GetSupplierAsync(int id)
    {
        await using var context = await NewContextAsync();
        // Read without tracking, because nothing is saved.
        var supplier = await context.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id);
        return supplier is null ? NotFound<SupplierDto>() : Ok(ToDto(supplier));
    }

    public async Task<ApiOutcome<SupplierDto>> CreateSupplierAsync(SupplierRequest request,
        string? idempotencyKey = null)
    {
        // A repeated key returns the record made the first time, before the new request is even
        // checked.
        if (await ReplayAsync<Supplier, SupplierDto>(idempotencyKey, "suppliers", GetSupplierAsync) is { } earlier)
            return earlier;
        var supplier = new Supplier();
        Apply(request, supplier);
        var errors = new ApiErrors();
        // Validation runs on the filled entity, so the trimmed and cleaned values are what get
        // checked.
        Validate(supplier, errors);
        if (errors.Any) return Invalid<SupplierDto>(errors);
        // 'Supplier' names the sequence that numbers suppliers and 'S' is the serial prefix. The
        // resource name 'suppliers' matches the one used for the replay above.
        return await AddAsync(supplier, "Supplier", "S", idempotencyKey, "suppliers", GetSupplierAsync);
    }

    public async Task<ApiOutcome<SupplierDto>> UpdateSupplierAsync(int id, SupplierRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        // Loaded with tracking, unlike in the Get methods, so the changes below are written by
        // SaveChangesAsync.
        var supplier = await context.Suppliers.FirstOrDefaultAsync(s => s.Id == id);
        if (supplier is null) return NotFound<SupplierDto>();
        // The version check is optional. When a version is given and is stale, nothing is applied,
        // and the caller gets the current record with a conflict status.
        if (ifMatchVersion is { } expected && VersionOf(supplier) != expected)
            return Conflict(await GetSupplierAsync(id));
        Apply(request, supplier);
        var errors = new ApiErrors();
        Validate(supplier, errors);
        // Returning here leaves the applied changes unsaved, because the context is disposed
        // without SaveChangesAsync.
        if (errors.Any) return Invalid<SupplierDto>(errors);
        // Setting the update stamp also changes the record's version for the next If-Match.
        supplier.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        // The supplier DTO reads no navigations, so the tracked entity is mapped directly instead
        // of being read again.
        return Ok(ToDto(supplier));
    }

    // ---------------- customer ----------------

    private static CustomerDto ToDto(Customer c) => new(c.Id, c.SerialNumber, c.Name, c.Location,
        c.Phone, c.Email, c.Gstin, c.Address, c.IsActive, AsUtc(c.CreatedUtc), AsUtc(c.UpdatedUtc));

    /// <summary>
    /// Same rules as the supplier Apply, with Location as an extra optional field.
    /// </summary>
    private static void Apply(CustomerRequest r, Customer c)
    {
        c.Name = (r.Name ?? string.Empty).Trim();
        c.Location = Clean(r.Location);
        c.Phone = Clean(r.Phone);
        c.Email = Clean(r.Email);
        c.Gstin = Clean(r.Gstin);
        c.Address = Clean(r.Address);
        c.IsActive = r.IsActive;
    }

    /// <summary>
    /// Customers use the 'C' serial prefix, and the search adds the location to the supplier search
    /// fields.
    /// </summary>
    public async Task<PagedResult<CustomerDto>> ListCustomersAsync(ListQuery query, bool? active = null)
    {
        await using var context = await NewContextAsync();
        var rows = BySerial(context.Customers.AsNoTracking(), query.Serial, "C");
        if (active is not null) rows = rows.Where(c => c.IsActive == active);
        var text = Clean(query.Search);
        if (text != null)
            rows = rows.Where(c => c.Name.Contains(text) || c.Location.Contains(text) || c.Phone.Contains(text)
                                   || c.Gstin.Contains(text));
        return await PageAsync(rows, query, ToDto);
    }

    public async Task<ApiOutcome<CustomerDto>> GetCustomerAsync(int id)
    {
        await using var context = await NewContextAsync();
        var customer = await context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id);
        return customer is null ? NotFound<CustomerDto>() : Ok(ToDto(customer));
    }

    public async Task<ApiOutcome<CustomerDto>> CreateCustomerAsync(CustomerRequest request,
        string? idempotencyKey = null)
    {
        // Same flow as CreateSupplierAsync, under the 'customers' resource and the 'C' prefix.
        if (await ReplayAsync<Customer, CustomerDto>(idempotencyKey, "customers", GetCustomerAsync) is { } earlier)
            return earlier;
        var customer = new Customer();
        Apply(request, customer);
        var errors = new ApiErrors();
        Validate(customer, errors);
        if (errors.Any) return Invalid<CustomerDto>(errors);
        return await AddAsync(customer, "Customer", "C", idempotencyKey, "customers", GetCustomerAsync);
    }

    /// <summary>
    /// Same flow as UpdateSupplierAsync; the tracked customer is mapped directly because its DTO
    /// reads no navigations.
    /// </summary>
    public async Task<ApiOutcome<CustomerDto>> UpdateCustomerAsync(int id, CustomerRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        var customer = await context.Customers.FirstOrDefaultAsync(c => c.Id == id);
        if (customer is null) return NotFound<CustomerDto>();
        if (ifMatchVersion is { } expected && VersionOf(customer) != expected)
            return Conflict(await GetCustomerAsync(id));
        Apply(request, customer);
        var errors = new ApiErrors();
        Validate(customer, errors);
        if (errors.Any) return Invalid<CustomerDto>(errors);
        customer.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return Ok(ToDto(customer));
    }

    // ---------------- project ----------------

    private static ProjectDto ToDto(Project p) => new(p.Id, p.SerialNumber, p.CustomerId,
        p.Customer?.Name ?? string.Empty, p.Name, p.Category.ToString(), p.SiteAddress,
        p.CostPerSquareFoot, p.AreaSquareFeet, p.ExpectedStartDate,
        p.DurationValue, p.DurationUnit.ToString(), p.Status.ToString(), AsUtc(p.CreatedUtc), AsUtc(p.UpdatedUtc));

    /// <summary>
    /// Copies a project request onto the entity, recording bad choice text in errors while still
    /// setting the fallback. Cost per square foot and area change only for a super admin; other
    /// callers leave the stored values, which on creation are the new entity's defaults.
    /// </summary>
    private static void Apply(ProjectRequest r, Project p, bool isSuperAdmin, ApiErrors errors)
    {
        p.CustomerId = r.CustomerId;
        p.Name = (r.Name ?? string.Empty).Trim();
        p.Category = ParseChoice(r.Category, "category", errors, ProjectCategory.Construction);
        p.SiteAddress = Clean(r.SiteAddress);
        // A missing start date becomes today's date.
        p.ExpectedStartDate = DateOrToday(r.ExpectedStartDate);
        p.DurationValue = r.DurationValue;
        p.DurationUnit = ParseChoice(r.DurationUnit, "durationUnit", errors, ProjectDurationUnit.Days);
        p.Status = ParseChoice(r.Status, "status", errors, ProjectStatus.Active);
        if (isSuperAdmin)
        {
            p.CostPerSquareFoot = r.CostPerSquareFoot;
            p.AreaSquareFeet = r.AreaSquareFeet;
        }
        // Otherwise the saved value is left alone.
    }

    /// <summary>
    /// customerId filters only when it is above zero. A status that does not parse is ignored
    /// rather than reported, unlike the status in a create or update.
    /// </summary>
    public async Task<PagedResult<ProjectDto>> ListProjectsAsync(ListQuery query, int? customerId = null,
        string? status = null)
    {
        await using var context = await NewContextAsync();
        var rows = BySerial(context.Projects.AsNoTracking().Include(p => p.Customer), query.Serial, "P");
        if (customerId is > 0) rows = rows.Where(p => p.CustomerId == customerId);
        if (Clean(status) is { } text && Enum.TryParse<ProjectStatus>(text, true, out var parsed))
            rows = rows.Where(p => p.Status == parsed);
        var term = Clean(query.Search);
        if (term != null)
            rows = rows.Where(p => p.Name.Contains(term) || p.SiteAddress.Contains(term)
                                   || p.Customer.Name.Contains(term));
        return await PageAsync(rows, query, ToDto);
    }

    public async Task<ApiOutcome<ProjectDto>> GetProjectAsync(int id)
    {
        await using var context = await NewContextAsync();
        // The customer is included because the DTO shows its name, which would otherwise come out
        // empty.
        var project = await context.Projects.AsNoTracking().Include(p => p.Customer)
            .FirstOrDefaultAsync(p => p.Id == id);
        return project is null ? NotFound<ProjectDto>() : Ok(ToDto(project));
    }

    /// <summary>
    /// Adds an error when a positive id names no customer; ids of zero or less are not looked up
    /// here.
    /// </summary>
    private static async Task CheckCustomerAsync(ContractingDbContext context, int customerId, ApiErrors errors)
    {
        if (customerId > 0 && !await context.Customers.AnyAsync(c => c.Id == customerId))
            errors.Add("customerId", $"There is no customer with id {customerId}.");
    }

    public async Task<ApiOutcome<ProjectDto>> CreateProjectAsync(ProjectRequest request, bool isSuperAdmin,
        string? idempotencyKey = null)
    {
        // A repeated idempotency key returns the earlier project before any checks run.
        if (await ReplayAsync<Project, ProjectDto>(idempotencyKey, "projects", GetProjectAsync) is { } earlier)
            return earlier;
        var errors = new ApiErrors();
        var project = new Project();
        Apply(request, project, isSuperAdmin, errors);
        Validate(project, errors);
        // The checks use a short-lived context that is disposed before AddAsync opens its own.
        await using (var check = await NewContextAsync())
            await CheckCustomerAsync(check, project.CustomerId, errors);
        if (errors.Any) return Invalid<ProjectDto>(errors);
        return await AddAsync(project, "Project", "P", idempotencyKey, "projects", GetProjectAsync);
    }

    public async Task<ApiOutcome<ProjectDto>> UpdateProjectAsync(int id, ProjectRequest request, bool isSuperAdmin,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        var project = await context.Projects.FirstOrDefaultAsync(p => p.Id == id);
        if (project is null) return NotFound<ProjectDto>();
        if (ifMatchVersion is { } expected && VersionOf(project) != expected)
            return Conflict(await GetProjectAsync(id));
        var errors = new ApiErrors();
        // Apply, validation and the customer check all run before any decision, so one response
        // reports every problem found.
        Apply(request, project, isSuperAdmin, errors);
        Validate(project, errors);
        await CheckCustomerAsync(context, project.CustomerId, errors);
        if (errors.Any) return Invalid<ProjectDto>(errors);
        project.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        // Read again through GetProjectAsync, because the tracked entity was loaded without its
        // customer, whose name the DTO carries.
        return await GetProjectAsync(id);
    }

    /// <summary>
    /// Looks up a referenced project together with its customer. An id of zero or less returns null
    /// with no error, so callers treat the project as optional; a positive id that matches nothing
    /// adds an error and returns null.
    /// </summary>
    private static async Task<Project?> FindProjectAsync(ContractingDbContext context, int projectId,
        ApiErrors errors)
    {
        if (projectId <= 0) return null;
        var project = await context.Projects.AsNoTracking().Include(p => p.Customer)
            .FirstOrDefaultAsync(p => p.Id == projectId);
        if (project is null) errors.Add("projectId", $"There is no project with id {projectId}.");
        return project;
    }

    // ---------------- proposal (bill of quantity) ----------------

    private static ProposalDto ToDto(Proposal p, bool withLines) => new(
        p.Id, p.SerialNumber, p.ProjectId, p.ProjectName, p.CustomerName, p.IsExpress, p.ProspectName,
        p.ProspectPhone, p.ProspectLocation, p.ProposalDate, p.Status.ToString(), p.AdvancePercent,
        p.ProgressPercent, p.CompletionPercent, p.AdvanceAmount, p.Total, p.Notes, p.ShowBankDetails,
        withLines ? p.Lines.OrderBy(l => l.SortOrder).Select(ToDto).ToList() : Array.Empty<DocumentLineDto>(),
        AsUtc(p.CreatedUtc), AsUtc(p.UpdatedUtc), Math.Round(p.Total * p.ProgressPercent / 100m, 2),
        Math.Round(p.Total * p.CompletionPercent / 100m, 2));

    /// <summary>
    /// Builds a proposal in memory and returns its computed figures; nothing is saved or checked
    /// against the database. Choice errors are discarded, so a bad status falls back to Draft. The
    /// DTO's progress and completion amounts are Total times the percent over 100, rounded to 2
    /// places: a Total of 200000 at 30% gives 60000.00.
    /// </summary>
    public ProposalDto PreviewProposal(ProposalRequest r)
    {
        var proposal = new Proposal();
        Apply(r, proposal, new ApiErrors());
        // Null lines produce an empty proposal instead of an exception.
        proposal.Lines = BuildLines<ProposalLine>(r.Lines ?? Array.Empty<DocumentLineRequest>());
        // Recalculate runs after the lines are set, in the same order as on create and update.
        proposal.Recalculate();
        return ToDto(proposal, true);
    }

    /// <summary>Computes an invoice's totals without saving it.</summary>
    public InvoiceDto PreviewInvoice(InvoiceRequest r)
    {
        var invoice = new Invoice();
        Apply(r, invoice);
        // BuildInvoiceLines reads Lines from the request directly, so null is replaced with an
        // empty list in a copy of the request.
        invoice.Lines = BuildInvoiceLines(r with { Lines = r.Lines ?? Array.Empty<DocumentLineRequest>() });
        invoice.Recalculate();
        return ToDto(invoice, true);
    }

    /// <summary>Computes a purchase bill's totals without saving it.</summary>
    public async Task<PurchaseBillDto> PreviewPurchaseBillAsync(PurchaseBillRequest r)
    {
        // Unlike the other previews, this one opens a context, because the purchase bill checks
        // look up the project, supplier and stage. Their errors are discarded, and only the
        // computed bill is returned.
        var bill = new PurchaseBill();
        await using var context = await NewContextAsync();
        await ApplyAndCheckAsync(context, r, bill, new ApiErrors());
        return ToDto(bill);
    }

    /// <summary>
    /// Express proposals have no project, only prospect details. A non-express proposal with a
    /// project id of zero or less is also stored without a project. Percentages are copied as
    /// given.
    /// </summary>
    private static void Apply(ProposalRequest r, Proposal p, ApiErrors errors)
    {
        p.IsExpress = r.IsExpress;
        p.ProjectId = r.IsExpress ? null : (r.ProjectId is > 0 ? r.ProjectId : null);
        p.ProspectName = Clean(r.ProspectName);
        p.ProspectPhone = Clean(r.ProspectPhone);
        p.ProspectLocation = Clean(r.ProspectLocation);
        p.ProposalDate = DateOrToday(r.ProposalDate);
        p.Status = ParseChoice(r.Status, "status", errors, ProposalStatus.Draft);
        p.AdvancePercent = r.AdvancePercent;
        p.ProgressPercent = r.ProgressPercent;
        p.CompletionPercent = r.CompletionPercent;
        p.Notes = Clean(r.Notes);
        p.ShowBankDetails = r.ShowBankDetails;
    }

    /// <summary>
    /// Proposals use the 'E' serial prefix. The search covers the prospect name and the project and
    /// customer names.
    /// </summary>
    public async Task<PagedResult<ProposalDto>> ListProposalsAsync(ListQuery query, int? projectId = null,
        string? status = null)
    {
        await using var context = await NewContextAsync();
        var rows = BySerial(context.Proposals.AsNoTracking().Include(p => p.Project).ThenInclude(p => p.Customer),
            query.Serial, "E");
        if (projectId is > 0) rows = rows.Where(p => p.ProjectId == projectId);
        if (Clean(status) is { } text && Enum.TryParse<ProposalStatus>(text, true, out var parsed))
            rows = rows.Where(p => p.Status == parsed);
        var term = Clean(query.Search);
        if (term != null)
            rows = rows.Where(p => p.ProspectName.Contains(term) || p.Project.Name.Contains(term)
                                   || p.Project.Customer.Name.Contains(term));
        return await PageAsync(rows, query, p => ToDto(p, false));
    }

    public async Task<ApiOutcome<ProposalDto>> GetProposalAsync(int id)
    {
        await using var context = await NewContextAsync();
        // Loaded with its lines, project and customer, so the DTO includes the lines.
        var proposal = await LoadProposalAsync(context, id);
        return proposal is null ? NotFound<ProposalDto>() : Ok(ToDto(proposal, true));
    }

    /// <summary>The bill of quantity with its lines, project and customer.</summary>
    private static Task<Proposal?> LoadProposalAsync(ContractingDbContext context, int id) =>
        context.Proposals.Include(p => p.Lines).Include(p => p.Project).ThenInclude(p => p.Customer)
            .FirstOrDefaultAsync(p => p.Id == id);

    /// <summary>A proposal needs lines; a non-express proposal's project must exist.</summary>
    private static async Task ValidateProposalAsync(ContractingDbContext context, ProposalRequest request,
        Proposal proposal, ApiErrors errors)
    {
        // Line rules run first, then the project check, then entity validation; all of them add to
        // the same errors.
        CheckLines(request.Lines, "proposal", errors);
        // Only a non-express proposal with a positive project id is looked up; Apply has already
        // cleared the project of an express proposal.
        if (!request.IsExpress && proposal.ProjectId is > 0
            && !await context.Projects.AnyAsync(p => p.Id == proposal.ProjectId))
            errors.Add("projectId", $"There is no project with id {proposal.ProjectId}.");
        Validate(proposal, errors);
    }

    public async Task<ApiOutcome<ProposalDto>> CreateProposalAsync(ProposalRequest request,
        string? idempotencyKey = null)
    {
        if (await ReplayAsync<Proposal, ProposalDto>(idempotencyKey, "proposals", GetProposalAsync) is { } earlier)
            return earlier;
        var errors = new ApiErrors();
        var proposal = new Proposal();
        Apply(request, proposal, errors);
        await using (var check = await NewContextAsync())
            await ValidateProposalAsync(check, request, proposal, errors);
        if (errors.Any) return Invalid<ProposalDto>(errors);
        // Lines are built and totals computed only after validation passes.
        proposal.Lines = BuildLines<ProposalLine>(request.Lines);
        proposal.Recalculate();
        return await AddAsync(proposal, "Proposal", "E", idempotencyKey, "proposals", GetProposalAsync);
    }

    public async Task<ApiOutcome<ProposalDto>> UpdateProposalAsync(int id, ProposalRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        // The existing lines are loaded with the proposal so they can be removed below.
        var proposal = await context.Proposals.Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == id);
        if (proposal is null) return NotFound<ProposalDto>();
        if (ifMatchVersion is { } expected && VersionOf(proposal) != expected)
            return Conflict(await GetProposalAsync(id));
        var errors = new ApiErrors();
        Apply(request, proposal, errors);
        await ValidateProposalAsync(context, request, proposal, errors);
        if (errors.Any) return Invalid<ProposalDto>(errors);
        // The old lines are removed and a fresh set is built from the request; the removal and the
        // insertion go out in the same SaveChangesAsync.
        context.ProposalLines.RemoveRange(proposal.Lines);
        proposal.Lines = BuildLines<ProposalLine>(request.Lines);
        proposal.Recalculate();
        proposal.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return await GetProposalAsync(id);
    }

    // ---------------- invoice (sale bill) ----------------

    private static InvoiceDto ToDto(Invoice i, bool withLines) => new(
        i.Id, i.SerialNumber, i.ProjectId, i.Project?.Name ?? string.Empty, i.CustomerId,
        i.Customer?.Name ?? string.Empty, i.CustomerGstin, i.InvoiceDate, i.IncludesGst,
        i.CgstPercent, i.SgstPercent, i.SubTotal, i.CgstAmount, i.SgstAmount, i.TotalAmount,
        i.AmountReceived, i.AmountOutstanding, i.Notes, i.ShowBankDetails,
        withLines ? i.Lines.OrderBy(l => l.SortOrder).Select(ToDto).ToList() : Array.Empty<DocumentLineDto>(),
        AsUtc(i.CreatedUtc), AsUtc(i.UpdatedUtc),
        i.InterState, i.IgstPercent, i.IgstAmount, i.OtherChargesLabel, i.OtherChargesAmount,
        i.TaxInclusive, i.SeveralRates, i.RoundOff,
        i.Receipts.Select(r => r.Id).OrderBy(id => id).ToList(), i.TaxEditedManually);

    /// <summary>
    /// Lists, read-only, the receipts that InvoiceAdvances.Candidates offers for this customer and
    /// invoice.
    /// </summary>
    public async Task<IReadOnlyList<AdvanceReceiptDto>> AdvancesAsync(int customerId, int invoiceId)
    {
        await using var context = await NewContextAsync();
        return await Contracting.Data.InvoiceAdvances.Candidates(context, customerId, invoiceId).AsNoTracking()
            .Select(r => new AdvanceReceiptDto(r.Id, r.SerialNumber, r.ReceiptDate, r.Amount, r.Remarks)).ToListAsync();
    }

    /// <summary>
    /// Links the ticked receipts to an invoice in its own context and save. FirstAsync throws if
    /// the invoice does not exist.
    /// </summary>
    private async Task LinkAdvancesAsync(int invoiceId, IReadOnlyList<int> ticked)
    {
        await using var context = await NewContextAsync();
        var invoice = await context.Invoices.FirstAsync(i => i.Id == invoiceId);
        await Contracting.Data.InvoiceAdvances.ApplyAsync(context, invoice, ticked);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Invoices use the 'I' prefix, and receipts are included because the DTO lists their ids.
    /// </summary>
    public async Task<PagedResult<InvoiceDto>> ListInvoicesAsync(ListQuery query, int? projectId = null,
        int? customerId = null)
    {
        await using var context = await NewContextAsync();
        var rows = BySerial(context.Invoices.AsNoTracking().Include(i => i.Project).Include(i => i.Customer)
            .Include(i => i.Receipts), query.Serial, "I");
        if (projectId is > 0) rows = rows.Where(i => i.ProjectId == projectId);
        if (customerId is > 0) rows = rows.Where(i => i.CustomerId == customerId);
        var text = Clean(query.Search);
        if (text != null) rows = rows.Where(i => i.Customer.Name.Contains(text) || i.Project.Name.Contains(text)
                                                 || i.CustomerGstin.Contains(text));
        return await PageAsync(rows, query, i => ToDto(i, false));
    }

    /// <summary>
    /// A read-only load with the lines, project, customer and receipts that the full invoice DTO
    /// shows.
    /// </summary>
    private static Task<Invoice?> LoadInvoiceAsync(ContractingDbContext context, int id) =>
        context.Invoices.AsNoTracking().Include(i => i.Lines).Include(i => i.Project).Include(i => i.Customer)
            .Include(i => i.Receipts).FirstOrDefaultAsync(i => i.Id == id);

    public async Task<ApiOutcome<InvoiceDto>> GetInvoiceAsync(int id)
    {
        await using var context = await NewContextAsync();
        var invoice = await LoadInvoiceAsync(context, id);
        return invoice is null ? NotFound<InvoiceDto>() : Ok(ToDto(invoice, true));
    }

    /// <summary>
    /// Copies invoice fields while keeping the GST switches consistent. IGST applies only
    /// inter-state. Manual tax amounts and several rates both need GST. Tax-inclusive pricing needs
    /// GST and no several rates.
    /// </summary>
    private static void Apply(InvoiceRequest r, Invoice i)
    {
        i.ProjectId = r.ProjectId;
        i.CustomerGstin = Clean(r.CustomerGstin);
        i.InvoiceDate = DateOrToday(r.InvoiceDate);
        i.IncludesGst = r.IncludesGst;
        i.CgstPercent = r.CgstPercent;
        i.SgstPercent = r.SgstPercent;
        i.InterState = r.InterState;
        // An intra-state invoice always stores 0 as its IGST rate, whatever was sent.
        i.IgstPercent = r.InterState ? r.IgstPercent : 0m;
        i.OtherChargesLabel = Clean(r.OtherChargesLabel);
        i.OtherChargesAmount = r.OtherChargesAmount;
        // A manual-tax flag sent without GST is dropped.
        i.TaxEditedManually = r.IncludesGst && r.TaxEditedManually;
        if (i.TaxEditedManually)
        {
            // Manual amounts follow the same split: inter-state keeps only IGST, otherwise only
            // CGST and SGST are kept, and a missing amount counts as 0. With GST on, not
            // inter-state, CgstAmount 900 and SgstAmount null, the stored amounts are 900, 0 and
            // 0.
            i.CgstAmount = r.InterState ? 0m : (r.CgstAmount ?? 0m);
            i.SgstAmount = r.InterState ? 0m : (r.SgstAmount ?? 0m);
            i.IgstAmount = r.InterState ? (r.IgstAmount ?? 0m) : 0m;
        }
        i.SeveralRates = r.IncludesGst && r.SeveralRates;
        // With GST, several rates and tax-inclusive all sent as true, TaxInclusive is stored as
        // false.
        i.TaxInclusive = r.IncludesGst && r.TaxInclusive && !i.SeveralRates;
        i.Notes = Clean(r.Notes);
        i.ShowBankDetails = r.ShowBankDetails;
    }

    public async Task<ApiOutcome<InvoiceDto>> CreateInvoiceAsync(InvoiceRequest request,
        string? idempotencyKey = null)
    {
        if (await ReplayAsync<Invoice, InvoiceDto>(idempotencyKey, "invoices", GetInvoiceAsync) is { } earlier)
            return earlier;
        var errors = new ApiErrors();
        var invoice = new Invoice();
        Apply(request, invoice);
        CheckLines(request.Lines, "invoice", errors);
        Validate(invoice, errors);
        await using (var check = await NewContextAsync())
        {
            // The invoice takes its customer from the project. When the project is missing, the
            // error is recorded and the customer stays unset.
            var project = await FindProjectAsync(check, invoice.ProjectId, errors);
            if (project != null)
            {
                invoice.CustomerId = project.CustomerId;
                // The project customer's GST number is the default for its invoices.
                invoice.CustomerGstin ??= Clean(project.Customer?.Gstin);
            }
        }
        // This check must come before CheckGstRates, which enumerates request.Lines and would
        // throw on null; CheckLines has already flagged a null list.
        if (errors.Any) return Invalid<InvoiceDto>(errors);
        CheckGstRates(request, errors);
        if (errors.Any) return Invalid<InvoiceDto>(errors);
        // Lines and totals are built only once every check has passed.
        invoice.Lines = BuildInvoiceLines(request);
        invoice.Recalculate();
        var result = await AddAsync(invoice, "Invoice", "I", idempotencyKey, "invoices", GetInvoiceAsync);
        // The advances the caller ticked off are linked to the new invoice, which is then re-read.
        if (result.IsOk && request.AdjustedReceiptIds is { Count: > 0 } ticked
            && result.Value is { } created)
        {
            // Linking is a second save, made after the invoice is stored. A replayed request
            // returns before this point and does not link again.
            await LinkAdvancesAsync(created.Id, ticked);
            // The value is replaced with a fresh read so that it lists the newly linked receipts;
            // the status is kept.
            result = result with { Value = (await GetInvoiceAsync(created.Id)).Value };
        }
        return result;
    }

    public async Task<ApiOutcome<InvoiceDto>> UpdateInvoiceAsync(int id, InvoiceRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        // Tracked and loaded with its lines so the lines can be replaced.
        var invoice = await context.Invoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id);
        if (invoice is null) return NotFound<InvoiceDto>();
        if (ifMatchVersion is { } expected && VersionOf(invoice) != expected)
            return Conflict(await GetInvoiceAsync(id));
        var errors = new ApiErrors();
        Apply(request, invoice);
        CheckLines(request.Lines, "invoice", errors);
        // Guarded because CheckLines only records a null list; CheckGstRates would otherwise
        // enumerate null.
        if (request.Lines is not null) CheckGstRates(request, errors);
        Validate(invoice, errors);
        var project = await FindProjectAsync(context, invoice.ProjectId, errors);
        // Unlike on creation, the GSTIN is not filled in from the customer here; only the customer
        // id follows the project.
        if (project is not null) invoice.CustomerId = project.CustomerId;
        if (errors.Any) return Invalid<InvoiceDto>(errors);
        // The old lines are removed and rebuilt from the request, all within the one
        // SaveChangesAsync below.
        context.InvoiceLines.RemoveRange(invoice.Lines);
        invoice.Lines = BuildInvoiceLines(request);
        invoice.Recalculate();
        invoice.UpdatedUtc = DateTime.UtcNow;
        // A null list leaves the existing links alone. Any other list, even an empty one, goes to
        // InvoiceAdvances.ApplyAsync and is saved with the invoice in one call.
        if (request.AdjustedReceiptIds is { } ticked)
            await Contracting.Data.InvoiceAdvances.ApplyAsync(context, invoice, ticked);
        await context.SaveChangesAsync();
        return await GetInvoiceAsync(id);
    }

    /// <summary>With several GST rates, each line's rate must lie between 0 and 100%.</summary>
    private static void CheckGstRates(InvoiceRequest r, ApiErrors errors)
    {
        // Applies only when GST and several rates are both on, and headers are skipped. A rate of
        // 100 passes, while 100.5 or -1 fails.
        if (r.IncludesGst && r.SeveralRates &&
            r.Lines.Any(l => !l.IsSectionHeader
                             && (l.GstPercent is < 0 or > 100)))
            errors.Add("lines", "A GST rate must be between 0 and 100%.");
    }

    /// <summary>
    /// Builds invoice lines with BuildLines, then copies each line's GST rate from the request line
    /// at the same position.
    /// </summary>
    private static List<InvoiceLine> BuildInvoiceLines(InvoiceRequest r)
    {
        var lines = BuildLines<InvoiceLine>(r.Lines);
        // Sorting the request lines by the same key with the same stable OrderBy lines them up,
        // index for index, with the built lines.
        var source = r.Lines.OrderBy(l => l.SortOrder).ToList();
        // A rate is kept only when several rates are flagged, and never on a header; every other
        // line gets 0.
        for (int i = 0; i < lines.Count; i++)
            lines[i].GstPercent = r.SeveralRates && !lines[i].IsSectionHeader
                ? source[i].GstPercent : 0m;
        return lines;
    }

    // ---------------- receipt ----------------

    private static ReceiptDto ToDto(Receipt r) => new(r.Id, r.SerialNumber, r.ProjectId,
        r.Project?.Name ?? string.Empty, r.PayerCustomer?.Name ?? string.Empty, r.InvoiceId, r.Invoice?.SerialNumber,
        r.Amount, r.PaymentMethod.ToString(), r.ReceiptDate, r.RefNo,
        r.Remarks, r.ShowBankDetails, AsUtc(r.CreatedUtc), AsUtc(r.UpdatedUtc), r.CustomerId,
        r.ProposalId, r.Proposal?.SerialNumber);

    /// <summary>
    /// Includes every navigation the receipt DTO reads, shared by the list and the get.
    /// </summary>
    private static IQueryable<Receipt> WithReceiptNavs(IQueryable<Receipt> q) => q.Include(r => r.Project)
        .ThenInclude(p => p.Customer).Include(r => r.Customer).Include(r => r.Proposal).Include(r => r.Invoice);

    public async Task<PagedResult<ReceiptDto>> ListReceiptsAsync(ListQuery query, int? projectId = null,
        int? invoiceId = null, int? customerId = null)
    {
        await using var context = await NewContextAsync();
        var rows = BySerial(WithReceiptNavs(context.Receipts.AsNoTracking()), query.Serial, "R");
        if (projectId is > 0) rows = rows.Where(r => r.ProjectId == projectId);
        if (invoiceId is > 0) rows = rows.Where(r => r.InvoiceId == invoiceId);
        // The customer filter matches a receipt paid by that customer directly, or one on a
        // project belonging to that customer.
        if (customerId is > 0) rows = rows.Where(r => r.CustomerId == customerId || r.Project.CustomerId == customerId);
        var text = Clean(query.Search);
        if (text != null) rows = rows.Where(r => r.RefNo.Contains(text) || r.Remarks.Contains(text)
                                                 || r.Project.Name.Contains(text) || r.Project.Customer.Name.Contains(text)
                                                 || r.Customer.Name.Contains(text));
        return await PageAsync(rows, query, ToDto);
    }

    public async Task<ApiOutcome<ReceiptDto>> GetReceiptAsync(int id)
    {
        await using var context = await NewContextAsync();
        var receipt = await WithReceiptNavs(context.Receipts.AsNoTracking()).FirstOrDefaultAsync(r => r.Id == id);
        return receipt is null ? NotFound<ReceiptDto>() : Ok(ToDto(receipt));
    }

    /// <summary>
    /// Copies a receipt request, then checks that every referenced record exists and that they fit
    /// together, adding to errors rather than stopping at the first problem.
    /// </summary>
    private static async Task ApplyAndCheckAsync(ContractingDbContext context, ReceiptRequest r,
        Receipt receipt, ApiErrors errors)
    {
        // A project and a payer customer are alternatives.
        receipt.ProjectId = r.ProjectId is > 0 ? r.ProjectId : null;
        // When both ids are sent, the project wins and the customer id is dropped.
        receipt.CustomerId = receipt.ProjectId is null && r.CustomerId is > 0 ? r.CustomerId : null;
        // Ids of zero or less mean no link.
        receipt.ProposalId = r.ProposalId is > 0 ? r.ProposalId : null;
        receipt.InvoiceId = r.InvoiceId is > 0 ? r.InvoiceId : null;
        receipt.Amount = r.Amount;
        // A missing payment method defaults to Bank.
        receipt.PaymentMethod = ParseChoice(r.PaymentMethod, "paymentMethod", errors, PaymentMethod.Bank);
        receipt.ReceiptDate = DateOrToday(r.ReceiptDate);
        receipt.RefNo = Clean(r.RefNo);
        receipt.Remarks = Clean(r.Remarks);
        receipt.ShowBankDetails = r.ShowBankDetails;
        Validate(receipt, errors);

        // Only a positive project id is looked up, and just for the error it may add; the loaded
        // project is not kept.
        await FindProjectAsync(context, receipt.ProjectId ?? 0, errors);
        if (receipt.CustomerId is { } payerId
            && !await context.Customers.AnyAsync(c => c.Id == payerId))
            errors.Add("customerId", $"There is no customer with id {payerId}.");
        if (receipt.ProposalId is { } proposalId
            && !await context.Proposals.AnyAsync(p => p.Id == proposalId))
            errors.Add("proposalId", $"There is no proposal with id {proposalId}.");
        // An invoice must belong to the receipt's project or, when there is no project, to the
        // payer customer. With neither set, an invoice that has a customer is rejected as
        // belonging to a different customer.
        if (receipt.InvoiceId is { } invoiceId)
        {
            var invoice = await context.Invoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == invoiceId);
            if (invoice is null) errors.Add("invoiceId", $"There is no invoice with id {invoiceId}.");
            else if (receipt.ProjectId is { } pid && invoice.ProjectId != pid)
                errors.Add("invoiceId", "That invoice belongs to a different project.");
            else if (receipt.ProjectId is null && invoice.CustomerId != receipt.CustomerId)
                errors.Add("invoiceId", "That invoice belongs to a different customer.");
        }
    }

    public async Task<ApiOutcome<ReceiptDto>> CreateReceiptAsync(ReceiptRequest request,
        string? idempotencyKey = null)
    {
        if (await ReplayAsync<Receipt, ReceiptDto>(idempotencyKey, "receipts", GetReceiptAsync) is { } earlier)
            return earlier;
        var errors = new ApiErrors();
        var receipt = new Receipt();
        // The checks run in a short-lived context that is disposed before AddAsync saves.
        await using (var check = await NewContextAsync())
            await ApplyAndCheckAsync(check, request, receipt, errors);
        if (errors.Any) return Invalid<ReceiptDto>(errors);
        return await AddAsync(receipt, "Receipt", "R", idempotencyKey, "receipts", GetReceiptAsync);
    }

    public async Task<ApiOutcome<ReceiptDto>> UpdateReceiptAsync(int id, ReceiptRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        // Tracked so that the applied fields are saved.
        var receipt = await context.Receipts.FirstOrDefaultAsync(r => r.Id == id);
        if (receipt is null) return NotFound<ReceiptDto>();
        if (ifMatchVersion is { } expected && VersionOf(receipt) != expected)
            return Conflict(await GetReceiptAsync(id));
        var errors = new ApiErrors();
        // Apply and the checks run on the tracked entity; when there are errors, the context is
        // dropped without saving.
        await ApplyAndCheckAsync(context, request, receipt, errors);
        if (errors.Any) return Invalid<ReceiptDto>(errors);
        receipt.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return await GetReceiptAsync(id);
    }

    // ---------------- expense ----------------

    private static ExpenseDto ToDto(ProjectExpense e) => new(e.Id, e.SerialNumber, e.ProjectId,
        e.Project?.Name ?? string.Empty, e.Category.ToString(), e.Description, e.Amount,
        e.ExpenseDate, e.PaidTo, e.PaymentMethod.ToString(),
        e.RefNo, AsUtc(e.CreatedUtc), AsUtc(e.UpdatedUtc),
        e.ExpenseType.ToString(), e.CustomerId, e.Customer?.Name, e.ProposalId,
        e.SupplierId, e.Supplier?.Name, e.PurchaseBillId, e.PurchaseBill?.SerialNumber,
        e.StageId);

    /// <summary>
    /// The navigations the expense DTO reads, shared by the list and the get.
    /// </summary>
    private static IQueryable<ProjectExpense> WithExpenseNavs(IQueryable<ProjectExpense> q) =>
        q.Include(e => e.Project).Include(e => e.Customer).Include(e => e.Supplier)
            .Include(e => e.PurchaseBill);

    public async Task<PagedResult<ExpenseDto>> ListExpensesAsync(ListQuery query, int? projectId = null,
        string? category = null)
    {
        await using var context = await NewContextAsync();
        // Expenses use the 'EX' prefix. A category that does not parse is ignored rather than
        // reported.
        var rows = BySerial(WithExpenseNavs(context.ProjectExpenses.AsNoTracking()), query.Serial, "EX");
        if (projectId is > 0) rows = rows.Where(e => e.ProjectId == projectId);
        if (Clean(category) is { } text && Enum.TryParse<ExpenseCategory>(text, true, out var parsed))
            rows = rows.Where(e => e.Category == parsed);
        var term = Clean(query.Search);
        if (term != null) rows = rows.Where(e => e.Description.Contains(term) || e.PaidTo.Contains(term)
                                                 || e.RefNo.Contains(term));
        return await PageAsync(rows, query, ToDto);
    }

    public async Task<ApiOutcome<ExpenseDto>> GetExpenseAsync(int id)
    {
        await using var context = await NewContextAsync();
        var expense = await WithExpenseNavs(context.ProjectExpenses.AsNoTracking())
            .FirstOrDefaultAsync(e => e.Id == id);
        return expense is null ? NotFound<ExpenseDto>() : Ok(ToDto(expense));
    }

    /// <summary>
    /// Copies an expense request and checks its links. Each optional link id of zero or less
    /// becomes null, the remaining ids are confirmed to exist, and a purchase bill must match the
    /// supplier when one is given.
    /// </summary>
    private static async Task ApplyAndCheckAsync(ContractingDbContext context, ExpenseRequest r,
        ProjectExpense expense, ApiErrors errors)
    {
        // When left blank, the expense type defaults to ProjectExpense, the category to Other and
        // the payment method to Cash.
        expense.ExpenseType = ParseChoice(r.ExpenseType, "expenseType", errors, ExpenseType.ProjectExpense);
        expense.ProjectId = r.ProjectId is > 0 ? r.ProjectId : null;
        expense.CustomerId = r.CustomerId is > 0 ? r.CustomerId : null;
        expense.ProposalId = r.ProposalId is > 0 ? r.ProposalId : null;
        expense.SupplierId = r.SupplierId is > 0 ? r.SupplierId : null;
        expense.PurchaseBillId = r.PurchaseBillId is > 0 ? r.PurchaseBillId : null;
        // A stage is kept only together with a project and must be one of that project's stages;
        // without a project, any stage id is dropped.
        expense.StageId = r.StageId is > 0 && expense.ProjectId != null ? r.StageId : null;
        if (expense.StageId is { } stageId
            && !await context.ProjectStages.AnyAsync(s => s.Id == stageId
                                                          && s.ProjectId == expense.ProjectId))
            errors.Add("stageId", "That stage is not one of this project's stages.");
        expense.Category = ParseChoice(r.Category, "category", errors, ExpenseCategory.Other);
        expense.Description = (r.Description ?? string.Empty).Trim();
        expense.Amount = r.Amount;
        expense.ExpenseDate = DateOrToday(r.ExpenseDate);
        expense.PaidTo = Clean(r.PaidTo);
        expense.PaymentMethod = ParseChoice(r.PaymentMethod, "paymentMethod", errors, PaymentMethod.Cash);
        expense.RefNo = Clean(r.RefNo);
        Validate(expense, errors);

        // Adds an error only for a positive project id that matches nothing.
        await FindProjectAsync(context, expense.ProjectId ?? 0, errors);
        if (expense.CustomerId is { } customerId
            && !await context.Customers.AnyAsync(c => c.Id == customerId))
            errors.Add("customerId", $"There is no customer with id {customerId}.");
        if (expense.ProposalId is { } proposalId
            && !await context.Proposals.AnyAsync(p => p.Id == proposalId))
            errors.Add("proposalId", $"There is no proposal with id {proposalId}.");
        if (expense.SupplierId is { } supplierId
            && !await context.Suppliers.AnyAsync(s => s.Id == supplierId))
            errors.Add("supplierId", $"There is no supplier with id {supplierId}.");
        // When no supplier is given, a purchase bill is only checked for existence.
        if (expense.PurchaseBillId is { } billId)
        {
            var bill = await context.PurchaseBills.AsNoTracking().FirstOrDefaultAsync(b => b.Id == billId);
            if (bill is null) errors.Add("purchaseBillId", $"There is no purchase bill with id {billId}.");
            else if (expense.SupplierId is { } sid && bill.SupplierId != sid)
                errors.Add("purchaseBillId", "That bill belongs to a different supplier.");
        }
    }

    public async Task<ApiOutcome<ExpenseDto>> CreateExpenseAsync(ExpenseRequest request,
        string? idempotencyKey = null)
    {
        if (await ReplayAsync<ProjectExpense, ExpenseDto>(idempotencyKey, "expenses", GetExpenseAsync) is { } earlier)
            return earlier;
        var errors = new ApiErrors();
        var expense = new ProjectExpense();
        await using (var check = await NewContextAsync())
            await ApplyAndCheckAsync(check, request, expense, errors);
        if (errors.Any) return Invalid<ExpenseDto>(errors);
        return await AddAsync(expense, "Expense", "EX", idempotencyKey, "expenses", GetExpenseAsync);
    }

    public async Task<ApiOutcome<ExpenseDto>> UpdateExpenseAsync(int id, ExpenseRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        var expense = await context.ProjectExpenses.FirstOrDefaultAsync(e => e.Id == id);
        if (expense is null) return NotFound<ExpenseDto>();
        if (ifMatchVersion is { } expected && VersionOf(expense) != expected)
            return Conflict(await GetExpenseAsync(id));
        var errors = new ApiErrors();
        await ApplyAndCheckAsync(context, request, expense, errors);
        if (errors.Any) return Invalid<ExpenseDto>(errors);
        expense.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return await GetExpenseAsync(id);
    }

    // ---------------- purchase bill ----------------

    private static PurchaseBillDto ToDto(PurchaseBill b) => new(
        b.Id, b.SerialNumber, b.ProjectId, b.Project?.Name ?? string.Empty, b.SupplierId,
        b.Supplier?.Name ?? string.Empty, b.BillNumber, b.BillDate,
        b.BasicAmount, b.Discount, b.TaxableAmount, b.CgstRate, b.CgstAmount, b.SgstRate,
        b.SgstAmount, b.IgstRate, b.IgstAmount, b.OtherChargesLabel, b.OtherChargesAmount, b.Amount, b.Description,
        b.HasDocument, b.DocumentFileName,
        b.HasDocument ? $"/contracting/purchase-bills/{b.Id}/document" : null,
        AsUtc(b.CreatedUtc), AsUtc(b.UpdatedUtc), b.RoundOff,
        b.StageId, b.TaxInclusive, b.TaxEditedManually,
        b.TaxLines.OrderBy(l => l.Sequence).Select(l => new PurchaseBillTaxLineDto(
            l.TaxableAmount, l.CgstRate, l.SgstRate, l.IgstRate, l.CgstAmount, l.SgstAmount,
            l.IgstAmount)).ToList(),
        b.HasSeveralRates);

    /// <summary>
    /// Purchase bills use the 'PB' prefix, and their tax lines are included for the DTO.
    /// </summary>
    public async Task<PagedResult<PurchaseBillDto>> ListPurchaseBillsAsync(ListQuery query,
        int? projectId = null, int? supplierId = null)
    {
        await using var context = await NewContextAsync();
        var rows = BySerial(context.PurchaseBills.AsNoTracking().Include(b => b.Project).Include(b => b.Supplier)
            .Include(b => b.TaxLines), query.Serial, "PB");
        if (projectId is > 0) rows = rows.Where(b => b.ProjectId == projectId);
        if (supplierId is > 0) rows = rows.Where(b => b.SupplierId == supplierId);
        var text = Clean(query.Search);
        if (text != null) rows = rows.Where(b => b.BillNumber.Contains(text) || b.Description.Contains(text)
                                                 || b.Supplier.Name.Contains(text) || b.Project.Name.Contains(text));
        return await PageAsync(rows, query, ToDto);
    }

    public async Task<ApiOutcome<PurchaseBillDto>> GetPurchaseBillAsync(int id)
    {
        await using var context = await NewContextAsync();
        var bill = await context.PurchaseBills.AsNoTracking().Include(b => b.Project).Include(b => b.Supplier)
            .Include(b => b.TaxLines)
            .FirstOrDefaultAsync(b => b.Id == id);
        return bill is null ? NotFound<PurchaseBillDto>() : Ok(ToDto(bill));
    }

    /// <summary>
    /// Copies a purchase bill request, computes its amounts with Recalculate, then validates it and
    /// checks its links. When tax lines are sent, they override tax-inclusive pricing and the
    /// single set of manual amounts.
    /// </summary>
    private static async Task ApplyAndCheckAsync(ContractingDbContext context, PurchaseBillRequest r,
        PurchaseBill bill, ApiErrors errors)
    {
        // Project and supplier ids are copied as given, unlike receipts and expenses, which turn
        // ids of zero or less into null.
        bill.ProjectId = r.ProjectId;
        bill.SupplierId = r.SupplierId;
        bill.BillNumber = Clean(r.BillNumber);
        bill.BillDate = DateOrToday(r.BillDate);
        bill.BasicAmount = r.BasicAmount;
        bill.Discount = r.Discount;
        bill.CgstRate = r.CgstRate;
        bill.SgstRate = r.SgstRate;
        bill.IgstRate = r.IgstRate;
        bill.OtherChargesLabel = Clean(r.OtherChargesLabel);
        bill.OtherChargesAmount = r.OtherChargesAmount;
        bill.RoundOff = r.RoundOff;
        bill.TaxEditedManually = r.TaxEditedManually;
        // Tax-inclusive pricing is kept only when no tax lines are sent.
        bill.TaxInclusive = r.TaxInclusive && r.TaxLines is not { Count: > 0 };
        // Manual single-rate amounts are used only without tax lines, and a missing amount becomes
        // 0.
        if (r.TaxEditedManually && r.TaxLines is not { Count: > 0 })
        {
            bill.CgstAmount = r.CgstAmount ?? 0m;
            bill.SgstAmount = r.SgstAmount ?? 0m;
            bill.IgstAmount = r.IgstAmount ?? 0m;
        }
        // Tax lines are taken when several rates are flagged or any lines are sent; several rates
        // with null lines gives an empty list.
        var submitted = (r.SeveralRates || r.TaxLines is { Count: > 0 }
            ? r.TaxLines : null) ?? Array.Empty<PurchaseBillTaxLineDto>();
        // Sequence numbers are reassigned 1, 2, 3 in the submitted order, which is also the order
        // the DTO returns them in.
        bill.TaxLines = submitted.Select((l, i) => new PurchaseBillTaxLine
        {
            Sequence = i + 1,
            TaxableAmount = l.TaxableAmount,
            CgstRate = l.CgstRate,
            SgstRate = l.SgstRate,
            IgstRate = l.IgstRate,
            CgstAmount = l.CgstAmount,
            SgstAmount = l.SgstAmount,
            IgstAmount = l.IgstAmount
        }).ToList();
        bill.StageId = r.StageId is > 0 ? r.StageId : null;
        // The stage is checked against the project id exactly as it was sent.
        if (bill.StageId is { } stageId
            && !await context.ProjectStages.AnyAsync(s => s.Id == stageId
                                                          && s.ProjectId == r.ProjectId))
            errors.Add("stageId", "That stage is not one of this project's stages.");
        bill.Description = Clean(r.Description);
        // Recalculate runs before Validate, so validation sees the computed amounts.
        bill.Recalculate();
        Validate(bill, errors);

        await FindProjectAsync(context, bill.ProjectId, errors);
        // The supplier is checked for existence only when its id is positive.
        if (bill.SupplierId > 0
            && !await context.Suppliers.AnyAsync(s => s.Id == bill.SupplierId))
            errors.Add("supplierId", $"There is no supplier with id {bill.SupplierId}.");
    }

    public async Task<ApiOutcome<PurchaseBillDto>> CreatePurchaseBillAsync(PurchaseBillRequest request,
        string? idempotencyKey = null)
    {
        if (await ReplayAsync<PurchaseBill, PurchaseBillDto>(idempotencyKey, "purchase-bills",
                GetPurchaseBillAsync) is { } earlier)
            return earlier;
        var errors = new ApiErrors();
        var bill = new PurchaseBill();
        await using (var check = await NewContextAsync())
            await ApplyAndCheckAsync(check, request, bill, errors);
        if (errors.Any) return Invalid<PurchaseBillDto>(errors);
        return await AddAsync(bill, "PurchaseBill", "PB", idempotencyKey, "purchase-bills",
            GetPurchaseBillAsync);
    }

    public async Task<ApiOutcome<PurchaseBillDto>> UpdatePurchaseBillAsync(int id, PurchaseBillRequest request,
        long? ifMatchVersion = null)
    {
        await using var context = await NewContextAsync();
        // The bill is tracked, but its tax lines are not loaded with it.
        var bill = await context.PurchaseBills.FirstOrDefaultAsync(b => b.Id == id);
        if (bill is null) return NotFound<PurchaseBillDto>();
        if (ifMatchVersion is { } expected && VersionOf(bill) != expected)
            return Conflict(await GetPurchaseBillAsync(id));
        var errors = new ApiErrors();
        // The old tax lines are fetched and marked for removal before ApplyAndCheckAsync assigns
        // the new ones, so a single save replaces them. When there are errors, the context is
        // dropped and nothing is removed.
        var staleLines = await context.PurchaseBillTaxLines.Where(l => l.PurchaseBillId == id).ToListAsync();
        context.PurchaseBillTaxLines.RemoveRange(staleLines);
        await ApplyAndCheckAsync(context, request, bill, errors);
        if (errors.Any) return Invalid<PurchaseBillDto>(errors);
        bill.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();
        return await GetPurchaseBillAsync(id);
    }
}
