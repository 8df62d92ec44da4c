/*
 * Serves HR records (departments, employees, attendance, leave requests and salary payments) as
 * paged lists, single reads, creates and version-checked updates, each returning an ApiOutcome
 * with a status. Every create follows the same path. It first tries to replay an idempotency key.
 * Otherwise it fills a new entity through the matching ApplyAsync overload, which collects
 * problems in ApiErrors, runs attribute validation, and hands the entity to AddAsync, which
 * assigns the serial number, registers the key and rereads the record through the Get method.
 * Updates go through UpdateAsync, which loads the tracked entity, compares the If-Match version,
 * reuses the same ApplyAsync and saves. Idempotency keys live in a separate Contracting database,
 * and leave writes also reconcile attendance through LeaveRules after saving.
 */
using System.ComponentModel.DataAnnotations;
using Best.Api.Contracts;
using Best.Core.Entry;
using Contracting.Data;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.Api;

/// <summary>
///     The HR module's operations over REST - employees, departments, attendance, the leave ledger,
///     and salary payments.
/// </summary>
public sealed class HumanResourceApiService(IDbContextFactory<HumanResourceDbContext> dbFactory,
    IDbContextFactory<ContractingDbContext>? keys = null, ApiCallContext? call = null)
{
    /// <summary>
    /// Upper bound on an idempotency key after trimming. AddAsync rejects a longer key with an
    /// Invalid outcome before anything is written, so a 65-character key fails and a 64-character
    /// one passes.
    /// </summary>
    private const int MaxKeyLength = 64;
    /// <summary>
    /// Factory for the database holding idempotency records. When it is null, ReplayIdAsync returns
    /// null and AddAsync skips registration, so repeated creates with one key each make a new
    /// record.
    /// </summary>
    private readonly IDbContextFactory<ContractingDbContext>? _keys = keys;
    private readonly IDbContextFactory<HumanResourceDbContext> _dbFactory = dbFactory;
    /// <summary>
    /// Per-call details. When absent, User is null, so CreatedBy, UpdatedBy and DecidedBy stay
    /// null, and a stored key gets no ClientAddress.
    /// </summary>
    private readonly ApiCallContext? _call = call;

    /// <summary>
    ///     Tandakan tarikh keluar sebagai UTC - SQL tidak simpan kind, jadi ia dibaca sebagai
    ///     <c>Unspecified</c>.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);
    /// <summary>
    /// Nullable overload used for UpdatedUtc, which is null until the first update; null passes
    /// through rather than becoming a default date.
    /// </summary>
    private static DateTime? AsUtc(DateTime? value) => value is null ? null : AsUtc(value.Value);

    /// <summary>
    /// Turns blank or whitespace-only text into null and otherwise trims it, so optional fields
    /// store null instead of empty strings and a search of "  " applies no filter.
    /// </summary>
    private static string? Clean(string?text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Siapa yang buat - daripada panggilan API; kosong jika tiada pengenalan.</summary>
    private string? User => _call?.UserName;

    /// <summary>
    /// A missing or sub-1 page becomes 1, and the size defaults to 25 and is held within 1 to 100,
    /// so PageSize 500 gives 100 and PageSize 0 gives 1.
    /// </summary>
    private static (int Page, int Size) Clamp(ListQuery query) =>
        (Math.Max(1, query.Page ?? 1), Math.Clamp(query.PageSize ?? 25, 1, 100));

    /// <summary>
    /// Runs data-annotation checks on the entity after ApplyAsync has filled it, adding failures to
    /// the same ApiErrors so custom and attribute errors come back together.
    /// </summary>
    private static void Validate(object model, ApiErrors errors)
    {
        List<ValidationResult> results = [];
        // The final true checks every property attribute, not just Required ones.
        Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        // A result naming no member is still reported, under the empty field name via
        // DefaultIfEmpty; a result naming two members adds its message under each.
        foreach (ValidationResult issue in results)
            foreach (string field in issue.MemberNames.DefaultIfEmpty(string.Empty))
                errors.Add(field, issue.ErrorMessage ?? "The value is not valid.");
    }

    /// <summary>Parsing pilihan yang disokong kontrak; nilai tidak dikenali menjadi ralat.</summary>
    private static TEnum ParseChoice<TEnum>(string? value, string field, ApiErrors errors, TEnum fallback)
        where TEnum : struct, Enum
    {
        // Missing input is not an error and takes the caller's default, e.g. a blank attendance
        // status becomes Present.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Matching ignores case and surrounding spaces. IsDefined is needed because Enum.TryParse
        // also accepts numeric text, so "99" would otherwise parse to an unnamed value.
        if (Enum.TryParse(value.Trim(), true, out TEnum parsed) && Enum.IsDefined(parsed)) return parsed;
        // The fallback is still returned after recording the error, so the caller keeps filling
        // the entity and can report further problems in the same response.
        errors.Add(field, $"'{value}' is not one of: {string.Join(", ", Enum.GetNames<TEnum>())}.");
        return fallback;
    }

    /// <summary>
    /// A validation failure carries no value; the field-to-message map is the whole payload.
    /// </summary>
    private static ApiOutcome<T> Invalid<T>(ApiErrors errors) =>
        new(default, ApiStatus.Invalid, errors.ToDictionary());

    private static ApiOutcome<T> NotFound<T>() => new(default, ApiStatus.NotFound);
    private static ApiOutcome<T> Ok<T>(T value) => new(value, ApiStatus.Ok);
    /// <summary>
    /// Conflict carries the record as it stands now, taken from the Get outcome passed in, so the
    /// client sees the newer state it collided with.
    /// </summary>
    private static ApiOutcome<T> Conflict<T>(ApiOutcome<T> current) => new(current.Value!, ApiStatus.Conflict);

    /// <summary>Versi rekod - daripada masa cipta dan masa kemaskini.</summary>
    private static long VersionOf(SerialEntity entity) =>
        RecordVersion.Of(entity.CreatedUtc, entity.UpdatedUtc);

    // ----- teras ----------------------------------------------------------------------

    private static async Task<PagedResult<TDto>> PageAsync<TEntity, TDto>(
        IQueryable<TEntity> query, ListQuery paging, Func<TEntity, TDto> map)
        where TEntity : SerialEntity
    {
        (int page, int size) = Clamp(paging);
        // Incremental-sync filter: a row qualifies when created or last updated at or after the
        // given time, and rows never updated are matched on CreatedUtc alone.
        if (paging.UpdatedSince is { } since)
            query = query.Where(e => e.CreatedUtc >= since
                                     || (e.UpdatedUtc != null && e.UpdatedUtc >= since));
        // Read before the count and page queries run, so a row saved while they run has a
        // timestamp at or after this value and is caught by a later call that uses it as
        // UpdatedSince.
        DateTime serverTime = DateTime.UtcNow;
        // The total counts every filtered row, not just this page, so clients can work out the
        // page count.
        int total = await query.CountAsync();
        // Newest Id first; page 3 with size 25 skips 50 rows and takes up to 25.
        List<TEntity> rows = await query.OrderByDescending(e => e.Id)
            .Skip((page - 1) * size).Take(size).ToListAsync();
        // Mapping runs in memory on the loaded rows, not inside the database query.
        return new PagedResult<TDto>(rows.Select(map).ToList(), page, size, total, serverTime);
    }

    /// <summary>Tapis kepada nombor rekod tepat.</summary>
    private static IQueryable<T> BySerial<T>(IQueryable<T> query, string?serial, string prefix)
        where T : SerialEntity
    {
        // When normalization yields null the query is returned unfiltered; otherwise only an exact
        // serial match is kept.
        string? normalized = SerialNumbers.Normalize(serial, prefix);
        return normalized is null ? query : query.Where(e => e.SerialNumber == normalized);
    }

    /// <summary>
    ///     Cari rekod yang pernah dicipta dengan kunci idempotency ini di bawah
    ///     hr-<c><paramref name="resource" /></c>.
    /// </summary>
    private async Task<int?> ReplayIdAsync<TEntity>(string?key, string resource) where TEntity : SerialEntity
    {
        // With no key store or no usable key there is nothing to replay, and the caller goes on to
        // create.
        if (_keys is null || string.IsNullOrWhiteSpace(key)) return null;
        // Trimmed the same way AddAsync stores keys through Clean, so " abc " and "abc" find the
        // same creation.
        string trimmed = key.Trim();
        // Keys are scoped per resource, so one key used for a department and for an employee
        // refers to two separate creations.
        string storedResource = $"hr-{resource}";
        await using ContractingDbContext keyContext = await _keys.CreateDbContextAsync();
        // The key table holds only the serial number, so the HR row's Id is looked up afterwards
        // in the HR database.
        string? serial = await keyContext.ApiCreations.Where(c => c.Key == trimmed && c.Resource == storedResource)
            .Select(c => c.SerialNumber)
            .FirstOrDefaultAsync();
        if (serial is null) return null;
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        int found = await context.Set<TEntity>().Where(e => e.SerialNumber == serial)
            .Select(e => e.Id)
            .FirstOrDefaultAsync();
        // An int query with no match yields 0, which becomes null so the caller creates a fresh
        // record when the stored serial no longer has a row.
        return found == 0 ? null : found;
    }

    /// <summary>
    ///     Tambah rekod baharu, dan daftarkan kunci idempotencynya. Jika dua permintaan serentak
    ///     membawa kunci sama, yang kalah hanya melangkau pendaftaran kunci.
    /// </summary>
    private async Task<ApiOutcome<TDto>> AddAsync<TEntity, TDto>(
        TEntity entity, string sequenceKey, string prefix, string?idempotencyKey, string resource,
        Func<int, Task<ApiOutcome<TDto>>> get) where TEntity : HrEntity
    {
        // Whitespace-only keys count as no key at all.
        string? key = Clean(idempotencyKey);
        if (key is not null && key.Length > MaxKeyLength)
        {
            ApiErrors errors = new();
            errors.Add("idempotencyKey", $"The Idempotency-Key can be at most {MaxKeyLength} characters.");
            return Invalid<TDto>(errors);
        }

        // Stamped before the entity goes to SerialNumbers, which gets the sequence key, the prefix
        // and a setter that writes the assigned serial onto the entity.
        entity.CreatedBy = User;
        await SerialNumbers.AddAsync(_dbFactory, entity, sequenceKey, prefix,
            (e, serial) => e.SerialNumber = serial);

        // The key is registered after the record exists and points at its serial; without a key
        // store the record is still created.
        if (key is not null && _keys is not null)
            try
            {
                await using ContractingDbContext keyContext = await _keys.CreateDbContextAsync();
                keyContext.ApiCreations.Add(new Contracting.Models.ApiCreation
                {
                    Key = key,
                    Resource = $"hr-{resource}",
                    SerialNumber = entity.SerialNumber,
                    CreatedUtc = DateTime.UtcNow,
                    ClientAddress = _call?.ClientAddress
                });
                // A DbUpdateException here is treated as another request having registered the key
                // first. The record just added stays, and the response still reports Created.
                await keyContext.SaveChangesAsync();
            }
            catch (DbUpdateException)
            {
                // Kalah perlumbaan - kunci sudah didaftarkan oleh permintaan lain.
            }

        // The body comes from a fresh read through the Get callback using the Id from the add, and
        // its status is replaced with Created.
        ApiOutcome<TDto> created = await get(entity.Id);
        return new ApiOutcome<TDto>(created.Value!, ApiStatus.Created);
    }

    /// <summary>
    ///     Kemaskini dengan semakan versi: baca rekod, jadikan <paramref name="ifMatch" /> yang tidak
    ///     padan dengan versi sekarang sebagai konflik, pohon perubahan, sahkan, dan simpan.
    /// </summary>
    private async Task<ApiOutcome<TDto>> UpdateAsync<TEntity, TDto>(
        int id, long? ifMatch, Func<HumanResourceDbContext, IQueryable<TEntity>> load,
        Func<HumanResourceDbContext, TEntity, ApiErrors, Task> apply, Func<int, Task<ApiOutcome<TDto>>> get,
        Func<HumanResourceDbContext, TEntity, Task>?afterSave = null) where TEntity : HrEntity
    {
        // One context serves the load, the apply callback's lookups, the save and afterSave, so
        // the entity stays tracked throughout.
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        TEntity? entity = await load(context).FirstOrDefaultAsync(e => e.Id == id);
        if (entity is null) return NotFound<TDto>();
        // The version check runs before any field changes, so a stale If-Match gets the current
        // record back rather than validation errors; with no If-Match the update always proceeds.
        if (ifMatch.HasValue && VersionOf(entity) != ifMatch.Value) return Conflict(await get(id));

        ApiErrors errors = new();
        await apply(context, entity, errors);
        Validate(entity, errors);
        // Returning here disposes the context without saving, so partly applied changes are
        // discarded.
        if (errors.Any) return Invalid<TDto>(errors);

        // VersionOf reads this timestamp, so a client's next If-Match is compared against a
        // version built from the new value.
        entity.UpdatedUtc = DateTime.UtcNow;
        entity.UpdatedBy = User;
        await context.SaveChangesAsync();
        // Runs only after a successful save and in the same context; leave updates use it to
        // reconcile attendance.
        if (afterSave is not null) await afterSave(context, entity);
        // The response is reread through Get in its own context, so it shows the saved state
        // including related names.
        return await get(id);
    }

    // ----- rujukan ---------------------------------------------------------------------

    private static async Task CheckEmployeeAsync(HumanResourceDbContext context, int employeeId, ApiErrors errors)
    {
        // A non-positive id fails without a database query.
        if (employeeId <= 0 || !await context.Employees.AnyAsync(e => e.Id == employeeId))
            errors.Add("employeeId", "Pick the employee.");
    }

    /// <summary>Pekerja aktif untuk dropdown/picker klien.</summary>
    public async Task<IReadOnlyList<LookupItem>> LookupEmployeesAsync(string?search)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        // Only active employees are offered here, while lists and single reads also return
        // inactive ones.
        IQueryable<Employee> query = context.Employees.AsNoTracking().Where(e => e.IsActive);
        string? text = Clean(search);
        if (text is not null) query = query.Where(e => e.Name.Contains(text) || e.SerialNumber.Contains(text));
        // At most 200 matches in name order; narrower search text is needed to reach the rest.
        List<Employee> employees = await query.OrderBy(e => e.Name).Take(200).ToListAsync();
        return employees.Select(e => new LookupItem(e.Id, e.SerialNumber, $"{e.SerialNumber} - {e.Name}"))
            .ToList();
    }

    /// <summary>Jabatan aktif.</summary>
    public async Task<IReadOnlyList<LookupItem>> LookupDepartmentsAsync()
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        List<Department> departments = await context.Departments.AsNoTracking().Where(d => d.IsActive)
            .OrderBy(d => d.Name).ToListAsync();
        // The label pairs department code with name, while the employee lookup pairs serial with
        // name.
        return departments.Select(d => new LookupItem(d.Id, d.SerialNumber, $"{d.Code} - {d.Name}")).ToList();
    }

    // ----- jabatan ------------------------------------------------------------------------

    private static DepartmentDto ToDto(Department d) =>
        new(d.Id, d.SerialNumber, d.Code, d.Name, d.IsActive, AsUtc(d.CreatedUtc), AsUtc(d.UpdatedUtc));

    /// <summary>
    /// id is 0 on create, so the duplicate-code query compares against every department; on update
    /// it excludes the department itself, so saving an unchanged code is allowed.
    /// </summary>
    private static async Task ApplyAsync(HumanResourceDbContext context, int id, DepartmentRequest r,
        Department d, ApiErrors errors)
    {
        // Codes are stored trimmed and upper-case, so " hr " becomes "HR" and the uniqueness query
        // compares normalized values.
        d.Code = (r.Code ?? string.Empty).Trim().ToUpperInvariant();
        d.Name = (r.Name ?? string.Empty).Trim();
        d.IsActive = r.IsActive;
        // An empty code skips the uniqueness query.
        if (d.Code.Length > 0
            && await context.Departments.AnyAsync(x => x.Code == d.Code && x.Id != id))
            errors.Add("code", $"The code {d.Code} is already used by another department.");
    }

    /// <summary>Senarai jabatan bernombor.</summary>
    public async Task<PagedResult<DepartmentDto>> ListDepartmentsAsync(ListQuery query)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        // "D" is the department serial prefix and matches the prefix CreateDepartmentAsync passes
        // to AddAsync.
        IQueryable<Department> set = BySerial(context.Departments.AsNoTracking(), query.Serial, "D");
        string? search = Clean(query.Search);
        if (search is not null) set = set.Where(d => d.Name.Contains(search) || d.Code.Contains(search));
        return await PageAsync(set, query, ToDto);
    }

    /// <summary>Baca satu jabatan.</summary>
    public async Task<ApiOutcome<DepartmentDto>> GetDepartmentAsync(int id)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        // Read untracked because it only feeds the response; this method is also the get callback
        // for department creates and updates.
        Department? department = await context.Departments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id);
        return department is null ? NotFound<DepartmentDto>() : Ok(ToDto(department));
    }

    /// <summary>Cipta jabatan - nombor diberi.</summary>
    public async Task<ApiOutcome<DepartmentDto>> CreateDepartmentAsync(DepartmentRequest request,
        string?idempotencyKey = null)
    {
        // A key seen before returns the department it created, with Ok status rather than Created,
        // and nothing new is written or validated.
        int? existing = await ReplayIdAsync<Department>(idempotencyKey, "departments");
        if (existing is { } prior) return await GetDepartmentAsync(prior);

        Department department = new();
        ApiErrors errors = new();
        // The context is closed before validation and AddAsync, which use their own contexts, so
        // the new department is never tracked by it.
        await using (HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync())
            await ApplyAsync(context, 0, request, department, errors);
        Validate(department, errors);
        if (errors.Any) return Invalid<DepartmentDto>(errors);

        // "Department" names the sequence and "D" the prefix, which must stay in step with the "D"
        // used by BySerial when listing.
        return await AddAsync(department, "Department", "D", idempotencyKey, "departments", GetDepartmentAsync);
    }

    /// <summary>Kemaskini jabatan dengan semakan versi pilihan yang disokong kontrak.</summary>
    public Task<ApiOutcome<DepartmentDto>> UpdateDepartmentAsync(int id, DepartmentRequest request,
        long? ifMatch = null)
        => UpdateAsync<Department, DepartmentDto>(id, ifMatch, c => c.Departments, (c, d, errors) =>
            ApplyAsync(c, id, request, d, errors), GetDepartmentAsync);

    // ----- pekerja -------------------------------------------------------------------------

    private static EmployeeDto ToDto(Employee e) => new(e.Id, e.SerialNumber, e.Name, e.DepartmentId,
        e.Department?.Name, e.Designation, e.Phone, e.Email, e.Address, e.EmploymentType.ToString(),
        e.PayPeriod.ToString(), e.PayRate, e.JoinedDate.Date, e.RelievedDate?.Date, e.IsActive,
        AsUtc(e.CreatedUtc), AsUtc(e.UpdatedUtc));

    /// <summary>Isi rekod pekerja daripada borang, dengan semakan silang jabatan dan tarikh.</summary>
    private static async Task ApplyAsync(HumanResourceDbContext context, EmployeeRequest r, Employee e,
        ApiErrors errors)
    {
        e.Name = (r.Name ?? string.Empty).Trim();
        // Zero or negative department ids mean no department.
        e.DepartmentId = r.DepartmentId is > 0 ? r.DepartmentId : null;
        e.Designation = Clean(r.Designation);
        e.Phone = Clean(r.Phone);
        e.Email = Clean(r.Email);
        e.Address = Clean(r.Address);
        // Unknown text records an error and falls back to the default shown; missing text takes
        // the default silently.
        e.EmploymentType = ParseChoice(r.EmploymentType, "employmentType", errors, EmploymentType.RegularEmployee);
        e.PayPeriod = ParseChoice(r.PayPeriod, "payPeriod", errors, PayPeriod.Monthly);
        e.PayRate = r.PayRate;
        // A missing join date defaults to today, and both dates drop their time of day.
        e.JoinedDate = (r.JoinedDate ?? DateTime.Today).Date;
        e.RelievedDate = r.RelievedDate?.Date;
        e.IsActive = r.IsActive;

        // At most one of these two department errors can fire, since a missing department has no
        // row to be inactive.
        if (e.DepartmentId is { } departmentId
            && !await context.Departments.AnyAsync(d => d.Id == departmentId))
            errors.Add("departmentId", "That department does not exist.");
        // This also runs on update, so an employee whose department was later deactivated must be
        // moved before any other edit will save.
        if (e.DepartmentId is { } chosen
            && await context.Departments.Where(d => d.Id == chosen && !d.IsActive).Select(d => d.Name)
                .FirstOrDefaultAsync() is { } inactive)
            errors.Add("departmentId", $"The department {inactive} is inactive - pick another.");
        // Same-day relieving is allowed; only a relieved date strictly earlier than the join date
        // fails.
        if (e.RelievedDate is { } relieved && relieved < e.JoinedDate)
            errors.Add("relievedDate", "The relieved date cannot be before the joined date.");
        if (e.RelievedDate is not null && e.IsActive)
            errors.Add("isActive", "An employee with a relieved date cannot be active - untick Active, or clear the relieved date.");
    }

    /// <summary>Senarai pekerja, dapat ditapis aktif / tidak aktif.</summary>
    public async Task<PagedResult<EmployeeDto>> ListEmployeesAsync(ListQuery query, bool? active = null)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        // Department is included so ToDto can fill the department name.
        IQueryable<Employee> set = BySerial(context.Employees.AsNoTracking().Include(e => e.Department),
            query.Serial, "E");
        // A null filter returns everyone, while true or false keeps only matching IsActive rows.
        if (active is not null) set = set.Where(e => e.IsActive == active);
        string? search = Clean(query.Search);
        if (search is not null)
            set = set.Where(e => e.Name.Contains(search) || e.Phone.Contains(search)
                                                         || e.Designation.Contains(search)
                                                         || e.SerialNumber.Contains(search));
        return await PageAsync(set, query, ToDto);
    }

    /// <summary>Baca satu pekerja.</summary>
    public async Task<ApiOutcome<EmployeeDto>> GetEmployeeAsync(int id)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        Employee? employee = await context.Employees.AsNoTracking().Include(e => e.Department)
            .FirstOrDefaultAsync(e => e.Id == id);
        return employee is null ? NotFound<EmployeeDto>() : Ok(ToDto(employee));
    }

    /// <summary>Cipta pekerja - nombor diberi.</summary>
    public async Task<ApiOutcome<EmployeeDto>> CreateEmployeeAsync(EmployeeRequest request,
        string?idempotencyKey = null)
    {
        // A replay returns the earlier employee with Ok status and skips validation of the new
        // request entirely.
        int? existing = await ReplayIdAsync<Employee>(idempotencyKey, "employees");
        if (existing is { } prior) return await GetEmployeeAsync(prior);

        Employee employee = new();
        ApiErrors errors = new();
        await using (HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync())
            await ApplyAsync(context, request, employee, errors);
        Validate(employee, errors);
        if (errors.Any) return Invalid<EmployeeDto>(errors);

        // "E" must match the prefix BySerial uses in ListEmployeesAsync.
        return await AddAsync(employee, "Employee", "E", idempotencyKey, "employees", GetEmployeeAsync);
    }

    /// <summary>Kemaskini pekerja dengan semakan versi pilihan yang disokong kontrak.</summary>
    public Task<ApiOutcome<EmployeeDto>> UpdateEmployeeAsync(int id, EmployeeRequest request,
        long? ifMatch = null)
        => UpdateAsync<Employee, EmployeeDto>(id, ifMatch, c => c.Employees,
            (c, e, errors) => ApplyAsync(c, request, e, errors), GetEmployeeAsync);

    // ----- kehadiran -----------------------------------------------------------------------

    private static AttendanceDto ToDto(Attendance a) => new(a.Id, a.SerialNumber, a.EmployeeId,
        a.Employee?.Name ?? string.Empty, a.Date.Date, a.Status.ToString(), a.Hours, a.Note,
        AsUtc(a.CreatedUtc), AsUtc(a.UpdatedUtc), a.ProjectId);

    /// <summary>
    /// id is 0 for a new record, so the one-per-day query sees every existing entry; on update the
    /// record's own row is excluded.
    /// </summary>
    private static async Task ApplyAsync(HumanResourceDbContext context, int id, AttendanceRequest r,
        Attendance a, ApiErrors errors)
    {
        a.EmployeeId = r.EmployeeId;
        a.Date = (r.Date ?? DateTime.Today).Date;
        a.Status = ParseChoice(r.Status, "status", errors, AttendanceStatus.Present);
        // Hours are dropped for Absent whatever the request sends.
        a.Hours = a.Status == AttendanceStatus.Absent ? null : r.Hours;
        a.Note = Clean(r.Note);
        // Non-positive project ids mean no project.
        a.ProjectId = r.ProjectId is > 0 ? r.ProjectId : null;
        await CheckEmployeeAsync(context, a.EmployeeId, errors);

        // Bounds are inclusive: 0 and 24 pass, 24.5 fails.
        if (a.Hours is { } hours && (hours < 0 || hours > 24))
            errors.Add("hours", "Hours worked must be between 0 and 24.");
        // Compared with the server's local date, so today is allowed and tomorrow is not.
        if (a.Date > DateTime.Today)
            errors.Add("date", "Attendance cannot be marked for a future day.");
        if (a.Status == AttendanceStatus.Absent && a.Hours is > 0)
            errors.Add("hours", "An absent day cannot have hours worked.");

        // One attendance entry per employee per date; the clash message names the existing entry's
        // serial so the client can open it.
        string? other = await context.Attendances
            .Where(x => x.EmployeeId == a.EmployeeId && x.Date == a.Date && x.Id != id)
            .Select(x => x.SerialNumber)
            .FirstOrDefaultAsync();
        if (other is not null)
        {
            // Falls back to generic wording when the id matches no employee, in which case
            // CheckEmployeeAsync has already added its own error.
            string employee = await context.Employees.Where(e => e.Id == a.EmployeeId).Select(e => e.Name)
                .FirstOrDefaultAsync() ?? "This employee";
            errors.Add("date", $"{employee} already has attendance for {a.Date:dd-MM-yyyy} ({other}) - open that entry to change it.");
        }

        // Runs last, after every field is set, whether or not errors were recorded.
        a.SyncSessions();
    }

    /// <summary>Senarai rekod kehadiran bernombor.</summary>
    public async Task<PagedResult<AttendanceDto>> ListAttendanceAsync(ListQuery query)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        IQueryable<Attendance> set = BySerial(
            context.Attendances.AsNoTracking().Include(a => a.Employee), query.Serial, "AT");
        string? search = Clean(query.Search);
        if (search is not null)
            set = set.Where(a => a.Employee.Name.Contains(search) || a.SerialNumber.Contains(search)
                                                                   || a.Note.Contains(search));
        return await PageAsync(set, query, ToDto);
    }

    /// <summary>Baca satu rekod kehadiran.</summary>
    public async Task<ApiOutcome<AttendanceDto>> GetAttendanceAsync(int id)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        Attendance? attendance = await context.Attendances.AsNoTracking().Include(a => a.Employee)
            .FirstOrDefaultAsync(a => a.Id == id);
        return attendance is null ? NotFound<AttendanceDto>() : Ok(ToDto(attendance));
    }

    /// <summary>Cipta rekod kehadiran - nombor diberi.</summary>
    public async Task<ApiOutcome<AttendanceDto>> CreateAttendanceAsync(AttendanceRequest request,
        string?idempotencyKey = null)
    {
        // A replay returns the earlier entry, so the one-per-day check is not run again for a
        // retried request.
        int? existing = await ReplayIdAsync<Attendance>(idempotencyKey, "attendance");
        if (existing is { } prior) return await GetAttendanceAsync(prior);

        Attendance attendance = new();
        ApiErrors errors = new();
        await using (HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync())
            await ApplyAsync(context, 0, request, attendance, errors);
        Validate(attendance, errors);
        if (errors.Any) return Invalid<AttendanceDto>(errors);

        return await AddAsync(attendance, "Attendance", "AT", idempotencyKey, "attendance",
            GetAttendanceAsync);
    }

    /// <summary>Kemaskini rekod kehadiran dengan semakan versi pilihan yang disokong kontrak.</summary>
    /// <remarks><c>Include(Sessions)</c> - supaya sesi sedia ada diselaraskan bersama rekod.</remarks>
    public Task<ApiOutcome<AttendanceDto>> UpdateAttendanceAsync(int id, AttendanceRequest request,
        long? ifMatch = null)
        => UpdateAsync<Attendance, AttendanceDto>(id, ifMatch, c => c.Attendances.Include(a => a.Sessions),
            (c, a, errors) => ApplyAsync(c, id, request, a, errors), GetAttendanceAsync);

    // ----- cuti ----------------------------------------------------------------------------

    private static LeaveRequestDto ToDto(LeaveRequest l) => new(l.Id, l.SerialNumber, l.EmployeeId,
        l.Employee?.Name ?? string.Empty, l.LeaveType.ToString(), l.FromDate.Date, l.ToDate.Date,
        l.HalfDay, l.Days, l.Status.ToString(), l.Reason, l.DecisionNote, l.DecidedOn?.Date, l.DecidedBy,
        AsUtc(l.CreatedUtc), AsUtc(l.UpdatedUtc));

    /// <summary>Isi permintaan cuti daripada borang, kira hari cuti dan semak pertindihan.</summary>
    private async Task ApplyAsync(HumanResourceDbContext context, LeaveRequestRequest r, LeaveRequest l,
        ApiErrors errors)
    {
        l.EmployeeId = r.EmployeeId;
        l.LeaveType = ParseChoice(r.LeaveType, "leaveType", errors, LeaveType.Earned);
        l.FromDate = (r.FromDate ?? DateTime.Today).Date;
        // A missing end date makes a single-day request starting at FromDate.
        l.ToDate = (r.ToDate ?? l.FromDate).Date;
        l.HalfDay = r.HalfDay;
        // A new request without a status defaults to Applied.
        l.Status = ParseChoice(r.Status, "status", errors, LeaveStatus.Applied);
        l.Reason = Clean(r.Reason);
        l.DecisionNote = Clean(r.DecisionNote);

        // An end before the start skips the holiday query and passes an empty list on.
        List<DateTime> holidays = l.ToDate < l.FromDate
            ? []
            : await LeaveRules.HolidaysAsync(context, l.FromDate, l.ToDate);
        // Each problem is filed under employeeId if its text mentions an employee and under toDate
        // otherwise, so rewording those messages changes the field they land on.
        foreach (string problem in LeaveRules.Problems(l, holidays))
            errors.Add(problem.Contains("employee", StringComparison.OrdinalIgnoreCase) ? "employeeId" : "toDate",
                problem);
        await CheckEmployeeAsync(context, l.EmployeeId, errors);

        // Overlap is checked only for pending or approved leave; leave with any other status is
        // not checked.
        if (l.Status is LeaveStatus.Applied or LeaveStatus.Approved)
        {
            LeaveRequest? other = await LeaveRules.OverlapAsync(context, l);
            if (other is not null)
                errors.Add("fromDate",
                    $"This employee already has leave {other.SerialNumber} from {other.FromDate:dd-MM-yyyy} to {other.ToDate:dd-MM-yyyy}.");
        }

        // Days is computed even when errors were found, but it is saved only when there are none.
        l.Days = LeaveRules.CountDays(l.FromDate, l.ToDate, l.HalfDay, holidays);
        // Decision stamps are set once. The first save as Approved or Rejected records today and
        // the current user, and later status changes keep them.
        if (l.Status is LeaveStatus.Approved or LeaveStatus.Rejected && l.DecidedOn is null)
        {
            l.DecidedOn = DateTime.Today;
            l.DecidedBy = User;
        }
    }

    /// <summary>Senarai permintaan cuti bernombor.</summary>
    public async Task<PagedResult<LeaveRequestDto>> ListLeaveAsync(ListQuery query)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        IQueryable<LeaveRequest> set = BySerial(context.LeaveRequests.AsNoTracking().Include(l => l.Employee),
            query.Serial, "LV");
        string? search = Clean(query.Search);
        if (search is not null)
            set = set.Where(l => l.Employee.Name.Contains(search) || l.SerialNumber.Contains(search)
                                                                  || l.Reason.Contains(search));
        return await PageAsync(set, query, ToDto);
    }

    /// <summary>Baca satu permintaan cuti.</summary>
    public async Task<ApiOutcome<LeaveRequestDto>> GetLeaveAsync(int id)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        LeaveRequest? leave = await context.LeaveRequests.AsNoTracking().Include(l => l.Employee)
            .FirstOrDefaultAsync(l => l.Id == id);
        return leave is null ? NotFound<LeaveRequestDto>() : Ok(ToDto(leave));
    }

    /// <summary>Cipta permintaan cuti - nombor diberi - dan tandakan kehadiran bagi yang lulus.</summary>
    public async Task<ApiOutcome<LeaveRequestDto>> CreateLeaveAsync(LeaveRequestRequest request,
        string?idempotencyKey = null)
    {
        // A replay returns the earlier leave without touching attendance again.
        int? existing = await ReplayIdAsync<LeaveRequest>(idempotencyKey, "leave");
        if (existing is { } prior) return await GetLeaveAsync(prior);

        LeaveRequest leave = new();
        ApiErrors errors = new();
        await using (HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync())
            await ApplyAsync(context, request, leave, errors);
        Validate(leave, errors);
        if (errors.Any) return Invalid<LeaveRequestDto>(errors);

        // "Leave" names the sequence and "LV" the prefix used by BySerial when listing.
        ApiOutcome<LeaveRequestDto> created = await AddAsync(leave, "Leave", "LV", idempotencyKey, "leave",
            GetLeaveAsync);
        // Attendance is applied after the leave is saved, in a separate context, so the leave
        // exists even if this step throws.
        await MarkAttendanceAsync(leave);
        return created;
    }

    /// <summary>
    ///     Kemaskini permintaan cuti dengan semakan versi pilihan yang disokong kontrak - dan
    ///     selaraskan semula kehadiran pekerja mengikut status baharu.
    /// </summary>
    public Task<ApiOutcome<LeaveRequestDto>> UpdateLeaveAsync(int id, LeaveRequestRequest request,
        long? ifMatch = null)
        => UpdateAsync<LeaveRequest, LeaveRequestDto>(id, ifMatch, c => c.LeaveRequests,
            (c, l, errors) => ApplyAsync(c, request, l, errors), GetLeaveAsync,
            (context, leave) => LeaveRules.ApplyToAttendanceAsync(context, leave, User));

    /// <summary>
    /// Reloads the saved leave as a tracked entity in a new context, since the instance passed in
    /// belongs to no open context; if the row is gone, nothing happens.
    /// </summary>
    private async Task MarkAttendanceAsync(LeaveRequest leave)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        LeaveRequest? saved = await context.LeaveRequests.FirstOrDefaultAsync(l => l.Id == leave.Id);
        if (saved is not null) await LeaveRules.ApplyToAttendanceAsync(context, saved, User);
    }

    // ----- bayaran gaji --------------------------------------------------------------------

    private static SalaryPaymentDto ToDto(SalaryPayment p) => new(p.Id, p.SerialNumber, p.EmployeeId,
        p.Employee?.Name ?? string.Empty, p.Kind.ToString(), p.PeriodStart.Date, p.PeriodEnd.Date, p.Amount,
        p.PaymentMethod.ToString(), p.PaidDate.Date, p.Reference, p.Note, AsUtc(p.CreatedUtc),
        AsUtc(p.UpdatedUtc));

    private static async Task ApplyAsync(HumanResourceDbContext context, SalaryPaymentRequest r,
        SalaryPayment p, ApiErrors errors)
    {
        p.EmployeeId = r.EmployeeId;
        p.Kind = ParseChoice(r.Kind, "kind", errors, SalaryPaymentKind.Salary);
        DateTime today = DateTime.Today;
        // With no start given, the period starts on the 1st of the current month.
        p.PeriodStart = (r.PeriodStart ?? new DateTime(today.Year, today.Month, 1)).Date;
        // The default end is one month after the start less a day, so a start on the 1st gives
        // that month's last day, and a start on the 15th gives the 14th of the next month.
        p.PeriodEnd = (r.PeriodEnd ?? p.PeriodStart.AddMonths(1).AddDays(-1)).Date;
        p.Amount = r.Amount;
        p.PaymentMethod = ParseChoice(r.PaymentMethod, "paymentMethod", errors,
            SalaryPaymentMethod.BankTransfer);
        // The paid date defaults to today.
        p.PaidDate = (r.PaidDate ?? today).Date;
        p.Reference = Clean(r.Reference);
        p.Note = Clean(r.Note);
        await CheckEmployeeAsync(context, p.EmployeeId, errors);
        // A one-day period whose start equals its end is allowed.
        if (p.PeriodEnd < p.PeriodStart) errors.Add("periodEnd", "The period cannot end before it starts.");
    }

    /// <summary>Senarai bayaran gaji bernombor.</summary>
    public async Task<PagedResult<SalaryPaymentDto>> ListSalaryPaymentsAsync(ListQuery query)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        IQueryable<SalaryPayment> set = BySerial(
            context.SalaryPayments.AsNoTracking().Include(p => p.Employee), query.Serial, "SP");
        string? search = Clean(query.Search);
        if (search is not null)
            set = set.Where(p => p.Employee.Name.Contains(search) || p.SerialNumber.Contains(search)
                                                                   || p.Reference.Contains(search));
        return await PageAsync(set, query, ToDto);
    }

    /// <summary>Baca satu rekod bayaran gaji.</summary>
    public async Task<ApiOutcome<SalaryPaymentDto>> GetSalaryPaymentAsync(int id)
    {
        await using HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync();
        SalaryPayment? payment = await context.SalaryPayments.AsNoTracking().Include(p => p.Employee)
            .FirstOrDefaultAsync(p => p.Id == id);
        return payment is null ? NotFound<SalaryPaymentDto>() : Ok(ToDto(payment));
    }

    /// <summary>Cipta rekod bayaran gaji - nombor diberi.</summary>
    public async Task<ApiOutcome<SalaryPaymentDto>> CreateSalaryPaymentAsync(SalaryPaymentRequest request,
        string?idempotencyKey = null)
    {
        // A replay returns the earlier payment with Ok status and records nothing new.
        int? existing = await ReplayIdAsync<SalaryPayment>(idempotencyKey, "salary-payments");
        if (existing is { } prior) return await GetSalaryPaymentAsync(prior);

        SalaryPayment payment = new();
        ApiErrors errors = new();
        await using (HumanResourceDbContext context = await _dbFactory.CreateDbContextAsync())
            await ApplyAsync(context, request, payment, errors);
        Validate(payment, errors);
        if (errors.Any) return Invalid<SalaryPaymentDto>(errors);

        // "SalaryPayment" names the sequence and "SP" the prefix used by BySerial when listing.
        return await AddAsync(payment, "SalaryPayment", "SP", idempotencyKey, "salary-payments",
            GetSalaryPaymentAsync);
    }

    /// <summary>Kemaskini rekod bayaran gaji dengan semakan versi pilihan yang disokong kontrak.</summary>
    public Task<ApiOutcome<SalaryPaymentDto>> UpdateSalaryPaymentAsync(int id, SalaryPaymentRequest request,
        long? ifMatch = null)
        => UpdateAsync<SalaryPayment, SalaryPaymentDto>(id, ifMatch, c => c.SalaryPayments,
            (c, p, errors) => ApplyAsync(c, request, p, errors), GetSalaryPaymentAsync);
}
